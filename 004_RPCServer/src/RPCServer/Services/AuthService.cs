/*
 * Authenticates directory users and answers related lookups, always as a JObject with "action",
 * "status" and "response" entries and HTTP-style status numbers. SetFunctions binds the GetUser
 * and GetUsers delegates to UPN or sAMAccountName lookups according to UseUpn, and SetVerifyMethod
 * binds VerifyPW to a directory-bind check or a logon check. Both must run before any method that
 * calls these delegates, because an unassigned delegate is null and invoking it throws. The
 * authenticate methods resolve the user, hand back a per-domain list when several domains match,
 * verify the password and can sync the user to the database in the background. The group methods
 * walk nested membership in several ways and collect group GUIDs in a GroupSender, and
 * ResetPassword either changes or sets a password depending on whether the old one verifies.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading.Tasks;
using ADBusinessLogic.Library;
using ADBusinessLogic.Searchers;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using RPCServer.Models;
using static RPCServer.Library.Configs;

namespace RPCServer.Services
{
    /// <summary>
    /// Holds per-instance strategy delegates and one AuthContext, so one instance serves many
    /// requests once its two setup methods have run.
    /// </summary>
    public class AuthService
    {
        /// <summary>
        /// Every directory read and write in this class goes through this single context.
        /// </summary>
        AuthContext _authContext = new AuthContext();

        /// <summary>
        /// The only attributes PrepareUserJSON copies into a response, in this order. Other keys in
        /// a user map, such as pwdlastset, never reach the client.
        /// </summary>
        string[] userPropList = new string[]
        {
            "distinguishedname","mail","objectguid","displayname","givenname","sn",
            "homedirectory","samaccountname","userprincipalname","whenchanged"
        };

        /// <summary>
        /// Prefix for debug lines written when the secondary lookup, not the primary one, produced
        /// the user.
        /// </summary>
        private const string SamFallbackLog = "[V1-AuthenticateTest] samaccountname fallback matched";

        /// <summary>
        /// GetUser receives a protocol string ("LDAP" or "GC" at the call sites here), a username
        /// and a domain, and callers treat a null result as "not found".
        /// </summary>
        delegate Dictionary<string, string> GetUserInfo(string protocol, string username, string domain);
        /// <summary>
        /// GetUsers searches without a domain and returns one map per match, each carrying a
        /// "domain" key that callers index directly.
        /// </summary>
        delegate List<Dictionary<string, string>> GetUserInfoMulti(string username);
        /// <summary>
        /// Returns an HTTP-style status that the callers switch on: 200, 401, 403, 409 or 423.
        /// </summary>
        delegate int VerifyPassword(string username, string password, string domain);

        /// <summary>
        /// Null until SetFunctions runs.
        /// </summary>
        GetUserInfo GetUser;
        GetUserInfoMulti GetUsers;
        /// <summary>
        /// Null until SetVerifyMethod runs. SetFunctions does not set it.
        /// </summary>
        VerifyPassword VerifyPW;

        /// <summary>
        /// Rebinds both lookup delegates from the current UseUpn value. Call it again after that
        /// setting changes.
        /// </summary>
        public void SetFunctions()
        {
            if (dorrivioConfig.UseUpn)
            {
                Configs.logger.Info("Using UPN");
                GetUser = _authContext.GetUserUPN;
                GetUsers = _authContext.GetUserUPNMulti;
                // Returning here keeps the sAMAccountName bindings below from overwriting the UPN
                // ones.
                return;
            }

            GetUser = _authContext.GetUser;
            GetUsers = _authContext.GetUserMulti;
        }

        /// <summary>
        /// Only the exact, case-sensitive string "ad" selects the directory-bind check. Any other
        /// value, null included, selects the logon check.
        /// </summary>
        public void SetVerifyMethod(string method)
        {
            if (method == "ad")
            {
                Configs.logger.Info("Setting Verify method to ad");
                VerifyPW = VerifyPasswordAD;
            }
            else
            {
                Configs.logger.Info("Setting Verify method to logon");
                VerifyPW = VerifyPasswordLogon;
            }
        }

        /// <summary>
        /// Lowercases the alias, then maps it through DCManager.aliases. An unknown name comes back
        /// lowercased, so "CORP" with no alias entry returns "corp". A null alias throws at
        /// ToLower.
        /// </summary>
        public static string ConvertAliasToDomain(string alias)
        {
            alias = alias.ToLower();
            if (DCManager.aliases.ContainsKey(alias))
            {
                return DCManager.aliases[alias];
            }
            return alias;
        }

        /// <summary>
        /// Resolves the user by domain, or across all domains when none is given, then verifies the
        /// password through VerifyPW and turns the status into a message or into the user's
        /// attributes.
        /// </summary>
        public JObject AuthenticateLDAP(string username, string password, string domain)
        {
            Dictionary<string, string> userInfo = null;
            JObject jo = new JObject();
            JObject responseInfo = new JObject();
            // Starts at 401, so a user who is never found ends in the invalid-credentials branch
            // without a password check.
            int authStatus = 401;
            if (!string.IsNullOrEmpty(domain))
            {
                domain = ConvertAliasToDomain(domain);
                userInfo = GetUser("LDAP", username, domain);

                // Swaps in the directory's canonical name, so VerifyPW checks the stored form
                // rather than whatever the caller typed.
                if (userInfo != null &&
                    UsernameParser.TryGetCanonicalUsername(userInfo, dorrivioConfig.UseUpn, out string canonicalUsername))
                {
                    username = canonicalUsername;
                }
            }
            else
            {
                // With no domain, the search spans every domain the lookup covers.
                var userInfoList = GetUsers(username);
                // Several matches end the call without a password check: the response lists each
                // match under its domain with status 401, so the caller can repeat the request
                // with a domain. Each match needs a distinct domain value, because JObject.Add
                // rejects a repeated property name.
                if (userInfoList.Count > 1)
                {
                    JObject responseObject = new JObject();
                    JObject domainsObject = new JObject();
                    foreach (var user in userInfoList)
                    {
                        var userJson = PrepareUserJSON(user);
                        domainsObject.Add(user["domain"], userJson);
                    }
                    responseObject.Add("domains", domainsObject);
                    jo.Add("action", "response");
                    jo.Add("response", responseObject);
                    jo.Add("status", authStatus);
                    return jo;
                }
                else if (userInfoList.Count == 1)
                {
                    userInfo = userInfoList[0];
                    // The domain comes from the matched record, so VerifyPW receives a real domain
                    // even though the caller sent none.
                    domain = userInfo["domain"];

                    if (UsernameParser.TryGetCanonicalUsername(userInfo, dorrivioConfig.UseUpn, out string canonicalUsername))
                    {
                        username = canonicalUsername;
                    }
                }
                // Zero matches is only logged. userInfo stays null, so the switch below falls
                // through to 401.
                if (userInfoList.Count == 0)
                {
                    Configs.logger.Debug("No users found");
                }
            }
            // The password is checked only for a resolved user. Otherwise authStatus keeps its
            // initial 401.
            if (userInfo != null)
            {
                authStatus = VerifyPW(username, password, domain);
            }
            switch (authStatus)
            {
                case 423: //Locked out
                    responseInfo.Add("authenticateResult", "User is locked.");
                    jo.Add("action", "response");
                    jo.Add("response", responseInfo);
                    jo.Add("status", authStatus);
                    break;
                // 200 and 403 both return the user's attributes: 403 means the password was right
                // but has to be changed.
                case 200: // User to sign on
                case 403: //Password expires, needs to be changed
                    responseInfo = PrepareUserJSON(userInfo);
                    jo.Add("response", responseInfo);
                    jo.Add("status", authStatus);
                    jo.Add("action", "response");
                    if (dorrivioConfig.UpdateUserInfoInDB)
                    {
                        // The database sync runs on the thread pool and the response does not wait
                        // for it. AddOrUpdateUser catches and logs its own exceptions.
                        Task.Run(() => { AddOrUpdateUser(userInfo, password); }).ConfigureAwait(false);
                    }
                    break;
                case 409: //Disabled
                    responseInfo.Add("authenticateResult", "User is disabled");
                    jo.Add("action", "response");
                    jo.Add("response", responseInfo);
                    jo.Add("status", authStatus);
                    break;
                case 401: //Incorrect username or password
                // Covers 401 and any status not listed above.
                default:
                    responseInfo.Add("authenticateResult", "Invalid username or password");
                    jo.Add("action", "response");
                    jo.Add("response", responseInfo);
                    jo.Add("status", authStatus);
                    break;
            }
            return jo;
        }

        /// <summary>
        /// Resolves a user, optionally through one domain controller chosen by index, and reports
        /// the raw logon result code next to the mapped status. It skips alias conversion and the
        /// database sync, and it calls PasswordChecker directly instead of VerifyPW.
        /// </summary>
        public JObject AuthenticateTest(string username, string password, string domain, int dc)
        {
            Dictionary<string, string> userInfo = null;
            JObject jo = new JObject();

            int authStatus = 401;

            // Stays empty unless a controller index was given, and is echoed back in the response.
            string domainController = string.Empty;

            if (!string.IsNullOrEmpty(domain))
            {
                // A non-negative index sends the search to that controller. A negative index uses
                // the bound GetUser delegate instead.
                if (dc >= 0)
                {
                    domainController = DCManager.GetSpecificDC(domain, dc);
                    UsernameParser.GetLdapLookupFilters(username, dorrivioConfig.UseUpn, out string primaryFilter,out string secondaryFilter);
                    using (DirectoryEntry de = new DirectoryEntry("LDAP://" + domainController + "." + domain))
                    {
                        SearchResult dt = UpnModeLookup.WithSamFallback(
                            dorrivioConfig.UseUpn,
                            () => ADSearcher.SearchDeForOne(de, primaryFilter, Array.Empty<string>(), 0),
                            () => ADSearcher.SearchDeForOne(de, secondaryFilter, Array.Empty<string>(), 0),
                            out bool samFallbackMatched);
                        // samFallbackMatched only drives this debug line and never changes the
                        // result.
                        if (samFallbackMatched)
                            Configs.logger.Debug($"{SamFallbackLog} {username} in {domain} (dc={domainController})");
                        userInfo = ADSearcher.GetAllPropertiesFromSr(dt);
                    }
                }
                else
                {
                    // The second lookup calls _authContext.GetUser directly, which is the
                    // sAMAccountName lookup that SetFunctions binds when UseUpn is off. With
                    // UseUpn off, both lambdas therefore run the same lookup.
                    userInfo = UpnModeLookup.WithSamFallback(
                        dorrivioConfig.UseUpn,
                        () => GetUser("LDAP", username, domain),
                        () => _authContext.GetUser("LDAP", username, domain),
                        out bool samFallbackMatched);
                    if (samFallbackMatched)
                        Configs.logger.Debug($"{SamFallbackLog} {username} in {domain}");
                }

            }
            else
            {
                var initialUsers = GetUsers(username);

                // Merges the first search's hits with per-domain sAMAccountName searches, using
                // DCManager.domains as the set of domains to consider.
                List<Dictionary<string, string>> allUsers = UpnModeLookup.AddSamHitsForMissedDomains(
                    dorrivioConfig.UseUpn,
                    initialUsers,
                    DCManager.domains,
                    missed => _authContext.GetUserMulti(username, missed),
                    out bool samFallbackMatched);

                if (samFallbackMatched)
                    Configs.logger.Debug($"{SamFallbackLog} {username} in domain(s) the UPN filter missed; all matches: {string.Join(", ", allUsers.Select(u => u["domain"]))}");

                // The same ambiguity response as in AuthenticateLDAP, built from the merged list.
                if (allUsers.Count > 1)
                {
                    JObject responseObject = new JObject();
                    JObject domainsObject = new JObject();
                    foreach (var user in allUsers)
                    {
                        var userJson = PrepareUserJSON(user);
                        domainsObject.Add(user["domain"], userJson);
                    }
                    responseObject.Add("domains", domainsObject);
                    jo.Add("action", "response");
                    jo.Add("response", responseObject);
                    jo.Add("status", authStatus);
                    return jo;
                }
                else if (allUsers.Count == 1)
                {
                    userInfo = allUsers[0];
                    domain = userInfo["domain"];
                }
                else //if no user found, throw an exception
                {
                    // Unlike AuthenticateLDAP, a missing user here throws instead of producing a
                    // 401 response. The message carries a numeric prefix like the other errors in
                    // this class.
                    throw new Exception("404:User not found.");
                }
            }
            // Reached on the domain path when the lookup or fallback returned null.
            if (userInfo == null) // if no user found (including the samaccountname fallback), throw an exception
            {
                throw new Exception("404:User not found."); 
            }

            JObject resp = PrepareUserJSON(userInfo);
            resp.Add("username", username);
            resp.Add("domain", domain);
            // foundDomain prefers the record's own domain attribute and falls back to the
            // requested domain when the record has none.
            resp.Add("foundDomain", userInfo.TryGetValue("domain", out string foundDomain) ? foundDomain : domain);
            resp.Add("domainController", domainController);

            // GetLogonArguments picks the name and domain handed to the logon check. The log line
            // shows that authDomain can be null in UPN format.
            UsernameParser.GetLogonArguments(userInfo, dorrivioConfig.UseUpn, username, domain, out string authUsername, out string authDomain);
            Configs.logger.Debug($"[V1-AuthenticateTest] UseUpn={dorrivioConfig.UseUpn}, checking password for {authUsername}, domain: {(authDomain ?? "<null: UPN format>")}");

            int loginResultCode = PasswordChecker.CheckPassword(authUsername, password, authDomain);
            resp.Add("loginResultCode", loginResultCode);

            // Only success and the two must-change codes are mapped. Every other code, disabled or
            // locked included, leaves 401, and the raw value is still visible in loginResultCode.
            switch (loginResultCode)
            {
                case -1:       // success
                    authStatus = 200;
                    break;
                case 1907:     // password must change
                case 1330:     // password expired
                    authStatus = 403;
                    break;
                default:
                    break;
            }

            jo.Add("response", resp);
            jo.Add("status", authStatus);
            jo.Add("action", "response");
            return jo;
        }

        /// <summary>
        /// Like AuthenticateLDAP, but searches through the global catalog and fills homedirectory
        /// and pwdlastset from GetAdditionalInfo when the catalog record lacks them.
        /// </summary>
        public JObject AuthenticateGC(string username, string password, string domain)
        {
            Dictionary<string, string> userInfo = null;
            Dictionary<string, string> additionalInfo;
            JObject jo = new JObject();
            JObject responseInfo = new JObject();
            int authStatus = 401;
            if (!string.IsNullOrEmpty(domain))
            {
                domain = ConvertAliasToDomain(domain);
                userInfo = GetUser("GC", username, domain);
                // A null user gets an empty map, so both ContainsKey tests below fail and
                // userInfo.Add is never reached on null.
                additionalInfo = userInfo == null ? new Dictionary<string, string>() : _authContext.GetAdditionalInfo(userInfo);
                // Values already in the record are kept: additional info only fills attributes
                // that are missing.
                if (additionalInfo.ContainsKey("homedirectory") &&
                    !userInfo.ContainsKey("homedirectory"))
                {
                    userInfo.Add("homedirectory", additionalInfo["homedirectory"]);
                }
                if (additionalInfo.ContainsKey("pwdlastset") &&
                    !userInfo.ContainsKey("pwdlastset"))
                {
                    userInfo.Add("pwdlastset", additionalInfo["pwdlastset"]);
                }

                if (userInfo != null &&
                    UsernameParser.TryGetCanonicalUsername(userInfo, dorrivioConfig.UseUpn, out string canonicalUsername))
                {
                    username = canonicalUsername;
                }
            }
            else
            {
                // Calls GetUserGC directly rather than GetUsers, so the UseUpn binding made by
                // SetFunctions has no effect on this search.
                var userInfoList = _authContext.GetUserGC(username);
                // Every match is filled in before the ambiguity check. homedirectory then appears
                // in each listed match, while pwdlastset, which is outside userPropList, does not.
                foreach (var user in userInfoList)
                {
                    additionalInfo = _authContext.GetAdditionalInfo(user);
                    if (additionalInfo.ContainsKey("homedirectory") &&
                        !user.ContainsKey("homedirectory"))
                    {
                        user.Add("homedirectory", additionalInfo["homedirectory"]);
                    }
                    if (additionalInfo.ContainsKey("pwdlastset") &&
                        !user.ContainsKey("pwdlastset"))
                    {
                        user.Add("pwdlastset", additionalInfo["pwdlastset"]);
                    }
                }
                if (userInfoList.Count > 1)
                {
                    JObject responseObject = new JObject();
                    JObject domainsObject = new JObject();
                    foreach (var user in userInfoList)
                    {
                        var userJson = PrepareUserJSON(user);
                        domainsObject.Add(user["domain"], userJson);
                    }
                    responseObject.Add("domains", domainsObject);
                    jo.Add("action", "response");
                    jo.Add("response", responseObject);
                    jo.Add("status", authStatus);
                    return jo;
                }
                else if (userInfoList.Count == 1)
                {
                    userInfo = userInfoList[0];
                    domain = userInfo["domain"];

                    if (UsernameParser.TryGetCanonicalUsername(userInfo, dorrivioConfig.UseUpn, out string canonicalUsername))
                    {
                        username = canonicalUsername;
                    }
                }

            }
            if (userInfo != null)
            {
                authStatus = VerifyPW(username, password, domain);
            }
            // A coarser split than AuthenticateLDAP: every status except 401 (200, 403, 409, 423)
            // returns the user's attributes and starts the database sync. The 1793 exception from
            // VerifyPasswordLogon propagates to the caller.
            if (authStatus != 401)
            {
                responseInfo = PrepareUserJSON(userInfo);
                jo.Add("response", responseInfo);
                jo.Add("status", authStatus);
                jo.Add("action", "response");
                if (dorrivioConfig.UpdateUserInfoInDB == true)
                {
                    Task.Run(() => { AddOrUpdateUser(userInfo, password); }).ConfigureAwait(false);
                }
            }
            else
            {
                responseInfo.Add("authenticateResult", "Invalid username or password");
                jo.Add("action", "response");
                jo.Add("response", responseInfo);
                jo.Add("status", authStatus);
            }
            return jo;
        }

        /// <summary>
        /// Updates the stored user when DBConnector reports that it exists and adds it otherwise.
        /// Any exception is logged at debug level and swallowed, so a failed background sync never
        /// reaches the caller.
        /// </summary>
        public static void AddOrUpdateUser(Dictionary<string, string> userInfo, string pw)
        {
            try
            {
                if (DBConnector.UserExists(userInfo))
                {
                    DBConnector.UpdateUserInfo(userInfo, pw);
                }
                else
                {
                    DBConnector.AddUserInfo(userInfo, pw);
                }
            }
            catch (Exception e)
            {
                Configs.logger.LogDebug("Error occured while UserController.AddOrUpdateUser : " + e.ToString());
            }
        }

        /// <summary>
        /// Breadth-first walk of nested groups. A queue holds groups still to expand, and a visited
        /// set keyed by DN stops cycles. The domain and controller taken from the user's DN serve
        /// every lookup in the walk.
        /// </summary>
        public JObject GetGroupsOfUserRecursiveLDAP(string userDN, GarriLor.Library.Sender msgSender)
        {
            var gs = new GroupSender<string>(msgSender, "guids");
            JObject res = null;
            try
            {
                Dictionary<string, string> currentGroupInfo;
                string userDomain = Helper.GetDomain(userDN);
                string  dc = DCManager.GetPerformanceOptimisedDC(userDomain);
                var gbuResult = _authContext.GetGroupsOfDN(userDN, userDomain, dc);
                foreach (var groupInfo in gbuResult)
                {
                    // Seeds the queue with the user's direct groups.
                    gs.groupsToCheck.Enqueue(groupInfo);
                }
                while (gs.groupsToCheck.Count > 0)
                {
                    gs.current = gs.groupsToCheck.Dequeue();
                    currentGroupInfo = gs.current;
                    string currentGroupDN = currentGroupInfo["dn"];

                    // A group may be queued more than once before it is expanded. This check at
                    // dequeue skips the repeats.
                    if (!gs.visited.Contains(currentGroupDN))
                    {
                        gs.visited.Add(currentGroupDN);

                        try
                        {
                            gs.groupsOfCurrent = _authContext.GetGroupsOfDN(currentGroupDN, userDomain, dc);
                            foreach (var group in gs.groupsOfCurrent)
                            {
                                // The check at enqueue only trims the queue, because the dequeue
                                // check above is what enforces single expansion.
                                if (!gs.visited.Contains(group["dn"]))
                                {
                                    gs.groupsToCheck.Enqueue(group);
                                }
                            }
                            // Every write to groupsToSend takes this lock, so any other code
                            // touching the list must take the same lock.
                            lock (gs.groupsToSend)
                            {
                                // A group is recorded only after its parents were fetched. If that
                                // fetch fails with domain-not-found, the group stays visited but
                                // is left out of the result.
                                gs.groupsToSend.Add(gs.current["guid"]);
                            }
                        }
                        catch (Exception e)
                        {
                            // Only messages containing "404:Domain not found." are tolerated. Any
                            // other error aborts the walk and propagates once the finally block
                            // has run.
                            if (!(e.Message.Contains("404:Domain not found.")))
                            {
                                throw;
                            }
                        }
                    }
                }
                res = gs.End();
            }
            finally
            {
                // Runs on success and on failure, stopping the timer before the sender is
                // disposed.
                if (gs != null)
                {
                    gs.timer.Stop();
                }
                gs?.Dispose();
            }
            return res;
        }

        /// <summary>
        /// The same breadth-first walk as GetGroupsOfUserRecursiveLDAP, but each level comes from
        /// GetGroupsOfDNSearch with "group" and "LDAP", with no domain or controller chosen from
        /// the DN.
        /// </summary>
        public JObject GetGroupsOfUserRecursiveSearch(string userDN, GarriLor.Library.Sender msgSender)
        {
            JObject res = null;
            var gs = new GroupSender<string>(msgSender, "guids");
            try
            {
                Dictionary<string, string> currentGroupInfo;
                var gbuSearchResult = _authContext.GetGroupsOfDNSearch(userDN, "group", "LDAP"); // the groups whose member is the user
                foreach (var groupInfo in gbuSearchResult)
                {
                    gs.groupsToCheck.Enqueue(groupInfo);
                }
                while (gs.groupsToCheck.Count > 0)
                {
                    gs.current = gs.groupsToCheck.Dequeue();
                    currentGroupInfo = gs.current;
                    string currentGroupDN = currentGroupInfo["dn"];

                    if (!gs.visited.Contains(currentGroupDN))
                    {
                        gs.visited.Add(currentGroupDN);

                        try
                        {
                            gs.groupsOfCurrent = _authContext.GetGroupsOfDNSearch(currentGroupDN, "group", "LDAP");
                            foreach (var group in gs.groupsOfCurrent)
                            {
                                if (!gs.visited.Contains(group["dn"]))
                                {
                                    gs.groupsToCheck.Enqueue(group);
                                }
                            }
                            lock (gs.groupsToSend)
                            {
                                gs.groupsToSend.Add(gs.current["guid"]);
                            }
                        }
                        catch (Exception e)
                        {
                            // The same rule applies: only domain-not-found errors are skipped, and
                            // anything else ends the walk.
                            if (!(e.Message.Contains("404:Domain not found.")))
                            {
                                throw;
                            }
                        }
                    }
                }
                res = gs.End();
            }
            finally
            {
                if (gs != null)
                {
                    gs.timer.Stop();
                }
                gs?.Dispose();
            }
            return res;

        }

        /// <summary>
        /// A breadth-first walk keyed by GUID instead of DN. The user's direct groups come from
        /// GetGroupsOfDN, and every further level comes from GetGroupsOfGroupGuid.
        /// </summary>
        public JObject GetGroupsOfUserRecursiveGuid(string userDN, GarriLor.Library.Sender msgSender)
        {
            JObject res = null;
            var gs = new GroupSender<string>(msgSender, "guids");
            try
            {
                Dictionary<string, string> currentGroupInfo;
                string userDomain = Helper.GetDomain(userDN);
                string dc = DCManager.GetPerformanceOptimisedDC(userDomain);
                var gbuResult = _authContext.GetGroupsOfDN(userDN, userDomain, dc);
                foreach (var groupInfo in gbuResult)
                {
                    gs.groupsToCheck.Enqueue(groupInfo);
                }
                while (gs.groupsToCheck.Count > 0)
                {
                    gs.current = gs.groupsToCheck.Dequeue();
                    currentGroupInfo = gs.current;
                    string currentGroupGuid = currentGroupInfo["guid"];

                    // Visited entries are GUIDs here, so cycle detection depends on every returned
                    // group carrying a "guid" key.
                    if (!gs.visited.Contains(currentGroupGuid))
                    {
                        gs.visited.Add(currentGroupGuid);

                        try
                        {
                            gs.groupsOfCurrent = _authContext.GetGroupsOfGroupGuid(currentGroupGuid, userDomain, dc, "LDAP");
                            foreach (var group in gs.groupsOfCurrent)
                            {
                                if (!gs.visited.Contains(group["guid"]))
                                {
                                    gs.groupsToCheck.Enqueue(group);
                                }
                            }
                            lock (gs.groupsToSend)
                            {
                                gs.groupsToSend.Add(gs.current["guid"]);
                            }
                        }
                        catch (Exception e)
                        {
                            if (!(e.Message.Contains("404:Domain not found.")))
                            {
                                throw;
                            }
                        }
                    }
                }
                res = gs.End();
            }
            finally
            {
                if (gs != null)
                {
                    gs.timer.Stop();
                }
                gs?.Dispose();
            }
            return res;
        }

        /// <summary>
        /// Level-by-level walk: each round records every GUID of the current level, marks their DNs
        /// visited and fetches the parents of the whole level in one bulk call. For example, if the
        /// user is in A and B, A is in C and C is in A, round one records A and B, round two
        /// records C, and A then comes back already visited, so the loop ends.
        /// </summary>
        public JObject GetGroupsOfUserRecursiveBulk(string userDN, GarriLor.Library.Sender msgSender)
        {
            JObject res = null;
            var gs = new GroupSender<string>(msgSender, "guids");
            try
            {
                string userDomain = Helper.GetDomain(userDN);
                string dc = DCManager.GetPerformanceOptimisedDC(userDomain);
                var gbuResult = _authContext.GetGroupsOfDN(userDN, userDomain, dc);
                while (gbuResult.Count > 0)
                {
                    lock (gs.groupsToSend)
                    {
                        // Records the whole level before its parents are fetched, so a level whose
                        // bulk fetch fails with domain-not-found is still in the result.
                        gs.groupsToSend.AddRange(gbuResult.Select(x => x["guid"]).ToArray());
                    }
                    foreach (var group in gbuResult)
                    {
                        gs.visited.Add(group["dn"]);
                    }
                    try
                    {
                        gs.groupsOfCurrent = _authContext.GetGroupsOfGroupsBulk(gbuResult, userDomain, dc, "LDAP");
                        // Works on a copy, so removing entries from gbuResult does not change
                        // groupsOfCurrent while the loop enumerates it.
                        gbuResult = gs.groupsOfCurrent.ConvertAll(group => group);
                        foreach (var group in gs.groupsOfCurrent)
                        {
                            if (gs.visited.Contains(group["dn"]))
                            {
                                // Remove finds the same dictionary reference, which the copy
                                // shares with groupsOfCurrent.
                                gbuResult.Remove(group);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (!(e.Message.Contains("404:Domain not found.")))
                        {
                            throw;
                        }
                        // On domain-not-found, clearing the level ends the loop and keeps the
                        // groups collected so far.
                        gbuResult.Clear();
                    }
                }
                res = gs.End();
            }
            finally
            {
                if (gs != null)
                {
                    gs.timer.Stop();
                }
                gs?.Dispose();
            }
            return res;
        }

        /// <summary>
        /// Runs one transitive-membership filter built from the user's DN against every domain in
        /// DCManager.domains and records the objectguid of each hit, with no walk on the client
        /// side.
        /// </summary>
        public JObject GetGroupsOfUserAdvanced(string userDN, GarriLor.Library.Sender msgSender)
        {
            JObject res;
            var gs = new GroupSender<string>(msgSender, "guids");
            string query = LdapFilter.GroupsOfMemberTransitive(userDN);
            string[] properties = new string[] { };
            DirectoryEntry deSubdomain = null;
            SearchResultCollection allGroups = null;
            try
            {
                foreach (var domain in DCManager.domains)
                {
                    // Disposes the previous domain's results and entry before reusing the
                    // variables. The last pair is disposed in the finally block.
                    allGroups?.Dispose();
                    deSubdomain?.Dispose();
                    deSubdomain = ADSearcher.GetSubdomainEntry("LDAP", domain);
                    allGroups = ADSearcher.SearchDeForAll(deSubdomain, query, properties);

                    foreach (SearchResult group in allGroups)
                    {
                        lock (gs.groupsToSend)
                        {
                            gs.groupsToSend.Add(ADSearcher.GetPropertyFromSr(group, "objectguid"));
                        }
                    }
                }
                res = gs.End();
            }
            finally
            {
                deSubdomain?.Dispose();
                allGroups?.Dispose();
                if (gs != null)
                {
                    gs.timer.Stop();
                }
                gs?.Dispose();
            }
            return res;
        }

        /// <summary>
        /// Uses AccountManagement's GetAuthorizationGroups, which returns the user's security
        /// groups including nested ones, and records each group's GUID while skipping groups whose
        /// principal can no longer be resolved.
        /// </summary>
        public JObject GetGroupsOfUserAM(string userDN, GarriLor.Library.Sender msgSender)
        {
            JObject res;
            var gs = new GroupSender<string>(msgSender, "guids");
            int groupCount = 0;
            int orphanedGroupCount = 0;
            try
            {
                ControllerLog.WriteLog($"[GetGroupsOfUserAM] START - userDN: {userDN}", LogType.Debug);

                // Only the Context of this principal is used, to look up the user by distinguished
                // name.
                var up = new UserPrincipalCL(Helper.GetDomain(userDN), false).oUserPrincipal;
                UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(up.Context, IdentityType.DistinguishedName, userDN);
        
                // An unknown DN yields an empty result instead of an error.
                if (userPrincipal == null)
                {
                    ControllerLog.WriteLog($"[GetGroupsOfUserAM] User not found for DN: {userDN}", LogType.Debug);
                    res = gs.End();
                    return res;
                }

                ControllerLog.WriteLog($"[GetGroupsOfUserAM] User found, calling GetAuthorizationGroups()", LogType.Debug);

                var authGroups = userPrincipal.GetAuthorizationGroups();
                // Iterates by hand so that an exception thrown by MoveNext for one group can be
                // caught and enumeration can go on. A foreach would stop at the first such error.
                var enumerator = authGroups.GetEnumerator();
                while (true)
                {
                    try
                    {
                        if (!enumerator.MoveNext())
                        {
                            break;
                        }
                        var group = (GroupPrincipal)enumerator.Current;

                        // Guid is nullable, and ToString on an empty nullable returns an empty
                        // string, so this test drops principals that have no GUID.
                        if (group != null && !string.IsNullOrEmpty(group.Guid.ToString()))
                        {
                            lock (gs.groupsToSend)
                            {
                                gs.groupsToSend.Add(group.Guid.ToString());
                            }
                            groupCount++;
                        }
                    }
                    catch (NoMatchingPrincipalException ex)
                    {
                        orphanedGroupCount++;
                        ControllerLog.WriteLog($"[GetGroupsOfUserAM] Skipping orphaned/deleted group during enumeration for user: {userDN}. Error: {ex.Message}", LogType.Debug);
                    }
                }

                ControllerLog.WriteLog($"[GetGroupsOfUserAM] END - userDN: {userDN}, groups found: {groupCount}, orphaned groups skipped: {orphanedGroupCount}", LogType.Debug);
                res = gs.End();
            }
            finally
            {
                if (gs != null)
                {
                    gs.timer.Stop();
                }
                gs?.Dispose();
            }
            return res;
        }

        /// <summary>
        /// Looks a user up by GUID for the reset flow. Any exception becomes a 404 whose response
        /// is a plain string, unlike the object that the other overload returns.
        /// </summary>
        public JObject GetUserInfoForReset(string ldapGuid)
        {
            var returnVal = new JObject();
            int status = 200;

            try
            {
                var result = _authContext.GetUserWithGuid(ldapGuid);
                var resp = PrepareUserJSON(result);

                returnVal.Add("action", "response");
                returnVal.Add("status", status);
                returnVal.Add("response", resp);

                return returnVal;
            }
            catch (Exception ex)
            {
                ADBusinessLogic.Library.ControllerLog.WriteLog($"Unable to find user: {ex.Message}", ADBusinessLogic.Library.LogType.Error);
                status = 404;
                returnVal.Add("action", "response");
                returnVal.Add("status", status);
                returnVal.Add("response", "User not found");
                return returnVal;
            }

        }

        /// <summary>
        /// Resolves a user by name and optional domain for the reset flow, without canonicalising
        /// the name or checking a password.
        /// </summary>
        public JObject GetUserInfoForReset(string username, string domain)
        {
            Dictionary<string, string> userInfo = null;
            JObject jo = new JObject();
            int statusCode = 404;

            if (!string.IsNullOrEmpty(domain))
            {
                domain = ConvertAliasToDomain(domain);
                userInfo = GetUser("LDAP", username, domain);
            }
            else
            {
                var userInfoList = GetUsers(username);
                // An ambiguous result is returned with status 404 together with the per-domain
                // list, so the caller has to choose a domain.
                if (userInfoList.Count > 1)
                {
                    JObject responseObject = new JObject();
                    JObject domainsObject = new JObject();
                    foreach (var user in userInfoList)
                    {
                        var userJson = PrepareUserJSON(user);
                        domainsObject.Add(user["domain"], userJson);
                    }
                    responseObject.Add("domains", domainsObject);
                    jo.Add("action", "response");
                    jo.Add("response", responseObject);
                    jo.Add("status", statusCode);
                    return jo;
                }
                else if (userInfoList.Count == 1)
                {
                    userInfo = userInfoList[0];

                }
                if (userInfoList.Count == 0)
                {
                    Configs.logger.Debug("No users found");
                }
            }

            // Covers an unknown user in a given domain as well as zero matches in the search
            // across all domains.
            if (userInfo == null)
            {
                JObject respOjb = new();
                respOjb.Add("message", "User not found.");
                jo.Add("action", "response");
                jo.Add("status", 404);
                jo.Add("response", respOjb);
                return jo;
            }

            JObject resp = PrepareUserJSON(userInfo);
            jo.Add("action", "response");
            jo.Add("status", 200);
            jo.Add("response", resp);

            return jo;
        }


        /// <summary>
        /// Builds {"userInfo": {...}} from the whitelisted attributes that are present. userInfo
        /// must not be null, because ContainsKey is called on it.
        /// </summary>
        public JObject PrepareUserJSON(Dictionary<string, string> userInfo)
        {
            JObject jo = new JObject();
            JObject userObject = new JObject();
            foreach (var userItem in userPropList)
            {
                if (userInfo.ContainsKey(userItem))
                {
                    userObject.Add(userItem, userInfo[userItem]);
                }
            }

            if (dorrivioConfig.UseUpn &&
                userInfo.TryGetValue("userprincipalname", out string userPrincipalName) &&
                !string.IsNullOrEmpty(userPrincipalName))
            {
                userObject["samaccountname"] = userPrincipalName;
            }

            jo.Add("userInfo", userObject);
            return jo;
        }

        /// <summary>
        /// Runs a logon check through PasswordChecker and maps its result code to an HTTP-style
        /// status.
        /// </summary>
        public int VerifyPasswordLogon(string username, string password, string domain)
        {
            Configs.logger.Debug($"[V1-VerifyPasswordLogon] START - User: {username}, Domain: {domain}");
            int result = 401;
            Configs.logger.Debug($"[V1-VerifyPasswordLogon] Calling PasswordChecker.CheckPassword");
            // The mapping below leaves every unlisted code at 401.
            int errorcode = PasswordChecker.CheckPassword(username, password, domain);
            Configs.logger.Debug($"[V1-VerifyPasswordLogon] PasswordChecker returned code: {errorcode}");
            switch (errorcode)
            {
                case -1:       // success
                    Configs.logger.Debug($"[V1-VerifyPasswordLogon] Success (code -1)");
                    result = 200;
                    break;
                case 1331:     // account disabled
                    Configs.logger.Debug($"[V1-VerifyPasswordLogon] User is disabled (code 1331)");
                    result = 409;
                    break;
                case 1330:     // password expired
                case 1907:     // password must change
                    Configs.logger.Debug($"[V1-VerifyPasswordLogon] Password expired or must be changed (code {errorcode})");
                    result = 403;
                    break;
                case 1793:     // account expired
                    Configs.logger.Debug($"[V1-VerifyPasswordLogon] User account expired (code 1793)");
                    // The expired-account case throws with a "1793:" prefix instead of returning a
                    // status, so every caller of VerifyPW can receive this exception.
                    throw new Exception("1793:The user's account has expired.");
                case 1909:     // account locked out
                    Configs.logger.Debug($"[V1-VerifyPasswordLogon] Account locked (code 1909)");
                    result = 423;
                    break;
                default:
                    Configs.logger.Debug($"Password check returned {errorcode} system error code.");
                    break;
            }
            Configs.logger.Debug($"[V1-VerifyPasswordLogon] END - Result: {result}");
            return result;
        }

        // Verifies a user's current password via AD bind and returns an HTTP-style status code:
        //   200 — Password is valid and does not require a change.
        //   403 — Password is valid but must be changed.
        //   401 — Password is wrong.
        public int VerifyPasswordAD(string username, string password, string domain)
        {
            Configs.logger.Debug($"[V1-VerifyPasswordAD] START - User: {username}, Domain: {domain}");
            int result = 401;
            string userDN = string.Empty;

            Configs.logger.Debug($"[V1-VerifyPasswordAD] Checking if password requires change");
            // Also returns the user's DN through userDN, and the flag changes below act on that
            // DN.
            bool passwordRequiresChange = _authContext.PasswordRequiresChange(username, domain, out userDN);
            Configs.logger.Debug($"[V1-VerifyPasswordAD] Password requires change: {passwordRequiresChange}");

            // Receives the original flag state, a setter for the flag, the password check and a
            // handler for a failed restore. A failed restore is only logged as a warning and does
            // not change the result.
            bool passwordIsValid = PasswordFlagGuard.CheckWithFlagCleared(
                passwordRequiresChange,
                required => { Configs.logger.Debug($"[V1-VerifyPasswordAD] Setting password-must-change flag to {required}"); _authContext.SetPasswordRequiresChange(userDN, domain, required); },
                () => { Configs.logger.Debug($"[V1-VerifyPasswordAD] Checking password via CheckPassword"); return _authContext.CheckPassword(username, password, domain); },
                ex => Configs.logger.Warn($"[V1-VerifyPasswordAD] Could not restore password-must-change flag on {userDN}: {ex.Message}")
            );
            Configs.logger.Debug($"[V1-VerifyPasswordAD] CheckPassword result: {passwordIsValid}");

            // 403 needs both a valid password and the must-change flag having been set before the
            // check.
            if (passwordRequiresChange && passwordIsValid)
                result = 403;
            else if (passwordIsValid)
                result = 200;

            Configs.logger.Debug($"[V1-VerifyPasswordAD] END - Result: {result}");
            return result;
        }

        /// <summary>
        /// Checks reset permission, unlocks the account, then changes the password when the old one
        /// verifies or sets it outright when it does not, can set the must-change flag, and finally
        /// stores the new password in the database by objectguid.
        /// </summary>
        public JObject ResetPassword(string username, string userDN, string oldPass, string newPass, bool mustChangeAtLogin)
        {
            Configs.logger.Debug($"[V1-AuthService] ResetPassword START - User: {username}, DN: {userDN}");
            try
            {
                JObject jo = new JObject();
                JObject responseInfo = new JObject();

                // The DN is the key for the permission, unlock, change and flag calls, while
                // username is rewritten below into the directory's form for VerifyPW.
                string searchCriteria = userDN;
                string domain = Helper.GetDomain(userDN);

                Configs.logger.Debug($"[V1-AuthService] Domain extracted: {domain}");
                Configs.logger.Debug($"[V1-AuthService] Getting directory entry for domain: {domain}");
                DirectoryEntry de1 = ADSearcher.GetSubdomainEntry("LDAP", domain);

                string escapedUser = ADBusinessLogic.Library.LdapFilter.Escape(username);
                // Escaping comes before the "@*" suffix is added, so a "*" typed by the user is
                // matched literally while the added one stays a wildcard. For example, "jdoe" in
                // UPN mode becomes (userprincipalname=jdoe@*), which matches any UPN suffix.
                string unlockFilter = dorrivioConfig.UseUpn
                    ? (username.Contains("@")
                        ? $"(&(objectCategory=user)(userprincipalname={escapedUser}))"
                        : $"(&(objectCategory=user)(userprincipalname={escapedUser}@*))")
                    : $"(&(objectCategory=user)(samaccountname={ADBusinessLogic.Library.LdapFilter.Escape(ADBusinessLogic.Library.UsernameParser.ParseSAMAccountName(username))}))";

                Configs.logger.Debug($"[V1-AuthService] Searching for user with filter: {unlockFilter}");
                // The search starts at the domain entry derived from the DN, not at the DN itself.
                var user = ADSearcher.SearchDeForOne(de1, unlockFilter, new string[] { });
                Configs.logger.Debug($"[V1-AuthService] User search completed");

                username = dorrivioConfig.UseUpn
                    ? ADSearcher.GetPropertyFromSr(user, "userprincipalname")
                    : ADSearcher.GetPropertyFromSr(user, "samaccountname");
                Configs.logger.Debug($"[V1-AuthService] Username resolved to: {username}");

                string guid = ADSearcher.GetPropertyFromSr(user, "objectguid");
                // This text is matched against the inner exception's message and is also the
                // message returned on a policy failure.
                string passwordPolicyMessage = "The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.";

                Configs.logger.Debug($"[V1-AuthService] Checking if user has reset permission");
                // The permission check comes before any change to the account, and a refusal is
                // answered with 401.
                if (!_authContext.UserHasResetPermission(searchCriteria, domain))
                {
                    Configs.logger.Debug($"[V1-AuthService] User does NOT have reset permission - returning 401");
                    responseInfo.Add("message", "User does not have permission to change password. (ResetPassword())");
                    jo.Add("response", responseInfo);
                    jo.Add("status", 401);
                    jo.Add("action", "response");
                    return jo;
                }
                Configs.logger.Debug($"[V1-AuthService] User has reset permission");

                try
                {
                    Configs.logger.Debug($"[V1-AuthService] Unlocking user account");
                    // Unlocking first means the old-password check below can return 200 or 403 for
                    // a previously locked account, instead of the locked status that would push it
                    // onto the SetPassword path.
                    _authContext.UnlockUserAccount(searchCriteria, domain);
                    Configs.logger.Debug($"[V1-AuthService] Account unlock completed");

                    Configs.logger.Debug($"[V1-AuthService] Verifying old password");
                    // An empty old password skips verification and always leads to SetPassword.
                    int verifyResult = string.IsNullOrEmpty(oldPass) ? 401 : VerifyPW(username, oldPass, domain);
                    Configs.logger.Debug($"[V1-AuthService] Old password verification result: {verifyResult}");

                    // ChangePassword needs the verified old password. Any other outcome sets the
                    // password directly on the search result.
                    if (verifyResult == 200 || verifyResult == 403)
                    {
                        Configs.logger.Debug($"[V1-AuthService] Calling ChangePassword (user changing own password)");
                        _authContext.ChangePassword(searchCriteria, oldPass, newPass, domain);
                        Configs.logger.Debug($"[V1-AuthService] ChangePassword completed");
                    }
                    else
                    {
                        Configs.logger.Debug($"[V1-AuthService] Calling SetPassword (admin reset, old password verification failed/not provided)");
                        _authContext.SetPassword(user, newPass);
                        Configs.logger.Debug($"[V1-AuthService] SetPassword completed");
                    }
                }
                catch (Exception ex)
                {
                    Configs.logger.Debug($"[V1-AuthService] Exception during password change: {ex.Message}");
                    if (ex.InnerException != null)
                    {
                        Configs.logger.Debug($"{ex.InnerException.ToString()}");
                        if (ex.InnerException is System.UnauthorizedAccessException)
                        {
                            Configs.logger.Debug($"[V1-AuthService] UnauthorizedAccessException - service account lacks permissions");
                            responseInfo.Add("message", "Service account does not have permission to reset passwords.");
                            jo.Add("status", 412);
                        }
                        else if (ex.InnerException.Message.Contains(passwordPolicyMessage))
                        {
                            Configs.logger.Debug($"[V1-AuthService] Password policy violation");
                            responseInfo.Add("message", passwordPolicyMessage);
                            jo.Add("status", 406);
                        }
                        else
                        {
                            Configs.logger.Debug($"[V1-AuthService] Generic password reset failure");
                            responseInfo.Add("message", "Failed to reset password.");
                            jo.Add("status", 417);
                        }
                        jo.Add("response", responseInfo);
                        jo.Add("action", "response");
                        return jo;
                    }
                    else
                    {
                        throw;
                    }
                }

                // Checks the new password first: 403 means the must-change flag is already set.
                // Every other result, failures included, sets the flag.
                if (mustChangeAtLogin)
                {
                    Configs.logger.Debug($"[V1-AuthService] mustChangeAtLogin is true, verifying new password and setting flag");
                    Configs.logger.Debug($"[V1-AuthService] Verifying new password");
                    int newPwResult = VerifyPW(username, newPass, domain);
                    Configs.logger.Debug($"[V1-AuthService] New password verification result: {newPwResult}");

                    if (newPwResult != 403)
                    {
                        Configs.logger.Debug($"[V1-AuthService] Setting password-must-change flag");
                        _authContext.SetPasswordRequiresChange(searchCriteria, domain, true);
                        Configs.logger.Debug($"[V1-AuthService] Password-must-change flag set");
                    }
                    else
                    {
                        Configs.logger.Debug($"[V1-AuthService] Password already requires change (403), skipping flag set");
                    }
                }

                Configs.logger.Debug($"[V1-AuthService] Updating database with new password");
                // The success response is built before the database write, so a throw from
                // DBConnector.SetPassword goes to the outer catch and is rethrown even though the
                // directory already holds the new password.
                responseInfo.Add("message", "Successfully updated password");
                jo.Add("response", responseInfo);
                jo.Add("status", 200);
                jo.Add("action", "response");

                DBConnector.SetPassword(guid, newPass);
                Configs.logger.Debug($"[V1-AuthService] Database update initiated (async)");

                Configs.logger.Debug($"[V1-AuthService] ResetPassword END - Success");
                return jo;
            }
            catch (Exception ex)
            {
                Configs.logger.Debug($"[V1-AuthService] Outer exception: {ex.Message}");
                Configs.logger.Debug($"{ex.ToString()}");
                throw;
            }
        }
    }
}
