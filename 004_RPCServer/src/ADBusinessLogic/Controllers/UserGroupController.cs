/*
 * Finds which Active Directory groups a user belongs to, and counts security groups across the
 * known domains, answering through a Sender. GetGroupsOfUser looks up the user's DN, then picks a
 * strategy from a method string: a breadth-first memberOf walk, a level-by-level bulk member
 * search, a per-domain transitive filter search, AccountManagement authorization groups, or a
 * MySQL lookup. An unknown method name, or an empty or failed SQL result, falls back to a
 * configured default or to the memberOf walk. Each strategy adds GUID strings to a GroupSender
 * under a lock, calls End to build the reply object and stops the sender's timer in a finally. The
 * count methods build one LDAP filter and sum the matches per domain, either through
 * DirectorySearchCL or through a raw LdapConnection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ADBusinessLogic.Library;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using ADBusinessLogic.Searchers;
using RPCServer.Controllers;
using RPCServer.Library;
using System.DirectoryServices.Protocols;
using SearchOption = System.DirectoryServices.Protocols.SearchOption;
using MySql.Data.MySqlClient;
using System.Linq;
using GarriLor.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ADBusinessLogic.Controllers
{
    /// <summary>
    /// Has only static members; every public method takes a Sender and answers through it instead
    /// of returning a value.
    /// </summary>
    class UserGroupController
    {
        private static List<string> GroupsList = new List<string>();
        private static string GroupsListHash = string.Empty;

        #region === With CorrelationId for Debuging ===
        /// <summary>
        /// Always uses the "ldap" memberOf walk; replies and errors take the same path as
        /// GetGroupsOfUser.
        /// </summary>
        public static void GetGroupsForUser(string userName, string domain, Sender sender)
        {
           GetGroupsOfUser(userName, domain, "ldap" ,sender);
        }

        /// <summary>
        /// A failed lookup, including a user dictionary without "distinguishedname", ends in the
        /// catch, which reports it through Helper.SendException.
        /// </summary>
        public static void GetGroupsOfUser(string userName, string domain, string method, Sender sender)
        {
            if (string.IsNullOrEmpty(userName))
            {
                sender.Send("response", 400, "User name must be provided.");
                return;
            }

            JObject resultObj = null;
            try
            {
                Dictionary<string, string> user = UserController.GetUserBySAMorUPN(userName, domain);
                var userDN = user["distinguishedname"];

                // For "lgc_" names the prefix is stripped (for example, "lgc_x" becomes "x") and
                // AuthController gets the DN; on this path this method sends nothing itself.
                if (method.StartsWith("lgc_"))
                {
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Get User groups using lagacy method  : {method}", LogType.Trace);

                    AuthController authController = new AuthController();
                    authController.GetGroupsOfUser(userDN, method.Replace("lgc_", ""), sender);
                
                }
                else
                {
                bool useDefaultMethod = false;
                switch (method)
                {
                    case "ldap":
                        resultObj = GetGroupsOfUserRecursive(userDN, domain, false, sender);
                        break;

                    case "am":
                        resultObj = GetGroupsOfUserAM(userDN, domain, sender);
                        break;

                    case "adv":
                        resultObj = GetGroupsOfUserAdvanced(userDN, sender);
                        break;

                    case "guid":
                        resultObj = GetGroupsOfUserRecursive(userDN, domain, true, sender);
                        break;

                    case "bulk":
                        resultObj = GetGroupsOfUserRecursiveBulk(userDN, domain, sender);
                        break;

                    // SQL counts as answered only when the serialized guids array is not "[]"; an
                    // empty list or any exception from the query falls through to the default
                    // method.
                    case "sql":
                        try
                        {
                            resultObj = GetGroupsOfUserSQL(user["objectguid"], sender);
                            if (JsonConvert.SerializeObject(resultObj["response"]["guids"]) != "[]")
                                break;
                        }
                        catch
                        { }

                        useDefaultMethod = true;
                        break;

                    default:
                        useDefaultMethod = true;
                        break;
                }

                if (useDefaultMethod)
                {
                        // The configured "getUserGroups" method replaces the requested one only
                        // here, after an unknown name or an empty or failed SQL result.
                        if (RPCServer.Library.Configs.dorrivioConfig.Methods != null && RPCServer.Library.Configs.dorrivioConfig.Methods.ContainsKey("getUserGroups"))
                             method = RPCServer.Library.Configs.dorrivioConfig.Methods["getUserGroups"];


                        // Only these five names are dispatched again, and each is handled in the
                        // switch without setting useDefaultMethod, so the recursive call cannot
                        // loop. Any other configured value, such as "sql" or an "lgc_" name, goes
                        // to the plain DN-keyed walk below.
                        var methods = new string[] { "ldap", "am", "adv", "guid", "bulk" };
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Default method  : {method}", LogType.Trace);
                        if (methods.Any(m => m.Equals(method)))
                        {
                            // The re-dispatch sends the reply itself.
                            GetGroupsOfUser(userName, domain, method, sender);
                            return;
                        }
                        else
                        {
                            resultObj = GetGroupsOfUserRecursive(userDN, domain, false, sender);
                        }
                }

                    // Action, status and response come from the JObject that GroupSender.End built
                    // in the chosen strategy.
                    sender.Send((resultObj["action"]).ToString(), resultObj["status"].ToObject<int>(),
                resultObj["response"]);
                }
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
                return;
            }
        }

        /// <summary>
        /// Walks up the memberOf chain breadth-first. The queue is seeded with the user's direct
        /// groups, read by DN. Each dequeued group is marked visited, its own memberOf values are
        /// queued, and its GUID is added to the reply. For example, if the user is in A, A is in B
        /// and B is in A: A is visited and B is queued; B is visited and A is skipped as already
        /// visited; the reply holds A and B.
        /// </summary>
        private static JObject GetGroupsOfUserRecursive(string userName, string domain, bool isGuid, Sender msgSender)
        {
            JObject resultObj = null;
            using (GroupSender<string> gSender = new GroupSender<string>(msgSender, "guids"))
            {
                try
                {
                    foreach (Dictionary<string, string> g in GetGroupsOfUserByID(userName, domain, false))
                    {
                        // Seeds are queued without a visited check; duplicates are dropped when
                        // they are dequeued.
                        gSender.groupsToCheck.Enqueue(g);
                    }

                    while (gSender.groupsToCheck.Count > 0)
                    {
                        gSender.current = gSender.groupsToCheck.Dequeue();
                        // One key for visited throughout: with isGuid every level is keyed (and looked up) by GUID.
                        string userObject = gSender.current[isGuid ? "objectguid" : "distinguishedname"];

                        if (!gSender.visited.Contains(userObject)) //lazy check for already visited teams
                        {
                            gSender.visited.Add(userObject);
                            try
                            {
                                gSender.groupsOfCurrent = GetGroupsOfUserByID(userObject, domain, isGuid);
                                foreach (Dictionary<string, string> g in gSender.groupsOfCurrent)
                                {
                                    // This filter only keeps the queue short; the check at dequeue
                                    // is what prevents repeats.
                                    if (!gSender.visited.Contains(g["distinguishedname"]))
                                        gSender.groupsToCheck.Enqueue(g);
                                }
                                lock (gSender.groupsToSend)
                                {
                                    gSender.groupsToSend.Add(gSender.current["objectguid"]);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A "404:Domain not found." error skips only this group: it stays
                                // visited, its GUID is not sent and its parents are not explored.
                                // Any other error ends the whole walk.
                                if (!ex.Message.Contains("404:Domain not found."))
                                    throw;
                            }
                        }
                    }
                    resultObj = gSender.End();
                }
                finally
                {
                    gSender.timer.Stop();
                }
            }
            return resultObj;
        }

        /// <summary>
        /// Reads one object's memberOf with a base-scope search and extended DNs, so each value
        /// carries the group's GUID. For a value "&lt;GUID=g&gt;;&lt;SID=s&gt;;CN=G,DC=x" with g 36
        /// characters long, Substring(6, 36) skips the six characters of "&lt;GUID=" and takes g,
        /// and part [2] of the ';' split is the plain DN. With isGuid set, the input is wrapped as
        /// "&lt;GUID=…&gt;" to address the object by GUID, and the GUID is also stored as
        /// distinguishedname.
        /// </summary>
        private static List<Dictionary<string, string>> GetGroupsOfUserByID(string userIDObject, string domain, bool isGuid)
        {
            List<Dictionary<string, string>> response = new List<Dictionary<string, string>>();
            try
            {
                string userObject = (isGuid ? "<GUID=" + userIDObject + ">" : userIDObject);
                Dictionary<string, string> groupValues;
                foreach (object g in new DirectorySearchCL(domain, true, userObject).SearchDeForOne("", new string[] { "memberOf" }, scope: System.DirectoryServices.SearchScope.Base, extendedDn: ExtendedDN.Standard).Properties["memberOf"])
                {
                    string[] groupValues2 = ((string)g).Split(';');
                    groupValues = new Dictionary<string, string>();
                    groupValues.Add("objectguid", groupValues2[0].Substring(6, 36));
                    groupValues.Add("distinguishedname", isGuid ? groupValues2[0].Substring(6, 36) : groupValues2[2]);
                    response.Add(groupValues);
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.Message, LogType.Debug);
                // Errors are logged at Debug level and rethrown, so each caller decides whether to
                // skip one, as with "404:Domain not found.".
                throw;
            }

            return response;
        }

        /// <summary>
        /// Handles one whole level per round. Each round runs a single subtree search in the given
        /// domain for groups whose member equals any DN of the current level, then keeps only
        /// results not yet visited. For example, direct groups A and C give
        /// "(&amp;(objectCategory=group)(|(member=A)(member=C)))". If that returns B and C, C is
        /// dropped as visited and the next level is B. The loop ends when a round finds no new
        /// group.
        /// </summary>
        private static JObject GetGroupsOfUserRecursiveBulk(string userName, string domain, Sender msgSender)
        {
            JObject resultObj = null;
            using (GroupSender<string> gSender = new GroupSender<string>(msgSender, "guids"))
            {
                try
                {
                    List<Dictionary<string, string>> groupToCheck = GetGroupsOfUserByID(userName, domain, false);
                    DirectorySearchCL directorySearcher = new DirectorySearchCL(domain, true);
                    while (groupToCheck.Count > 0)
                    {
                        // The whole level is sent before its search runs, so a level is still
                        // reported if the next search fails.
                        lock (gSender.groupsToSend)
                        {
                            gSender.groupsToSend.AddRange(groupToCheck.Select(x => x["objectguid"]).ToArray());
                        }

                        foreach (Dictionary<string, string> g in groupToCheck)
                        {
                            gSender.visited.Add(g["distinguishedname"]);
                        }


                        try
                        {
                            StringBuilder stringBuilder = new StringBuilder("(&(objectCategory=group)(|");
                            foreach (Dictionary<string, string> g in groupToCheck)
                            {
                                stringBuilder.Append($"(member={LdapFilter.Escape(g["distinguishedname"])})");
                            }
                            stringBuilder.Append("))");
                            gSender.groupsOfCurrent = directorySearcher.GetObjectList(stringBuilder.ToString(),
                                                                                    new[] { "objectguid", "distinguishedname" },
                                                                                    0,
                                                                                    ReferralChasingOption.None,
                                                                                    System.DirectoryServices.SearchScope.Subtree,
                                                                                    1000,
                                                                                    0,
                                                                                    ExtendedDN.None);
                            // groupToCheck becomes a separate list holding the same dictionaries,
                            // so entries can be removed from it while iterating a snapshot of
                            // groupsOfCurrent.
                            groupToCheck = gSender.groupsOfCurrent.ConvertAll(group => group);
                            foreach (Dictionary<string, string> group in gSender.groupsOfCurrent.ToArray())
                            {
                                if (gSender.visited.Contains(group["distinguishedname"]))
                                    groupToCheck.Remove(group);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!ex.Message.Contains("404:Domain not found."))
                                throw;
                            // Unlike the memberOf walk, a missing domain ends the whole traversal;
                            // the groups gathered so far are still returned by End.
                            break;
                        }
                       
                    }
                    resultObj = gSender.End();
                }
                finally
                {
                    gSender.timer.Stop();
                }
            }
            return resultObj;
        }

        /// <summary>
        /// Runs the LdapFilter.GroupsOfMemberTransitive filter once per domain in DCManager.domains
        /// and adds each hit's objectguid, converted from raw bytes into a Guid string. Repeats
        /// across domains are not removed, and any search error propagates to the catch in
        /// GetGroupsOfUser.
        /// </summary>
        private static JObject GetGroupsOfUserAdvanced(string userDN, Sender msgSender)
        {
            JObject resultObj;
            using (GroupSender<string> gSender = new GroupSender<string>(msgSender, "guids"))
            {
                try
                {
                    var tokenFilter = LdapFilter.GroupsOfMemberTransitive(userDN);
                    var properties = new[] { "objectguid"};
                    foreach (var domain in DCManager.domains)
                    {
                        DirectorySearchCL directorySearcher = new DirectorySearchCL(domain, true);
                        foreach (SearchResult groupSearchResult in directorySearcher.SearchDeForAll(tokenFilter, properties, 0, ReferralChasingOption.None))
                        {
                            lock (gSender.groupsToSend)
                            {
                                gSender.groupsToSend.Add(new Guid((byte[])groupSearchResult.Properties["objectguid"][0]).ToString());
                            }
                        }
                    }

                    resultObj = gSender.End();
                }
                finally
                {
                    gSender.timer.Stop();
                }
            }
            return resultObj;
        }

        /// <summary>
        /// Finds the user by DN in the context of UserPrincipalCL for the domain, then lists
        /// GetAuthorizationGroups, which includes nested security groups. An unknown DN gives an
        /// empty reply, not an error.
        /// </summary>
        private static JObject GetGroupsOfUserAM(string userDN, string domain, Sender msgSender)
        {
            JObject resultObj;
            using (GroupSender<string> gSender = new GroupSender<string>(msgSender, "guids"))
            {
                int groupsFound = 0;
                int orphanedGroups = 0;
                try
                {
                    ControllerLog.WriteLog("[GetGroupsOfUserAM] START - userDN: " + userDN + ", domain: " + domain, LogType.Debug);
                    UserPrincipal user = UserPrincipal.FindByIdentity(new UserPrincipalCL(domain, false).oUserPrincipal.Context, IdentityType.DistinguishedName, userDN);
                    if (user == null)
                    {
                        ControllerLog.WriteLog("[GetGroupsOfUserAM] User not found for DN: " + userDN, LogType.Debug);
                        resultObj = gSender.End();
                        return resultObj;
                    }

                    ControllerLog.WriteLog("[GetGroupsOfUserAM] User found, calling GetAuthorizationGroups()", LogType.Debug);
                    IEnumerator<Principal> enumerator = user.GetAuthorizationGroups().GetEnumerator();
                    // The enumerator is driven by hand so that a NoMatchingPrincipalException for
                    // one group is caught inside the loop and counted as orphaned instead of
                    // ending the listing. Exceptions thrown by MoveNext itself are outside that
                    // try.
                    while (enumerator.MoveNext())
                    {
                        try
                        {
                            GroupPrincipal group = (GroupPrincipal)enumerator.Current;

                            if (group == null)
                                continue;

                            //lazy fix to avoid null issues
                            if (group.Guid.ToString() == null || group.Guid.ToString() == "")
                                continue;

                            // Principal.Guid is a nullable Guid whose ToString returns an empty
                            // string when it has no value, so the check above keeps such groups
                            // out of the reply.
                            lock (gSender.groupsToSend)
                            {
                                gSender.groupsToSend.Add(group.Guid.ToString());
                            }
                            groupsFound++;
                        }
                        catch (NoMatchingPrincipalException ex)
                        {
                            orphanedGroups++;
                            ControllerLog.WriteLog("[GetGroupsOfUserAM] Skipping orphaned/deleted group during enumeration for user: " + userDN + ". Error: " + ex.Message, LogType.Debug);
                        }
                    }

                    ControllerLog.WriteLog($"[GetGroupsOfUserAM] END - userDN: {userDN}, groups found: {groupsFound}, orphaned groups skipped: {orphanedGroups}", LogType.Debug);
                    resultObj = gSender.End();
                }
                finally
                {
                    gSender.timer.Stop();
                }
            }

            return resultObj;
        }

        /// <summary>
        /// Reads group GUIDs from MySQL: DBConnector.GetGroups returns a command bound to the
        /// user's GUID, and column index 3 of each row is taken as a group GUID string. The
        /// GroupSender is not in a using block, so it is disposed explicitly in finally. Errors are
        /// logged and rethrown, and GetGroupsOfUser turns them into a fallback to the default
        /// method.
        /// </summary>
        private static JObject GetGroupsOfUserSQL(string userGuid, Sender msgSender)
        {
            JObject resultObj;
            MySqlCommand command = null;
            GroupSender<string> gSender = new GroupSender<String>(msgSender, "guids");
            try
            {
                  command = DBConnector.GetGroups(new Dictionary<string, string>() { { "userGUID", userGuid } });

                    MySqlDataReader myDataReader = command.ExecuteReader();
                    while (myDataReader.Read())
                    {
                        lock (gSender.groupsToSend)
                        {
                            gSender.groupsToSend.Add(myDataReader.GetString(3));
                        }
                    }
                    resultObj = gSender.End();
                    myDataReader.Dispose();
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
                throw ex;
            }
            finally
            {
                // command is still null if GetGroups threw, and the connection close is then
                // skipped.
                command?.Connection.Close();
                gSender?.timer.Stop();
                gSender?.Dispose();
            }
            return resultObj;
        }
        #endregion
        /// <summary>
        /// "protocols" uses a raw System.DirectoryServices.Protocols connection; every other value,
        /// null included, uses the DirectorySearchCL path. Errors escaping either path are reported
        /// through Helper.SendException.
        /// </summary>
        public static void GetAllGroupsCounts(string searchString, string method, Sender sender)
        {
            try
            {
                switch (method)
                {
                    case "ldap":
                        GetAllGroupsCounts(searchString, sender);
                        break;
                    case "protocols":
                        GetAllGroupsCountsProtocol(searchString, sender);
                        break;
                    default:
                        GetAllGroupsCounts(searchString, sender);
                        break;
                }
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
                return;
            }
        }
        /// <summary>
        /// A failing domain sends an exception message through the sender and adds nothing to the
        /// count. The loop still continues and a 200 reply with the partial total is sent, so a
        /// caller can receive several messages.
        /// </summary>
        public static void GetAllGroupsCounts(string searchString, Sender sender)
        {
            int count = 0;
            foreach (string domain in DCManager.domains)
            {
                try
                {
                    // 1.2.840.113556.1.4.803 is the LDAP bitwise-AND matching rule. The filter
                    // keeps groups whose groupType has bit 0x80000000 (security-enabled) set and
                    // drops those with bit 1 set. With searchString "fin", the filter ends
                    // "(|(cn=*fin*)(samaccountname=*fin*)))", where the last parenthesis closes
                    // the opening "(&".
                    string filter = "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(!(groupType:1.2.840.113556.1.4.803:=1))";
                    if (!string.IsNullOrEmpty(searchString))
                    {
                        var esSearchSt = LdapFilter.Escape(searchString);
                        filter += $"(|(cn=*{esSearchSt}*)(samaccountname=*{esSearchSt}*))";
                    }
                    filter += ")";
                    DirectorySearchCL directorySearcher = new DirectorySearchCL(domain, false);
                    // Only the number of returned entries is used.
                    count += directorySearcher.GetObjectList(filter.ToString(), new[] { "objectguid" }, 0, ReferralChasingOption.None, System.DirectoryServices.SearchScope.Subtree, 1000, 0, ExtendedDN.None).Count;
                }
                catch (Exception ex)
                {
                    Helper.SendException(ex, sender);
                }
            }

            RPCServer.Library.Configs.logger.Debug("TotalCounts : " + count.ToString());
            JObject response = new JObject { { "TotalCounts", count } };
            sender.Send("response", 200, response);


        }
        /// <summary>
        /// Builds the same filter and total as the DirectorySearchCL path, but each domain gets its
        /// own LdapConnection bound with the configured LDAP credentials. The DomainScope control
        /// keeps each search within that domain. An error in any domain leaves the loop; through
        /// the method-string overload it is sent by Helper.SendException and no total is sent.
        /// </summary>
        public static void GetAllGroupsCountsProtocol(string searchString, Sender sender)
        {
            int count = 0;
            string filter = "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(!(groupType:1.2.840.113556.1.4.803:=1))";
            if (!string.IsNullOrEmpty(searchString))
            {
                var esSearchSt = LdapFilter.Escape(searchString);
                filter += $"(|(cn=*{esSearchSt}*)(samaccountname=*{esSearchSt}*))";
            }
            filter += ")";

            var credential = new System.Net.NetworkCredential(RPCServer.Library.Configs.dorrivioConfig.LdapUser,
              RPCServer.Library.Configs.dorrivioConfig.LdapPass,
              RPCServer.Library.Configs.dorrivioConfig.LdapDomain);

            SearchOptionsControl optionSearch = new SearchOptionsControl(SearchOption.DomainScope);

            for (int i = 0; i < DCManager.domains.Count; i++)
            {
                // The connection below is a using declaration, so it is disposed at the end of
                // each iteration.
                string domain = DCManager.domains[i];

                RPCServer.Library.Configs.logger.Debug("Checking domain " + domain);

                using LdapConnection lConnection = new LdapConnection(domain);
                lConnection.SessionOptions.ProtocolVersion = 3; // the control below needs LDAPv3 (libldap on Linux starts at v2)

                // Bind must come before the request; it throws if the server rejects the
                // credentials.
                lConnection.Bind(credential);

                var searchBase = RPCServer.Library.Helper.GetBaseDN(domain);

                // A null attribute list asks for all attributes of each entry, although only the
                // entry count is used.
                SearchRequest sRequest = new SearchRequest(
                   searchBase,
                   filter,
                   System.DirectoryServices.Protocols.SearchScope.Subtree, (string[])null);
                sRequest.Controls.Add(optionSearch);
                SearchResponse sResponse = lConnection.SendRequest(sRequest) as SearchResponse;
                count = count + sResponse.Entries.Count;
            }

            JObject response = new JObject { { "TotalCounts", count } };
            sender.Send("response", 200, response);


        }
    }
}
