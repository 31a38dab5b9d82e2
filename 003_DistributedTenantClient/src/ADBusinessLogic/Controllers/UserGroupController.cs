/*
 * Resolves the Active Directory groups a user belongs to and counts groups across the known
 * domains, sending each result to an RPC client through a Sender. GetGroupsOfUser looks the user
 * up once, then picks a strategy from the method string: a breadth-first memberOf walk, one LDAP
 * query per nesting level, a transitive-membership filter, the AccountManagement authorization
 * groups, or a MySQL table. If the strategy is unknown, or SQL finds nothing, it falls back to a
 * configured default. Each strategy fills a GroupSender's groupsToSend list and calls End() to
 * send the chunked GUID list, and always stops and disposes the sender in a finally block. The
 * counting methods use either DirectorySearchCL or raw LdapConnection searches and send a single
 * TotalCounts object.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;
using ADBusinessLogic.Library;
using ADBusinessLogic.Searchers;
using RPCServer.Library;

using GarriLor.Library;
using RPCServer.Controllers;
using System.DirectoryServices;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ADBusinessLogic.Controllers
{
    /// <summary>
    /// Stateless entry points for group queries; every public method reports its outcome through
    /// the Sender it is given instead of returning a value.
    /// </summary>
    class UserGroupController
    {
        #region Groups List Caching

        private static List<string> GroupsList = new List<string>();

        private static string GroupsListHash = string.Empty;

        #endregion
        /// <summary>
        /// Shortcut that always uses the "ldap" strategy, the recursive memberOf walk keyed by
        /// distinguished name.
        /// </summary>
        public static void GetGroupsForUser(String userName, String domain, Sender sender)
        {
            GetGroupsOfUser(userName, domain, "ldap", sender);
        }

        /// <summary>
        /// Gets the <see cref="Group"/>s of a user with the specified user name.
        /// </summary>
        /// <param name="userName">The user name of the user.</param>
        /// <param name="domain">The domain of the user.</param>
        /// <param name="method">Method to retrieve the matching distinguished names of the user groups.</param>
        public static void GetGroupsOfUser(string userName, string domain, string method, Sender sender)
        {
            // An empty user name is rejected with status 400 before any directory lookup is made.
            if (String.IsNullOrEmpty(userName)) {
                sender.Send("response", 400, "User name must be provided.");
                return;
            }
            JObject responseObj = null;

            try {

                // The user is found by sAMAccountName or UPN; the distinguishedname and objectguid
                // entries of this dictionary drive every strategy below.
                Dictionary<string, string> dic = UserController.GetUserBySAMorUPN(userName, domain);
                var userDN = dic["distinguishedname"];

                #region  For Legacy methods of controlers

                // A method with the "lgc_" prefix is passed, without the prefix, to
                // AuthController, which sends its own response. For example, "lgc_x" calls
                // AuthController with "x" and returns here.
                if (method.StartsWith("lgc_"))
                {
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Get User groups using lagacy method  : {method}", LogType.Trace);
                    AuthController authController = new AuthController();
                    authController.GetGroupsOfUser(userDN, method.Replace("lgc_", ""), sender);
                    return;
                }

                #endregion

                // Set when the requested method gives no usable result, so the configured default
                // is tried instead.
                bool useDefaultMethod = false;
                switch (method) {
                    case "ldap":
                        responseObj = GetGroupsOfUserRecursive(userDN, domain, false, sender);
                        break;
                    case "am":
                        responseObj = GetGroupsOfUserAM(userDN, domain, sender);
                        break;
                    case "adv":
                        responseObj = GetGroupsOfUserAdvanced(userDN, sender);
                        break;
                    case "guid":
                        responseObj = GetGroupsOfUserRecursive(userDN, domain, true, sender);
                        break;
                    case "bulk":
                        responseObj = GetGroupsOfUserRecursiveBulk(userDN, domain, sender);
                        break;
                    case "sql":
                        try {
                            // The SQL table is keyed by the user's objectguid, not the DN. An
                            // empty guids array, a null response or any exception falls through to
                            // the default method instead of being sent.
                            responseObj = GetGroupsOfUserSQL(dic["objectguid"], sender);

                            if (JsonConvert.SerializeObject(responseObj["response"]["guids"]) != "[]") //if response is not empty, send it.
                                break;
                        }
                        catch (Exception) { }
                        useDefaultMethod = true;
                        break;
                    default:
                        useDefaultMethod = true;
                        break;
                }
                if (useDefaultMethod) {
                    // The configured getUserGroups method replaces the requested one only when
                    // that key exists; otherwise the original method string is checked against the
                    // valid list.
                    if (Configs.dorrivioConfig.Methods != null && Configs.dorrivioConfig.Methods.ContainsKey("getUserGroups"))
                        method = Configs.dorrivioConfig.Methods["getUserGroups"];
                    var validMethods = new string[] { "ldap", "am", "adv", "guid", "bulk" };
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Default method  : {method}", LogType.Trace);
                    // The recursive call can go only one level deep. Each method in validMethods
                    // reaches a case that never sets useDefaultMethod, and "sql" is not in the
                    // list. A configured "sql" or an unknown value therefore ends in the plain
                    // ldap walk below.
                    if (validMethods.Any(m => m.Equals(method))) {
                        GetGroupsOfUser(userName, domain, method, sender);
                        return;
                    }
                    else //When client request with invalid method getUserGroups__dropthis, it is treated as recursive
                        responseObj = GetGroupsOfUserRecursive(userDN, domain, false, sender);
                }
                // Every strategy returns the JObject produced by GroupSender.End(), and its
                // action, status and response fields are sent as the final message.
                sender.Send(responseObj["action"].ToString(), responseObj["status"].ToObject<int>(), responseObj["response"]);
            } catch (Exception e) {
                // Any failure in lookup or in a strategy is reported to the client through
                // Helper.SendException instead of escaping to the RPC layer.
                Helper.SendException(e, sender);
            }
        }

        /// <summary>
        /// An effective way to recursively check all of the groups that a member account belongs to.
        /// </summary>
        private static JObject GetGroupsOfUserRecursive(string userName, string domain, bool isGuid, Sender msgSender)
        {
            // userName here holds the user's DN, passed in from GetGroupsOfUser. When isGuid is
            // true, groups are tracked and searched by GUID instead of DN.
            JObject responseObj = null;

            GroupSender<string> groupSender = new GroupSender<string>(msgSender, "guids");


            try {
                // The user's direct groups are always read by DN. In GUID mode each group's
                // distinguishedname key is then overwritten with its GUID, so later lookups use
                // the <GUID=...> form and visited holds GUIDs.
                foreach (var group in GetGroupsOfUserByID(userName, domain, false)) {
                    if (isGuid)
                        group["distinguishedname"] = group["objectguid"];
                    groupSender.groupsToCheck.Enqueue(group);
                }

                // Breadth-first walk over nested groups, where visited stops cycles and repeats.
                // For example, if the user is in A, A is in B and B is in A, then A and B are each
                // expanded once and B's re-listing of A is not queued.
                while (groupSender.groupsToCheck.Count > 0) {
                    groupSender.current = groupSender.groupsToCheck.Dequeue();
                    string userCurrent = groupSender.current["distinguishedname"];
                    if (!groupSender.visited.Contains(userCurrent)) {
                        groupSender.visited.Add(userCurrent);

                        try {
                            // GetGroupsOfUserByID logs and rethrows its errors. A group in a
                            // domain that is not found is skipped; any other error ends the walk.
                            groupSender.groupsOfCurrent = GetGroupsOfUserByID(userCurrent, domain, isGuid);
                            foreach (Dictionary<string, string> group in groupSender.groupsOfCurrent) {
                                if (!groupSender.visited.Contains(group["distinguishedname"])) {
                                    groupSender.groupsToCheck.Enqueue(group);
                                }
                            }
                            lock (groupSender.groupsToSend) {
                                // A group's GUID is queued for sending only after its own parents
                                // were read. A group skipped for a missing domain is therefore not
                                // reported at all.
                                groupSender.groupsToSend.Add(groupSender.current["objectguid"]);
                            }
                        }
                        catch (System.Exception ex) {
                            //do not stop the processing if group object DN is unavailable. It might occure if domain not found
                            if (!ex.Message.Contains("404:Domain not found."))
                                throw;
                        }

                    }
                }
                // End() is called only after the walk finishes. An exception that ends the walk
                // skips it, though the finally block still cleans up the sender.
                responseObj = groupSender.End(); //Sends chunked response to RPC client and returns last response if chunks match count
            } finally {
                groupSender?.timer?.Stop();
                groupSender?.Dispose();
            }

            return responseObj;
        }

        private static List<Dictionary<string, string>> GetGroupsOfUserByID(string userIDObject, string domain, bool isGuid)
        {
            List<Dictionary<string, string>> groups = new List<Dictionary<string, string>>();
            try {
                // In GUID mode the value is wrapped as "<GUID=value>" so the searcher can bind by
                // object GUID; otherwise it is used as a DN directly.
                string guidSearchString = isGuid ? "<GUID=" + userIDObject + ">" : userIDObject;
                DirectorySearchCL userSearcher;
                Dictionary<string, string> dicElement;
                userSearcher = new DirectorySearchCL(domain, true, guidSearchString, "", "");
                // Only the memberOf attribute is loaded; the record layout parsed below relies on
                // how DirectorySearchCL requests it.
                SearchResult response = userSearcher.SearchDeForOne("", new String[] { "memberOf" });
                foreach (string record in response.Properties["memberOf"]) {
                    string[] parts = record.Split(';');
                    dicElement = new Dictionary<string, string>();
                    // Each memberOf value is split on ';' and read as "<GUID=...>;...;DN". The
                    // 36-character GUID text follows the 6-character "<GUID=" prefix, and the DN
                    // is the third part. A value in any other shape throws, and the catch below
                    // rethrows it.
                    dicElement.Add("objectguid", parts[0].Substring(6, 36));
                    // In GUID mode both keys hold the GUID, so callers that key on
                    // distinguishedname work with GUIDs unchanged.
                    dicElement.Add("distinguishedname", isGuid ? parts[0].Substring(6, 36) : parts[2]);
                    groups.Add(dicElement);
                }
            } catch (Exception e) {
                ControllerLog.WriteLog(e.Message, LogType.Debug);
                // The bare throw keeps the original exception, so callers can still match the
                // "404:Domain not found." message to decide whether to skip.
                throw;
            }

            return groups;
        }

        /// <summary>
        /// Gets all filtered groups recursively for a specified member.
        /// </summary>
        /// <param name="userName">The DN of the member.</param>
        /// <returns>The last response sent to the RPC client.</returns>
        private static JObject GetGroupsOfUserRecursiveBulk(string userName, string domain, Sender msgSender)
        {
            JObject responseObj = null;
            // One LDAP query per nesting level: each round finds all groups that list any current
            // group as a member, instead of one memberOf read per group.
            GroupSender<string> groupSender = new GroupSender<string>(msgSender, "guids");

            try {
                List<Dictionary<string, string>> currentGroups = GetGroupsOfUserByID(userName, domain, false);
                // A single searcher for the domain is reused for every level's query.
                DirectorySearchCL groupSearcher = new DirectorySearchCL(domain, true, "", "", "");

                // The loop ends when a level produces no unvisited groups, so the OR filter below
                // is never built with an empty list.
                while (currentGroups.Count > 0) {
                    lock (groupSender.groupsToSend) {
                        // The whole level is queued for sending and marked visited before its
                        // parents are searched. The user's direct groups are therefore reported
                        // even if the first query fails.
                        groupSender.groupsToSend.AddRange(currentGroups.Select(x => x["objectguid"]).ToArray());
                    }
                    foreach (Dictionary<string, string> group in currentGroups)
                        groupSender.visited.Add(group["distinguishedname"]);
                    try {
                        // For current groups A and B the filter becomes
                        // (&(objectCategory=group)(|(member=A)(member=B))), with each DN escaped
                        // for LDAP.
                        StringBuilder ldapFilter = new StringBuilder("(&(objectCategory=group)(|");
                        foreach (Dictionary<string, string> group in currentGroups)
                            ldapFilter.Append($"(member={LdapFilter.Escape(group["distinguishedname"])})");
                        ldapFilter.Append("))");
                        groupSender.groupsOfCurrent = groupSearcher.GetObjectList(ldapFilter.ToString(), new string[] { "objectguid", "distinguishedname" });
                        // ConvertAll makes a separate list, so visited groups can be removed from
                        // currentGroups while groupsOfCurrent is still being iterated.
                        currentGroups = groupSender.groupsOfCurrent.ConvertAll(group => group);

                        //do not process previously encountered groups
                        foreach (Dictionary<string, string> group in groupSender.groupsOfCurrent) {
                            if (groupSender.visited.Contains(group["distinguishedname"]))
                                currentGroups.Remove(group);
                        }
                    }
                    catch (System.Exception ex) {
                        //do not stop the processing if group object DN is unavailable. It might occure if domain not found
                        if (!ex.Message.Contains("404:Domain not found."))
                            throw;
                        // A missing domain stops the climb and keeps what was already queued; any
                        // other error propagates after the finally block cleans up.
                        break;
                    }
                }

                responseObj = groupSender.End(); //Sends chunked response to RPC client and returns last response if chunks match count
            } finally {
                groupSender?.timer?.Stop();
                groupSender?.Dispose();
            }

            return responseObj;

        }

        private static JObject GetGroupsOfUserAdvanced(string userDN, Sender msgSender)
        {
            JObject responseObj;
            GroupSender<string> groupSender = new GroupSender<string>(msgSender, "guids");

            // A single filter built from the user's DN is run against every domain, so nested
            // groups come back from one search per domain without a client-side walk.
            string ldapFilter = LdapFilter.GroupsOfMemberTransitive(userDN);
            string[] propertiesToLoad = new string[] { "objectguid" };

            try {
                // No per-domain catch here: a failure in any domain aborts the whole method, and
                // GetGroupsOfUser reports the exception.
                foreach (string forest in DCManager.domains) {
                    DirectorySearchCL groupSearcher = new DirectorySearchCL(forest, true, "", "", "");
                    IEnumerable<SearchResult> groupsOfUser = groupSearcher.SearchDeForAll(ldapFilter, propertiesToLoad);
                    foreach (SearchResult group in groupsOfUser) {
                        lock (groupSender.groupsToSend) {
                            // objectguid is returned as raw bytes and converted to the standard
                            // GUID text form to match the other strategies.
                            groupSender.groupsToSend.Add(new Guid((byte[])group.Properties["objectguid"][0]).ToString());
                        }
                    }
                }

                responseObj = groupSender.End(); //Sends chunked response to RPC client and returns last response if chunks match count
            } finally {
                groupSender?.timer?.Stop();
                groupSender?.Dispose();
            }

            return responseObj;
        }

        private static JObject GetGroupsOfUserAM(string userDN, string domain, Sender msgSender)
        {
            JObject responseObj;
            GroupSender<string> groupSender = new GroupSender<string>(msgSender, "guids");
            int groupsFound = 0;
            int orphanedGroupsSkipped = 0;

            try {
                ControllerLog.WriteLog("[GetGroupsOfUserAM] START - userDN: " + userDN + ", domain: " + domain, LogType.Debug);
                UserPrincipalCL user = new UserPrincipalCL(domain);
                // The UserPrincipalCL for the domain only provides the PrincipalContext; the user
                // is then found by DN in that context.
                UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(user.oUserPrincipal.Context, IdentityType.DistinguishedName, userDN);

                // If the user cannot be found for the DN, an empty result is sent.
                if (userPrincipal == null) {
                    ControllerLog.WriteLog("[GetGroupsOfUserAM] User not found for DN: " + userDN, LogType.Debug);
                    // An empty guids result is still sent through End() so the client gets a
                    // normal final response.
                    responseObj = groupSender.End();
                    return responseObj;
                }

                ControllerLog.WriteLog("[GetGroupsOfUserAM] User found, calling GetAuthorizationGroups()", LogType.Debug);

                // Use manual enumeration so orphaned groups (NoMatchingPrincipalException) can be
                // skipped without losing the rest of the results.
                // foreach loop consumes the entire IEnumerable<Principal> in one shot,
                // so a single bad (orphaned) group DN causes all valid groups to be lost.
                var enumerator = userPrincipal.GetAuthorizationGroups().GetEnumerator();
                // MoveNext drives the enumeration, and the try wraps only the per-item work; an
                // unresolvable group raises NoMatchingPrincipalException there and is counted and
                // skipped.
                while (enumerator.MoveNext()) {
                    try {
                        GroupPrincipal group = (GroupPrincipal)enumerator.Current;
                        if (group != null) {
                            // Guid is nullable, and a null Nullable<Guid> yields an empty string
                            // from ToString(), so groups without a GUID are left out and not
                            // counted.
                            if (!string.IsNullOrEmpty(group.Guid.ToString())) {
                                lock (groupSender.groupsToSend) {
                                    groupSender.groupsToSend.Add(group.Guid.ToString());
                                }
                                groupsFound++;
                            }
                        }
                    } catch (NoMatchingPrincipalException ex) {
                        // The group object could not be resolved; skip it rather than
                        // killing the entire enumeration.
                        orphanedGroupsSkipped++;
                        ControllerLog.WriteLog(
                            "[GetGroupsOfUserAM] Skipping orphaned/deleted group during enumeration for user: " + userDN + ". Error: " + ex.Message,
                            LogType.Debug);
                    }
                }

                // The found and skipped counts are logged only at Debug level and are not sent to
                // the client.
                ControllerLog.WriteLog("[GetGroupsOfUserAM] END - userDN: " + userDN + ", groups found: " + groupsFound + ", orphaned groups skipped: " + orphanedGroupsSkipped, LogType.Debug);
                responseObj = groupSender.End(); //Sends chunked response to RPC client and returns last response if chunks match count
            } finally {
                groupSender?.timer?.Stop();
                groupSender?.Dispose();
            }

            return responseObj;
        }

        private static JObject GetGroupsOfUserSQL(string userGuid, Sender msgSender)
        {
            JObject response;
            MySqlCommand dbCommand = null;
            GroupSender<string> groupSender = new GroupSender<string>(msgSender, "guids");

            try {
                // DBConnector builds the query for this user's GUID; the group GUID is read as a
                // string from column index 3 of each row.
                dbCommand = DBConnector.GetGroups(new Dictionary<string, string>() { { "userGUID", userGuid } });
                var reader = dbCommand.ExecuteReader();
                while (reader.Read()) {
                    lock (groupSender.groupsToSend) {
                        groupSender.groupsToSend.Add(reader.GetString(3));
                    }
                }
                // End() runs before the reader is disposed, so the response is sent while the
                // connection is still open.
                response = groupSender.End();
                reader.Dispose();
            } catch (Exception e) {
                // Errors are logged with their full text and rethrown; GetGroupsOfUser's sql case
                // catches them and falls back to the default method.
                ControllerLog.WriteLog(e.ToString(), LogType.Debug);
                throw e;
            } finally {
                if (dbCommand != null) {
                    // The command's connection is closed whether the query succeeded or failed.
                    dbCommand.Connection.Close();
                }
                groupSender?.timer?.Stop();
                groupSender?.Dispose();
            }

            return response;
        }

        #region One-Way

        public static void GetAllGroupsCounts(string searchString, string method, Sender sender)
        {
            try {
                // Only "protocols" selects the raw LDAP connection path; "ldap" and every other
                // value use the DirectorySearchCL count.
                switch (method) {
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
            } catch (Exception e) {
                // Only errors escaping the chosen count method are reported here; the ldap variant
                // also catches per-domain errors itself.
                Helper.SendException(e, sender);
            }
        }

        public static void GetAllGroupsCounts(string searchString, Sender sender)
        {
            int totalGroups = 0;

            // Totals are summed across every known domain; a failing domain is reported through
            // SendException and the loop continues with the next one.
            foreach (string forest in DCManager.domains) {
                try {
                    // The base filter requires objectCategory=group and two groupType bit
                    // conditions, one required and one negated; its outer "(&" stays open until
                    // the closing parenthesis added below.
                    string ldapFilter = "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)" +
                    "(!(groupType:1.2.840.113556.1.4.803:=1))";
                    if (!String.IsNullOrEmpty(searchString)) {
                        string escapedSearchString = LdapFilter.Escape(searchString);
                        // The escaped search text is matched as a substring of cn or
                        // sAMAccountName. For example, "ab" adds (|(cn=*ab*)(samaccountname=*ab*))
                        // before the final ")".
                        ldapFilter += $"(|(cn=*{escapedSearchString}*)(samaccountname=*{escapedSearchString}*))";
                    }
                    ldapFilter += ")";

                    DirectorySearchCL userSearcher = new DirectorySearchCL(forest, false, "", "", "");
                    // Counting loads an objectguid list for each match and takes its Count.
                    totalGroups += userSearcher.GetObjectList(ldapFilter.ToString(), new string[] { "objectguid" }).Count;
                } catch (Exception ex) {
                    Helper.SendException(ex, sender);
                }
            }
            Configs.logger.Debug("TotalCounts : " + totalGroups.ToString());
            var responseObj = new JObject();
            responseObj.Add("TotalCounts", totalGroups);
            // Status 200 is sent even after per-domain errors, with the total from the domains
            // that answered, so the client may get exception messages before this response.
            sender.Send("response", 200, responseObj);
        }

        public static void GetAllGroupsCountsProtocol(string searchString, Sender sender)
        {
            int totalGroups = 0;

            // Same filter as the DirectorySearchCL variant, built once here because it does not
            // depend on the domain.
            string ldapFilter = "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)" +
            "(!(groupType:1.2.840.113556.1.4.803:=1))";
            if (!String.IsNullOrEmpty(searchString)) {
                searchString = LdapFilter.Escape(searchString);
                ldapFilter += $"(|(cn=*{searchString}*)(samaccountname=*{searchString}*))";
            }
            ldapFilter += ")";

            // Each domain is bound with the single configured LDAP user, password and domain
            // rather than a per-domain credential.
            NetworkCredential creds = new NetworkCredential(Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, Configs.dorrivioConfig.LdapDomain);

            // The DomainScope option is shared by every request and keeps each search within the
            // domain being queried.
            SearchOptionsControl searchOptionsControl = new System.DirectoryServices.Protocols.SearchOptionsControl(SearchOption.DomainScope);
            
            for (int i = 0; i < DCManager.domains.Count; i++) {
                string forest = DCManager.domains[i];
                Configs.logger.Debug("Checking domain " + forest);
                using LdapConnection lc = new LdapConnection(forest);
                // Unlike the other count, nothing here is caught per domain, so a failed bind or
                // search in any domain aborts the count and no TotalCounts is sent.
                lc.Bind(creds); //Bind using pre-configured credentials for LDAP
                var searchRequest = new SearchRequest(Helper.GetBaseDN(forest),
                        ldapFilter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                searchRequest.Controls.Add(searchOptionsControl);
                System.DirectoryServices.Protocols.SearchResponse searchResponse =
                (System.DirectoryServices.Protocols.SearchResponse)lc.SendRequest(searchRequest);
                // Each domain adds the number of entries in its search response to the running
                // total.
                totalGroups += searchResponse.Entries.Count;
            }
            var responseObj = new JObject();
            responseObj.Add("TotalCounts", totalGroups);
            sender.Send("response", 200, responseObj);
        }

        #endregion
    }
}
