/*
 * Reads Active Directory groups and user attributes. Every group listing uses the same groupType
 * filter, optionally narrowed by a substring match on cn or samaccountname. Listings come from
 * three sources: a DirectoryEntry search of each domain in DCManager.domains, one global catalog
 * search, or server-side paging over an LdapConnection. Each group becomes a dictionary keyed by
 * attribute name. The remaining methods fetch a group or a user attribute by GUID.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using NewRelic.Api.Agent;
using RPCServer.Library;
using ADBusinessLogic.Library;

namespace RPCServer.Models;
public class LDAPContext()
{
    /// <summary>
    /// Attributes requested for group listings; GetPagedGroups fills exactly these keys, with
    /// objectguid converted by GetAttribute.
    /// </summary>
    private readonly string[] _propertyList = [
        "objectguid",
        "distinguishedname",
        "samaccountname",
        "cn"
    ];

    /// <summary>
    /// Concatenates the sorted results of each domain, so the order holds only within one domain. A
    /// domain that fails with "404:Domain not found." is skipped, and any other error aborts the
    /// whole call.
    /// </summary>
    public List<Dictionary<string, string>> GetAllGroupsLDAP(string searchString) 
    {
        List<Dictionary<string, string>> groups = [];
        DirectoryEntry? entry = null;
        SearchResultCollection? results = null;
        try
        {
            foreach (string domain in DCManager.domains)
            {
                try
                {
                    entry = ADSearcher.GetSubdomainEntry("LDAP", domain);

                    // The bitwise-AND matching rule keeps groups whose groupType has bit
                    // 2147483648 set and drops those with bit 1 set. The outer "(&" is left open
                    // and closed by whichever branch follows, and the search text is escaped
                    // before it is embedded.
                    string searchFilter = $"(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(!(groupType:1.2.840.113556.1.4.803:=1))";
                    if (!string.IsNullOrEmpty(searchString)) {
                        string escapedSearchString = LdapFilter.Escape(searchString);
                        searchFilter += $"(|(cn=*{escapedSearchString}*)(samaccountname=*{escapedSearchString}*)))";
                    } else {
                        searchFilter += ")";
                    }
                        
                    results = ADSearcher.SearchDeForAllSorted(entry, searchFilter, _propertyList);
                    foreach (SearchResult sr in results)
                    {
                        groups.Add(ADSearcher.GetAllPropertiesFromSr(sr));
                    }
                    continue;
                }
                catch(Exception ex)
                {
                    if(!ex.Message.Contains("404:Domain not found."))
                    {
                        throw;
                    }
                    continue;
                }
                finally
                {
                    // Released per domain before the next iteration reassigns the same variables.
                    entry?.Dispose();
                    results?.Dispose();
                }
            }
        }
        finally
        {
            entry?.Dispose();
            results?.Dispose();
        }

        return groups;
    }
    /// <summary>
    /// Returns at most limit groups, starting offset entries into the combined results of all
    /// domains, using pages of size limit. Example: limit 10 and offset 25 give 2 pages to skip and
    /// remainder 5. After two full pages offset is 5, so the next page drops 5 entries and adds up
    /// to 10. offset carries over, so a domain that ends while skipping passes the rest of its
    /// offset to the next domain.
    /// </summary>
    public List<Dictionary<string, string>> GetPagedGroups(int limit, int offset, string searchString)
    {
        List<Dictionary<string, string>> groups = new();
        Dictionary<string, string>? ldapObject = null;

        string searchFilter = $"(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(!(groupType:1.2.840.113556.1.4.803:=1))";
        if (!string.IsNullOrEmpty(searchString)) {
            string escapedSearchString = LdapFilter.Escape(searchString);
            searchFilter += $"(|(cn=*{escapedSearchString}*)(samaccountname=*{escapedSearchString}*)))";
        } else {
            searchFilter += ")";
        }

        NetworkCredential credentials = new NetworkCredential(Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, Configs.dorrivioConfig.LdapDomain);

        int skipInterval = offset / limit;
        int remainder = offset % limit;

        Configs.logger.Debug($"Skip: {skipInterval} and {remainder}");

        // DomainScope asks the server not to return referrals. The paging control is shared across
        // domains, and its cookie is reset for each one.
        PageResultRequestControl rc = new PageResultRequestControl(limit);
        SearchOptionsControl soc = new SearchOptionsControl(System.DirectoryServices.Protocols.SearchOption.DomainScope);
        bool hitPageEnd = false;
        for(int d=0; d < DCManager.domains.Count; d++)
        {
            hitPageEnd = false;
            rc.Cookie = new byte[0];
            string domain = DCManager.domains[d];
            Configs.logger.Debug("Checking domain "+domain);
            
            using LdapConnection connect = new LdapConnection(domain);
            connect.Bind(credentials);
            Configs.logger.Debug($"{domain}, {Helper.GetBaseDN(domain)}, {searchFilter}");
            SearchRequest request = new SearchRequest(Helper.GetBaseDN(domain), searchFilter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
            request.Controls.Add(rc);
            request.Controls.Add(soc);

            while (skipInterval > 0)
            {
                Configs.logger.Debug("Skipping page");
                // A response without exactly one paging control would make the skip arithmetic
                // meaningless, so the call fails.
                if ((connect.SendRequest(request) as SearchResponse) is not SearchResponse page || page.Controls.Length != 1 || page.Controls[0] is not PageResultResponseControl pageControl)
                {
                    Configs.logger.Debug("Server cannot page result set");
                    throw new Exception("Server cannot page results.");
                }

                Configs.logger.Debug($"Skipping {page.Entries.Count} entries.");
                offset -= page.Entries.Count;
                skipInterval = offset / limit;
                remainder = offset % limit;

                Configs.logger.Debug($"Skip: {skipInterval} and {remainder}");

                // An empty cookie means this domain is exhausted, so no final page is read from
                // it.
                if (pageControl.Cookie.Length == 0)
                {
                    hitPageEnd = true;
                    break;
                }

                rc.Cookie = pageControl.Cookie;
            }

            if(!hitPageEnd)
            {
                SearchResponse? page_final = connect.SendRequest(request) as SearchResponse;

                Configs.logger.Debug($"Entries: {page_final.Entries.Count}");
                for (int i=0; i < page_final.Entries.Count; i++)
                {
                    // Once the leading entries are skipped, remainder stays below zero, so later
                    // domains skip nothing unless the paging loop resets it.
                    if (remainder-- > 0)
                    {
                        continue;
                    }
                    if(groups.Count == limit)
                    {
                        break;
                    }
                    ldapObject = new Dictionary<string, string>();
                    SearchResultAttributeCollection attrs = page_final.Entries[i].Attributes;
                    foreach(string key in _propertyList)
                    {
                        ldapObject[key] = GetAttribute(attrs, key);
                    }
                    groups.Add(ldapObject);
                }
                Configs.logger.Debug($"{groups.Count} entries in result");

                if(groups.Count == limit)
                {
                    break;
                }
            }
        }

        return groups;
    }

    /// <summary>
    /// Takes the first value of the attribute. objectguid holds raw bytes, which the Guid
    /// byte-array constructor turns into the hyphenated string form.
    /// </summary>
    public string GetAttribute(SearchResultAttributeCollection attributes, string attributeName)
    {
        if(attributeName.Equals("objectguid"))
        {
            return new Guid((byte[])attributes[attributeName][0]).ToString();
        }
        return attributes[attributeName][0].ToString();
    }

    /// <summary>
    /// Runs a single sorted search against the global catalog instead of querying each domain
    /// separately.
    /// </summary>
    public List<Dictionary<string, string>> GetAllGroupsGC(string searchString)
    {
        List<Dictionary<string, string>> groups = [];
        DirectoryEntry? entry = null;
        SearchResultCollection? results = null;
        try
        {
            entry = ADSearcher.GetMainEntry("GC");

            string searchFilter = $"(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(!(groupType:1.2.840.113556.1.4.803:=1))";
            if (!string.IsNullOrEmpty(searchString)) {
                string escapedSearchString = LdapFilter.Escape(searchString);
                searchFilter += $"(|(cn=*{escapedSearchString}*)(samaccountname=*{escapedSearchString}*)))";
            } else {
                searchFilter += ")";
            }
                
            results = ADSearcher.SearchDeForAllSorted(entry, searchFilter, _propertyList);
            foreach (SearchResult sr in results)
            {
                groups.Add(ADSearcher.GetAllPropertiesFromSr(sr));
            }
        }
        finally
        {
            entry?.Dispose();
            results?.Dispose();
        }
        return groups;
    }
    
    /// <summary>
    /// Returns the properties from the first domain that yields any, with property names
    /// lowercased; an empty dictionary means no domain matched. A lookup failure inside a domain is
    /// logged and the next domain is tried.
    /// </summary>
    public Dictionary<string, string> GetGroup(string ldapGuid)
    {
        Dictionary<string, string> keyValuePairs = new();
        DirectoryEntry? entry = null;
        try
        {
            foreach (string domain in DCManager.domains)
            {
                try
                {
                    entry = ADSearcher.GetSubdomainEntry("LDAP", domain);
                    SearchResult? result = null;
                    try
                    {
                        result = ADSearcher.GetSrWithGuid(entry, ldapGuid, new string[] { });
                        foreach (string name in result.Properties.PropertyNames)
                        {
                            string val = ADSearcher.GetPropertyFromSr(result, name);
                            keyValuePairs.Add(name.ToLower(), val);
                        }
                    }
                    catch(Exception ex)
                    {
                        Configs.logger.Debug(ex.ToString());
                        Configs.logger.Debug($"Group not found on {domain}.");
                    }
                }
                catch(Exception ex)
                {
                    if(!ex.Message.Contains("404:Domain not found."))
                    {
                        throw;
                    }
                }
                if(keyValuePairs.Count > 0)
                {
                    return keyValuePairs;
                }
            }
        }
        finally
        {
            entry?.Dispose();
        }
        return keyValuePairs;
    }

    /// <summary>
    /// The New Relic agent records this method as a traced segment. The first useraccountcontrol
    /// value is returned without conversion.
    /// </summary>
    [Trace]
    public object GetUserUAC(string ldapGuid)
    {
        object useracctctrl = null;
        DirectoryEntry? entry = null;
        try
        {
            entry = ADSearcher.GetEntryGuid("LDAP", ldapGuid);
            useracctctrl = entry.Properties["useraccountcontrol"][0];
        }
        finally
        {
            entry?.Dispose();
        }
        return useracctctrl;
    }

    /// <summary>
    /// The first lastlogon value is converted from an ADS large integer by
    /// Helper.ConvertADSLargeIntegerToInt64.
    /// </summary>
    public long GetUserLastLogon(string ldapGuid)
    {
        long lastLogon = 0;
        DirectoryEntry? entry = null;
        try
        {
            entry = ADSearcher.GetEntryGuid("LDAP", ldapGuid);
            lastLogon = Helper.ConvertADSLargeIntegerToInt64(entry.Properties["lastlogon"][0]);
            Configs.logger.Debug(lastLogon.ToString());
        }
        finally
        {
            entry?.Dispose();
        }
        return lastLogon;
    }
    
}
