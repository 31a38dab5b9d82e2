/*
 * Answers directory requests about one group: its identity record, or the users reachable through
 * its nested groups, streamed through a chunked sender. Every request first resolves the group by
 * sAMAccountName with getGroup, then a method string picks one of five strategies: a single
 * transitive search, a manual walk of nested security groups, AccountManagement principals, paged
 * System.DirectoryServices.Protocols searches, or a MySQL lookup. When the SQL lookup yields
 * nothing, a configured or manual directory strategy takes over. The plain entry point sends
 * (objectGuid, whenChanged) pairs, and the "3" entry point sends each GUID with a JSON object
 * holding whenChanged and accountEnabled. Strategy failures either mark the stream partial or
 * reach the entry point, which cancels the stream and reports the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using MySql.Data.MySqlClient;
using System.Net;
using ADBusinessLogic.Searchers;
using System.DirectoryServices.Protocols;
using SearchOption = System.DirectoryServices.Protocols.SearchOption;
using ADBusinessLogic.Library;
using RPCServer.Library;
using GarriLor.Library;
using Newtonsoft.Json.Linq;

namespace ADBusinessLogic.Controllers
{
    /// <summary>
    /// All members are static and the class keeps no fields, so each request builds its own
    /// searchers, connections and ChunkSender, and nothing is shared between requests.
    /// </summary>
    class MembersController
    {
        /// <summary>
        /// Replies 200 with four attributes of the group found by getGroup. qualifiedName joins the
        /// domain and cn with a backslash, so domain "CORP" and cn "Sales" give "CORP\Sales". If
        /// the returned dictionary lacks one of the keys, the indexer throws KeyNotFoundException,
        /// and that failure, like any other, goes to Helper.SendException instead of the 200 reply.
        /// </summary>
        public static void GetGroup(string groupName, string domain, Sender sender)
        {
            try
            {
                Dictionary<string, string> group = getGroup(groupName, domain);

                JObject groupJson = new JObject();
                groupJson.Add("groupGuid", group["objectguid"]);
                groupJson.Add("groupName", group["distinguishedname"]);
                groupJson.Add("samAccountName", group["samaccountname"]);
                groupJson.Add("qualifiedName", domain + "\\" + group["cn"]);

                sender.Send("response", 200, groupJson);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// chunkTime and chunkSize configure the ChunkSender, and failOnPartial is handed to it
        /// only at the end. An empty or null groupName is answered with 400 before any sender
        /// exists, so nothing needs cancelling on that path.
        /// </summary>
        public static void GetMembers(string groupName, string domain, string method, Sender sender, int chunkTime = 2000, int chunkSize = 1000, bool failOnPartial = false)
        {
            if (string.IsNullOrEmpty(groupName))
            {
                sender.Send("response", 400, "groupName must be provided.");
                return;
            }

            // Created before the try so the catch can cancel the same sender the strategies have
            // been feeding.
            ChunkSender_v2_KVP<string, string> cs = new ChunkSender_v2_KVP<string, string>(chunkTime, chunkSize, sender);
            try
            {
                // Runs for every method, including "sql", which itself only uses groupName, so a
                // group that getGroup cannot resolve fails here before the database is consulted.
                Dictionary<string, string> group = getGroup(groupName, domain);
                string groupDN = group["distinguishedname"];

                switch (method)
                {
                    case "adv":
                        GetMembersAdvancedQuery(groupDN, domain, cs);
                        break;
                    case "mr":
                        GetMembersManualRecursion(groupDN, domain, cs);
                        break;
                    case "am":
                        GetMembersAM(groupDN, domain, cs);
                        break;
                    case "protocols":
                        GetMembersProtocols(groupDN, domain, cs);
                        break;
                    // Zero records, whether the query returned normally or threw, jumps to the
                    // default branch. If it threw after at least one record was added, the
                    // exception is rethrown, so the outer catch cancels the stream rather than
                    // adding a second strategy's records to it.
                    case "sql":
                        try
                        {
                            GetMembersSQL(groupName, domain, cs);

                            if (cs.TotalRecords == 0)
                            {
                                goto default;
                            }
                            break;
                        }
                        catch
                        {
                            if (cs.TotalRecords == 0)
                            {
                                goto default;
                            }
                            throw;
                        }
                    // Reached for an unrecognised method or an empty SQL result. A configured
                    // "getMembers" method replaces the requested one. If it names one of the four
                    // directory strategies, the current sender is cancelled and the whole request
                    // restarts with a fresh sender. That restart hits its own case and cannot
                    // return here. Example: "sql" gives 0 rows and the config says "adv", so cs is
                    // cancelled and GetMembers runs again with "adv". With no config entry, or a
                    // configured "sql" or unknown name, manual recursion fills the existing
                    // sender.
                    default:
                        if (Configs.dorrivioConfig.Methods != null && Configs.dorrivioConfig.Methods.ContainsKey("getMembers") == true)
                        {
                            method = Configs.dorrivioConfig.Methods["getMembers"];
                        }

                        if (new string[] { "am", "adv", "mr", "protocols" }.Any((m) => m.Equals(method)))
                        {
                            cs.Cancel();
                            GetMembers(groupName, domain, method, sender, chunkTime, chunkSize, failOnPartial);
                            // The restarted call closes its own sender, so this call must not
                            // reach DoneWithPartialStatus with the cancelled one.
                            return;
                        } else {
                            GetMembersManualRecursion(groupDN, domain, cs);
                        }
                        break;
                }

                // Reached after a strategy finished normally or marked the stream partial, and
                // failOnPartial tells the sender how a partial stream is closed.
                cs.DoneWithPartialStatus(failOnPartial);
            }
            catch (Exception ex)
            {
                // The stream is cancelled before the error is sent, so records already queued are
                // not completed as a successful result.
                cs.Cancel();
                Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// Uses the same dispatch, SQL fallback and configured-method restart as GetMembers, but
        /// each record maps a member GUID to a JObject with whenChanged and accountEnabled strings.
        /// The restart path re-enters GetMembers3, not GetMembers.
        /// </summary>
        public static void GetMembers3(string groupName, string domain, string method, Sender sender, int chunkTime = 2000, int chunkSize = 1000, bool failOnPartial = false)
        {
            if (string.IsNullOrEmpty(groupName))
            {
                sender.Send("response", 400, "groupName must be provided.");
                return;
            }

            ChunkSender_v2_KVP<string, object> cs = new ChunkSender_v2_KVP<string, object>(chunkTime, chunkSize, sender);
            try
            {
                Dictionary<string, string> group = getGroup(groupName, domain);
                string groupDN = group["distinguishedname"];

                switch (method)
                {
                    case "adv":
                        GetMembersAdvancedQuery3(groupDN, domain, cs);
                        break;
                    case "mr":
                        GetMembersManualRecursion3(groupDN, domain, cs);
                        break;
                    case "am":
                        GetMembersAM3(groupDN, domain, cs);
                        break;
                    case "protocols":
                        GetMembersProtocols3(groupDN, domain, cs);
                        break;
                    case "sql":
                        try
                        {
                            GetMembersSQL3(groupName, domain, cs);

                            if (cs.TotalRecords == 0)
                            {
                                goto default;
                            }
                            break;
                        }
                        catch
                        {
                            if (cs.TotalRecords == 0)
                            {
                                goto default;
                            }
                            throw;
                        }
                    default:
                        if (Configs.dorrivioConfig.Methods != null && Configs.dorrivioConfig.Methods.ContainsKey("getMembers") == true)
                        {
                            method = Configs.dorrivioConfig.Methods["getMembers"];
                        }

                        if (new string[] { "am", "adv", "mr", "protocols" }.Any((m) => m.Equals(method)))
                        {
                            cs.Cancel();
                            GetMembers3(groupName, domain, method, sender, chunkTime, chunkSize, failOnPartial);
                            return;
                        }
                        else
                        {
                            GetMembersManualRecursion3(groupDN, domain, cs);
                        }
                        break;
                }

                cs.DoneWithPartialStatus(failOnPartial);
            }
            catch (Exception ex)
            {
                cs.Cancel();
                Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// The lower-case attribute names here are the keys that GetGroup and both GetMembers entry
        /// points read from the returned dictionary.
        /// </summary>
        private static Dictionary<string, string> getGroup(string groupName, string domain)
        {
            string[] memberOfProperties = new string[] { "objectguid", "distinguishedname", "samaccountname", "cn" };
            string filter = LdapFilter.GroupBySamAccountName(groupName);
            DirectorySearchCL ds = new DirectorySearchCL(domain);
            return ds.GetOneObject(filter, memberOfProperties);
        }

        /// <summary>
        /// Depth-first walk from the group through its nested security groups. groupDNs is the
        /// visited set shared by the whole walk, created on the outermost call and passed down by
        /// reference.
        /// </summary>
        private static void GetMembersManualRecursion(string groupDN, string domain, ChunkSender_v2_KVP<string, string> cs, HashSet<string> groupDNs = null)
        {
            // An empty DN throws to the entry point's catch, which reports it through
            // Helper.SendException, instead of marking the stream partial as the AM and protocols
            // strategies do.
            if (string.IsNullOrEmpty(groupDN))
            {
                {
                    throw new Exception("404:Group not found.");
                }
            }

            if (groupDNs == null)
            {
                groupDNs = new HashSet<string>();
            }

            string[] properties = new string[] { "objectguid", "whenchanged" };
            string[] groupProperties = new string[] { "distinguishedname" };
            List<string> childGroups = new List<string>();

            DirectorySearchCL ds = new DirectorySearchCL(domain);

            string filter = LdapFilter.MemberUsers(groupDN);
            // Each group's users are searched at most once, so a group reached by two paths, or a
            // cycle back to an ancestor, returns here. The group is recorded before its searches
            // run.
            if (groupDNs.Contains(groupDN))
            {
                return;
            }
            groupDNs.Add(groupDN);

            // Only direct user members of this one group are added here. No set of user GUIDs is
            // kept, so a user who belongs to two nested groups is passed to AddRecord once for
            // each group.
            foreach (SearchResult sr in ds.SearchDeForAll(filter, properties))
            {
                string objectGuid = DirectorySearchCL.GetProperty(sr, "objectguid");
                string whenChanged = DirectorySearchCL.GetProperty(sr, "whenchanged");
                cs.AddRecord(new KeyValuePair<string, string>(objectGuid, whenChanged));
            }

            // Child DNs are collected fully before any recursion, so this search's enumeration
            // ends before nested searches open. They are filtered by the visited set at collection
            // time, and the recursive call checks again because a sibling's subtree may visit one
            // of them first.
            filter = LdapFilter.MemberSecurityGroups(groupDN);
            foreach (SearchResult sr in ds.SearchDeForAll(filter, groupProperties))
            {
                string childDN = DirectorySearchCL.GetProperty(sr, "distinguishedname");
                if (!groupDNs.Contains(childDN))
                {
                    childGroups.Add(childDN);
                }
            }

            foreach (string childDN in childGroups)
            {
                GetMembersManualRecursion(childDN, domain, cs, groupDNs);
            }
        }

        /// <summary>
        /// One search with the filter from MemberUsersTransitive, with no recursion or visited set
        /// here, so any nesting is left to that filter and the server. Unlike manual recursion, an
        /// empty DN is not checked first.
        /// </summary>
        private static void GetMembersAdvancedQuery(string groupDN, string domain, ChunkSender_v2_KVP<string, string> cs)
        {
            string filter = LdapFilter.MemberUsersTransitive(groupDN);
            string[] properties = new string[] { "objectguid", "whenchanged" };
            DirectorySearchCL ds = new DirectorySearchCL(domain);
            foreach (SearchResult sr in ds.SearchDeForAll(filter, properties))
            {
                string objectGuid = DirectorySearchCL.GetProperty(sr, "objectguid");
                string whenChanged = DirectorySearchCL.GetProperty(sr, "whenchanged");
                cs.AddRecord(new KeyValuePair<string, string>(objectGuid, whenChanged));
            }
        }

        /// <summary>
        /// Finds the group principal by DN through the context of a UserPrincipalCL, then lists
        /// members with GetMembers(true), the recursive form. Each key is the principal's Guid as a
        /// string, and whenChanged is read from the underlying DirectoryEntry.
        /// </summary>
        private static void GetMembersAM(string groupDN, string domain, ChunkSender_v2_KVP<string, string> cs)
        {

            PrincipalContext domainCtx = null;
            GroupPrincipal grp = null;
            PrincipalSearchResult<Principal> members = null;

            try
            {
                UserPrincipalCL userPrincipal =  new UserPrincipalCL(domain);
                domainCtx = userPrincipal.oUserPrincipal.Context;
                grp = GroupPrincipal.FindByIdentity(domainCtx, IdentityType.DistinguishedName, groupDN);

                // A group missing here marks the stream partial instead of throwing, so the entry
                // point still closes the stream normally.
                if (grp is null)
                {
                    cs.MarkPartial($"GetMembersAM: group {groupDN} not found in domain {domain}");
                    return;
                }

                members = grp.GetMembers(true);

                foreach (Principal p in members)
                {
                    using (DirectoryEntry user = p.GetUnderlyingObject() as DirectoryEntry)
                    {
                        // p.Guid is a nullable Guid, and a null value turns into an empty-string
                        // key.
                        cs.AddRecord(new KeyValuePair<string, string>(p.Guid.ToString(), DirectorySearchCL.GetProperty(user, "whenChanged")));
                    }
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                // Only the "Group sync timed out" message escapes, which reaches GetMembers and
                // cancels the stream. Every other exception keeps the records already added and
                // marks the stream partial.
                if (ex.Message.Equals("Group sync timed out"))
                {
                    throw;
                }
                cs.MarkPartial($"GetMembersAM: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Disposed in reverse order of acquisition. This includes the context taken from
                // UserPrincipalCL, so that context is finished after this method.
                members?.Dispose();
                grp?.Dispose();
                domainCtx?.Dispose();
            }
        }

        /// <summary>
        /// Works in two phases per group, all within the same subtree search base, the OU path from
        /// Helper.GetOUPath: paged user search, then paged nested-group search with a recursive
        /// call per unvisited child. Each call opens its own connection. The using declaration
        /// keeps it open until the method returns, so a nesting depth of n holds n connections at
        /// once.
        /// </summary>
        private static void GetMembersProtocols(string groupDN, string domain, ChunkSender_v2_KVP<string, string> cs, HashSet<string> visitedGroupDNs = null)
        {
            if (visitedGroupDNs == null) visitedGroupDNs = new HashSet<string>();

            DirectoryEntry domainEntry = null;
            DateTime writeTime;
            string ouPath = null;

            ouPath = Helper.GetOUPath(groupDN);
            using LdapConnection ldap = new LdapConnection(domain);
            ldap.SessionOptions.ProtocolVersion = 3; // the controls below need LDAPv3 (libldap on Linux starts at v2)
            // Binds with the configured LDAP account, domain and password rather than the process
            // identity.
            NetworkCredential credential = new NetworkCredential(Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, Configs.dorrivioConfig.LdapDomain);

            ldap.Credential = credential;

            SearchResponse results;
            DirectoryAttribute guid;
            DirectoryAttribute whenchanged;
            string whenChanged;

            // Expects fourteen digits, a dot, one fraction digit and a literal Z, and the value is
            // rewritten as "yyyy-MM-dd HH:mm:ss".
            string formatting = "yyyyMMddHHmmss.f'Z'";

            try
            {
                string ldapFilter = LdapFilter.MemberUsers(groupDN);
                // Asks for pages of 100. With that size, 250 matching users come back as pages of
                // 100, 100 and 50, and the last page's empty cookie ends the loop.
                var pageRequest = new PageResultRequestControl(100);
                PageResultResponseControl pageResponse;
                var searchOptions = new SearchOptionsControl(SearchOption.DomainScope); // do not chase referrals across domains

                Configs.logger.Debug($"{ouPath}, {ldapFilter}");
                var request = new SearchRequest(ouPath, ldapFilter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                request.Controls.Add(pageRequest);
                request.Controls.Add(searchOptions);

                while (true)
                {
                    results = ldap.SendRequest(request) as SearchResponse;
                    // Paging requires the server to answer with exactly one control, a page
                    // response. Otherwise the stream is marked partial and the method returns,
                    // which also skips this group's nested-group phase while keeping the records
                    // already added.
                    if (results.Controls.Length != 1 || !(results.Controls[0] is PageResultResponseControl))
                    {
                        Configs.logger.Debug("Server cannot page result set");
                        cs.MarkPartial($"GetMembersProtocols: server cannot page user result set for {groupDN}; enumeration aborted mid-collection");
                        return;
                    }
                    Configs.logger.Debug($"{results.Entries.Count} entries");
                    foreach (SearchResultEntry entry in results.Entries)
                    {
                        SearchResultAttributeCollection attributes = entry.Attributes;
                        guid = attributes["objectguid"];
                        whenchanged = attributes["whenchanged"];
                        whenChanged = string.Empty;

                        try
                        {
                            // A value that does not match the pattern leaves whenChanged empty,
                            // and the member is still added.
                            writeTime = DateTime.ParseExact(whenchanged[0].ToString(), formatting, System.Globalization.CultureInfo.CurrentCulture);
                            whenChanged = writeTime.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch (Exception e)
                        {
                            Configs.logger.Debug("Failed to change date time");
                        }

                        // objectguid is read as bytes (the indexer gives a string when they happen to be UTF-8). The Guid
                        // constructor needs exactly 16 of them and gives the same string form used by the other strategies.
                        cs.AddRecord(new KeyValuePair<string, string>((new Guid((byte[])guid.GetValues(typeof(byte[]))[0])).ToString(), whenChanged));

                    }

                    // An empty cookie marks the last page. Otherwise the cookie is copied into the
                    // same control on the same request, so the next SendRequest continues from
                    // there.
                    pageResponse = (PageResultResponseControl)results.Controls[0];
                    Configs.logger.Debug(pageResponse.TotalCount.ToString() + " estimated total");
                    if (pageResponse.Cookie.Length == 0)
                        break;
                    pageRequest.Cookie = pageResponse.Cookie;
                }

                // The group is recorded only
                // after its users are sent and before nested groups are searched, so a cycle back
                // to it stops at the Contains check.
                visitedGroupDNs.Add(groupDN);
                // A fresh page control is needed because the old one still holds the last
                // non-empty cookie from the user phase, which would not start the group search at
                // its first page.
                ldapFilter = LdapFilter.MemberGroups(groupDN);
                pageRequest = new PageResultRequestControl(100);
                searchOptions = new SearchOptionsControl(SearchOption.DomainScope); // do not chase referrals across domains
                request = new SearchRequest(ouPath, ldapFilter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                request.Controls.Add(pageRequest);
                request.Controls.Add(searchOptions);

                do
                {
                    results = (SearchResponse)ldap.SendRequest(request);

                    if (results.Controls.Length != 1 || !(results.Controls[0] is PageResultResponseControl))
                    {
                        Configs.logger.Debug("Server cannot page result set");
                        cs.MarkPartial($"GetMembersProtocols: server cannot page nested-group result set for {groupDN}; enumeration aborted mid-collection");
                        return;
                    }
                    foreach (SearchResultEntry entry in results.Entries)
                    {
                        SearchResultAttributeCollection attributes = entry.Attributes;

                        // For nested groups, the first value of the distinguishedname attribute is
                        // taken as the child group's DN.
                        guid = attributes["distinguishedname"];

                        string childDN = guid[0].ToString();
                        if (!visitedGroupDNs.Contains(childDN))
                        {
                            // Recursion runs while this page is being iterated. The child uses its
                            // own connection, so this connection's paging state is untouched.
                            GetMembersProtocols(childDN, domain, cs, visitedGroupDNs);
                        }
                    }

                    pageResponse = (PageResultResponseControl)results.Controls[0];
                    if (pageResponse.Cookie.Length == 0)
                        break;
                    pageRequest.Cookie = pageResponse.Cookie;
                }
                while (pageResponse.Cookie.Length != 0);

            }
            catch (Exception e)
            {
                // Exceptions inside a nested call's try are caught in that call, so the parent
                // goes on with its remaining children. Exceptions raised before that try, as in
                // GetOUPath or connection setup, land here and end this group's loop.
                Configs.logger.Debug(e.ToString());
                cs.MarkPartial($"GetMembersProtocols: {e.GetType().Name}: {e.Message}");
            }
            finally
            {
                domainEntry?.Dispose();
            }
        }
        /// <summary>
        /// Reads rows from the command built by DBConnector.GetGroups: column 0 becomes the key and
        /// column 1 the whenChanged value. Failures are logged and rethrown, so GetMembers can
        /// choose a fallback from cs.TotalRecords.
        /// </summary>
        private static void GetMembersSQL(string groupName, string domain, ChunkSender_v2_KVP<string, string> cs)
        {
            MySqlCommand query = null;
            try
            {
                query = DBConnector.GetGroups(new Dictionary<string, string> { { "groupName", groupName }, { "domain", domain } });

                MySqlDataReader reader = query.ExecuteReader();

                while (reader.Read())
                {
                    Configs.logger.Debug("Trace MembersController.GetMembersSQL.reader.GetString(0) :" + reader.GetString(0)) ;
                    cs.AddRecord(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
                }
                reader.Dispose();
                Configs.logger.Debug("Trace MembersController.GetMembersSQL.cs.TotalRecordsSent :" + cs.TotalRecords.ToString());
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                throw;
            }
            finally
            {
                // The connection is closed whether or not reading succeeded. When GetGroups itself
                // threw, query is still null and this step is skipped.
                query?.Connection.Close();
            }
        }

        /// <summary>
        /// Same lookup, recursive listing, error handling and disposal as GetMembersAM, but each
        /// value is a JObject.
        /// </summary>
        private static void GetMembersAM3(string groupDN, string domain, ChunkSender_v2_KVP<string, object> cs)
        {

            PrincipalContext domainCtx = null;
            GroupPrincipal grp = null;
            PrincipalSearchResult<Principal> members = null;

            try
            {
                UserPrincipalCL userPrincipal = new UserPrincipalCL(domain);
                domainCtx = userPrincipal.oUserPrincipal.Context;
                grp = GroupPrincipal.FindByIdentity(domainCtx, IdentityType.DistinguishedName, groupDN);

                if (grp is null)
                {
                    cs.MarkPartial($"GetMembersAM3: group {groupDN} not found in domain {domain}");
                    return;
                }

                members = grp.GetMembers(true);

                foreach (Principal p in members)
                {
                    using (DirectoryEntry user = p.GetUnderlyingObject() as DirectoryEntry)
                    {
                        JObject memberJson = new JObject();

                        memberJson.Add("whenChanged", DirectorySearchCL.GetProperty(user, "whenChanged"));
                        // accountEnabled is null in the JSON for principals that are not
                        // AuthenticablePrincipal. For one whose Enabled is null, the nullable's
                        // ToString gives an empty string, otherwise "True" or "False".
                        memberJson.Add("accountEnabled", (p as AuthenticablePrincipal)?.Enabled.ToString());

                        cs.AddRecord(new KeyValuePair<string, object>(p.Guid.ToString(), memberJson));
                    }
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                if (ex.Message.Equals("Group sync timed out"))
                {
                    throw;
                }
                cs.MarkPartial($"GetMembersAM3: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                members?.Dispose();
                grp?.Dispose();
                domainCtx?.Dispose();
            }
        }

        /// <summary>
        /// Same single transitive search as GetMembersAdvancedQuery, also requesting
        /// userAccountControl to derive accountEnabled.
        /// </summary>
        private static void GetMembersAdvancedQuery3(string groupDN, string domain, ChunkSender_v2_KVP<string, object> cs)
        {
            string filter = LdapFilter.MemberUsersTransitive(groupDN);
            string[] properties = new string[] { "objectguid", "whenchanged", "userAccountControl" };
            DirectorySearchCL ds = new DirectorySearchCL(domain);
            foreach (SearchResult sr in ds.SearchDeForAll(filter, properties))
            {
                string objectGuid = DirectorySearchCL.GetProperty(sr, "objectguid");
                // Bit 0x0002 of userAccountControl is the Active Directory account-disabled flag.
                // For example, 514 is 512 plus 2, so the flag is set and accountEnabled is false,
                // while 512 gives true.
                bool accountEnabled = !Convert.ToBoolean(Convert.ToInt32(DirectorySearchCL.GetProperty(sr, "userAccountControl")) & 0x0002);

                JObject memberJson = new JObject();
                memberJson.Add("whenChanged", DirectorySearchCL.GetProperty(sr, "whenchanged"));
                memberJson.Add("accountEnabled", accountEnabled.ToString());

                cs.AddRecord(new KeyValuePair<string, object>(objectGuid, memberJson));
            }
        }

        /// <summary>
        /// Same walk, visited-set handling and ordering as GetMembersManualRecursion, but each user
        /// becomes a JObject with whenChanged and accountEnabled.
        /// </summary>
        private static void GetMembersManualRecursion3(string groupDN, string domain, ChunkSender_v2_KVP<string, object> cs, HashSet<string> groupDNs = null)
        {
            if (string.IsNullOrEmpty(groupDN))
            {
                {
                    throw new Exception("404:Group not found.");
                }
            }

            if (groupDNs == null)
            {
                groupDNs = new HashSet<string>();
            }

            string[] properties = new string[] { "objectguid", "whenchanged", "userAccountControl" };
            string[] groupProperties = new string[] { "distinguishedname" };
            List<string> childGroups = new List<string>();

            DirectorySearchCL ds = new DirectorySearchCL(domain);

            string filter = LdapFilter.MemberUsers(groupDN);
            if (groupDNs.Contains(groupDN))
            {
                return;
            }
            groupDNs.Add(groupDN);

            foreach (SearchResult sr in ds.SearchDeForAll(filter, properties))
            {
                string objectGuid = DirectorySearchCL.GetProperty(sr, "objectguid");
                bool accountEnabled = !Convert.ToBoolean(Convert.ToInt32(DirectorySearchCL.GetProperty(sr, "userAccountControl")) & 0x0002);

                JObject memberJson = new JObject();
                memberJson.Add("whenChanged", DirectorySearchCL.GetProperty(sr, "whenchanged"));
                memberJson.Add("accountEnabled", accountEnabled.ToString());

                cs.AddRecord(new KeyValuePair<string, object>(objectGuid, memberJson));
            }

            filter = LdapFilter.MemberSecurityGroups(groupDN);
            foreach (SearchResult sr in ds.SearchDeForAll(filter, groupProperties))
            {
                string childDN = DirectorySearchCL.GetProperty(sr, "distinguishedname");
                if (!groupDNs.Contains(childDN))
                {
                    childGroups.Add(childDN);
                }
            }

            foreach (string childDN in childGroups)
            {
                GetMembersManualRecursion3(childDN, domain, cs, groupDNs);
            }
        }

        /// <summary>
        /// Same two-phase paged walk and connection-per-level behaviour as GetMembersProtocols,
        /// also reading userAccountControl for accountEnabled.
        /// </summary>
        private static void GetMembersProtocols3(string groupDN, string domain, ChunkSender_v2_KVP<string, object> cs, HashSet<string> visitedGroupDNs = null)
        {
            if (visitedGroupDNs == null) visitedGroupDNs = new HashSet<string>();

            DirectoryEntry domainEntry = null;
            DateTime writeTime;
            string ouPath = null;


            ouPath = Helper.GetOUPath(groupDN);
            using LdapConnection ldap = new LdapConnection(domain);
            ldap.SessionOptions.ProtocolVersion = 3; // the controls below need LDAPv3 (libldap on Linux starts at v2)
            NetworkCredential credential = new NetworkCredential(Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, Configs.dorrivioConfig.LdapDomain);

            ldap.Credential = credential;

            SearchResponse results;
            DirectoryAttribute guid;
            DirectoryAttribute whenchanged;
            string whenChanged;

            string formatting = "yyyyMMddHHmmss.f'Z'";
            try
            {
                string ldapFilter = LdapFilter.MemberUsers(groupDN);
                var pageRequest = new PageResultRequestControl(100);
                PageResultResponseControl pageResponse;

                // ignoring referrals in order not to timeout
                var searchOptions = new SearchOptionsControl(SearchOption.DomainScope);

                Configs.logger.Debug($"{ouPath}, {ldapFilter}");
                var request = new SearchRequest(ouPath, ldapFilter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                request.Controls.Add(pageRequest);
                request.Controls.Add(searchOptions);

                while (true)
                {
                    results = ldap.SendRequest(request) as SearchResponse;
                    if (results.Controls.Length != 1 || !(results.Controls[0] is PageResultResponseControl))
                    {
                        Configs.logger.Debug("Server cannot page result set");
                        cs.MarkPartial($"GetMembersProtocols3: server cannot page user result set for {groupDN}; enumeration aborted mid-collection");
                        return;
                    }
                    Configs.logger.Debug($"{results.Entries.Count} entries");
                    foreach (SearchResultEntry entry in results.Entries)
                    {
                        SearchResultAttributeCollection attributes = entry.Attributes;
                        guid = attributes["objectguid"];

                        // Uses the same 0x0002 disabled-flag test as the other "3" strategies,
                        // applied to the first raw value of the attribute.
                        bool accountEnabled = !Convert.ToBoolean(Convert.ToInt32(attributes["userAccountControl"][0]) & 0x0002);

                        whenchanged = attributes["whenchanged"];
                        whenChanged = string.Empty;

                        try
                        {
                            writeTime = DateTime.ParseExact(whenchanged[0].ToString(), formatting, System.Globalization.CultureInfo.CurrentCulture);
                            whenChanged = writeTime.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch (Exception e)
                        {
                            Configs.logger.Debug("Failed to change date time");
                        }

                        JObject memberJson = new JObject();
                        memberJson.Add("whenChanged", whenChanged);
                        memberJson.Add("accountEnabled", accountEnabled.ToString());

                        // objectguid is read as bytes and turned into a Guid string, as in
                        // GetMembersProtocols.
                        cs.AddRecord(new KeyValuePair<string, object>((new Guid((byte[])guid.GetValues(typeof(byte[]))[0])).ToString(), memberJson));

                    }

                    pageResponse = (PageResultResponseControl)results.Controls[0];
                    Configs.logger.Debug(pageResponse.TotalCount.ToString() + " estimated total");
                    if (pageResponse.Cookie.Length == 0)
                        break;
                    pageRequest.Cookie = pageResponse.Cookie;
                }

                visitedGroupDNs.Add(groupDN);
                ldapFilter = LdapFilter.MemberGroups(groupDN);
                pageRequest = new PageResultRequestControl(100);
                // ignoring referrals in order not to timeout
                searchOptions = new SearchOptionsControl(SearchOption.DomainScope);
                request = new SearchRequest(ouPath, ldapFilter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                request.Controls.Add(pageRequest);
                request.Controls.Add(searchOptions);

                do
                {
                    results = (SearchResponse)ldap.SendRequest(request);

                    if (results.Controls.Length != 1 || !(results.Controls[0] is PageResultResponseControl))
                    {
                        Configs.logger.Debug("Server cannot page result set");
                        cs.MarkPartial($"GetMembersProtocols3: server cannot page nested-group result set for {groupDN}; enumeration aborted mid-collection");
                        return;
                    }
                    foreach (SearchResultEntry entry in results.Entries)
                    {
                        SearchResultAttributeCollection attributes = entry.Attributes;

                        guid = attributes["distinguishedname"];

                        string childDN = guid[0].ToString();
                        if (!visitedGroupDNs.Contains(childDN))
                        {
                            GetMembersProtocols3(childDN, domain, cs, visitedGroupDNs);
                        }
                    }

                    pageResponse = (PageResultResponseControl)results.Controls[0];
                    if (pageResponse.Cookie.Length == 0)
                        break;
                    pageRequest.Cookie = pageResponse.Cookie;
                }
                while (pageResponse.Cookie.Length != 0);

            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                cs.MarkPartial($"GetMembersProtocols3: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                domainEntry?.Dispose();
            }
        }
        /// <summary>
        /// Same contract as GetMembersSQL, with column 2 read as the accountEnabled string. Errors
        /// are rethrown for GetMembers3's fallback decision, and the connection is closed in
        /// finally.
        /// </summary>
        private static void GetMembersSQL3(string groupName, string domain, ChunkSender_v2_KVP<string, object> cs)
        {
            MySqlCommand query = null;
            try
            {
                query = DBConnector.GetGroups(new Dictionary<string, string> { { "groupName", groupName }, { "domain", domain } });

                MySqlDataReader reader = query.ExecuteReader();

                while (reader.Read())
                {
                    JObject memberJson = new JObject();
                    memberJson.Add("whenChanged", reader.GetString(1));
                    memberJson.Add("accountEnabled", reader.GetString(2));
                    JObject obj = memberJson;

                    cs.AddRecord(new KeyValuePair<string, object>(reader.GetString(0), obj));
                }
                reader.Dispose();
            }
            catch (Exception ex)
            {
                Configs.logger.Debug($"Exception on MembersController.GetMembersSQL3 :{ex.ToString()}");
                throw;
            }
            finally
            {
                query?.Connection.Close();
            }
        }
    }

}
