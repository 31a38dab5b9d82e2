using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using static RPCServer.Library.Actions;
using System.Diagnostics;
using Newtonsoft.Json;
using RPCServer.Library;
using Newtonsoft.Json.Linq;
using NLog;

namespace RPCServer.Models
{
    /// <summary>
    /// Group and account lookups across the domains in DCManager.domains. It uses DirectoryEntry
    /// searches and, for paging, raw LDAP connections.
    /// </summary>
    public class LDAPContext
    {
        readonly string[] _propertyList = new string[] { "objectguid", "distinguishedname", "samaccountname", "cn"};

        /// <summary>
        /// Escapes the LDAP filter special characters backslash, *, ( ), and NUL as backslash-hex.
        /// User text can then only match as a literal and cannot change the filter's structure.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Collects matching groups from each domain in turn. Domains that report "404:Domain not
        /// found." are skipped; any other failure aborts the whole call.
        /// </summary>
        public List<Dictionary<string, string>> GetAllGroupsLDAP(string searchString)
        {
            List<Dictionary<string, string>> groups = new List<Dictionary<string, string>>();
            DirectoryEntry de = null;
            SearchResultCollection src = null;

            try
            {
                foreach (string domain in DCManager.domains)
                {
                    try
                    {
                        de = ADSearcher.GetSubdomainEntry("LDAP", domain);
                        // The bitwise-AND matching rule selects groups with the security-group
                        // flag 2147483648 (0x80000000) set, and excludes those with bit 1 set. The
                        // "&(" is closed by one of the two branches below.
                        string filter = "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(!(groupType:1.2.840.113556.1.4.803:=1))";
                        if (!string.IsNullOrEmpty(searchString))
                        {
                            filter += "(samaccountname=*" + EscapeFilterValue(searchString) + "*))";
                        }
                        else
                        {
                            filter += ")";
                        }
                        src = ADSearcher.SearchDeForAllSorted(de, filter, _propertyList);

                        foreach (SearchResult sr in src)
                        {
                            groups.Add(ADSearcher.GetAllPropertiesFromSr(sr));
                        }

                        continue;
                        
                    }
                    catch (Exception e)
                    {
                        if (!e.Message.Contains("404:Domain not found."))
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        // A domain's entry and results are disposed after each iteration. The
                        // outer finally may dispose the same objects again when the loop exits.
                        de?.Dispose();
                        src?.Dispose();
                    }
                }

            }
            finally
            {
                de?.Dispose();
                src?.Dispose();
            }

            return groups;
        }

        /// <summary>
        /// Returns up to limit groups, starting offset matches into the combined results of all
        /// domains in list order. For example, limit 10 and offset 25 skip two whole pages and then
        /// 5 entries from the third. A limit of 0 throws a divide-by-zero here.
        /// </summary>
        public List<Dictionary<string, string>> GetPagedGroups(int limit, int offset, string searchString)
        {
            List<Dictionary<string, string>> groups = new List<Dictionary<string, string>>();

            Dictionary<string, string> propVals = null;

            // For groups, the filter is designed to exclude security and prevent pagination for distribution groups. 
            // Those must be returned in bulk with GetAllGroups

            string filter = "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(!(groupType:1.2.840.113556.1.4.803:=1))";

            if (!string.IsNullOrEmpty(searchString))
            {
                filter += "(samaccountname=*" + EscapeFilterValue(searchString) + "*))";
            }
            else
            {
                filter += ")";
            }

            NetworkCredential creds = new NetworkCredential(Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, Configs.dorrivioConfig.ldapDomain);

            // Page calculations
            int skip = (offset / limit);
            // leftover is how many entries to discard at the start of the first page actually
            // read.
            int leftover = offset % limit;

            
            Configs.logger.Debug(String.Format("Skip: {0} and {1}",skip, leftover));

            SearchResponse response;

            SearchRequest request;

            SearchResultAttributeCollection attributes;

            // The same page control, and its cookie, is reused for every domain. A cookie set
            // while skipping in one domain is still attached when the request goes to the next
            // domain.
            PageResultRequestControl pageControl = new PageResultRequestControl(limit);
            PageResultResponseControl pageResponse;

            // Lets the searcher include all subdomains, does not recurse upwards.
            SearchOptionsControl soc = new SearchOptionsControl(SearchOption.PhantomRoot);

            bool skipPage;

            for (int index = 0; index < DCManager.domains.Count; index++)
            {
                skipPage = false;
                string domain = DCManager.domains[index];
                Configs.logger.Debug("Checking domain " + domain);

                LdapConnection conn = new LdapConnection(domain);
                conn.Bind(creds);


                Configs.logger.Debug(domain + ", " + Helper.GetBaseDN(domain) + ", " + filter);

                request = new SearchRequest(Helper.GetBaseDN(domain), filter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                request.Controls.Add(pageControl);
                request.Controls.Add(soc);

                while (skip > 0)
                {
                    Configs.logger.Debug("Skipping page");
                    // Send the request
                    response = conn.SendRequest(request) as SearchResponse;
                    // Check the response to ensure it supports it
                    if (response.Controls.Length != 1 || !(response.Controls[0] is PageResultResponseControl))
                    {
                        Configs.logger.Debug("Server cannot page result set");
                        throw new Exception("Server cannot page results.");
                    }

                    pageResponse = (PageResultResponseControl)response.Controls[0];

                    Configs.logger.Debug(String.Format("Skipping {0} entries.", response.Entries.Count));
                    // Only entries actually returned are subtracted, so a short page shifts the
                    // remaining skip correctly. The loop ends once the remaining offset falls
                    // below one page.
                    offset -= response.Entries.Count;
                    skip = (offset / limit);
                    leftover = offset % limit;
                    Configs.logger.Debug(String.Format("Skip: {0} and {1}", skip, leftover));


                    // Bail on domains being sparse, if the cookie gets 0'd and we didnt find enough records with more domains yet 
                    // to search.
                    if (pageResponse.Cookie.Length == 0)
                    {
                        // An empty cookie means this domain has no more pages. The rest of the
                        // offset carries on to the next domain.
                        skipPage = true;
                        break;
                    }


                    pageControl.Cookie = pageResponse.Cookie;
                }


                if (!skipPage)
                {

                    // Send the request
                    response = conn.SendRequest(request) as SearchResponse;

                    Configs.logger.Debug(String.Format("Entries: {0}", response.Entries.Count));
                    for (int idx = 0; idx < response.Entries.Count; idx++)
                    {
                        // leftover is decremented for each entry and only entries after it reaches
                        // zero are kept. It stays negative afterwards, so nothing further is
                        // dropped in later domains.
                        if (leftover-- <= 0)
                        {
                            // We have enough records
                            if (groups.Count == limit)
                                break;
                            propVals = new Dictionary<string, string>();
                            attributes = response.Entries[idx].Attributes;
                            

                            foreach (string property in _propertyList)
                            {
                                propVals[property] = GetAttribute(attributes, property);
                            }
                            groups.Add(propVals);


                        }
                    }

                    Configs.logger.Debug(String.Format("{0} entries in result", groups.Count));
                    // Stops querying further domains once the page is full. Otherwise the next
                    // domain fills the rest.
                    if (groups.Count == limit)
                    {
                        // We have enough records
                        break;
                    }

                }

            }


            return groups;
        }

        /// <summary>
        /// Returns the first value of an attribute as a string, with objectguid's binary value
        /// formatted as a GUID. A missing attribute throws.
        /// </summary>
        public string GetAttribute(SearchResultAttributeCollection attributes, string attributeName)
        {
            if (attributeName.Equals("objectguid"))
            {
                //convert guid to a string
                return new Guid((byte[])attributes[attributeName][0]).ToString();
            }
            else
            {
                return attributes[attributeName][0].ToString();
            }
        }

        /// <summary>
        /// A single search against the global catalog, using the same group filter as
        /// GetAllGroupsLDAP.
        /// </summary>
        public List<Dictionary<string, string>> GetAllGroupsGC(string searchString)
        {
            List<Dictionary<string, string>> groups = new List<Dictionary<string, string>>();
            DirectoryEntry de = null;
            SearchResultCollection src = null;

            try
            {

                de = ADSearcher.GetMainEntry("GC");
                string filter = "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(!(groupType:1.2.840.113556.1.4.803:=1))";
                if (!string.IsNullOrEmpty(searchString))
                {
                    filter += "(samaccountname=*" + EscapeFilterValue(searchString) + "*))";
                }
                else
                {
                    filter += ")";
                }
                src = ADSearcher.SearchDeForAllSorted(de, filter, _propertyList);

                foreach (SearchResult sr in src)
                {
                    groups.Add(ADSearcher.GetAllPropertiesFromSr(sr));
                }

            }
            finally
            {
                de?.Dispose();
                src?.Dispose();
            }

            return groups;
        }

        /// <summary>
        /// Returns the properties of the first domain that has the group, with lowercase keys. If
        /// no domain has it, an empty dictionary is returned.
        /// </summary>
        public Dictionary<string, string> GetGroup(string ldapGuid)
        {
            Dictionary<string, string> props = new Dictionary<string, string>();
            DirectoryEntry de = null;

            try
            {
                foreach (string domain in DCManager.domains)
                {
                    try
                    {
                        de = ADSearcher.GetSubdomainEntry("LDAP", domain);
                        SearchResult sr = null;
                        try
                        {
                            sr = ADSearcher.GetSrWithGuid(de, ldapGuid);
                            foreach (string propertyName in sr.Properties.PropertyNames)
                            {
                                string property = ADSearcher.GetPropertyFromSr(sr, propertyName);
                                // Add throws on a duplicate key. Two property names that differ
                                // only in case would fail here and be logged as "not found".
                                props.Add(propertyName.ToLower(), property);
                            }
                        }
                        catch(Exception e)
                        {
                            Configs.logger.Debug(e.ToString());
                            Configs.logger.Debug("Group not found on " + domain + ".");
                        }
                        
                    }
                    catch (Exception e)
                    {
                        if (!e.Message.Contains("404:Domain not found."))
                        {
                            throw;
                        }
                    }

                    if (props.Count > 0)
                    {
                        return props;
                    }
                }


            }
            finally
            {
                de?.Dispose();
            }

            return props;
        }

        public object GetUserUAC(string ldapGuid)
        {
            object returnValue = null;
            DirectoryEntry de = null;

            try
            {
                de = ADSearcher.GetEntryGuid("LDAP", ldapGuid);
                returnValue = de.Properties["useraccountcontrol"][0];

            }
            finally
            {
                de?.Dispose();
            }

            return returnValue;
        }

        public long GetUserLastLogon(string ldapGuid)
        {
            long lastLogon = 0;
            DirectoryEntry de = null;

            try
            {
                de = ADSearcher.GetEntryGuid("LDAP", ldapGuid);
                // lastLogon is a large-integer COM value; it is converted to a 64-bit FILETIME
                // tick count.
                lastLogon = Helper.ConvertADSLargeIntegerToInt64(de.Properties["lastlogon"][0]);
                Configs.logger.Debug(lastLogon.ToString());
            }
            finally
            {
                de?.Dispose();
            }

            return lastLogon;
        }
    }
}
