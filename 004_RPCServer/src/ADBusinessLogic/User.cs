/*
 * Exposes Active Directory user operations to RPC callers: lookup by object GUID, batched lookup
 * across every configured domain, login checks, and password change or reset. The public `Sender`
 * entry points decrypt any incoming passwords and call private helpers that return a `JObject`
 * with "action", "status" and "response" keys. They then unpack that object into `sender.Send`,
 * and any exception goes to `Helper.SendException`. Lookups run through `DirectorySearchCL`,
 * asking for the attribute names from `User.GetProperties`. Password checks and changes use
 * `UserPrincipalCL`, which holds a `PrincipalContext` opened with the service account from
 * `Configs.dorrivioConfig`. On a successful login or password change, the local database is
 * updated on a background task that is never awaited.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using GarriLor.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPCServer.Library;

namespace ADBusinessLogic
{
    /// <summary>
    /// Carries one user's directory attributes as strings; each property name, lowercased, doubles
    /// as the LDAP attribute name to request and read.
    /// </summary>
    [Serializable]
    public class User
    {
        /// <summary>
        /// Property names are kept in attribute spelling because both constructors and
        /// `GetProperties` match on the lowercased property name.
        /// </summary>
        public string distinguishedname { get; set; }
        public string Mail { get; set; }
        public string objectguid { get; set; }
        public string displayname { get; set; }
        public string givenname { get; set; }
        public string sn { get; set; }
        public string homedirectory { get; set; }
        public string samaccountname { get; set; }
        public string userprincipalname { get; set; }
        public string whenchanged { get; set; }
        public string pwdlastset { get; set; }

        public User()
        {
        }

        /// <summary>
        /// Fills each property from the first value of the same-named attribute on the entry.
        /// </summary>
        public User(DirectoryEntry de)
        {
            PropertyInfo[] props = GetType().GetProperties();
            foreach (PropertyInfo prop in props)
            {
                switch (prop.Name.ToLower())
                {
                    case "objectguid":
                        // objectguid is stored as a byte array and turned into its `Guid` string
                        // form. This case sits outside any try, so an entry without objectguid
                        // throws out of the constructor.
                        prop.SetValue(this, new Guid((byte[])de.Properties[prop.Name.ToLower()][0]).ToString());
                        break;
                    case "objectsid":
                        prop.SetValue(this, new SecurityIdentifier((byte[])de.Properties[prop.Name.ToLower()][0], 0).ToString());
                        break;
                    default:
                        try
                        {
                            // A missing attribute throws on the `[0]` index; the empty catch
                            // swallows that, so the property stays null.
                            prop.SetValue(this, de.Properties[prop.Name.ToLower()][0].ToString());
                        }
                        catch
                        {
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Copies values from the `UserPrincipal` property whose name matches case-insensitively,
        /// for example `DistinguishedName` onto distinguishedname; properties with no counterpart
        /// stay null.
        /// </summary>
        public User(UserPrincipal up)
        {
            try
            {
                PropertyInfo[] iUserProps = GetType().GetProperties();
                foreach (PropertyInfo userprop in iUserProps)
                {
                    // `Where` never returns null, so the `Count() != 0` test below is the check
                    // that actually decides whether a match exists.
                    var upProp =
                        up.GetType()
                            .GetProperties()
                            .Where(p => p.Name.ToLower() == userprop.Name.ToLower());
                    if (upProp != null && upProp.Count() != 0)
                    {
                        PropertyInfo propValue = upProp.First();
                        if (propValue.Name.ToLower().Equals("objectsid"))
                        {
                            userprop.SetValue(this, new SecurityIdentifier((byte[])propValue.GetValue(up), 0).ToString());
                        }
                        else
                        {
                            // The null-conditional keeps an unset principal value as null instead
                            // of throwing.
                            userprop.SetValue(this, propValue.GetValue(up)?.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns the lowercased property names, for example "distinguishedname" and "mail".
        /// Callers pass this list to the directory searcher as the attributes to load.
        /// </summary>
        public String[] GetProperties()
        {
            List<string> names = new List<string>();
            PropertyInfo[] props = GetType().GetProperties();
            foreach (PropertyInfo prop in props)
            {
                names.Add(prop.Name.ToLower());
            }
            return names.ToArray();
        }

        /// <summary>
        /// Serializes every public property to indented JSON through Newtonsoft.Json.
        /// </summary>
        public string GetSerialize()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }

    /// <summary>
    /// Static handlers for the RPC user commands plus their AD and database helpers; the class
    /// keeps no state between calls.
    /// </summary>
    public class UserController
    {
        /// <summary>
        /// Looks the GUID up with the default domain and replies with status 200 and the attribute
        /// dictionary; any failure is reported through `Helper.SendException`.
        /// </summary>
        public static void getUserByldap(string ldapGuid, Sender sender)
        {
            try
            {
                Dictionary<string, string> user = GetUserByldap(ldapGuid);
                sender.Send("response", 200, user);
            }
            catch (Exception e)
            {
                Helper.SendException(e, sender);
            }
        }

        /// <summary>
        /// Resolves many GUIDs domain by domain and streams the found users in chunks through
        /// `ChunkSender`, then sends "done" with the map that `ChunkSender.Done` returns.
        /// </summary>
        public static void GetUserInfoMulti(string[] ldapGuids, Sender sender)
        {
            ChunkSender chunkSender = new ChunkSender(1000, 0, sender);
            Dictionary<string, int> failedGuids = new Dictionary<string, int>();

            List<Dictionary<string, string>> userList = new List<Dictionary<string, string>>();

            try
            {
                Configs.logger.Info($"Request for {ldapGuids.Length.ToString()} items");
                // The timer handler flushes whatever has been collected so far. It shares
                // `userList` with the loop below, so every read or change of the list takes the
                // same lock.
                chunkSender.timer.Elapsed += (sender1, e) =>
                {
                    lock (userList)
                    {
                        chunkSender.ThresholdReached(userList);
                        userList.Clear();
                    }
                };

                // Each pass over a domain searches only the GUIDs still unresolved. For example,
                // with 3 GUIDs where the first domain finds 2, the next domain is queried for just
                // the remaining 1, and the loop stops early once none are left.
                foreach (string domain in DCManager.domains)
                {
                    if (ldapGuids.Length == 0)
                    {
                        break;
                    }

                    // Collects GUIDs that returned nothing or threw in this domain; they become
                    // the input for the next domain.
                    List<string> fg = new List<string>();

                    foreach (string x in ldapGuids)
                    {
                        try
                        {
                            Dictionary<string, string> user = GetUserByldap(x, domain);

                            if (user == null || user.Count == 0)
                            {
                                fg.Add(x);
                                continue;
                            }

                            lock (userList)
                            {
                                userList.Add(user);
                            }
                        }
                        catch (Exception e)
                        {
                            fg.Add(x);
                            Configs.logger.Debug($"{e.Message}\n{e.StackTrace}");
                        }
                    }
                    // Replacing `ldapGuids` here is what narrows the next domain's search and
                    // drives the early break.
                    ldapGuids = fg.ToArray();
                }

                // Sends any users gathered since the last timer tick, so the final partial chunk
                // is not lost.
                if (userList.Count > 0)
                {
                    lock (userList)
                    {
                        chunkSender.ThresholdReached(userList);
                        userList.Clear();
                    }
                }

                // `Done` runs under the list lock so a late timer tick cannot flush at the same
                // moment.
                lock (userList)
                {
                    failedGuids = chunkSender.Done();
                }

                sender.Send("done", 200, failedGuids);
            }
            catch (Exception e)
            {
                Helper.SendException(e, sender);
            }
            finally
            {
                chunkSender?.Dispose();
            }
        }

        /// <summary>
        /// Binds directly to the object with the `&lt;GUID=...&gt;` path form and reads the
        /// attributes named by `User.GetProperties`. An empty domain is passed through to
        /// `DirectorySearchCL` unchanged.
        /// </summary>
        public static Dictionary<string, string> GetUserByldap(string ldapGuid, string domain = "")
        {
            try
            {
                DirectorySearchCL ds = new DirectorySearchCL(domain, true, $"<GUID={ldapGuid}>");
                return ds.GetSelectedProperties(new User().GetProperties());
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Finds one user by account name in the given domain and flattens the search result into a
        /// dictionary of the `User` attributes.
        /// </summary>
        public static Dictionary<string, string> GetUserBySAMorUPN(string userName, string domain, string protocol = "LDAP")
        {
            try
            {
                string[] props = new User().GetProperties();
                return DirectorySearchCL.GetSelectedProperties(GetUserSRBySAMorUPN(userName, domain, protocol), props);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Get UserBySamPR but gives result in the form of result that was given from DirectorySearcher
        /// </summary>
        /// <param name="userName">Username to look for</param>
        /// <param name="domain">Target Domain</param>
        /// <returns></returns>
        private static SearchResult GetUserSRBySAMorUPN(string userName, string domain, string protocol = "LDAP")
        {
            try
            {
                string[] props = new User().GetProperties();
                DirectorySearchCL ds = new DirectorySearchCL(domain, true, "", protocol);
                string safeName = EscapeLdapFilterValue(userName);
                // With useUpn, a name containing "@" must match the UPN exactly, while a bare name
                // such as "user1" becomes `userprincipalname=user1@*` and matches any UPN suffix.
                // Without useUpn, the search is by samaccountname.
                string filter = Configs.dorrivioConfig.useUpn ?
                    userName.Contains("@") ?
                    $"(&(objectClass=user)(userprincipalname={safeName}))" :
                    $"(&(objectClass=user)(userprincipalname={safeName}@*))" :
                    $"(&(objectCategory=user)(samaccountname={safeName}))";
                return ds.SearchDeForOne(filter, props);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Get UserBySAMorUPN but from all domain at once
        /// </summary>
        /// <param name="userName">username</param>
        /// <returns>List of Properties Value with matching username</returns>
        /// <![CDATA[List<Dictionary<string, string>>]]>
        private static List<Dictionary<string, string>> GetUserBySAMorUPN_AllDomain(string userName, string protocol = "LDAP")
        {
            try
            {
                List<Dictionary<string, string>> toRet = new List<Dictionary<string, string>>();
                // Lookup failures in a single domain are swallowed, so the list holds one entry
                // per domain whose search returned without throwing.
                foreach (string x in DCManager.domains)
                {
                    try
                    {
                        toRet.Add(GetUserBySAMorUPN(userName, x, protocol));
                    }
                    catch { }
                }
                return toRet;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The password arrives encrypted. It is decrypted, checked by the private overload, and
        /// the returned action, status and response are forwarded to the caller.
        /// </summary>
        public static void Authenticate(string username, string password, string domain, string method, Sender sender)
        {
            try
            {
                // The key joins tenantId and buildingId with an underscore, for example tenant 5
                // and building 12 give "5_12". `ResetPassword` builds the same key the same way.
                string encryptKey = Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString();
                string test = Crypto.Decrypt2(encryptKey, password);
                JObject res = Authenticate(username, test, domain, method);
                sender.Send(res.GetValue("action").ToString(), res.GetValue("status").ToObject<int>(), res.GetValue("response"));
            }
            catch (Exception e)
            {
                Helper.SendException(e, sender);
            }
        }

        /// <summary>
        /// Inserts or updates the database copy of the user together with the password, keyed by
        /// whatever `DBConnector.UserExists` matches on.
        /// </summary>
        private static void AddOrUpdateUser(Dictionary<string, string> userInfo, string pw)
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

        /// <summary>
        /// Returns a `JObject` with "action", "status" and "response". Status starts at 401 and
        /// only changes if a single user is found and its password check returns something else.
        /// </summary>
        private static JObject Authenticate(string username, string password, string domain, string method)
        {
            try
            {
                Dictionary<string, string> userInfo = null;
                JObject toRet = new JObject();
                JObject notFound = new JObject();
                int stat = 401;

                // When no domain is given, every configured domain is searched.
                if (!string.IsNullOrEmpty(domain))
                {
                    userInfo = GetUserBySAMorUPN(username, domain, method);
                }
                else
                {
                    List<Dictionary<string, string>> uis = GetUserBySAMorUPN_AllDomain(username, method);

                    // When the name exists in several domains, the matches are returned under
                    // "domains" with status 401 and no password check, so the caller can choose
                    // one domain and call again.
                    if (uis.Count > 1)
                    {
                        JObject domains = new JObject();

                        domains.Add("domains", JToken.FromObject(uis));

                        toRet.Add("action", "response");
                        toRet.Add("response", domains);
                        toRet.Add("status", stat);

                        return toRet;
                    }
                    else if (uis.Count == 1)
                    {
                        // With exactly one match, the domain and login name are taken from the
                        // directory record. This relies on the result dictionary carrying a
                        // "domain" key, and the login name is the UPN or the SAM name depending on
                        // useUpn.
                        userInfo = uis[0];
                        domain = userInfo["domain"];
                        username = Configs.dorrivioConfig.useUpn ? userInfo["userprincipalname"] : userInfo["samaccountname"];
                    }
                    else if (uis.Count == 0)
                    {
                        Configs.logger.LogDebug("No users found");
                    }
                }

                // With no user found, stat stays 401 and the default branch reports an invalid
                // username or password.
                if (userInfo != null)
                {
                    stat = VerifyPW(username, password, domain);
                }

                Configs.logger.LogDebug($"Verify : {stat.ToString()}");

                // 200 and 403 both count as a correct password, with 403 meaning the password is
                // right but the account is flagged to change it. 423 is reported as locked, and
                // every other status as invalid credentials.
                switch (stat)
                {
                    case 200:
                    case 403:
                        toRet.Add("response", JToken.FromObject(userInfo));
                        toRet.Add("status", stat);
                        toRet.Add("action", "response");

                        // The database sync runs on the thread pool and is not awaited, so its
                        // errors never reach the RPC response.
                        Task.Run(() => { AddOrUpdateUser(userInfo, password); }).ConfigureAwait(false);

                        break;
                    case 423:
                        notFound.Add("authenticateResult", "User is locked.");
                        toRet.Add("action", "response");
                        toRet.Add("response", notFound);
                        toRet.Add("status", stat);
                        break;
                    default:
                        notFound.Add("authenticateResult", "Invalid username or password");
                        toRet.Add("action", "response");
                        toRet.Add("response", notFound);
                        toRet.Add("status", stat);
                        break;
                }

                return toRet;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns 200 for a correct password, 403 for a correct password on an account flagged to
        /// change it, and 401 otherwise on the configured path. The "default" path returns whatever
        /// `Advapi32.CheckPassword` gives.
        /// </summary>
        private static int VerifyPW(string username, string password, string domain)
        {
            DirectoryEntry de = null;
            try
            {
                string method = "default";
                // The "verifyPassword" entry in the config's methods map selects the strategy; a
                // missing map or key falls back to "default".
                if (Configs.dorrivioConfig.methods != null && Configs.dorrivioConfig.methods.ContainsKey("verifyPassword"))
                {
                    method = Configs.dorrivioConfig.methods["verifyPassword"];
                }

                if (method == "default")
                {
                    return Advapi32.CheckPassword(username, password, domain);
                }
                else
                {
                    // try expimated method. Handles case where domain user cannot login until password is reset

                    int result = 401;

                    string safeName = EscapeLdapFilterValue(username);
                    string safeDomain = EscapeLdapFilterValue(domain);
                    // Unlike the lookup filter, a bare UPN name here gets the escaped domain
                    // appended, for example "user1" in domain "corp" gives
                    // `userprincipalname=user1@corp`.
                    string filter = Configs.dorrivioConfig.useUpn ?
                    username.Contains("@") ?
                    $"(&(objectCategory=user)(userprincipalname={safeName}))" :
                    $"(&(objectCategory=user)(userprincipalname={safeName}@{safeDomain}))" :
                    $"(&(objectCategory=user)(samaccountname={safeName}))";
                    // The entry is opened so the must-change state can be read and toggled around
                    // the credential check; it is disposed in the finally block.
                    de = new DirectorySearchCL(domain).SearchDeForOne(filter).GetDirectoryEntry();

                    bool expirationState = PasswordRequiresChange(de);

                    if (expirationState)
                    {    // temporarily disable to test existing creds and reset expiration state
                        SetPasswordRequiresChange(de, false);
                    }

                    bool verified = new UserPrincipalCL(domain).CheckPassword(username, password);


                    if (expirationState)
                    {   // restore expiration state 
                        SetPasswordRequiresChange(de, true);
                    }

                    // The expiration state is read before the temporary clear, so a correct
                    // password on a flagged account yields 403, not 200.
                    if (expirationState && verified)
                    {
                        result = 403;
                    }
                    else if (verified)
                    {
                        result = 200;
                    }

                    return result;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Runs on every path, including the early return of the default method, where `de`
                // is still null.
                de?.Dispose();
            }
        }

        /// <summary>
        /// Escapes the characters that are special in LDAP search filters as backslash plus two hex
        /// digits, for example "a*(b" becomes "a\2a\28b". Null or empty input is returned
        /// unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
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
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Returns true only when pwdLastSet is 0 and bit 0x00010000 of UserAccountControl is
        /// clear. A missing or unreadable attribute is logged and treated as false.
        /// </summary>
        private static bool PasswordRequiresChange(DirectoryEntry userEntry)
        {
            long modified;
            int flags;
            try
            {
                var distinguishedName = DirectorySearchCL.GetProperty(userEntry, "distinguishedname");

                // pwdLastSet comes back as a COM large-integer object, so it is converted through
                // `ConvertADSLargeIntegerToInt64` rather than cast.
                if (userEntry.Properties.Contains("pwdLastSet") && userEntry.Properties["pwdLastSet"][0] != null)
                {
                    modified = ConvertADSLargeIntegerToInt64(userEntry.Properties["pwdLastSet"][0]);
                }
                else
                {
                    throw new Exception("Could not determine if password needs reset. Check Permissions");
                }

                if (userEntry.Properties["UserAccountControl"][0] != null)
                {
                    flags = (int)userEntry.Properties["UserAccountControl"][0];
                }
                else
                {
                    throw new Exception("Could not determine if password needs reset. Check Permissions"); ;
                }
            }
            catch (Exception e)
            {
                Configs.logger.LogDebug(e.ToString());
                return false;
            }

            // Any nonzero pwdLastSet means the password was set at some time, so the flag bit is
            // only consulted when it is 0.
            if (modified == 0)
            {
                return (flags & 0x00010000) == 0;
            }

            return false;
        }

        /// <summary>
        /// Reads the HighPart and LowPart properties by late-bound reflection, because the value is
        /// a COM object with no managed type here.
        /// </summary>
        private static long ConvertADSLargeIntegerToInt64(object adsLargeInteger)
        {
            var highPart = (Int32)adsLargeInteger.GetType().InvokeMember(
                "HighPart",
                BindingFlags.GetProperty,
                null,
                adsLargeInteger,
                null);

            var lowPart = (Int32)adsLargeInteger.GetType().InvokeMember(
                "LowPart",
                BindingFlags.GetProperty,
                null,
                adsLargeInteger,
                null);

            // The high half is shifted left 32 bits and the low half added; for example, high 1
            // and low 5 give 4294967301.
            return ((Int64)highPart << 32) + lowPart;
        }

        /// <summary>
        /// Decrypts both passwords with the tenant and building key, runs `ChangePassword`, and
        /// sends the action, status and response it returns.
        /// </summary>
        public static void ResetPassword(string domain, string userName, string oldPass, string newPass,
                                  bool mustChangeAtLogin, Sender sender)
        {
            try
            {
                string encryptKey = Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString();
                string oldPassDecrypted = Crypto.Decrypt2(encryptKey, oldPass);
                string newPassDecrypted = Crypto.Decrypt2(encryptKey, newPass);

                JObject o = ChangePassword(domain, userName, oldPassDecrypted, newPassDecrypted, mustChangeAtLogin);

                sender.Send(o["action"].ToString(), o["status"].ToObject<int>(), o["response"]);
            }
            catch (Exception e)
            {
                Helper.SendException(e, sender);
            }
        }

        /// <summary>
        /// Changes the password when the old one verifies and returns a result `JObject`. Errors
        /// that wrap an inner exception become 412, 406 or 417 responses, and errors without one
        /// are rethrown.
        /// </summary>
        public static JObject ChangePassword(string domain, string userName, string oldPassword, string NewPassword, bool mustChangeAtLogin)
        {
            JObject toRet = new JObject();
            JObject message = new JObject();
            string pwComplexityErr =
                    "The password does not meet the password policy requirements. Check the minimum password length," +
                    " password complexity and password history requirements.";
            UserPrincipal user = null;
            try
            {

                // The identity type follows useUpn, so `userName` must be a UPN or a SAM name to
                // match that setting.
                IdentityType idType = Configs.dorrivioConfig.useUpn ? IdentityType.UserPrincipalName : IdentityType.SamAccountName;
                
                UserPrincipalCL iUser = new UserPrincipalCL(domain);
                user = UserPrincipal.FindByIdentity(iUser.oUserPrincipal.Context, idType, userName);

                if (user != null)
                {
                    // Disabled accounts and accounts barred from changing their password are
                    // refused with 401 before any password check.
                    if (user.UserCannotChangePassword || !user.Enabled.Value)
                    {
                        message.Add("message", "User does not have permission to change password.");
                        toRet.Add("response", message);
                        toRet.Add("status", 401);
                        toRet.Add("action", "response");
                        return toRet;
                    }

                    // The account is unlocked before the old password is verified, so a locked
                    // account can still get through verification.
                    user.UnlockAccount();

                    // An empty old password skips verification and is reported as incorrect. Only
                    // a status other than 200, 403 or 401, such as 423, reaches the administrative
                    // `SetPassword` branch.
                    int res = string.IsNullOrEmpty(oldPassword) ?  401 : VerifyPW(userName, oldPassword, domain);
                    // !!BE CAREFUL!! .ChangePassword() will get current password with .Current.Password. But if you use .Dispose()
                    // anywhere in the un-mananged object, it will be erased. DO NOT USE .Dipose() IN UserPrincipal object
                    if (res == 200 || res == 403)
                    {
                        user.ChangePassword(oldPassword, NewPassword);
                    }
                    else if (res == 401) // Current password was incorrect
                    {
                        message.Add("message", "The current password is incorrect.");
                        toRet.Add("response", message);
                        toRet.Add("status", 401);
                        toRet.Add("action", "response");
                        return toRet;
                    }
                    else
                    {
                        user.SetPassword(NewPassword);
                    }

                    // To force a change at next login, the new password is checked first.
                    // pwdLastSet is only written when the account is not already flagged (status
                    // 403), binding by the user's GUID.
                    if (mustChangeAtLogin)
                    {
                        // Writing 0 to pwdLastSet is the AD convention for requiring a change at
                        // next logon.
                        if (VerifyPW(userName, NewPassword, domain) != 403)
                        {
                            SetPasswordRequiresChange(new DirectorySearchCL(domain, false, $"<GUID={user.Guid.ToString()}>", string.Empty).oDirectorySearcher.SearchRoot, true);
                        }
                    }

                    message.Add("message", "Successfully updated password");
                    toRet.Add("response", message);
                    toRet.Add("status", 200);
                    toRet.Add("action", "response");

                    // The new password is written to the database by GUID on a background task
                    // that is not awaited.
                    Task.Run(() => { DBConnector.SetPassword(user.Guid.ToString(), NewPassword); }).ConfigureAwait(false);

                    return toRet;
                }
                else
                {
                    Configs.logger.LogDebug("User not found in any Domain.");
                    // This exception has no inner exception, so the catch below rethrows it to the
                    // caller, where the "404:" text travels in the message.
                    throw new Exception("404:User not found.");
                }
            }
            catch (Exception e)
            {
                // Validation failed
                if (e.InnerException == null)
                {
                    // Exceptions without an inner exception, including the user-not-found case,
                    // propagate unchanged.
                    throw;
                }

                Configs.logger.LogDebug(e.InnerException.ToString());

                // The inner exception picks the status: access denied gives 412; text containing
                // the policy message gives 406; anything else gives 417.
                switch (e.InnerException)
                {
                    case UnauthorizedAccessException x:
                        message.Add("message", "Service account does not have permission to reset passwords.");
                        toRet.Add("status", 412);
                        break;
                    default:
                        // The complexity case is found by substring match on the inner message, so
                        // it depends on the directory returning that exact wording.
                        if (e.InnerException.Message.Contains(pwComplexityErr))
                        {
                            message.Add("message", pwComplexityErr);
                            toRet.Add("status", 406);
                        }
                        else
                        {
                            message.Add("message", "Failed to reset password.");
                            toRet.Add("status", 417);
                        }
                        break;
                }
                toRet.Add("response", message);
                toRet.Add("action", "response");
                Configs.logger.LogDebug("resultJson : " + toRet.ToString());
                return toRet;
            }
        }

        /// <summary>
        /// Sets pwdLastSet to 0 to require a change, or to -1, which AD turns into the current time
        /// and so clears the requirement. The change is committed straight away.
        /// </summary>
        private static void SetPasswordRequiresChange(DirectoryEntry userEntry, bool requiresChange)
        {
            Configs.logger.LogDebug("In SetPasswordRequresChange");
            try
            {
                if (userEntry.Properties["pwdLastSet"].Value != null)
                {
                    // The write happens only if the attribute already has a value on the entry;
                    // otherwise an exception is raised and handled below.
                    userEntry.Properties["pwdLastSet"].Value = requiresChange ? 0 : -1;
                    userEntry.CommitChanges();
                }
                else
                {
                    throw new Exception("Could not determine if password needs reset");
                }
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown, so callers get no signal that the change
                // did not happen.
                Configs.logger.LogDebug(e.ToString());
            }
        }
    }

    /// <summary>
    /// Wraps a `UserPrincipal` whose `PrincipalContext` is bound to the service account. The
    /// principal also serves as the query template for `GetPrincipalSearcher`.
    /// </summary>
    public class UserPrincipalCL
    {
        internal UserPrincipal oUserPrincipal;
        /// <summary>
        /// A null or empty domain falls back to the configured ldapDomain. The context uses the
        /// configured ldapUser and ldapPass.
        /// </summary>
        public UserPrincipalCL(string DomainName = null, bool CheckPort = false)
        {
            if (string.IsNullOrEmpty(DomainName)) { DomainName = Configs.dorrivioConfig.ldapDomain; }
            PrincipalContext pc;
            // SSL with Negotiate is used only when the caller asks for the port check and the
            // configured port is 636, the standard LDAPS port; otherwise the default context
            // options apply.
            if (CheckPort && Configs.dorrivioConfig.ldapPort == 636)
            {
                pc = new PrincipalContext(ContextType.Domain, DomainName, null, ContextOptions.Negotiate | ContextOptions.SecureSocketLayer, Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass);
            }
            else
            {
                pc = new PrincipalContext(ContextType.Domain, DomainName, Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass);
            }
            this.oUserPrincipal = new UserPrincipal(pc);
        }


        public PrincipalSearcher GetPrincipalSearcher()
        {
            return new PrincipalSearcher(this.oUserPrincipal);
        }

        /// <summary>
        /// Finds the principal by GUID in this context and copies its matching properties into a
        /// new `User`.
        /// </summary>
        public User GetUserByldap(string ldapGuid)
        {
            PrincipalContext ctx = oUserPrincipal.Context;
            UserPrincipal up = UserPrincipal.FindByIdentity(ctx, IdentityType.Guid, ldapGuid);
            return new User(up);
        }

        /// <summary>
        /// find user by check username is UPN or just username
        /// </summary>
        /// <param name="UserName">User to look for</param>
        /// <returns>Return type of User containing all user properties or null if not found</returns>
        public User GetUserBySAMorUPN(string UserName)
        {
            // A name containing "@" is treated as a UPN; anything else is treated as a SAM account
            // name.
            if (!UserName.Contains("@"))
            {
                return GetUserBySAM(UserName);
            }
            else
            {
                return GetUserByUPN(UserName);
            }
        }

        /// <summary>
        /// find user by searching by SamAccountName
        /// </summary>
        /// <param name="SamAccountName">User SamAccountName to search for</param>
        /// <returns>User Result be saved to User Object.</returns>
        public User GetUserBySAM(string SamAccountName)
        {
            PrincipalContext ctx = oUserPrincipal.Context;
            UserPrincipal up = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, SamAccountName);
            return new User(up);

        }

        /// <summary>
        /// find user by searching by UserPrincipalName
        /// </summary>
        /// <param name="UserPrincipalName">User UPN to search for</param>
        /// <returns>User Result be saved to User Object</returns>
        public User GetUserByUPN(string UserPrincipalName)
        {
            PrincipalContext ctx = oUserPrincipal.Context;
            UserPrincipal up = UserPrincipal.FindByIdentity(ctx, IdentityType.UserPrincipalName, UserPrincipalName);
            return new User(up);

        }

        /// <summary>
        /// Validates the credentials against this context with Negotiate. Failures are logged with
        /// their message and rethrown.
        /// </summary>
        public bool CheckPassword(string username, string password)
        {
            try
            {
                return oUserPrincipal.Context.ValidateCredentials(username, password, ContextOptions.Negotiate);
            }
            catch (Exception e)
            {
                Configs.logger.LogDebug($"CheckPassword : {e.Message}");
                throw e;
            }
        }
    }
}
