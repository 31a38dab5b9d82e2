using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace ADBusinessLogic
{
    /// <summary>
    /// Handles group lookups and transitive member listings; every public method answers through
    /// the given Sender and never lets an exception escape.
    /// </summary>
    class MembersController
    {
        /// <summary>
        /// Looks up a group by sAMAccountName and replies with its GUID, DN, sAMAccountName and
        /// domain-qualified CN; a lookup failure goes back through Helper.SendException.
        /// </summary>
        public static void GetGroup(string groupName, string domain, Sender sender)
        {
            try
            {
                Dictionary<string, string> groupProperties = getGroup(groupName, domain);
                //Send contents
                JObject jGroup = new JObject
                {
                    { "groupGuid", groupProperties["objectguid"] },
                    { "groupName", groupProperties["distinguishedname"] },
                    { "samAccountName", groupProperties["samaccountname"] },
                    { "qualifiedName", domain + "\\" + groupProperties["cn"] }
                };
                sender.Send("response", 200, jGroup);
            }
            catch (Exception e)
            {
				Helper.SendException(e, sender);
			}
        }

        /// <summary>
        /// Lists all users of a group, nested groups included, using the method code "adv", "mr",
        /// "am" or "protocols"; any other value falls back to configuration and then to manual
        /// recursion.
        /// </summary>
        public static void GetMembers(string groupName, string domain, string method, Sender sender)
        {
            // An empty name is refused with 400 before any directory bind is made.
            if (string.IsNullOrEmpty(groupName))
            {
                sender.Send("response", 400, "groupName must be provided.");
                return;
            }

            GroupSyncSender gss = new GroupSyncSender(sender);
            try
            {
                // Resolving the group first turns the sAMAccountName into the DN that every
                // strategy filters on, and a missing group fails here instead of inside a
                // strategy.
                string groupDN = getGroup(groupName, domain)["distinguishedname"];
                //Get group members based on method
                switch (method)
                {
                    case "adv":
                        GetMembersAdvancedQuery(groupDN, domain, gss);
                        break;
                    case "mr":
                        GetMembersManualRecursion(groupDN, domain, gss);
                        break;
                    case "am":
                        GetMembersAM(groupDN, domain, gss);
                        break;
                    case "protocols":
                        GetMembersProtocols(groupDN, domain, gss);
                        break;
                    default:
                        // Take default method from custom config
                        if (Configs.dorrivioConfig.methods != null && Configs.dorrivioConfig.methods.ContainsKey("getMembers"))
                        {
                            // The configured method replaces the unknown one so the check below
                            // can re-dispatch to it.
                            method = Configs.dorrivioConfig.methods["getMembers"];
                        }

                        // If not default, use its default method
                        if (new string[] { "am", "adv", "mr", "protocols" }.Any(m => m.Equals(method)))
                        {
                            // The recursive call receives a known method code, so it takes a case
                            // branch and cannot reach this default again; it sends its own reply,
                            // so this call returns without sending "done".
                            GetMembers(groupName, domain, method, sender);
                            return;
                        }
                        else
                        {
                            // An unknown code with no usable configured value uses manual
                            // recursion.
                            GetMembersManualRecursion(groupDN, domain, gss);
                        }
                        break;
                }
                // "done" is sent only once the chosen strategy has finished adding users to gss.
                sender.Send("done", 200, gss.Done());
            }
            catch (Exception e)
            {
				Helper.SendException(e, sender);
			}
            finally
            {
                // The finally block runs even after the recursive dispatch returns early, so the
                // gss built in this call is always disposed.
                gss?.Dispose();
            }
        }
        /// <summary>
        /// Get group by sAMAccountName
        /// </summary>
        /// <param name="groupName">groupName is the group's sAMAccountName</param>
        /// <returns>Group properties</returns>
        private static Dictionary<string, string> getGroup(string groupName, string domain)
        {
            // These keys are read by the callers; GetSelectedProperties also adds a "domain" key
            // derived from distinguishedname.
            string[] properties = { "objectguid", "distinguishedname", "samaccountname", "cn" };
            // The name is escaped so that characters such as '*' or ')' in a group name cannot
            // change the filter.
            string filter = "(&(objectCategory=group)(samaccountname=" + EscapeFilterValue(groupName) + "))";

            DirectorySearchCL dsCL = new DirectorySearchCL(domain, true);
            Dictionary<string, string> group = dsCL.GetOneObject(filter, properties);
            return group;
        }

        /// <summary>
        /// Escapes the LDAP filter metacharacters of RFC 4515 as backslash plus two hex digits, for
        /// example "a*b" becomes "a\2ab". Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    // The backslash case must stay, or an escape sequence in the input would pass
                    // through as if it were already escaped.
                    case '\\':
                        escaped.Append(@"\5c");
                        break;
                    case '*':
                        escaped.Append(@"\2a");
                        break;
                    case '(':
                        escaped.Append(@"\28");
                        break;
                    case ')':
                        escaped.Append(@"\29");
                        break;
                    case '\0':
                        escaped.Append(@"\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Depth-first walk over nested groups. groupDNs is shared across the recursion and holds
        /// every DN already entered, which stops cycles and repeated groups.
        /// </summary>
        private static void GetMembersManualRecursion(string groupDN, string domain, GroupSyncSender gss, HashSet<string> groupDNs = null)
        {
            if (string.IsNullOrEmpty(groupDN))
            {
                // The "404:" prefix carries the status code in the message text.
                throw new Exception("404:Group not found.");
            }

            if (groupDNs == null)
            {
                groupDNs = new HashSet<string>();
            }
            // The DN is recorded before its child groups are searched, so a group that contains
            // itself directly or through others is not entered again.
            groupDNs.Add(groupDN);
            string[] userProperties = new[] { "objectguid", "whenchanged" };
            string[] groupProperties = new[] { "distinguishedname" };
            List<string> groupDNsToSearch = new List<string>();

            DirectorySearchCL drCL = new DirectorySearchCL(domain, true);
            // Get Users
            string filter = "(&(objectCategory=user)(memberOf=" + EscapeFilterValue(groupDN) + "))";

            foreach (SearchResult user in drCL.SearchDeForAll(filter, userProperties))
            {
                string userGuid = DirectorySearchCL.GetProperty(user, "objectguid");
                string whenChanged = DirectorySearchCL.GetProperty(user, "whenchanged");
                gss.AddUser(userGuid, whenChanged);
            }

            // Get nested groups
            filter = "(&(objectCategory=group)(memberOf=" + EscapeFilterValue(groupDN) + ")(groupType:1.2.840.113556.1.4.803:=2147483648))";

            foreach (SearchResult group in drCL.SearchDeForAll(filter, groupProperties))
            {
                string groupDistinguishedName = DirectorySearchCL.GetProperty(group, "distinguishedname");
                // Children are collected first and searched afterwards, so the search results are
                // fully read before recursion starts.
                if (!groupDNs.Contains(groupDistinguishedName))
                {
                    groupDNsToSearch.Add(groupDistinguishedName);
                }
            }

            // A user reached through several nested groups is passed to gss.AddUser once per
            // group.
            foreach (string dn in groupDNsToSearch)
            {
                GetMembersManualRecursion(dn, domain, gss, groupDNs);
            }
        }

        /// <summary>
        /// Advanced query method requires the use of OID 1.2.840.113556.1.4.1941 options
        /// with a filter of memberOf:1.2.840.113556.1.4.1941:=THEDNOFTHEGROUP
        /// </summary>
        /// <param name="gss">sender response object</param>
        private static void GetMembersAdvancedQuery(string groupDN, string domain, GroupSyncSender gss)
        {
            // The transitive matching rule lets the server expand nested membership, so a single
            // query replaces the recursion.
            string filter = "(&(objectCategory=user)(memberOf:1.2.840.113556.1.4.1941:=" + EscapeFilterValue(groupDN) + "))";
            string[] properties = new[] { "objectguid", "whenchanged" };

            DirectorySearchCL dsCL = new DirectorySearchCL(domain, true);

            foreach (SearchResult user in dsCL.SearchDeForAll(filter, properties))
            {
                string userGUID = DirectorySearchCL.GetProperty(user, "objectguid");
                string whenChanged = DirectorySearchCL.GetProperty(user, "whenchanged");

                gss.AddUser(userGUID, whenChanged);
            }
        }

        /// <summary>
        /// System.DirectoryServices.AccountManagement class
        /// </summary>
        /// <param name="gss">sender response object</param>
        private static void GetMembersAM(string groupDN, string domain, GroupSyncSender gss)
        {
            try
            {
                UserPrincipalCL uPCL = new UserPrincipalCL(domain, true);
                PrincipalContext ctx = uPCL.oUserPrincipal.Context;

                GroupPrincipal group = GroupPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, groupDN);

                // The true argument expands nested groups.
                var users = group.GetMembers(true);
                
                foreach (Principal user in users)
                {
                    using (var de = user.GetUnderlyingObject() as DirectoryEntry)
                    {
                        gss.AddUser(user.Guid.ToString(), DirectorySearchCL.GetProperty(de, "whenChanged"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception except the group sync timeout is logged and swallowed, so a
                // partial member list can still end with "done".
                Configs.logger.Debug(ex.ToString());
                if (ex.Message.Equals("Group sync timed out"))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Recursion over raw LDAP with paged searches; visitedGroupDNs prevents a
        /// group from being walked twice.
        /// </summary>
        private static void GetMembersProtocols(string groupDN, string domain, GroupSyncSender gss, HashSet<string> visitedGroupDNs = null)
        {
            if (visitedGroupDNs == null)
            {
                visitedGroupDNs = new HashSet<string>();
            }

            DirectoryEntry groupEntry = null;

            DateTime date;

            string baseDN = null;
            // The search base is derived from the group's DN by Helper.GetOUPath, so only that
            // subtree is searched.
            baseDN = Helper.GetOUPath(groupDN);

            using LdapConnection ldapCon = new LdapConnection(domain);
            NetworkCredential netCred = new NetworkCredential(
                Configs.dorrivioConfig.ldapUser, 
                Configs.dorrivioConfig.ldapPass, 
                Configs.dorrivioConfig.ldapDomain);
            ldapCon.Credential = netCred;

            SearchResponse response;
            DirectoryAttribute objectGuidAttr, whenChangedAttr;
            string whenChanged;
            // whenChanged uses the directory GeneralizedTime form, for example
            // "20240101120000.0Z".
            string format = "yyyyMMddHHmmss.f'Z'";

            try
            {
                // Get users in this group
                string filter = "(&(objectCategory=user)(memberOf=" + EscapeFilterValue(groupDN) + "))";

                // Asks for pages of 100 entries; the server returns a cookie until the last page.
                PageResultRequestControl pageControl = new PageResultRequestControl(100);
                PageResultResponseControl responseControl;
                SearchOptionsControl search = new SearchOptionsControl(SearchOption.DomainScope);

                Configs.logger.Debug(baseDN + ", " + filter);

                SearchRequest request = new SearchRequest(baseDN, filter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                request.Controls.Add(pageControl);
                request.Controls.Add(search);

                do
                {
                    response = ldapCon.SendRequest(request) as SearchResponse;

                    // validate the response and cookie from the server.
                    if (response.Controls.Length != 1 || (!(response.Controls[0] is PageResultResponseControl)))
                    {
                        Configs.logger.Debug("Server cannot page result set");
                        return;
                    }

                    Configs.logger.Debug(string.Format("{0} entries", response.Entries.Count));
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        SearchResultAttributeCollection collection = entry.Attributes;

                        objectGuidAttr = collection["objectguid"];
                        whenChangedAttr = collection["whenchanged"];

                        // An unparsable timestamp leaves whenChanged empty and the user is still
                        // added.
                        whenChanged = string.Empty;
                        try
                        {
                            // ParseExact with format 'Z' and CurrentCulture yields a value the
                            // code does not convert between time zones.
                            date = DateTime.ParseExact(whenChangedAttr[0].ToString(), format, CultureInfo.CurrentCulture);
                            whenChanged = date.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch (Exception)
                        {
                            Configs.logger.Debug("Failed to change date time");
                        }

                        // objectGuid arrives as 16 raw bytes, and the Guid constructor gives the
                        // usual string form.
                        gss.AddUser(new Guid((byte[])objectGuidAttr[0]).ToString(), whenChanged);
                    }

                    responseControl = (PageResultResponseControl)response.Controls[0];
                    Configs.logger.Debug(responseControl.TotalCount.ToString() + " estimated total");

                    // retrieves the cookie to query the remaining data
                    if (responseControl.Cookie.Length == 0)
                    {
                        break;
                    }

                    pageControl.Cookie = responseControl.Cookie;
                } while (responseControl.Cookie.Length != 0);

                // Get nested groups
                visitedGroupDNs.Add(groupDN);
                // This group filter has no groupType restriction, unlike the manual recursion
                // filter.
                filter = "(&(objectCategory=group)(memberOf=" + EscapeFilterValue(groupDN) + "))";

                pageControl = new PageResultRequestControl(100);
                search = new SearchOptionsControl(SearchOption.DomainScope);

                request = new SearchRequest(baseDN, filter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                request.Controls.Add(pageControl);
                request.Controls.Add(search);
                do
                {
                    response = (SearchResponse)ldapCon.SendRequest(request);

                    // validate the response and cookie from the server.
                    if (response.Controls.Length != 1 || (!(response.Controls[0] is PageResultResponseControl)))
                    {
                        Configs.logger.Debug("Server cannot page result set");
                        return;
                    }

                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        SearchResultAttributeCollection collection = entry.Attributes;

                        objectGuidAttr = collection["distinguishedname"];
                        string groupDistinguishedName = objectGuidAttr[0].ToString();

                        if (!visitedGroupDNs.Contains(groupDistinguishedName))
                        {
                            // Recursion happens while this page is still being read, and each
                            // level opens its own LdapConnection.
                            GetMembersProtocols(groupDistinguishedName, domain, gss, visitedGroupDNs);
                        }
                    }

                    responseControl = (PageResultResponseControl)response.Controls[0];

                    // retrieves the cookie to query the remaining data
                    if (responseControl.Cookie.Length == 0)
                    {
                        break;
                    }

                    pageControl.Cookie = responseControl.Cookie;
                } while (responseControl.Cookie.Length != 0);
            }
            catch (Exception e)
            {
                // Errors other than the group sync timeout are only logged, so the caller still
                // sends "done" with whatever users were collected.
                Configs.logger.Debug(e.ToString());
                if (e.Message.Equals("Group sync timed out"))
                {
                    throw;
                }
            }
            finally
            {
                groupEntry?.Dispose();
            }
        }
    }
}
