/*
 * Serves directory-user RPC requests: it looks users up by object GUID, account name, principal
 * name or email, checks passwords, changes or sets passwords, and caches passwords in a database.
 * Public entry points that take a Sender do their work through private helpers and answer through
 * that Sender, turning exceptions into replies. Authentication first finds the user, by domain
 * search, by global catalog or across every domain in DCManager.domains. It then rewrites the
 * username to its canonical form, checks the password with the verifier the request names, and
 * maps the resulting status to a JSON reply. Helpers signal failures with exceptions whose message
 * starts with a status code and a colon, and callers match on that prefix to choose fallbacks.
 * Passwords arrive encrypted under a tenant-and-building key and are decrypted before any
 * directory call.
 */
using ADBusinessLogic.Library;
using ADBusinessLogic.Searchers;
using GarriLor.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewRelic.Api.Agent;
using RPCServer.Library;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SearchScope = System.DirectoryServices.SearchScope;
using Crypto = ADBusinessLogic.Library.Crypto;

namespace ADBusinessLogic.Controllers
{
    /// <summary>
    /// All members are static and the only field is a constant, so per-request state lives only in
    /// locals and in the Sender handed to each entry point.
    /// </summary>
    public class UserController
    {

        /// <summary>
        /// Placeholder written into the DC-pair log line in ChangePassword when
        /// TryGetBoundServerName could not read which server a bind went to.
        /// </summary>
        private const string Unknown = "(unavailable)";

        /// <summary>
        /// Sends the directory properties of the user with the given object GUID.
        /// </summary>
        [Transaction]
        public static void getUserByldap(string ldapGuid, Sender sender)
        {
            try
            {
                // Whatever dictionary comes back, even an empty one, is sent with 200;
                // GetUserInfoMulti by contrast treats an empty result as not found.
                Dictionary<string, string> userInfo = GetUserByldap(ldapGuid);
                sender.Send(Constants.response, 200, userInfo);
            }
            catch (Exception ex)
            {
                // Failures of the search, a not-found included, become the reply here rather than
                // leaving this method.
                RPCServer.Library.Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// Resolves many GUIDs by trying each domain in turn and streaming every hit through one
        /// chunk sender; each pass retries only the GUIDs that no earlier domain returned. Example:
        /// five GUIDs and domains A and B; if A returns three, the array shrinks to the other two
        /// before B is searched, and if B returns both, nothing is outstanding. GUIDs found in no
        /// domain are dropped silently, with no not-found record sent for them.
        /// </summary>
        [Transaction]
        public static void GetUserInfoMulti(string[] ldapGuids, Sender sender)
        {
            // Records from all domains go through this single chunk sender; Done is reached only
            // after the domain loop finishes without an exception outside the per-item try.
            ChunkSender_v2<Dictionary<string, string>> chunkSend = new ChunkSender_v2<Dictionary<string, string>>(1000, 0, sender);
            try
            {
                RPCServer.Library.Configs.logger.Info($"Request for {ldapGuids.Length} items");
                foreach (string domain in DCManager.domains)
                {
                    // Stops early once every GUID has been found, so the remaining domains are
                    // never queried.
                    if (ldapGuids.Length == 0) break;
                    List<string> temp = new List<string>();
                    foreach (string item in ldapGuids)
                    {
                        try
                        {
                            // An empty dictionary counts the same as an exception: the GUID is
                            // kept for the next domain.
                            Dictionary<string, string> userInfo = GetUserByldap(item, domain);
                            if (userInfo != null && userInfo.Count > 0)
                            {
                                chunkSend.AddRecord(userInfo);
                            }
                            else
                            {
                                temp.Add(item);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one item is only logged at debug level and never ends
                            // the batch.
                            temp.Add(item);
                            RPCServer.Library.Configs.logger.Debug(ex.Message + "\n" + ex.StackTrace);
                        }
                    }
                    // Replacing the array with the leftovers is what narrows each later pass.
                    ldapGuids = temp.ToArray();
                }
                chunkSend.Done();
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-item try, for example in the chunk
                // sender; Done is then never called.
                RPCServer.Library.Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// Binds the search to the object through the &lt;GUID=...&gt; form and reads the property
        /// set that User declares. An empty domain leaves the target to the searcher, while
        /// GetUserInfoMulti passes each domain explicitly. Errors propagate to the caller
        /// unchanged.
        /// </summary>
        [Transaction]
        public static Dictionary<string, string> GetUserByldap(string ldapGuid, string domain = "")
        {
            try
            {
                using (DirectorySearchCL searcher = new DirectorySearchCL(domain, true, $"<GUID={ldapGuid}>"))
                {
                    User user = new User();
                    Dictionary<string, string> propertiesWithValues = searcher.GetSelectedProperties(user.GetProperties());
                    return propertiesWithValues;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Looks a user up in one domain by account name or principal name, with the
        /// primary/secondary fallback of GetUserSRBySAMorUPN, and flattens the single SearchResult
        /// into the User property set. A user who is not found surfaces as an exception whose
        /// message starts with the NotFound code, never as null; GetUserDN and the authentication
        /// paths turn that into their replies.
        /// </summary>
        [Trace]
        public static Dictionary<string, string> GetUserBySAMorUPN(string userName, string domain, int timeout = 0)
        {
            try
            {
                User user = new User();
                string[] properties = user.GetProperties();
                SearchResult result = GetUserSRBySAMorUPN(userName, domain, timeout);
                return DirectorySearchCL.GetSelectedProperties(result, properties);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs a single-result subtree search in one domain with the given LDAP filter, asking for
        /// the User property set, with no referral chasing and a page size of 1000. All failures
        /// propagate. The not-found case is recognised by its full message text and logged at info
        /// level first, and callers tell it apart from other errors by its NotFound prefix.
        /// </summary>
        [Trace]
        private static SearchResult GetUser(string filter, string domain, int timeout = 0)
        {
            try
            {
                User user = new User();
                string[] properties = user.GetProperties();
                using (DirectorySearchCL searcher = new DirectorySearchCL(domain, true))
                {
                    return searcher.SearchDeForOne(
                        filter: filter,
                        properties: properties,
                        timeout: timeout,
                        referralChasing: ReferralChasingOption.None,
                        scope: SearchScope.Subtree,
                        pageSize: 1000,
                        extendedDn: ExtendedDN.None
                    );
                }
            }
            catch (Exception ex)
            {
                // Exact match on the whole not-found message; any other text, even one with the
                // same code, skips the info log but still propagates.
                if (ex.Message == $"{HttpStatusCode.NotFound:d}:Could not find the requested item.")
                {
                    Configs.logger.Info($"Could not find the user {filter} as filter");
                    throw;
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Looks up a user in a directory by either samAccountName or userPrincipalName.
        /// </summary>
        /// <param name="userName">Username as provided by the caller (samAccountName or user@domain form).</param>
        /// <param name="domain">The AD domain to search.</param>
        /// <param name="timeout">Search timeout in seconds. 0 means use the default.</param>
        /// <returns>SearchResult for the first match.</returns>
        [Trace]
        private static SearchResult GetUserSRBySAMorUPN(string userName, string domain, int timeout = 0)
        {
            UsernameParser.GetLdapLookupFilters(userName, Configs.dorrivioConfig.UseUpn, out string primaryFilter, out string secondaryFilter);

            // Primary filter matches the username's own form (UPN for a UPN login, samAccountName for a
            // SAM login); the secondary filter is the other form, kept as a fallback so logins still work
            // through the transition when the login form and directory attribute disagree.
            try
            {
                // Only an exception whose message starts with the NotFound code moves on to the
                // secondary filter; timeouts, bind failures and other errors propagate from here
                // unchanged.
                return GetUser(primaryFilter, domain, timeout);
            }
            catch (Exception ex) when (ex.Message.StartsWith($"{HttpStatusCode.NotFound:d}"))
            {
                Configs.logger.LogDebug("Primary lookup filter found no user; retrying with secondary filter");
                // A not-found from the secondary search is not caught, so callers get the same
                // NotFound-prefixed exception when neither form matches.
                return GetUser(secondaryFilter, domain, timeout);
            }
        }

        /// <summary>
        /// Searches every domain in DCManager.domains in two passes and returns one property
        /// dictionary per domain that matched. Pass one uses the primary filter everywhere, and
        /// only domains where it threw are searched again with the secondary filter. Example: with
        /// domains A, B and C, if the primary matches only in A, then B and C are retried with the
        /// secondary, and a match in C yields two entries, A's and C's. No match anywhere returns
        /// an empty list, never null.
        /// </summary>
        [Trace]
        private static List<Dictionary<string, string>> GetUserBySAMorUPN_AllDomain(string userName, int timeout = 0)
        {
            try
            {
                List<Dictionary<string, string>> userList = new List<Dictionary<string, string>>();
                // Holds the domains whose primary search failed; because it is a set, each domain
                // is retried at most once.
                HashSet<string> temp = new HashSet<string>();
                // Primary filter matches the username's own form (UPN for a UPN login, samAccountName for a
                // SAM login); the secondary filter is the other form, kept as a fallback so logins still work
                // through the transition when the login form and directory attribute disagree.
                UsernameParser.GetLdapLookupFilters(userName, Configs.dorrivioConfig.UseUpn, out string primaryFilter, out string secondaryFilter);

                foreach (string domain in DCManager.domains)
                {
                    try
                    {
                        User user = new User();
                        string[] properties = user.GetProperties();

                        SearchResult result = GetUser(primaryFilter, domain, timeout);
                        userList.Add(DirectorySearchCL.GetSelectedProperties(result, properties));
                    }
                    catch
                    {
                        // Any failure, not only a not-found, sends the domain on to the secondary
                        // pass.
                        temp.Add(domain);
                    }
                }

                foreach (string domain in temp)
                {
                    try
                    {
                        User user = new User();
                        string[] properties = user.GetProperties();

                        SearchResult result = GetUser(secondaryFilter, domain, timeout);
                        userList.Add(DirectorySearchCL.GetSelectedProperties(result, properties));
                    }
                    catch
                    {
                        // A failure with the secondary filter is only logged; that domain then
                        // adds nothing to the list.
                        Configs.logger.Debug($"GetUserBySAMorUPN_AllDomain :secondaryFilter:{secondaryFilter}");
                    }
                }
                return userList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Searches the global catalog with the primary filter and tries the secondary only when
        /// the primary found nothing and a secondary filter exists. Callers must handle three
        /// return shapes. With no domain it returns every match. With a domain it returns a
        /// one-element list holding the first match whose domain field equals it ignoring case, or
        /// null when there are matches but none in that domain. When nothing matched at all it
        /// returns an empty list.
        /// </summary>
        [Trace]
        private static List<Dictionary<string, string>> GetUsersUsingGC(string userName, string domain = "")
        {
            List<Dictionary<string, string>> userList = new List<Dictionary<string, string>>();
            // Primary filter matches the username's own form (UPN for a UPN login, samAccountName for a
            // SAM login); the secondary filter is the other form, kept as a fallback so logins still work
            // through the transition when the login form and directory attribute disagree.
            UsernameParser.GetGcLookupFilters(userName, Configs.dorrivioConfig.UseUpn, out string primaryFilter, out string secondaryFilter);
            User user = new User();
            string[] properties = user.GetProperties();
            using (DirectorySearchCL searcher = new DirectorySearchCL("", false, "", "GC"))
            {
                List<Dictionary<string, string>> result = searcher.GetObjectList(primaryFilter, properties, 0, ReferralChasingOption.None, SearchScope.Subtree, 1000, 0, ExtendedDN.None);
                // Unlike the per-domain lookups, an empty result here is not an exception, so the
                // fallback is triggered by a null or empty list rather than by a NotFound message;
                // the same searcher serves both attempts.
                if ((result == null || result.Count == 0) && secondaryFilter != null)
                {
                    Configs.logger.LogDebug("UPN filter found no user in GC; retrying by samaccountname");
                    result = searcher.GetObjectList(secondaryFilter, properties, 0, ReferralChasingOption.None, SearchScope.Subtree, 1000, 0, ExtendedDN.None);
                }
                if (result?.Count > 0)
                {
                    if (string.IsNullOrEmpty(domain))
                    {
                        return result;
                    }
                    else
                    {
                        foreach (var item in result)
                        {
                            // Every GC record must carry a domain key; both sides are lowercased
                            // so the requested domain matches regardless of case.
                            if (item["domain"].ToLower() == domain.ToLower())
                            {
                                userList.Add(item);
                                return userList;
                            }
                        }
                        // Null rather than an empty list signals that the user exists only in
                        // other domains; AuthenticateGC checks for both.
                        return null;
                    }
                }
                else
                {
                    return userList;
                }
            }
        }

        /// <summary>
        /// Replies with the user's distinguished name and the domain it was searched in. Every
        /// failure, a not-found or any other, is answered with 404 and the fixed text under
        /// UserDomainList, and the exception itself only goes to the debug log.
        /// </summary>
        [Transaction]
        public static void GetUserDN(string username, string domain, Sender sender)
        {
            JObject jmessage = new JObject();
            try
            {
                // Indexing by Constants.distinguishedname throws if the property set lacks that
                // key, and that failure also ends in the 404 branch.
                string userDN = GetUserBySAMorUPN(username, domain)[Constants.distinguishedname];
                jmessage.Add("domain", domain);
                jmessage.Add("dn", userDN);
                sender.Send(Constants.response, 200, jmessage);

            }
            catch (Exception ex)
            {
                jmessage.Add("UserDomainList", "User not found.");
                sender.Send(Constants.response, 404, jmessage);
                Configs.logger.Debug($"UserController.getUserDN v2 {ex}");
            }
        }

        /// <summary>
        /// With a domain, replies with a one-element array holding that user's properties. Without
        /// one, every domain is searched and the reply is an array whose single element is itself
        /// the array of per-domain matches, so clients see a different nesting depending on whether
        /// a domain was given. No match in any domain becomes a NotFound-prefixed exception handed
        /// to SendException.
        /// </summary>
        [Transaction]
        public static void getUserInfoFromUsername(string username, Sender sender, string domain = null)
        {
            JArray array = new JArray();
            try
            {
                if (!string.IsNullOrEmpty(domain))
                {
                    Dictionary<string, string> user = GetUserBySAMorUPN(username, domain);
                    array.Add(JToken.FromObject(user));
                    sender.Send(Constants.response, 200, array);
                    return;
                }
                else
                {
                    List<Dictionary<string, string>> users = GetUserBySAMorUPN_AllDomain(username);

                    if (users.Count > 0)
                    {
                        // JToken.FromObject(users) adds the whole list as one element rather than
                        // one element per user.
                        array.Add(JToken.FromObject(users));
                        sender.Send(Constants.response, 200, array);
                        return;
                    }
                    else
                    {
                        Configs.logger.LogDebug("No users found in any domain");
                        throw new Exception($"{HttpStatusCode.NotFound:d}:User not found.");
                    }
                }
            }
            catch (Exception ex)
            {
                RPCServer.Library.Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// Resolves a user by email address and returns their directory properties.
        /// </summary>
        [Transaction]
        public static void getUserInfoByEmail(string email, Sender sender, string domain = null)
        {
            // Both the status and the body come from UserEmailLookup.Resolve, which receives the
            // requested domain, the known domains, the per-domain search callback below and the
            // configured timeout; this method only sends the pair.
            try
            {
                (int status, JToken body) = UserEmailLookup.Resolve(
                    email,
                    domain,
                    DCManager.domains,
                    SearchUsersByEmail,
                    Configs.dorrivioConfig.GetUserTimeout);
                sender.Send(Constants.response, status, body);
            }
            catch (Exception ex)
            {
                RPCServer.Library.Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// Per-domain search callback for the email lookup: it builds the filter with
        /// UserEmailLookup.BuildEmailFilter and returns the User properties of every matching
        /// object, which may be several.
        /// </summary>
        [Trace]
        private static List<Dictionary<string, string>> SearchUsersByEmail(string email, string domain, int timeout)
        {
            User user = new User();
            string[] properties = user.GetProperties();
            string ldapFilter = UserEmailLookup.BuildEmailFilter(email);
            using (DirectorySearchCL searcher = new DirectorySearchCL(domain, true))
                return searcher.GetObjectList(ldapFilter, properties, timeout);
        }

        /// <summary>
        /// Entry point for password authentication. A domain, when given, must match one of
        /// DCManager.domains ignoring case, or the request fails with Unauthorized before the
        /// password is even decrypted. The method string picks the lookup path by prefix: gc- for
        /// the global catalog, ldap- for the per-domain search, and anything else for
        /// AuthenticateDefault; in the prefixed paths the text after the dash then picks the
        /// verifier. Each path returns a JObject with action, status and response, and these are
        /// sent unchanged.
        /// </summary>
        [Transaction]
        public static void Authenticate(string username, string password, string domain, string method, Sender sender)
        {
            try
            {
                if (!string.IsNullOrEmpty(domain))
                {
                    if (!DCManager.domains.Any(d => d.Equals(domain, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new Exception($"{HttpStatusCode.Unauthorized:d}:Invalid domain");
                    }
                }
                // The key is tenantId and buildingId joined by an underscore; every method here
                // that receives an encrypted password uses the same key.
                password = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString(), password);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Decrypted. ", LogType.Trace);

                // Lowercased once here, so the prefix tests and the helpers' verifier switches do
                // not depend on case; AuthenticateDefault uppercases again for its GC test and so
                // sees the same value.
                method = method.ToLower();
                JObject response;
                if (method.StartsWith("gc-"))
                {
                    response = AuthenticateGC(username: username, password: password, domain: domain, method: method, sender: sender);
                }
                else if (method.StartsWith("ldap-"))
                {
                    response = AuthenticateLDAP(username: username, password: password, domain: domain, method: method, sender: sender);
                }
                else
                {
                    response = AuthenticateDefault(username: username, password: password, domain: domain, method: method, sender: sender);
                }

                sender.Send(response.GetValue("action").ToString(), ((int)response.GetValue("status")), response.GetValue("response"));

                if ((int)response.GetValue("status") == 200)
                {
                    Dictionary<string, string> userInfo = JObject.FromObject(JObject.FromObject(response.GetValue("response")).GetValue("userInfo")).ToObject<Dictionary<string, string>>();
                    foreach (KeyValuePair<string, string> keyValue in userInfo)
                    {
                        if (keyValue.Key != "homedirectory" && keyValue.Key != "sn" && String.IsNullOrEmpty(keyValue.Value))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The 1793-prefixed messages thrown by VerifyPWProtocols end up here, and the text
                // after the first colon becomes the Unauthorized reply. Example: "1793: User
                // account disabled (533)" sends " User account disabled (533)".
                if (ex.Message.Contains("1793"))
                {
                    sender.Send(Constants.response, HttpStatusCode.Unauthorized, ex.Message.Split(':')[1]);
                }
                else
                {
                    RPCServer.Library.Helper.SendException(ex, sender);
                }
            }
        }

        /// <summary>
        /// Writes the user's properties and the given password to the database, updating when
        /// DBConnector reports that the user exists and adding otherwise. Every exception is logged
        /// at debug level and swallowed, so callers cannot tell whether the write happened.
        /// </summary>
        [Trace]
        private static void AddOrUpdateUser(Dictionary<string, string> userInfo, string pw)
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
                ControllerLog.WriteLog("Error occured while updating user info in database: " + e.ToString(), LogType.Debug);
            }
        }

        /// <summary>
        /// Global-catalog authentication. It resolves the user and replaces the supplied username
        /// with the canonical name from the record when one can be built. It then runs the verifier
        /// chosen by the text after the dash in method and maps the status to a reply. When no
        /// domain is given and the user appears in several domains, it returns the per-domain user
        /// list without checking any password, leaving the client to repeat the request with a
        /// domain.
        /// </summary>
        [Trace]
        private static JObject AuthenticateGC(string username, string password, string domain, string method, Sender sender)
        {
            JObject responseJson = new JObject();
            try
            {
                Dictionary<string, string> userInfo = null;
                JObject ud = new JObject();
                // Starts as Unauthorized so that a lookup that finds nobody, and therefore never
                // runs a verifier, ends in the invalid-credentials reply.
                int status = HttpStatusCode.Unauthorized;

                if (!string.IsNullOrEmpty(domain))
                {
                    // Both a null result (matches only in other domains) and an empty list become
                    // a NotFound-prefixed exception, which propagates to Authenticate.
                    List<Dictionary<string, string>> users = GetUsersUsingGC(username, domain);
                    if (users != null && users.Count > 0)
                    {
                        userInfo = GetUsersUsingGC(username, domain).First();
                    }
                    else
                    {
                        throw new Exception($"{HttpStatusCode.NotFound:d}:Could not find the requested item.");
                    }
                    // The canonical form depends on UseUpn; if none can be built, the password is
                    // checked under the username as typed.
                    if (userInfo != null && UsernameParser.TryGetCanonicalUsername(userInfo, Configs.dorrivioConfig.UseUpn, out string canonicalWithDomain))
                    {
                        username = canonicalWithDomain;
                    }
                }
                else
                {
                    List<Dictionary<string, string>> users = GetUsersUsingGC(username);
                    if (users.Count > 1)
                    {
                        // With several matches, each user's trimmed record from PrepareUserJSON is
                        // keyed by its domain field under "domains".
                        JObject jObject1 = new JObject();
                        JObject jObject2 = new JObject();
                        foreach (Dictionary<string, string> user in users)
                        {
                            JObject jObject3 = PrepareUserJSON(user);
                            jObject2.Add(user["domain"], jObject3);
                        }
                        jObject1.Add("domains", jObject2);
                        responseJson.Add("action", "response");
                        responseJson.Add("response", jObject1);
                        // The status is still Unauthorized here, so the client receives the domain
                        // list with a non-OK status and no password has been checked.
                        responseJson.Add("status", status);
                        return responseJson;
                    }
                    else if (users.Count == 1)
                    {
                        userInfo = users[0];
                        // The single match fixes the domain, so the verifier checks the password
                        // against the domain where the user was found.
                        domain = userInfo["domain"];
                        if (UsernameParser.TryGetCanonicalUsername(userInfo, Configs.dorrivioConfig.UseUpn, out string canonicalWithDomain))
                        {
                            username = canonicalWithDomain;
                        }
                    }
                    // No match leaves userInfo null, so no verifier runs and the status stays
                    // Unauthorized.
                    if (users.Count == 0)
                    {
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|No users found. ", LogType.Trace);
                    }
                }

                if (userInfo != null)
                {
                    // The verifier is chosen by the text after the first dash: "gc-am" gives "am",
                    // and an unknown or empty suffix falls back to VerifyPWADV.
                    switch (method.Split('-')[1])
                    {
                        case "adv":
                            status = VerifyPWADV(username, password, domain);
                            break;
                        case "am":
                            status = VerifyPWAM(username, password, domain);
                            break;
                        case "protocols":
                            status = VerifyPWProtocols(username, password, domain);
                            break;
                        case "de":
                            status = VerifyPWDirectoryEntry(username, password, domain);
                            break;
                        case "powershell":
                            status = VerifyPWPowerShell(username, password, domain);
                            break;
                        default:
                            status = VerifyPWADV(username, password, domain);
                            break;
                    }
                }

                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Verify Password: {status}", LogType.Debug);

                // OK and Forbidden both mean the password was right, Forbidden being the
                // must-change case as VerifyPWAM reports it. Locked and Conflict (a disabled
                // account) get their own texts, and every other status becomes invalid
                // credentials.
                switch (status)
                {
                    case HttpStatusCode.Locked:
                        {
                            ud.Add("authenticateResult", "User is locked.");
                            responseJson.Add("action", "response");
                            responseJson.Add("response", ud);
                            responseJson.Add("status", status);
                            break;
                        }
                    case HttpStatusCode.OK:
                    case HttpStatusCode.Forbidden:
                        {
                            JObject j3 = new JObject();
                            j3.Add("userInfo", JToken.FromObject(userInfo));
                            responseJson.Add("response", j3);
                            responseJson.Add("status", status);
                            responseJson.Add("action", "response");

                            // The database copy is written on a background task that is never
                            // awaited, so the reply does not wait for it and its outcome is only
                            // logged by AddOrUpdateUser; the lambda captures userInfo, password
                            // and status from this call.
                            if (Configs.dorrivioConfig.UpdateUserInfoInDB)
                            {
                                Task.Run(() =>
                                {
                                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Updating DB: {status}", LogType.Trace);
                                    AddOrUpdateUser(userInfo, password);
                                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Updated DB: {status}", LogType.Trace);
                                }).ConfigureAwait(false);
                            }
                            break;
                        }
                    case HttpStatusCode.Conflict:
                        {
                            ud.Add("authenticateResult", "User is disabled");
                            responseJson.Add("action", "response");
                            responseJson.Add("response", ud);
                            responseJson.Add("status", status);
                            break;
                        }
                    default:
                        {
                            ud.Add("authenticateResult", "Invalid username or password");
                            responseJson.Add("action", "response");
                            responseJson.Add("response", ud);
                            responseJson.Add("status", status);
                            break;
                        }
                }
                return responseJson;
            }
            catch (MySql.Data.MySqlClient.MySqlException)
            {
                // A database exception returns the reply as far as it had been built, which may be
                // empty.
                return responseJson;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Per-domain LDAP authentication. It follows the same resolve, canonicalise, verify and
        /// reply flow as AuthenticateGC, but finds the user with the SAM/UPN searches instead of
        /// the global catalog. With a domain, a missing user surfaces as the NotFound exception
        /// from GetUserBySAMorUPN. Without one, all domains are searched, and several matches again
        /// return the per-domain list without checking a password.
        /// </summary>
        [Trace]
        private static JObject AuthenticateLDAP(string username, string password, string domain, string method, Sender sender)
        {
            JObject responseJson = new JObject();
            try
            {
                Dictionary<string, string> userInfo = null;
                JObject ud = new JObject();
                int status = HttpStatusCode.Unauthorized;

                if (!string.IsNullOrEmpty(domain))
                {
                    userInfo = GetUserBySAMorUPN(username, domain);
                    if (userInfo != null && UsernameParser.TryGetCanonicalUsername(userInfo, Configs.dorrivioConfig.UseUpn, out string canonicalWithDomain))
                    {
                        username = canonicalWithDomain;
                    }
                }
                else
                {
                    List<Dictionary<string, string>> users = GetUserBySAMorUPN_AllDomain(username);
                    if (users.Count > 1)
                    {
                        JObject jObject1 = new JObject();
                        JObject jObject2 = new JObject();
                        foreach (Dictionary<string, string> user in users)
                        {
                            JObject jObject3 = PrepareUserJSON(user);
                            jObject2.Add(user["domain"], jObject3);
                        }
                        jObject1.Add("domains", jObject2);
                        responseJson.Add("action", "response");
                        responseJson.Add("response", jObject1);
                        responseJson.Add("status", status);
                        return responseJson;
                    }
                    else if (users.Count == 1)
                    {
                        userInfo = users[0];
                        domain = userInfo["domain"];
                        if (UsernameParser.TryGetCanonicalUsername(userInfo, Configs.dorrivioConfig.UseUpn, out string canonicalWithDomain))
                        {
                            username = canonicalWithDomain;
                        }
                    }
                    if (users.Count == 0)
                    {
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|No users found. ", LogType.Trace);
                    }
                }

                if (userInfo != null)
                {
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|User Found: ", LogType.Debug);

                    switch (method.Split('-')[1])
                    {
                        case "adv":
                            status = VerifyPWADV(username, password, domain);
                            break;
                        case "am":
                            status = VerifyPWAM(username, password, domain);
                            break;
                        case "protocols":
                            status = VerifyPWProtocols(username, password, domain);
                            break;
                        case "de":
                            status = VerifyPWDirectoryEntry(username, password, domain);
                            break;
                        case "powershell":
                            status = VerifyPWPowerShell(username, password, domain);
                            break;
                        default:
                            status = VerifyPWADV(username, password, domain);
                            break;
                    }
                }

                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Verify Password: {status}", LogType.Debug);

                // This switch has no Conflict case: apart from OK and Forbidden only Locked gets
                // its own text, so a disabled account is reported as invalid credentials. The
                // three reply keys are added once after the switch, whichever branch ran.
                switch (status)
                {
                    case HttpStatusCode.OK:
                    case HttpStatusCode.Forbidden:
                        {
                            // For OK and Forbidden the reply carries the full userInfo, not the
                            // trimmed PrepareUserJSON form.
                            ud.Add("userInfo", JToken.FromObject(userInfo));
                            if (Configs.dorrivioConfig.UpdateUserInfoInDB)
                            {
                                Task.Run(() =>
                                {
                                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Updating DB: {status}", LogType.Trace);
                                    AddOrUpdateUser(userInfo, password);
                                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Updated DB: {status}", LogType.Trace);
                                }).ConfigureAwait(false);
                            }
                            break;
                        }
                    default:
                        {
                            if (status == HttpStatusCode.Locked)
                                ud.Add("authenticateResult", "User is locked.");
                            else
                                ud.Add("authenticateResult", "Invalid username or password");
                            break;
                        }
                }
                responseJson.Add("action", "response");
                responseJson.Add("response", ud);
                responseJson.Add("status", status);
                return responseJson;
            }
            catch (MySql.Data.MySqlClient.MySqlException)
            {
                return responseJson;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fallback authentication for methods without a gc- or ldap- prefix. A method of exactly
        /// "gc", in any case, uses the global-catalog lookup; anything else uses the domain
        /// searches with the configured GetUserTimeout. The password is always checked with
        /// VerifyPW, and disambiguation across domains and the status-to-reply mapping match
        /// AuthenticateGC.
        /// </summary>
        [Trace]
        private static JObject AuthenticateDefault(string username, string password, string domain, string method, Sender sender)
        {
            JObject responseJson = new JObject();
            try
            {
                Dictionary<string, string> userInfo = null;
                JObject ud = new JObject();
                int status = HttpStatusCode.Unauthorized;

                if (!string.IsNullOrEmpty(domain))
                {
                    // FirstOrDefault gives null when the GC list is empty, which leaves the status
                    // Unauthorized, whereas the domain search throws NotFound instead.
                    userInfo = method.ToUpper() == "GC" ? GetUsersUsingGC(username, domain).FirstOrDefault() : GetUserBySAMorUPN(username, domain, Configs.dorrivioConfig.GetUserTimeout);
                    if (userInfo != null && UsernameParser.TryGetCanonicalUsername(userInfo, Configs.dorrivioConfig.UseUpn, out string canonicalWithDomain))
                    {
                        username = canonicalWithDomain;
                    }
                }
                else
                {
                    List<Dictionary<string, string>> users = method.ToUpper() == "GC" ? GetUsersUsingGC(username) : GetUserBySAMorUPN_AllDomain(username, Configs.dorrivioConfig.GetUserTimeout);
                    if (users.Count > 1)
                    {
                        JObject jObject1 = new JObject();
                        JObject jObject2 = new JObject();
                        foreach (Dictionary<string, string> user in users)
                        {
                            JObject jObject3 = PrepareUserJSON(user);
                            jObject2.Add(user["domain"], jObject3);
                        }
                        jObject1.Add("domains", jObject2);
                        responseJson.Add("action", "response");
                        responseJson.Add("response", jObject1);
                        responseJson.Add("status", status);
                        return responseJson;
                    }
                    else if (users.Count == 1)
                    {
                        userInfo = users[0];
                        domain = userInfo["domain"];
                        if (UsernameParser.TryGetCanonicalUsername(userInfo, Configs.dorrivioConfig.UseUpn, out string canonicalWithDomain))
                        {
                            username = canonicalWithDomain;
                        }
                    }
                    if (users.Count == 0)
                    {
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|No users found. ", LogType.Trace);
                    }
                }

                if (userInfo != null)
                {
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|User Found: ", LogType.Debug);
                    // The verifier is fixed here, so the method string only chooses how the user
                    // is looked up.
                    status = VerifyPW(username, password, domain);
                }

                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Verify Password: {status}", LogType.Debug);

                switch (status)
                {
                    case HttpStatusCode.Locked:
                        {
                            ud.Add("authenticateResult", "User is locked.");
                            responseJson.Add("action", "response");
                            responseJson.Add("response", ud);
                            responseJson.Add("status", status);
                            break;
                        }
                    case HttpStatusCode.OK:
                    case HttpStatusCode.Forbidden:
                        {
                            JObject j3 = new JObject();
                            j3.Add("userInfo", JToken.FromObject(userInfo));
                            responseJson.Add("response", j3);
                            responseJson.Add("status", status);
                            responseJson.Add("action", "response");

                            if (Configs.dorrivioConfig.UpdateUserInfoInDB)
                            {
                                Task.Run(() =>
                                {
                                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Updating DB: {status}", LogType.Trace);
                                    AddOrUpdateUser(userInfo, password);
                                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Updated DB: {status}", LogType.Trace);
                                }).ConfigureAwait(false);
                            }
                            break;
                        }
                    case HttpStatusCode.Conflict:
                        {
                            ud.Add("authenticateResult", "User is disabled");
                            responseJson.Add("action", "response");
                            responseJson.Add("response", ud);
                            responseJson.Add("status", status);
                            break;
                        }
                    default:
                        {
                            ud.Add("authenticateResult", "Invalid username or password");
                            responseJson.Add("action", "response");
                            responseJson.Add("response", ud);
                            responseJson.Add("status", status);
                            break;
                        }
                }

                return responseJson;
            }
            catch (MySql.Data.MySqlClient.MySqlException)
            {
                return responseJson;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Copies a user record onto a fixed list of ten attributes and wraps it as {"userInfo":
        /// {...}}, the per-domain entry shape used when a username matches in several domains. Keys
        /// missing from the record are left out rather than sent empty, and no other attributes are
        /// copied.
        /// </summary>
        [Trace]
        public static JObject PrepareUserJSON(Dictionary<string, string> userInfo)
        {
            string[] keys = new string[] {
                "distinguishedname", "mail","objectguid", "displayname", "givenname",
                "sn", "homedirectory", "samaccountname", "userprincipalname", "whenchanged"
            };
            JObject ud = new JObject();
            JObject ud1 = new JObject();
            foreach (string key in keys)
            {
                if (userInfo.ContainsKey(key))
                {
                    ud1.Add(key, userInfo[key]);
                }
            }
            ud.Add("userInfo", ud1);
            return ud;
        }

        /// <summary>
        /// Checks a password through Advapi32.CheckPassword, which returns an HTTP-style status. An
        /// exception whose message starts with the Conflict code becomes the Conflict status, the
        /// disabled-account case in the reply mappings, and any other exception propagates.
        /// AuthenticateDefault and both password-change flows use it to test old, temporary and new
        /// passwords.
        /// </summary>
        [Trace]
        private static int VerifyPW(string username, string password, string domain)
        {
            try
            {
                ControllerLog.WriteLog($"[V3-VerifyPW] VerifyPW START - User: {username}, Domain: {domain}", LogType.Debug);
                int status = Advapi32.CheckPassword(username, password, domain);
                ControllerLog.WriteLog($"[V3-VerifyPW] VerifyPW END - User: {username}, Status: {status}", LogType.Debug);
                return status;
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog($"[V3-VerifyPW] VerifyPW EXCEPTION - User: {username}, Error: {ex.Message}", LogType.Debug);
                if (ex.Message.StartsWith($"{HttpStatusCode.Conflict:d}"))
                {
                    return HttpStatusCode.Conflict;
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The same Advapi32 check as VerifyPW without its start and end logging; selected by the
        /// "adv" suffix and used as the default verifier.
        /// </summary>
        [Trace]
        private static int VerifyPWADV(string username, string password, string domain)
        {
            try
            {
                Configs.logger.LogDebug("Checking password using Adv Api");
                return Advapi32.CheckPassword(username, password, domain);
            }
            catch (Exception ex)
            {
                if (ex.Message.StartsWith($"{HttpStatusCode.Conflict:d}"))
                {
                    return HttpStatusCode.Conflict;
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Password check through AccountManagement. It finds the user entry with the primary
        /// filter; on a not-found with a secondary filter available it retries with that and then
        /// checks the password under the SAM name, so the identity matches the entry found. It
        /// reads whether the password must change, runs the credential check inside
        /// PasswordFlagGuard and maps the outcome: a correct password on a must-change account
        /// gives Forbidden, a correct password gives OK, and a wrong one stays Unauthorized.
        /// </summary>
        [Trace]
        private static int VerifyPWAM(string username, string password, string domain)
        {
            string checkPasswordUsername;
            try
            {
                int status = HttpStatusCode.Unauthorized;
                Configs.logger.LogDebug("Checking password using AM");

                // Primary UPN-form filter built from the login form; SAM user/domain are the fallback identity
                // used when the account is missing upn or the UPN lookup finds no user.
                string samUser = UsernameParser.ParseSAMAccountName(username);
                UsernameParser.GetVerifyPwamFilters(username, domain, Configs.dorrivioConfig.UseUpn, out string primaryFilter, out string secondaryFilter);

                // Identity used for the AccountManagement credential check afterwards, matching whichever lookup succeeds.
                checkPasswordUsername = username;
                using (DirectorySearchCL searcher = new DirectorySearchCL(domain))
                {
                    SearchResult result;
                    try
                    {
                        result = searcher.SearchDeForOne(
                            filter: primaryFilter,
                            referralChasing: ReferralChasingOption.None,
                            scope: SearchScope.Subtree,
                            pageSize: 1000,
                            extendedDn: ExtendedDN.None);
                    }
                    catch (Exception ex) when (secondaryFilter != null && ex.Message.StartsWith($"{HttpStatusCode.NotFound:d}"))
                    {
                        Configs.logger.LogDebug("UPN filter found no user; retrying by samaccountname");
                        result = searcher.SearchDeForOne(
                            filter: secondaryFilter,
                            referralChasing: ReferralChasingOption.None,
                            scope: SearchScope.Subtree,
                            pageSize: 1000,
                            extendedDn: ExtendedDN.None);
                        // The name is switched to SAM only after the secondary search succeeded,
                        // keeping the credential check aligned with the entry that is read below.
                        checkPasswordUsername = samUser;
                    }

                    // The user's own entry supplies pwdLastSet and UserAccountControl, and it is
                    // the entry written when the guard clears and then restores the flag.
                    using (DirectoryEntry userEntry = result.GetDirectoryEntry())
                    {
                        bool passwordRequiresChange = PasswordRequiresChange(userEntry);

                        // Lift the must-change flag for the credential check, then put back the state we found.
                        bool checkResult = PasswordFlagGuard.CheckWithFlagCleared(
                            passwordRequiresChange,
                            required => SetPasswordRequiresChange(userEntry, required),
                            () => new UserPrincipalCL(domain).CheckPassword(checkPasswordUsername, password),
                            ex => Configs.logger.Warn($"Could not restore password-must-change flag on {userEntry.Path}: {ex.Message}")
                        );
                        // Forbidden rather than OK tells callers that the password is right but
                        // must be changed; the reply mappings pass that through together with the
                        // user info.
                        if (passwordRequiresChange && checkResult)
                        {
                            status = HttpStatusCode.Forbidden;
                        }
                        else if (checkResult)
                        {
                            status = HttpStatusCode.OK;
                        }

                        return status;
                    }
                }
            }
            catch (Exception ex)
            {
                // A Conflict-prefixed exception anywhere in the check becomes the Conflict status;
                // other failures, including a not-found with both filters, propagate.
                if (ex.Message.StartsWith($"{HttpStatusCode.Conflict:d}"))
                {
                    return HttpStatusCode.Conflict;
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Verifies by binding an LdapConnection with the credentials, so a successful bind means
        /// the password is right. A failed bind's server message carries a "data" code, which is
        /// mapped either to a status or, for states that are reported as text, to a 1793-prefixed
        /// exception. Every other failure, an unparseable message included, reports Unauthorized.
        /// </summary>
        [Trace]
        private static int VerifyPWProtocols(string user, string password, string domain)
        {
            try
            {
                Configs.logger.LogDebug("Checking password using Protocols method...");
                using (LdapConnection connection = new LdapConnection(domain))
                {
                    // Off Windows the bind is a simple bind (RPCServer.csproj), which needs the name with its domain.
                    System.Net.NetworkCredential credential = new System.Net.NetworkCredential(OperatingSystem.IsWindows() || user.Contains('@') ? user : user + "@" + domain, password);
                    connection.Credential = credential;
                    // Bind throws LdapException when the credentials are rejected, so reaching the
                    // end of the using block is enough to prove the password.
                    connection.Bind();
                }
                // Since no exception is thrown, user is authenticated.
                return HttpStatusCode.OK;
            }
            catch (LdapException ex)
            {
                try
                {
                    if (ex.ServerErrorMessage == null)
                    {
                        // Without a server message the LDAP error code itself is returned as the
                        // status, so callers can receive a value outside the HTTP-style set.
                        return ex.ErrorCode;
                    }

                    // Example: a server message containing ", data 52e," yields the part " data
                    // 52e", which loses "data " and is trimmed to "52e" and so maps to
                    // Unauthorized. If no part contains "data", First throws and the inner catch
                    // returns Unauthorized.
                    string error = ex.ServerErrorMessage.Split(',').Where(c => c.Contains("data")).First().Replace("data ", "").Trim();
                    int retValue;
                    switch (error)
                    {
                        case "525":
                            // The inner catch rethrows these because of the 1793: prefix; since
                            // they are raised inside a catch block, the outer handler does not
                            // catch them either, and they reach Authenticate.
                            throw new Exception("1793: User not found (525)");
                        case "52e":
                            retValue = HttpStatusCode.Unauthorized;
                            break;
                        case "530":
                            throw new Exception("1793: User not permitted to logon at this time (530).");
                        case "531":
                            throw new Exception("1793: User not permitted to logon at this workstation (531)");
                        case "775":
                            retValue = HttpStatusCode.Locked;
                            break;
                        case "533":
                            throw new Exception("1793: User account disabled (533)");
                        case "701":
                            throw new Exception("1793: User account has expired.(701)");
                        case "773":
                        case "532":
                            // Both codes map to Forbidden, the same status VerifyPWAM uses for a
                            // correct password that must be changed.
                            retValue = HttpStatusCode.Forbidden;
                            break;
                        default:
                            Configs.logger.LogDebug("Error during Protocols Method Password Verification - Ldap Exception Code: " + error);
                            retValue = HttpStatusCode.Unauthorized;
                            break;
                    }
                    return retValue;
                }
                catch (Exception e)
                {
                    if (e.Message.StartsWith("1793:"))
                    {
                        throw e;
                    }
                    Configs.logger.LogDebug("Error during Protocols Method Password Verification: " + e.Message);
                    return HttpStatusCode.Unauthorized;
                }
            }
            catch (Exception ex)
            {
                // Reached for failures other than a rejected bind, such as creating the
                // connection; these also report Unauthorized unless they carry the 1793: prefix.
                Configs.logger.LogDebug("Error during Protocols Method Password Verification: " + ex.Message);
                if (ex.Message.StartsWith("1793:"))
                {
                    throw ex;
                }
                return HttpStatusCode.Unauthorized;
            }
        }

        /// <summary>
        /// Verifies by opening a DirectoryEntry on the domain with the user's credentials and
        /// running a one-object search, which forces the bind. Any exception at all, a wrong
        /// password or an unreachable server alike, reports Unauthorized, so this verifier never
        /// returns Locked, Forbidden or Conflict.
        /// </summary>
        [Trace]
        public static int VerifyPWDirectoryEntry(string user, string password, string domain)
        {
            int status;
            try
            {
                Configs.logger.LogDebug("Checking password using Directory Entry method...");
                // With LdapSsl the SSL flag is added and the path carries no port; without it the
                // path pins port 389.
                AuthenticationTypes authSettings = Configs.dorrivioConfig.LdapSsl
                    ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.ServerBind
                    : AuthenticationTypes.Secure | AuthenticationTypes.ServerBind;
                using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + domain + (Configs.dorrivioConfig.LdapSsl ? "" : ":389"), user, password, authSettings)
                {
                    AuthenticationType = authSettings,
                    Username = user,
                    Password = password,
                })
                using (DirectorySearcher searcher = new DirectorySearcher(entry))
                {
                    searcher.Filter = "(objectclass=user)";
                    // The search result is ignored; only whether the bind and the query succeed
                    // matters.
                    searcher.FindOne();
                    return HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                // All exceptions will be considered as invalid password
                Configs.logger.LogDebug("Error while veryfying password using Directory Entry Method: " + ex.Message);
                status = HttpStatusCode.Unauthorized;
            }
            return status;
        }

        /// <summary>
        /// Verifies a user's password by running a Powershell script.
        /// </summary>
        /// <param name="user">Username as supplied by the caller (samAccountName by default, or user@domain UPN when Configs.dorrivioConfig.UseUpn is set).</param>
        /// <param name="password">Cleartext password to verify.</param>
        /// <param name="domain">DNS domain name.</param>
        /// <returns>HTTP-style status: 200 OK, otherwise 401 Invalid.</returns>
        [Trace]
        private static int VerifyPWPowerShell(string user, string password, string domain)
        {
            Configs.logger.LogDebug("Checking password using Powershell method...");
            // An empty user, password or domain is refused before any process is started.
            if (!PowerShellAuthCommand.HasRequiredVerifyInputs(user, password, domain))
            {
                Configs.logger.Warn("Powershell verify rejected: empty user, password, or domain.");
                return HttpStatusCode.Unauthorized;
            }
            string output;
            try
            {
                // The builder returns a script plus named values, and GetPowerShellOutput hands
                // those values to the child process as environment variables rather than as text
                // inside the script.
                var cmd = PowerShellAuthCommand.BuildVerifyPassword(user, password, domain);
                output = GetPowerShellOutput(cmd.Script, cmd.Environment);
            }
            catch (Exception ex)
            {
                // A failure to run the script becomes output text, so the classifier below decides
                // the result in every case.
                output = $"powershell verify threw: {ex.Message}";
            }
            var outcome = PowerShellAuthCommand.ClassifyVerifyOutput(output);
            if (outcome == VerifyOutcome.Success) return HttpStatusCode.OK;
            // Unrecognized means a verdict string we did not recognise. Fail closed, but say so in the log.
            if (outcome == VerifyOutcome.Unrecognized)
            {
                Configs.logger.Warn("Powershell verify produced no verdict, treating as failure. Output: " + output);
            }
            // Failed and NoVerdict both map to bad credentials.
            return HttpStatusCode.Unauthorized;
        }

        /// <summary>
        /// Runs a script in a hidden PowerShell child process and returns everything it wrote to
        /// standard output. The script is passed through -EncodedCommand as Base64 of its UTF-16LE
        /// bytes, so quotes and line breaks in it need no escaping on the command line. Standard
        /// error is not redirected and there is no timeout, so the call blocks until the process
        /// exits.
        /// </summary>
        [Trace]
        private static string GetPowerShellOutput(string PS, IReadOnlyDictionary<string, string> envValues = null)
        {
            ControllerLog.WriteLog("[V3-GetPowerShellOutput] GetPowerShellOutput START", LogType.Debug);
            // Example: a 10-character script becomes 20 UTF-16 bytes and therefore 28 Base64
            // characters.
            string EncodedText = Convert.ToBase64String(Encoding.Unicode.GetBytes(PS));
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "Powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy unrestricted -EncodedCommand \"{EncodedText}\"",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            if (envValues != null)
            {
                foreach (var kv in envValues)
                {
                    // Null values are written as empty strings, and keys already present in the
                    // inherited environment are overwritten.
                    psi.EnvironmentVariables[kv.Key] = kv.Value ?? string.Empty;
                }
            }
            ControllerLog.WriteLog("[V3-GetPowerShellOutput] Starting PowerShell process", LogType.Trace);
            using (Process powerShellProc = new Process { StartInfo = psi })
            {
                powerShellProc.Start();
                ControllerLog.WriteLog("[V3-GetPowerShellOutput] PowerShell process started", LogType.Trace);
                using (StreamReader powerShellOutputReader = powerShellProc.StandardOutput)
                {
                    ControllerLog.WriteLog("[V3-GetPowerShellOutput] Reading output", LogType.Trace);
                    // Output is read to the end before waiting for exit; waiting first could block
                    // forever once the child fills the output pipe.
                    string powerShellOutput = powerShellOutputReader.ReadToEnd();
                    ControllerLog.WriteLog("[V3-GetPowerShellOutput] Waiting for process to exit", LogType.Trace);
                    powerShellProc.WaitForExit();
                    ControllerLog.WriteLog($"[V3-GetPowerShellOutput] GetPowerShellOutput END - Output length: {powerShellOutput?.Length ?? 0} chars", LogType.Debug);
                    return powerShellOutput;
                }
            }
        }

        /// <summary>
        /// Reports whether the account must change its password at next logon, which holds when
        /// pwdLastSet is 0 and the don't-expire bit in UserAccountControl is clear. A missing
        /// property or any read error returns false, so an unreadable account is treated as not
        /// needing a change and VerifyPWAM then reports OK rather than Forbidden.
        /// </summary>
        [Trace]
        private static bool PasswordRequiresChange(DirectoryEntry userEntry)
        {
            long pwdLastSet = -1;
            int userAccountControl = -1;
            string userDN = string.Empty;

            try
            {
                userDN = DirectorySearchCL.GetProperty(userEntry, "distinguishedname");
                ControllerLog.WriteLog("PasswordRequiresChange: Checking user DN: " + userDN, LogType.Debug);

                if (userEntry.Properties.Contains("pwdLastSet") && userEntry.Properties["pwdLastSet"].Count > 0 && userEntry.Properties["pwdLastSet"][0] != null)
                {
                    //pwdLastSet is an IADsLargeInteger, not an int/long directly
                    pwdLastSet = ConvertADSLargeIntegerToInt64(userEntry.Properties["pwdLastSet"][0]);
                    ControllerLog.WriteLog($"PasswordRequiresChange: pwdLastSet value (converted): {pwdLastSet}", LogType.Debug);
                }
                else
                {
                    ControllerLog.WriteLog("PasswordRequiresChange: pwdLastSet property missing or null for user DN: " + userDN, LogType.Debug);
                    throw new Exception("Could not determine if password needs reset. Check Permissions");
                }

                if (userEntry.Properties.Contains("UserAccountControl") && userEntry.Properties["UserAccountControl"].Count > 0 && userEntry.Properties["UserAccountControl"][0] != null)
                {
                    // The cast expects UserAccountControl as a boxed int; any other type throws
                    // and ends in the false path.
                    userAccountControl = (int)userEntry.Properties["UserAccountControl"][0];
                    ControllerLog.WriteLog($"PasswordRequiresChange: UserAccountControl value: {userAccountControl}", LogType.Debug);
                }
                else
                {
                    ControllerLog.WriteLog("PasswordRequiresChange: UserAccountControl property missing or null for user DN: " + userDN, LogType.Debug);
                    throw new Exception("Could not determine if password needs reset. Check Permissions");
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog($"PasswordRequiresChange: Exception for user DN {userDN}: {ex}", LogType.Debug);
                return false;
            }

            // Example: pwdLastSet 0 with UserAccountControl 0x200 gives true, while with 0x10200
            // the 0x10000 bit is set and the result is false; any nonzero pwdLastSet gives false.
            bool requiresChange = (pwdLastSet == 0 && (userAccountControl & 0x10000) == 0); // ADS_UF_DONT_EXPIRE_PASSWD = 0x10000
            ControllerLog.WriteLog($"PasswordRequiresChange: Returning {requiresChange} for user DN: {userDN} (pwdLastSet={pwdLastSet}, UserAccountControl={userAccountControl})", LogType.Debug);
            return requiresChange;
        }

        /// <summary>
        /// Converts an ADS_LARGE_INTEGER (IADsLargeInteger COM object) to a 64-bit signed integer.
        /// Required because DirectoryEntry properties for pwdLastSet (and similar 64-bit FILETIME
        /// attributes) return large-integer COM objects rather than plain numeric types.
        /// </summary>
        [Trace]
        private static long ConvertADSLargeIntegerToInt64(object adsLargeInteger)
        {
            // HighPart and LowPart are read by late-bound reflection because the value is a COM
            // object with no static type here.
            int high = (int)adsLargeInteger.GetType().InvokeMember("HighPart", BindingFlags.GetProperty, null, adsLargeInteger, null);
            int low = (int)adsLargeInteger.GetType().InvokeMember("LowPart", BindingFlags.GetProperty, null, adsLargeInteger, null);
            // Example: HighPart 1 and LowPart 5 give 4294967296 + 5 = 4294967301.
            return ((long)high << 32) + low;
        }

        /// <summary>
        /// Password change requested for a user: both passwords arrive encrypted under the
        /// tenantId_buildingId key and are decrypted before ChangePassword does the work.
        /// ChangePassword returns its own failures as a reply JObject, so this catch only sees
        /// failures in decryption, logging or sending.
        /// </summary>
        [Transaction]
        public static void ResetPassword(string domain, string userName, string oldPass, string newPass, bool mustChangeAtLogin, string method, Sender sender, string userDN = null)
        {
            try
            {
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ResetPassword] ResetPassword START - User: {userName}, Domain: {domain}, Method: {method}", LogType.Debug);
                oldPass = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString(), oldPass);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ResetPassword] Decrypted old password", LogType.Trace);
                newPass = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString(), newPass);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Decrypted. ", LogType.Trace);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ResetPassword] Calling ChangePassword", LogType.Debug);
                JObject rjson = ChangePassword(domain, userName, userDN, oldPass, newPass, mustChangeAtLogin, method, sender);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ResetPassword] ChangePassword completed - Status: {rjson["status"]}", LogType.Debug);
                sender.Send(rjson["action"].ToString(), rjson["status"].ToObject<int>(), rjson["response"]);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ResetPassword] ResetPassword END - Total time elapsed", LogType.Debug);
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ResetPassword] ResetPassword EXCEPTION: {ex.Message}", LogType.Error);
                RPCServer.Library.Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// Sets a user's password without the old one: the new password is decrypted and handed to
        /// the JObject-returning overload, whose action, status and response are sent as they are.
        /// </summary>
        [Transaction]
        public static void SetUserPassword(string domain, string userName, string newPass, Sender sender)
        {
            try
            {
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Setting Password. ", LogType.Trace);
                newPass = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString(), newPass);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Decrypted. ", LogType.Trace);
                JObject rjson = SetUserPassword(domain, userName, newPass);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|Password Set. ", LogType.Trace);
                sender.Send(rjson["action"].ToString(), rjson["status"].ToObject<int>(), rjson["response"]);
            }
            catch (Exception ex)
            {
                RPCServer.Library.Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// Finds a user for the password-change flow by searching with the SAM/UPN filters, reading
        /// the distinguished name from the hit and loading the UserPrincipal for that name. If
        /// neither filter matches, or the hit has no distinguished name, it returns null so the
        /// caller can try its next identity; other errors propagate.
        /// </summary>
        [Trace]
        private static UserPrincipal FindUserByIdentityAttributes(string userName, string domain, PrincipalContext context, Sender sender)
        {
            try
            {
                SearchResult result = GetUserSRBySAMorUPN(userName, domain);
                if (result == null)
                {
                    return null;
                }

                string userDN = DirectorySearchCL.GetProperty(result, "distinguishedname");
                if (string.IsNullOrEmpty(userDN))
                {
                    return null;
                }

                // The search only supplies the DN; the principal returned comes from the caller's
                // context, the one ChangePassword later writes through.
                return UserPrincipal.FindByIdentity(context, IdentityType.DistinguishedName, userDN);
            }
            catch (Exception ex) when (ex.Message.StartsWith($"{HttpStatusCode.NotFound:d}"))
            {
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Neither identity attribute matched '{userName}' in domain '{domain}'", LogType.Debug);
                return null;
            }
        }

        /// <summary>
        /// Changes a user's password and can flag it to be changed at next logon. The user is found
        /// by identity attribute and then by DN, must be enabled and allowed to change the
        /// password, and has the old password verified when one is given; MustChangeFlagWrite then
        /// chooses which write runs. Every outcome, exceptions included, is returned as a reply
        /// JObject with action, status and response, so this method does not throw to
        /// ResetPassword.
        /// </summary>
        [Trace]
        private static JObject ChangePassword(string domain, string userName, string userDN, string oldPassword, string NewPassword, bool mustChangeAtLogin, string method, Sender sender)
        {
            JObject responseJson = new JObject();
            JObject data = new JObject();
            // This exact text is both a reply message and a marker: the catch compares
            // inner-exception messages with it to choose NotAcceptable, and the PowerShell path
            // wraps it as an inner exception for that comparison.
            string strErrorMessageUsedByGC = "The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.";

            UserPrincipal user = null;
            try
            {
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] ChangePassword START - User: {userName}, Domain: {domain}, Method: {method}", LogType.Debug);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Searching for user '{userName}' in domain '{domain}' using {(Configs.dorrivioConfig.UseUpn ? "UPN" : "SAM")} first, then the other identity attribute, then the supplied userDN", LogType.Debug);

                // Preferred identity attribute first, then the other one, then the user's distinguished
                // name as a last resort.
                UserPrincipalCL searcher = new UserPrincipalCL(domain, true);
                var context = searcher.oUserPrincipal.Context;
                // Resolve receives the name lookup and the DN lookup as callbacks and reports in
                // resolvedBy which of them found the user; a null result means both failed.
                user = PasswordResetUserLookup.Resolve(
                    userName,
                    userDN,
                    name => FindUserByIdentityAttributes(name, domain, context, sender),
                    dn => UserPrincipal.FindByIdentity(context, IdentityType.DistinguishedName, dn),
                    out var resolvedBy);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] User lookup completed - resolved by {resolvedBy}", LogType.Debug);

                if (user == null)
                {
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] User '{userName}' not found in domain '{domain}' by either identity attribute or by userDN", LogType.Debug);
                    data.Add("message", "User not found. (ChangePassword())");
                    responseJson.Add("response", data);
                    responseJson.Add("status", HttpStatusCode.NotFound);
                    responseJson.Add("action", "response");
                    return responseJson;
                }
                // From here on userName holds the canonical name for the UseUpn setting, and the
                // password checks below use it.
                userName = UsernameParser.PickCanonicalUsername(user.UserPrincipalName, user.SamAccountName, Configs.dorrivioConfig.UseUpn);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Found user '{userName}' in domain '{domain}'", LogType.Debug);

                // Only an enabled account that is allowed to change its password gets past this
                // test; if either condition fails, the reply is Unauthorized before anything is
                // written.
                if (!(!user.UserCannotChangePassword && user.Enabled.Value))
                {
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] User '{userName}' does not have permission to change password.", LogType.Debug);
                    data.Add("message", "User does not have permission to change password. (ChangePassword())");
                    responseJson.Add("response", data);
                    responseJson.Add("status", HttpStatusCode.Unauthorized);
                    responseJson.Add("action", "response");
                    return responseJson;
                }

                try
                {
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Attempting to unlock account", LogType.Trace);
                    // Unlocking is tried before the change and a failure is only logged, so
                    // missing rights to unlock do not stop the change.
                    user.UnlockAccount();
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Account unlocked successfully", LogType.Trace);
                }
                catch (Exception unlockEx)
                {
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] UnlockAccount failed for user '{userName}': {unlockEx.Message}", LogType.Debug);
                }

                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Verifying old password", LogType.Debug);
                bool noOldPassword = string.IsNullOrEmpty(oldPassword);
                // Without an old password the check is skipped and the status is set to
                // Unauthorized, so the flow can only continue through the admin set branch.
                int verifyStatus = noOldPassword ? HttpStatusCode.Unauthorized : VerifyPW(userName, oldPassword, domain);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Password verification completed - Status: {verifyStatus}", LogType.Debug);

                // Filled only on the LdapChange path; used later to aim the must-change flag write
                // at the DC that accepted the password.
                string ldapWriteDc = null;

                // Which change path runs.
                var mustChangeFlagWrite = MustChangeFlagWrite.Choose(method, noOldPassword);

                // OK or Forbidden from the old-password check both count as proof, so a user whose
                // password must already change can still change it. The chosen step then runs:
                // LdapChange invokes ChangePassword on the directory entry, AmsetSet calls
                // SetPassword, PowershellScript runs the reset script, and any other step uses the
                // AccountManagement ChangePassword.
                if (verifyStatus == HttpStatusCode.OK || verifyStatus == HttpStatusCode.Forbidden)
                {
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Starting password change using method '{method}'", LogType.Debug);

                    if (mustChangeFlagWrite == MustChangeFlagWrite.Step.LdapChange)
                    {
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Using LDAP ChangePassword method", LogType.Debug);
                        using (DirectoryEntry userEntry = (DirectoryEntry)user.GetUnderlyingObject())
                        {
                            ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Invoking ChangePassword on DirectoryEntry", LogType.Debug);
                            // The directory-side ChangePassword takes the old password as well as
                            // the new one, and CommitChanges follows before the bound server is
                            // read.
                            userEntry.Invoke("ChangePassword", new object[] { oldPassword, NewPassword });
                            ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] ChangePassword invoked, committing changes", LogType.Debug);
                            userEntry.CommitChanges();
                            ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Changes committed to AD", LogType.Debug);
                            // Capture the DC that accepted the password write.
                            ldapWriteDc = TryGetBoundServerName(() => userEntry, "password write", sender);
                        }
                    }
                    else if (mustChangeFlagWrite == MustChangeFlagWrite.Step.AmsetSet)
                    {
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Using Amset SetPassword method", LogType.Debug);
                        // This step replaces the password without using the old one, although the
                        // old one was verified above.
                        user.SetPassword(NewPassword);
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Amset SetPassword completed", LogType.Debug);
                    }
                    else if (mustChangeFlagWrite == MustChangeFlagWrite.Step.PowershellScript)
                    {
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Resetting password using Powershell method", LogType.Debug);
                        string userDNToUse = user.DistinguishedName;
                        int passwordResetForPasswordStatus = ResetPasswordPowershell(userDNToUse, NewPassword, mustChangeAtLogin);
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Powershell reset completed - Status: {passwordResetForPasswordStatus}", LogType.Debug);
                        // The script's status is turned into an exception shaped for the catch
                        // below. PreconditionFailed becomes UnauthorizedAccessException and so a
                        // PreconditionFailed reply. NotAcceptable carries the policy text as its
                        // inner message and so becomes NotAcceptable. ExpectationFailed ends as
                        // the fallback ExpectationFailed reply, and OK falls through.
                        switch (passwordResetForPasswordStatus)
                        {
                            case HttpStatusCode.PreconditionFailed:
                                throw new UnauthorizedAccessException();
                            case HttpStatusCode.ExpectationFailed:
                                throw new Exception("Error", new Exception("Password Reset Failed"));
                            case HttpStatusCode.NotAcceptable:
                                throw new Exception("Error", new Exception(strErrorMessageUsedByGC));
                        }
                    }
                    else
                    {
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Using AccountManagement ChangePassword method", LogType.Debug);
                        user.ChangePassword(oldPassword, NewPassword);
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] AccountManagement ChangePassword completed", LogType.Debug);
                    }

                    // Affects only the log line below, where an empty method is reported as am.
                    method = string.IsNullOrEmpty(method) ? "am" : method;
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Password changed successfully for user '{userName}' using method '{method}'", LogType.Debug);
                }
                else if (mustChangeFlagWrite == MustChangeFlagWrite.Step.AdminSetPassword)
                {
                    // Reached when the old-password check failed or was skipped and the chosen
                    // step is AdminSetPassword; the password is then set without proof of the old
                    // one.
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] No old password provided, using SetPassword", LogType.Debug);
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Calling SetPassword", LogType.Debug);
                    user.SetPassword(NewPassword);
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] SetPassword completed", LogType.Debug);
                }
                else
                {
                    // Any other failed check ends here with Unauthorized, and the verifier's
                    // status goes into the message.
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Could not reset password - old password verification failed with status {verifyStatus}", LogType.Debug);
                    data.Add("message", $"Could not reset password verifier returned {verifyStatus}");
                    responseJson.Add("response", data);
                    responseJson.Add("status", HttpStatusCode.Unauthorized);
                    responseJson.Add("action", "response");
                    return responseJson;
                }

                if (mustChangeAtLogin)
                {
                    // NeedsPostUpdateWrite decides from the step whether the flag still has to be
                    // written, and the callback lets it verify the new password, where Forbidden
                    // shows the flag already in place; the skip message below names the two cases.
                    if (MustChangeFlagWrite.NeedsPostUpdateWrite(mustChangeFlagWrite, () =>
                    {
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Verifying new password to check if change-at-login is needed", LogType.Debug);
                        return VerifyPW(userName, NewPassword, domain);
                    }))
                    {
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Setting password change requirement flag (after password update)", LogType.Debug);
                        try
                        {
                            string userDNForSet = user.DistinguishedName;
                            // PwdLastSetBindTarget.Resolve picks the address to bind for the flag
                            // write from the domain, the user's DN and the DC that accepted the
                            // password. It prefers the DC captured on the LDAP path and otherwise
                            // asks the principal's underlying entry, and it also reports which DC
                            // and which target were used, for the log.
                            string bindAddress = PwdLastSetBindTarget.Resolve(
                                domain, userDNForSet,
                                () => ldapWriteDc ?? TryGetBoundServerName(() => user.GetUnderlyingObject() as DirectoryEntry, "password write", sender),
                                out string passwordWriteDc, out var boundTo);
                            ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Binding to user DN for post-update password change requirement - bound to {boundTo}", LogType.Trace);
                            using (DirectoryEntry userEntry = DirectorySearchCL.CreateDirectoryEntry(bindAddress))
                            {
                                // SetPasswordRequiresChange swallows its own errors, so the catch
                                // below mainly sees failures in resolving the target or creating
                                // the entry; in either case the password change stands and the
                                // reply stays a success.
                                SetPasswordRequiresChange(userEntry, true);
                                string flagWriteDc = TryGetBoundServerName(() => userEntry, "flag write", sender);
                                // Logging both DCs side by side shows whether the flag landed on
                                // the server that took the password; Unknown marks a name that
                                // could not be read.
                                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] pwdLastSet DC pair - password write DC: '{passwordWriteDc ?? Unknown}', flag write DC: '{flagWriteDc ?? Unknown}' (bound to {boundTo})", LogType.Debug);
                            }
                            ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Password change requirement flag set successfully", LogType.Trace);
                        }
                        catch (Exception reqEx)
                        {
                            ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Failed to set password change requirement: {reqEx.Message}", LogType.Warn);
                        }
                    }
                    else
                    {
                        string noFlagWriteReason = mustChangeFlagWrite == MustChangeFlagWrite.Step.PowershellScript
                            ? "reset script already set it"
                            : "password already requires change (status 403)";
                        ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Skipping post-update flag write - {noFlagWriteReason}", LogType.Trace);
                    }
                }

                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Preparing successful response", LogType.Trace);
                data.Add("message", "Successfully updated password");
                responseJson.Add("response", data);
                responseJson.Add("status", HttpStatusCode.OK);
                responseJson.Add("action", "response");

                // The cached copy is updated by the user's GUID on an unawaited background task
                // after the reply is built, so a failure there does not alter the reply.
                Task.Run(() =>
                {
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Updating DB cached password (async)", LogType.Trace);
                    DBConnector.SetPassword(user.Guid.ToString(), NewPassword);
                    ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] DB cached password updated", LogType.Trace);
                }).ConfigureAwait(false);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] ChangePassword END - Success", LogType.Debug);

                return responseJson;
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] ChangePassword EXCEPTION - User: {userName}, Error: {ex.Message}", LogType.Error);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Full exception details: {ex}", LogType.Trace);
                string genericErrorMessage = "Unable to change password, service account permissions not properly set. Please contact your organization’s technology department";

                // Exceptions map in this order: an UnauthorizedAccessException, or one as the
                // inner exception, gives PreconditionFailed; an inner message with the policy text
                // gives NotAcceptable; an inner message mentioning access rights gives
                // PreconditionFailed; an inner constraint-violation message gives NotAcceptable;
                // anything else, a lookup failure included, gives ExpectationFailed.
                if (ex is UnauthorizedAccessException || ex.InnerException is UnauthorizedAccessException)
                {
                    data.Add("message", genericErrorMessage);
                    responseJson.Add("status", HttpStatusCode.PreconditionFailed);
                }
                else if (ex.InnerException != null && ex.InnerException.Message.Contains(strErrorMessageUsedByGC))
                {
                    data.Add("message", strErrorMessageUsedByGC);
                    responseJson.Add("status", HttpStatusCode.NotAcceptable);
                }
                else if (ex.InnerException != null && ex.InnerException.Message.Contains("access rights"))
                {
                    data.Add("message", genericErrorMessage);
                    responseJson.Add("status", HttpStatusCode.PreconditionFailed);
                }
                else if (ex.InnerException != null && ex.InnerException.Message.Contains("A constraint violation occured"))
                {
                    data.Add("message", strErrorMessageUsedByGC);
                    responseJson.Add("status", HttpStatusCode.NotAcceptable);
                }
                else
                {
                    data.Add("message", "Failed to reset password.");
                    responseJson.Add("status", HttpStatusCode.ExpectationFailed);
                }

                responseJson.Add("response", data);
                responseJson.Add("action", "response");
                Configs.logger.LogDebug($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] resultJson : {responseJson}");

                return responseJson;
            }

        }



        /// <summary>
        /// Runs the PowerShell reset script for a DN and maps its output text to a status: the
        /// success marker gives OK, the insufficient-rights text gives PreconditionFailed, the
        /// domain policy text gives NotAcceptable, and anything else gives ExpectationFailed. An
        /// empty DN or password returns ExpectationFailed without starting a process. The success
        /// check comes first, so output that holds several markers counts as success.
        /// </summary>
        [Trace]
        private static int ResetPasswordPowershell(string userDN, string newPassword, bool mustChangeAtLogin)
        {
            // Reject empty input before running the script.
            if (!PowerShellAuthCommand.HasRequiredResetInputs(userDN, newPassword))
            {
                ControllerLog.WriteLog("[V3-ResetPasswordPowershell] Rejected: empty DN or password", LogType.Warn);
                return HttpStatusCode.ExpectationFailed;
            }
            string output;
            try
            {
                ControllerLog.WriteLog($"[V3-ResetPasswordPowershell] ResetPasswordPowershell START - DN: {userDN}, MustChange: {mustChangeAtLogin}", LogType.Debug);
                var cmd = PowerShellAuthCommand.BuildResetPassword(userDN, newPassword, mustChangeAtLogin);
                ControllerLog.WriteLog($"[V3-ResetPasswordPowershell] Executing PowerShell script", LogType.Debug);
                output = GetPowerShellOutput(cmd.Script, cmd.Environment);
                ControllerLog.WriteLog("[V3-ResetPasswordPowershell] PowerShell execution completed - Output: " + output, LogType.Debug);
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog("[V3-ResetPasswordPowershell] Exception during execution: " + ex.Message, LogType.Debug);
                ControllerLog.WriteLog($"[V3-ResetPasswordPowershell] Full exception: {ex}", LogType.Trace);
                // An execution failure is turned into output text, so the same text checks below
                // decide its status.
                output = "Password Reset Failed: " + ex.Message;
            }

            if (output.Contains("Password Reset Successful"))
            {
                ControllerLog.WriteLog($"[V3-ResetPasswordPowershell] ResetPasswordPowershell END - Success (200)", LogType.Debug);
                return HttpStatusCode.OK;
            }
            else if (output.Contains("Insufficient access rights to perform the operation"))
            {
                ControllerLog.WriteLog($"[V3-ResetPasswordPowershell] ResetPasswordPowershell END - Insufficient access rights (412)", LogType.Debug);
                return HttpStatusCode.PreconditionFailed;
            }
            else if (output.Contains("The password does not meet the length, complexity, or history requirement of the domain."))
            {
                ControllerLog.WriteLog($"[V3-ResetPasswordPowershell] ResetPasswordPowershell END - Password policy violation (406)", LogType.Debug);
                return HttpStatusCode.NotAcceptable;
            }
            else
            {
                ControllerLog.WriteLog($"[V3-ResetPasswordPowershell] ResetPasswordPowershell END - Failed (417) - Status: {output}", LogType.Debug);
                return HttpStatusCode.ExpectationFailed;
            }
        }

        /// <summary>
        /// Sets a new password for a user without knowing the old one. A random temporary password
        /// is set first, and the must-change flag is set unless the check already reports
        /// Forbidden. The temporary password is then changed to the requested one through a normal
        /// change, and the flag is cleared unless the new password reports Forbidden. Failures come
        /// back as a reply JObject with the same mapping as ChangePassword, minus the
        /// constraint-violation case.
        /// </summary>
        [Transaction]
        public static JObject SetUserPassword(string domain, string userName, string NewPassword)
        {
            JObject responseJson = new JObject();
            JObject data = new JObject();

            string strErrorMessageUsedByGC = "The password does not meet the password policy requirements. " +
                "Check the minimum password length, password complexity and password history requirements.";

            string strGenericErrorMessage = "Unable to change password, " +
                "service account permissions not properly set. " +
                "Please contact your organization’s technology department";

            UserPrincipal user = null;
            string tempPass = "";
            try
            {
                using (RandomNumberGenerator rngCsp = new RNGCryptoServiceProvider())
                {
                    byte[] randomBytes = new byte[32];
                    rngCsp.GetBytes(randomBytes);
                    // 32 random bytes encode to 44 Base64 characters, ending in one '=' pad.
                    tempPass = Convert.ToBase64String(randomBytes);
                }

                ControllerLog.WriteLog($"SetUserPassword: Searching for user '{userName}' in domain '{domain}' using {(Configs.dorrivioConfig.UseUpn ? "UPN" : "SAM")}", LogType.Debug);

                // With UseUpn the name is looked up as a principal name as given; otherwise the
                // result of ParseSAMAccountName is looked up as the SAM name.
                IdentityType identityType = Configs.dorrivioConfig.UseUpn ? IdentityType.UserPrincipalName : IdentityType.SamAccountName;
                string identityValue = Configs.dorrivioConfig.UseUpn ? userName : UsernameParser.ParseSAMAccountName(userName);

                UserPrincipalCL principalSearcher = new UserPrincipalCL(domain);
                user = UserPrincipal.FindByIdentity(principalSearcher.oUserPrincipal.Context, identityType, identityValue);

                if (user == null)
                {
                    ControllerLog.WriteLog($"SetUserPassword: User '{userName}' not found in domain '{domain}'", LogType.Debug);
                    // Throwing here rather than returning a reply sends the not-found through the
                    // catch, which answers ExpectationFailed because there is no inner exception.
                    throw new Exception($"{HttpStatusCode.NotFound:d}:User not found.");
                }
                // The canonical name replaces the caller's text for the password checks below.
                userName = Configs.dorrivioConfig.UseUpn ? user.UserPrincipalName : user.SamAccountName;
                ControllerLog.WriteLog($"SetUserPassword: Found user '{userName}' in domain '{domain}'", LogType.Debug);

                if (!(!user.UserCannotChangePassword && user.Enabled.Value))
                {
                    ControllerLog.WriteLog($"SetUserPassword: User '{userName}' does not have permission to change password.", LogType.Debug);
                    data.Add("message", "User does not have permission to change password. (SetUserPassword())");
                    responseJson.Add("response", data);
                    responseJson.Add("status", HttpStatusCode.Unauthorized);
                    responseJson.Add("action", "response");
                    return responseJson;
                }

                try { ControllerLog.WriteLog("SetUserPassword: Attempting to unlock account", LogType.Trace); user.UnlockAccount(); ControllerLog.WriteLog("SetUserPassword: Account unlocked", LogType.Trace); }
                catch (Exception unlockEx) { ControllerLog.WriteLog($"SetUserPassword: UnlockAccount failed for user '{userName}': {unlockEx.Message}", LogType.Debug); }

                user.SetPassword(tempPass);
                ControllerLog.WriteLog($"SetUserPassword: Set temp password for user '{userName}'", LogType.Debug);
                // A Forbidden result means the account already reports must-change; otherwise the
                // flag is set on an entry bound by GUID.
                if (VerifyPW(userName, tempPass, domain) != HttpStatusCode.Forbidden)
                {
                    ControllerLog.WriteLog($"SetUserPassword: Setting password requires change for user '{userName}' after temp password", LogType.Debug);
                    // The GUID binding string roots the searcher at the user's own entry, and that
                    // root entry is the one flagged.
                    using (DirectorySearchCL searcher = new DirectorySearchCL(domain, false, $"<GUID={user.Guid}>", string.Empty))
                    {
                        SetPasswordRequiresChange(searcher.oDirectorySearcher.SearchRoot, true);
                    }
                }
                // The temporary password is cached on a background task before the final change,
                // so the cache matches the directory even if the change below is rejected.
                Task task = Task.Run(() =>
                {
                    DBConnector.SetPassword(user.Guid.ToString(), tempPass);
                });
                task.ConfigureAwait(false);

                // Changing from the known temporary password makes this a user-style change rather
                // than a direct set; if it is rejected, the catch answers while the temporary
                // password remains set.
                user.ChangePassword(tempPass, NewPassword);
                ControllerLog.WriteLog($"SetUserPassword: Changed password for user '{userName}' from temp to new password", LogType.Debug);
                // Unless the new password verifies as Forbidden, the entry is found by objectGUID
                // across the domain and SetPasswordRequiresChange is called with false.
                if (VerifyPW(userName, NewPassword, domain) != HttpStatusCode.Forbidden)
                {
                    ControllerLog.WriteLog($"SetUserPassword: Clearing password requires change for user '{userName}' after new password", LogType.Debug);
                    using (DirectoryEntry directoryEntry = DirectorySearchCL.CreateDirectoryEntry($"LDAP://{domain}"))
                    using (DirectorySearcher searcher = new DirectorySearcher(directoryEntry))
                    {
                        {
                            searcher.Filter = $"(objectGUID={user.Guid})";
                            SearchResult sr = searcher.FindOne();
                            if (sr != null)
                            {
                                using (DirectoryEntry de = sr.GetDirectoryEntry())
                                {
                                    SetPasswordRequiresChange(de, false);
                                }
                            }
                        }
                    }
                }

                data.Add("message", "Successfully updated password");
                responseJson.Add("response", data);
                responseJson.Add("status", HttpStatusCode.OK);
                responseJson.Add("action", "response");
                // The new password replaces the cached temporary one on a second unawaited task.
                Task t = Task.Run(() =>
                {
                    DBConnector.SetPassword(user.Guid.ToString(), NewPassword);
                });
                t.ConfigureAwait(false);
                return responseJson;
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog($"SetUserPassword: Exception for user '{userName}': {ex}", LogType.Debug);
                // Same mapping as ChangePassword's catch, without the constraint-violation case,
                // so such a failure answers ExpectationFailed.
                if (ex is UnauthorizedAccessException || ex.InnerException is UnauthorizedAccessException)
                {
                    data.Add("message", strGenericErrorMessage);
                    responseJson.Add("status", HttpStatusCode.PreconditionFailed);
                }
                else if (ex.InnerException != null && ex.InnerException.Message.Contains(strErrorMessageUsedByGC))
                {
                    data.Add("message", strErrorMessageUsedByGC);
                    responseJson.Add("status", HttpStatusCode.NotAcceptable);
                }
                else if (ex.InnerException != null && ex.InnerException.Message.Contains("access rights"))
                {
                    data.Add("message", strGenericErrorMessage);
                    responseJson.Add("status", HttpStatusCode.PreconditionFailed);
                }
                else
                {
                    data.Add("message", "Failed to reset password.");
                    responseJson.Add("status", HttpStatusCode.ExpectationFailed);
                }
                responseJson.Add("response", data);
                responseJson.Add("action", "response");
                Configs.logger.LogDebug($"SetUserPassword: resultJson : {responseJson}");
                return responseJson;
            }
        }

        /// <summary>
        /// Asks the DC the named bind went to which server it is, via the Options
        /// GetCurrentServerName call on the DirectoryEntry.
        /// Diagnostic only: it reports, it never errors, because an unbound bind must not
        /// mask the password-change outcome that has already been determined.
        /// </summary>
        private static string TryGetBoundServerName(Func<DirectoryEntry> getEntry, string which, Sender sender)
        {
            try
            {
                // A null from the supplier, from Options or from the call itself is returned as
                // is; callers treat null as an unknown DC and log it as Unknown.
                return getEntry.Invoke()?.Options?.GetCurrentServerName();
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Could not read the {which} DC, pwdLastSet will fall back to a domain-bound write: {ex.Message}", LogType.Warn);
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V3-ChangePassword] Full exception: {ex}", LogType.Trace);
                return null;
            }
        }

        /// <summary>
        /// Writes pwdLastSet as 0 to require a change at next logon or as -1 to clear that
        /// requirement, commits, then refreshes and reads the value back for the log. Nothing is
        /// written when pwdLastSet cannot be read on the entry. Every exception, a rejected commit
        /// included, is logged as a warning and swallowed, so callers cannot learn from this method
        /// whether the flag changed.
        /// </summary>
        [Trace]
        private static void SetPasswordRequiresChange(DirectoryEntry userEntry, bool requiresChange)
        {
            ControllerLog.WriteLog($"[V3-SetPasswordRequiresChange] SetPasswordRequiresChange START - RequiresChange: {requiresChange}", LogType.Debug);
            // Set the requirePasswordChangeAtLogin option
            try
            {
                ControllerLog.WriteLog($"[V3-SetPasswordRequiresChange] Checking for pwdLastSet property on user", LogType.Trace);
                // Only an entry with a readable pwdLastSet is written; otherwise the method raises
                // its own exception, which the catch below swallows.
                if (userEntry.Properties["pwdLastSet"].Value != null)
                {
                    ControllerLog.WriteLog($"[V3-SetPasswordRequiresChange] Setting pwdLastSet value", LogType.Trace);
                    userEntry.Properties["pwdLastSet"].Value = requiresChange ? 0 : -1; // 0 = Password must be changed at next logon
                    ControllerLog.WriteLog($"[V3-SetPasswordRequiresChange] Calling CommitChanges for DN: {userEntry.Properties["distinguishedName"].Value}", LogType.Debug);
                    userEntry.CommitChanges();
                    ControllerLog.WriteLog($"[V3-SetPasswordRequiresChange] CommitChanges completed", LogType.Debug);
                    ControllerLog.WriteLog($"[V3-SetPasswordRequiresChange] Refreshing cache", LogType.Trace);
                    // RefreshCache reloads the entry, so the read-back shows the stored value
                    // rather than the one just assigned.
                    userEntry.RefreshCache();
                    long currentPwdLastSet = ConvertADSLargeIntegerToInt64(userEntry.Properties["pwdLastSet"].Value);
                    ControllerLog.WriteLog($"[V3-SetPasswordRequiresChange] Set pwdLastSet to {currentPwdLastSet}", LogType.Debug);
                    ControllerLog.WriteLog($"[V3-SetPasswordRequiresChange] SetPasswordRequiresChange END - Success", LogType.Debug);
                }
                else
                {
                    ControllerLog.WriteLog($"[V3-SetPasswordRequiresChange] pwdLastSet property is null, cannot determine if password needs reset", LogType.Debug);
                    throw new Exception("Could not determine if password needs reset");
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog($"[V3-SetPasswordRequiresChange] SetPasswordRequiresChange EXCEPTION: {ex.Message}", LogType.Warn);
                ControllerLog.WriteLog($"[V3-SetPasswordRequiresChange] Full exception: {ex}", LogType.Trace);
            }
        }

        /// <summary>
        /// Returns a user's cached password re-encrypted for transport: the stored value is
        /// decrypted with the tenantId-only key and encrypted again with the tenantId_buildingId
        /// key used elsewhere here. No stored value answers 401 User not found, and a value that
        /// decrypts to blanks, such as the single space DeletePassword stores, answers 401 Password
        /// not set.
        /// </summary>
        [Transaction]
        public static void GetPassword(string ldap, Sender sender)
        {
            try
            {
                string encryptedPassword = DBConnector.GetProperty(ldap, "Password");
                if (string.IsNullOrEmpty(encryptedPassword))
                {
                    sender.Send(Constants.response, 401, "User not found.");
                    return;
                }
                string password = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString(), encryptedPassword);
                if (string.IsNullOrEmpty(password.Trim()))
                {
                    sender.Send(Constants.response, 401, "Password not set");
                    return;
                }
                else
                {
                    //this call will be made only from within cyvotro and encrypted data will travel through cyvotro
                    encryptedPassword = Crypto.Encrypt2(Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString(), password);
                }
                sender.Send(Constants.response, Constants.StatusCode.OK, encryptedPassword);
                return;
            }
            catch (Exception ex)
            {
                RPCServer.Library.Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// Decrypts the supplied password, reads the user's properties by GUID in the given domain
        /// and stores both through AddOrUpdateUser. Because that helper swallows database errors,
        /// the success reply is sent even when the write failed; only lookup or decryption failures
        /// reach SendException.
        /// </summary>
        [Transaction]
        public static void AddOrUpdatePassword(string ldap, string domain, string password, Sender sender)
        {
            try
            {
                password = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString(), password);
                Dictionary<string, string> userInfo = GetUserByldap(ldap, domain);
                AddOrUpdateUser(userInfo, password);
                sender.Send(Constants.response, Constants.StatusCode.OK, "Successfully updated password");
            }
            catch (Exception ex)
            {
                RPCServer.Library.Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// Overwrites the cached password of a user found by GUID; GetPassword trims what it
        /// decrypts, so the stored value later answers Password not set. Database errors are
        /// swallowed by AddOrUpdateUser and the success reply is still sent.
        /// </summary>
        [Transaction]
        public static void DeletePassword(string ldap, string domain, Sender sender)
        {
            try
            {
                // a single space stands for no password
                Dictionary<string, string> userInfo = GetUserByldap(ldap, domain);
                AddOrUpdateUser(userInfo, " ");
                sender.Send(Constants.response, Constants.StatusCode.OK, "Successfully Deleted password");
            }
            catch (Exception ex)
            {
                RPCServer.Library.Helper.SendException(ex, sender);
            }
        }
    }
}
