/*
 * Looks up Active Directory users and groups and carries out password and account operations on
 * them, returning directory data mostly as string dictionaries. The user lookups (GetUserMulti,
 * GetUserUPNMulti, GetUser, GetUserUPN) build an escaped LDAP filter and pass it to GetUserInfo,
 * which picks a domain controller and returns one search result. Each of these lookups tags its
 * dictionary with a "domain" key. The group methods return lists of "guid"/"dn" dictionaries, and
 * GetGroupsOfGroupsBulk accepts such a list, so its output can be fed back in to climb one nesting
 * level per call. Errors are raised as exceptions whose message starts with a numeric code and a
 * colon, such as "412:" or "404:", and GetUserGC tests for that prefix.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;
using RPCServer.Library;
using ADBusinessLogic.Library;
using ADBusinessLogic.Searchers;
using NLog;

namespace RPCServer.Models
{
    public class AuthContext
    {
        /// <summary>
        /// Resolves a user by object GUID across the configured domains and flattens every property
        /// of the entry. Any lookup failure propagates, but the entry is disposed either way.
        /// </summary>
        public Dictionary<string, string> GetUserWithGuid(string ldapGuid)
        {
            Dictionary<string, string> userProperties = null;
            DirectoryEntry de = null;
            try
            {
                de = ADSearcher.GetEntryGuidMultiDomain("LDAP", ldapGuid);
                userProperties = ADSearcher.GetAllPropertiesFromDe(de);
            }
            finally
            {
                de?.Dispose();
            }
            return userProperties;
        }
        /// <summary>
        /// Returns the single match for the filter in one domain, or null. It first asks DCManager
        /// for the preferred DC. On any exception it tries once more against the DC after that one
        /// in the domain's configured list.
        /// </summary>
        public SearchResult GetUserInfo(string domain, string filter)
        {
            DirectoryEntry domainRoot = null;
            SearchResult sr = null;
            string dc = string.Empty;
            try
            {
                dc = DCManager.GetPerformanceOptimisedDC(domain);
                Configs.logger.Debug($"Searching for {filter} using {dc} on {domain}");

                domainRoot = ADSearcher.GetSubdomainEntry("LDAP", domain, dc);
                // The empty property array and the 3000 limit are passed through unchanged to
                // SearchDeForOne.
                sr = ADSearcher.SearchDeForOne(domainRoot, filter, new string[0], 3000);
            }
            catch
            {
                try
                {
                    domainRoot?.Dispose();
                    // IndexOf returns -1 when the failed DC is not in the configured list, so the
                    // +1 gives index 0, the first configured DC. If the list is [A, B] and A
                    // failed, index 1 selects B.
                    dc = DCManager.GetSpecificDC(domain, Configs.dorrivioConfig.Domains[domain].IndexOf(dc)+1);
                    domainRoot = ADSearcher.GetSubdomainEntry("LDAP", domain, dc);
                    sr = ADSearcher.SearchDeForOne(domainRoot, filter, new string[0], 3000);
                }
                catch { }
            }
            finally
            {
                domainRoot?.Dispose();
            }
            return sr;
        }

        /// <summary>
        /// Requires the DCManager domain list to be loaded. Without it the caller gets a "412:"
        /// error instead of an empty list.
        /// </summary>
        public List<Dictionary<string, string>> GetUserMulti(string username)
        {
            if(DCManager.domains == null || DCManager.domains.Count == 0) {
                throw new Exception("412:Unable to make LDAP connection.");
            }
            return GetUserMulti(username, DCManager.domains);
        }
        /// <summary>
        /// Searches each given domain for the sAMAccountName and returns one dictionary per domain
        /// that holds a match. It returns an empty list when no domain matches.
        /// </summary>
        public List<Dictionary<string, string>> GetUserMulti(string username, IEnumerable<string> domains) {
            Dictionary<string, string> props;
            List<Dictionary<string, string>> retProps = new List<Dictionary<string, string>>();

            // The username is reduced to its sAMAccountName form and then escaped, so special
            // characters in it cannot change the structure of the filter.
            string safeName = LdapFilter.Escape(UsernameParser.ParseSAMAccountName(username));
            string filter = "(&(objectClass=user)(objectCategory=Person)(!(samaccounttype=0x30000001))(samaccountname=" + safeName + "))";

            // Each domain is tried on its own. A failure is logged at Trace and skipped, so one
            // unreachable domain does not stop the rest.
            foreach (string domain in domains)
            {
                try
                {
                    SearchResult sr = GetUserInfo(domain, filter);

                    if(sr != null)
                    {
                        props = ADSearcher.GetAllPropertiesFromSr(sr);
                        props.Add("domain", domain);

                        retProps.Add(props);
                    }
                }
                catch (Exception ex)
                {
                    Configs.logger.Trace(ex.ToString());
                }
            }

            return retProps;
        }

        /// <summary>
        /// Same per-domain scan as GetUserMulti, but it matches on userPrincipalName, always over
        /// the full DCManager domain list.
        /// </summary>
        public List<Dictionary<string, string>> GetUserUPNMulti(string username)
        {
            Dictionary<string, string> props;
            List<Dictionary<string, string>> retProps = new List<Dictionary<string, string>>();

            string filter = String.Empty;
            if(DCManager.domains == null || DCManager.domains.Count == 0) {
                throw new Exception("412:Unable to make LDAP connection.");
            }

            foreach (string domain in DCManager.domains)
            {
                // A name with "@" must equal the UPN exactly. A bare name gets "@*" appended after
                // escaping, so the wildcard stays active and "user1" matches "user1@" followed by
                // any suffix.
                if (username.Contains("@"))
                    filter = "(&(objectCategory=user)(userprincipalname=" + LdapFilter.Escape(username) + "))";
                else
                    filter = "(&(objectCategory=user)(userprincipalname=" + LdapFilter.Escape(username) + "@*))";
                try
                {
                    SearchResult sr = GetUserInfo(domain, filter);

                    if(sr != null)
                    {
                        props = ADSearcher.GetAllPropertiesFromSr(sr);
                        props.Add("domain", domain);

                        retProps.Add(props);
                    }

                }
                catch (Exception ex)
                {
                    Configs.logger.Trace(ex.ToString());
                }
            }

            return retProps;
        }

        /// <summary>
        /// Single-domain sAMAccountName lookup. It returns null both when nothing matches and when
        /// the search throws, because the catch swallows every exception.
        /// </summary>
        public Dictionary<string, string> GetUser(string protocol, string username, string domain)
        {
            Dictionary<string, string> props = null;

            string safeName = LdapFilter.Escape(UsernameParser.ParseSAMAccountName(username));
            string filter = "(&(objectCategory=user)(samaccountname=" + safeName + "))";

            try
            {
                SearchResult sr = GetUserInfo(domain, filter);

                if(sr != null)
                {
                    props = ADSearcher.GetAllPropertiesFromSr(sr);
                    props.Add("domain", domain);
                }
                

            }
            catch { }

            return props;
        }

        /// <summary>
        /// Single-domain UPN lookup, using the same bare-name "@*" wildcard rule as
        /// GetUserUPNMulti. It returns null on no match or on any failure.
        /// </summary>
        public Dictionary<string, string> GetUserUPN(string protocol, string username, string domain)
        {
            Dictionary<string, string> props = null;

            string filter = String.Empty;

            if (username.Contains("@"))
                filter = "(&(objectClass=user)(userprincipalname=" + LdapFilter.Escape(username) + "))";
            else
                filter = "(&(objectClass=user)(userprincipalname=" + LdapFilter.Escape(username) + "@*))";

            try
            {
                SearchResult sr = GetUserInfo(domain, filter);

                if(sr != null)
                {
                    props = ADSearcher.GetAllPropertiesFromSr(sr);
                    props.Add("domain", domain);
                }
                

            }
            catch { }

            return props;
        }

        /// <summary>
        /// Searches the global catalog root for every account with the sAMAccountName. This can
        /// yield several users from different domains in one query.
        /// </summary>
        public List<Dictionary<string, string>> GetUserGC(string username)
        {
            List<Dictionary<string, string>> userPropertiesList = new List<Dictionary<string, string>>();
            SearchResultCollection src = null;
            DirectoryEntry de = null;

            string safeName = LdapFilter.Escape(UsernameParser.ParseSAMAccountName(username));
            string filter = "(&(objectCategory=user)(objectCategory=Person)(!(samaccounttype=0x30000001))(samaccountname=" + safeName + "))";
            string[] properties = new string[0];

            try
            {
                de = ADSearcher.GetMainEntry("GC");
                src = ADSearcher.SearchDeForAll(de, filter, properties);

                foreach (SearchResult sr in src)
                {
                    // Tagged with the domain its DN names, as the other lookups tag theirs; AuthenticateGC reads it.
                    var props = ADSearcher.GetAllPropertiesFromSr(sr);
                    props.Add("domain", Helper.GetDomain(props["distinguishedname"]));
                    userPropertiesList.Add(props);
                }
            }
            catch (Exception ex)
            {
                // An exception whose message carries the "404:" code is treated as "no users" and
                // yields the empty list. Every other exception reaches the caller.
                if(ex.Message.Contains("404:"))
                {
                    //Do Nothing as its a 404
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                de?.Dispose();
                src?.Dispose();
            }          

            return userPropertiesList;
        }

        /// <summary>
        /// Fetches the home directory and pwdLastSet for a user already found. userInfo must
        /// contain "samaccountname" and "distinguishedname", and the domain to search is derived
        /// from the DN.
        /// </summary>
        public Dictionary<string, string> GetAdditionalInfo(Dictionary<string, string> userInfo)
        {
            Dictionary<string, string> props = null;
            DirectoryEntry de = null;

            string filter = "(&(objectCategory=user)(samaccountname=" + LdapFilter.Escape(userInfo["samaccountname"]) + "))";
            string[] properties = { "homedirectory", "pwdlastset" };
            string domain = Helper.GetDomain(userInfo["distinguishedname"]);

            try
            {
                // Passing null as the DC leaves the choice of server to ADSearcher. Any failure
                // propagates after the entry is disposed.
                de = ADSearcher.GetSubdomainEntry("LDAP", domain, null);
                props = ADSearcher.GetAllPropertiesFromSr(ADSearcher.SearchDeForOne(de, filter, properties, 0));
            }
            finally
            {
                de?.Dispose();
            }

            return props;
        }

        /// <summary>
        /// Lists the groups of the object at the DN, read through ADSearcher.SearchDeGroups on an
        /// entry bound to that path, optionally on a specific DC.
        /// </summary>
        public List<Dictionary<string, string>> GetGroupsOfDN(string distinguishedName, string domain, string dc = null)
        {
            List<Dictionary<string, string>> groups = new List<Dictionary<string, string>>();
            Dictionary<string, string> group;
            DirectoryEntry de = null;
            try
            {
                de = ADSearcher.GetSubdomainEntryWithPath("LDAP", domain, distinguishedName, dc);
                foreach (string grp in ADSearcher.SearchDeGroups(de))
                {
                    group = new Dictionary<string, string>();

                    // Each value must contain at least two ';'. The GUID is the 36 characters
                    // starting at offset 6 of the first segment, and the DN is everything after
                    // the second ';'. With ';' at 43 and 80, the GUID is characters 6–41 and the
                    // DN starts at 81.
                    int first = grp.IndexOf(';');
                    int second = grp.IndexOf(';', first + 1);
                    var guid = grp.Substring(0, first).Substring(6, 36);
                    var dn = grp.Substring(second + 1);

                    group.Add("guid", guid);
                    group.Add("dn", dn);
                    groups.Add(group);
                }
            }
            finally
            {
                de?.Dispose();
            }

            return groups;
        }

        /// <summary>
        /// Finds groups of the given objectCategory that list the DN as a direct member, searching
        /// every DCManager domain in turn. The results from all domains are concatenated.
        /// </summary>
        public List<Dictionary<string, string>> GetGroupsOfDNSearch(string distinguishedName, string objectCategory, string protocol)
        {
            List<Dictionary<string, string>> groups = new List<Dictionary<string, string>>();
            Dictionary<string, string> group;
            DirectoryEntry de = null;

            try
            {
                foreach (string domain in DCManager.domains)
                {
                    // The previous domain's entry is disposed before the next is bound, so only
                    // one entry is open at a time. The finally block disposes the last one.
                    de?.Dispose();
                    de = ADSearcher.GetSubdomainEntry(protocol, domain, null);

                    string filter = $"(&(objectCategory={objectCategory})(member={LdapFilter.Escape(distinguishedName)}))";

                    using SearchResultCollection results = ADSearcher.SearchDeForAll(de, filter, new string[0]);
                    // The using declaration disposes this domain's result collection at the end of
                    // each loop pass.
                    foreach (SearchResult sr in results)
                    {
                        group = new Dictionary<string, string>();

                        var guid = ADSearcher.GetPropertyFromSr(sr, "objectguid");
                        var dn = ADSearcher.GetPropertyFromSr(sr, "distinguishedname");

                        group.Add("guid", guid);
                        group.Add("dn", dn);
                        groups.Add(group);
                    }
                }
            }
            finally
            {
                de?.Dispose();
            }
            return groups;
        }

        /// <summary>
        /// Same parsing as GetGroupsOfDN, but it binds to a group by GUID within the given domain
        /// and DC, which suits walking group nesting upward.
        /// </summary>
        public List<Dictionary<string, string>> GetGroupsOfGroupGuid(string groupGuid, string domain, string dc, string protocol)
        {
            List<Dictionary<string, string>> groups = new List<Dictionary<string, string>>();
            Dictionary<string, string> group;
            DirectoryEntry de = null;
            try
            {
                de = ADSearcher.GetEntryGuidWithDomain(protocol, groupGuid, domain, dc);
                foreach (string grp in ADSearcher.SearchDeGroups(de))
                {
                    group = new Dictionary<string, string>();

                    int first = grp.IndexOf(';');
                    int second = grp.IndexOf(';', first + 1);
                    var guid = grp.Substring(0, first).Substring(6, 36);
                    var dn = grp.Substring(second + 1);

                    group.Add("guid", guid);
                    group.Add("dn", dn);
                    groups.Add(group);
                }
            }
            finally
            {
                de?.Dispose();
            }

            return groups;
        }

        /// <summary>
        /// Takes the "dn" of each input dictionary and returns the groups that directly contain any
        /// of them, read from one domain and DC.
        /// </summary>
        public List<Dictionary<string, string>> GetGroupsOfGroupsBulk(List<Dictionary<string, string>> groups, string domain, string dc, string protocol)
        {
            List<Dictionary<string, string>> groupDNs = new List<Dictionary<string, string>>();
            Dictionary<string, string> group;
            DirectoryEntry de = null;
            SearchResultCollection src = null;
            // One OR filter covers all input groups, each DN escaped. Two groups give
            // (&(objectCategory=group)(|(member=A)(member=B))), which finds their parents one
            // level up in a single query.
            string filter = "(&(objectCategory=group)(|";
            foreach (Dictionary<string, string> g in groups)
            {
                filter += $"(member={LdapFilter.Escape(g["dn"])})";
            }
            filter += "))";
            try
            {
                // The whole OR filter runs as one search against a single entry, so parents in
                // other domains are not returned.
                de = ADSearcher.GetSubdomainEntry(protocol, domain, dc);
                src = ADSearcher.SearchDeForAll(de, filter, new string[0]);
                foreach (SearchResult sr in src)
                {
                    group = new Dictionary<string, string>();

                    var guid = ADSearcher.GetPropertyFromSr(sr, "objectguid");
                    var dn = ADSearcher.GetPropertyFromSr(sr, "distinguishedname");

                    group.Add("guid", guid);
                    group.Add("dn", dn);
                    groupDNs.Add(group);
                }

            }
            finally
            {
                de?.Dispose();
                src?.Dispose();
            }

            return groupDNs;
        }


        /// <summary>
        /// Reports whether the user must change the password, and returns the user's DN through
        /// userDN. The false result also covers every lookup failure, and in that case userDN is
        /// null.
        /// </summary>
        public bool PasswordRequiresChange(string username, string domain, out string userDN)
        {
            DirectoryEntry baseEntry = null;
            DirectoryEntry resultEntry = null;
            long pwdLastSet;
            int userAccountControl;
            try
            {
                baseEntry = ADSearcher.GetSubdomainEntry("LDAP", domain, null);

                // With UseUpn set, a name with "@" is matched as a full UPN, and a bare name gets
                // "@" plus the domain. Name "user1" in domain "d1" searches for "user1@d1".
                // Without UseUpn it matches on the sAMAccountName.
                string filter = (Configs.dorrivioConfig.UseUpn)
                    ? username.Contains("@")
                    ? "(&(objectCategory=user)(userprincipalname=" + LdapFilter.Escape(username) + "))"
                    : $"(&(objectCategory=user)(userprincipalname={LdapFilter.Escape(username)}@{LdapFilter.Escape(domain)}))"
                    : "(&(objectCategory=user)(samaccountname=" + LdapFilter.Escape(UsernameParser.ParseSAMAccountName(username)) + "))";


                // If no entry is found, or either attribute below is missing or null, the
                // resulting exception goes to the catch, which returns false.
                resultEntry = ADSearcher.SearchDeForOne(baseEntry, filter, new string[0], 0).GetDirectoryEntry();

                userDN = ADSearcher.GetPropertyFromDe(resultEntry, "distinguishedname");

                if (resultEntry.Properties.Contains("pwdLastSet") && resultEntry.Properties["pwdLastSet"][0] != null)
                {
                    pwdLastSet = Helper.ConvertADSLargeIntegerToInt64(resultEntry.Properties["pwdLastSet"][0]);
                }
                else
                {
                    throw new Exception("Could not determine if password needs reset. Check Permissions");
                }
                
                if(resultEntry.Properties["UserAccountControl"][0] != null)
                {
                    userAccountControl = (int)resultEntry.Properties["UserAccountControl"][0];
                }
                else
                {
                    throw new Exception("Could not determine if password needs reset. Check Permissions");
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                userDN = null;
                return false;
            }
            finally
            {
                baseEntry?.Dispose();
                resultEntry?.Dispose();
            }

            //a value of 0 indicates that the password must be changed.
            if (pwdLastSet == 0)
            {
                // A pwdLastSet of 0 gives true only when bit 0x10000 of userAccountControl is
                // clear. 0x200 & 0x10000 is 0, so the result is true. 0x10200 & 0x10000 is
                // nonzero, so the result is false.
                return (userAccountControl & 0x10000) == 0;
            }

            return false;
        }

        /// <summary>
        /// Validates a username and password against the domain. It first confirms the account
        /// exists and has not expired, so those cases come back as coded exceptions rather than a
        /// plain false.
        /// </summary>
        public bool CheckPassword(string username, string password, string domain)
        {
            bool valid = false;

            UserPrincipalCL auth = new UserPrincipalCL(domain, false);
            
            // The using disposes the context owned by this UserPrincipalCL instance, so that
            // instance is spent after the call.
            using (var ctx = auth.oUserPrincipal.Context)
            {
                UserPrincipal up = UserPrincipal.FindByIdentity(ctx, username);

                if(up == null)
                {
                    throw new Exception("401:user Not found");
                }

                if(up.AccountExpirationDate != null)
                {
                    // A null expiration date means the account has no expiry set and goes straight
                    // to validation. A past date throws "1793:".
                    if(up.AccountExpirationDate < DateTime.Now)
                    {
                        throw new Exception("1793:The user's account has expired.");
                    }
                }

                valid = ctx.ValidateCredentials(username, password, ContextOptions.Negotiate);
            }
            return valid;
        }

        public void SetPasswordRequiresChange(string userDN, string domain, bool requiresChange)
        {
            Configs.logger.Debug($"[V1-SetPasswordRequiresChange] START - DN: {userDN}, Domain: {domain}, RequiresChange: {requiresChange}");
            DirectoryEntry dirEntry = null;
            try
            {
                Configs.logger.Debug($"[V1-SetPasswordRequiresChange] Creating DirectoryEntry");
                dirEntry = new DirectoryEntry($"LDAP://{domain}/{userDN}", Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass);
                // The write happens only when pwdLastSet can currently be read. Otherwise an
                // exception is thrown and caught below.
                if (dirEntry.Properties["pwdLastSet"].Value != null)
                {
                    int value = requiresChange ? 0 : -1;
                    Configs.logger.Debug($"[V1-SetPasswordRequiresChange] Setting pwdLastSet to {value}");
                    dirEntry.Properties["pwdLastSet"].Value = value;
                    Configs.logger.Debug("[V1-SetPasswordRequiresChange] Committing changes");
                    dirEntry.CommitChanges();
                    Configs.logger.Debug("[V1-SetPasswordRequiresChange] Changes committed successfully");
                }
                else
                {
                    Configs.logger.Debug("[V1-SetPasswordRequiresChange] pwdLastSet property is null");
                    throw new Exception("Could not determine if password needs reset");
                }
            }
            catch (Exception ex)
            {
                // Every failure ends here and is only logged, so callers cannot tell from the
                // return whether the flag changed.
                Configs.logger.Warn($"[V1-SetPasswordRequiresChange] Exception: {ex.Message}");
                Configs.logger.Debug(ex.ToString());
            }
            finally
            {
                dirEntry?.Dispose();
            }
            Configs.logger.Debug($"[V1-SetPasswordRequiresChange] END");
        }

        /// <summary>
        /// Changes the password as the user, which requires the old password. Failures are logged
        /// at Warn and rethrown.
        /// </summary>
        public void ChangePassword(string userDN, string oldPass, string newPass, string domain)
        {
            Configs.logger.Debug($"[V1-ChangePassword] START - DN: {userDN}, Domain: {domain}");
            UserPrincipalCL auth = new UserPrincipalCL(domain, false);
            
            // The using declarations dispose the principal and then the context when the method
            // returns, in reverse order of declaration.
            using var ctx = auth.oUserPrincipal.Context;
            Configs.logger.Debug($"[V1-ChangePassword] Context created, finding user by DN");
            using UserPrincipal up = UserPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, userDN);
            try
            {
                if (up == null)
                {
                    Configs.logger.Debug($"[V1-ChangePassword] User not found");
                    throw new Exception("No user found.");
                }

                Configs.logger.Debug($"[V1-ChangePassword] User found, calling UserPrincipal.ChangePassword");
                up?.ChangePassword(oldPass, newPass);
                Configs.logger.Debug($"[V1-ChangePassword] UserPrincipal.ChangePassword completed successfully");
            }
            catch (Exception ex)
            {
                Configs.logger.Warn($"[V1-ChangePassword] Failed to reset password: {ex.Message}");
                throw;
            }
            Configs.logger.Debug($"[V1-ChangePassword] END");
        }
        /// <summary>
        /// Resets the password on the entry behind the search result without the old password,
        /// through the directory's SetPassword operation.
        /// </summary>
        public void SetPassword(SearchResult sr, string newPass)
        {
            Configs.logger.Debug($"[V1-SetPassword] START");
            DirectoryEntry de = null;
            try
            {
                Configs.logger.Debug($"[V1-SetPassword] Getting DirectoryEntry from SearchResult");
                de = sr.GetDirectoryEntry();
                de.UsePropertyCache = true;
                Configs.logger.Debug($"[V1-SetPassword] Invoking SetPassword on DirectoryEntry");
                de.Invoke("SetPassword", new object[] { newPass });
                Configs.logger.Debug($"[V1-SetPassword] Committing changes");
                de.CommitChanges();
                Configs.logger.Debug($"[V1-SetPassword] New password set successfully");
            }
            catch (Exception ex)
            {                
                Configs.logger.Warn($"[V1-SetPassword] Failed to set password: {ex.Message}");
                // Invoke wraps the directory's own error in an inner exception, so the inner
                // exception is logged for the real cause before the rethrow.
                if (ex.InnerException != null)
                {
                    Configs.logger.Debug(ex.InnerException.ToString());
                }
                throw;
            }
            finally
            {
                de?.Dispose();
            }
            Configs.logger.Debug($"[V1-SetPassword] END");
        }

        /// <summary>
        /// Returns true only for an enabled account that is not barred from changing its password.
        /// Connection or lookup errors become "412:" and a missing user becomes "404:".
        /// </summary>
        public bool UserHasResetPermission(string userDN, string domain)
        {
            Configs.logger.Debug($"[V1-UserHasResetPermission] START - DN: {userDN}, Domain: {domain}");
            bool valid = false;
            UserPrincipal up = null;
            PrincipalContext ctx = null;
            try
            {
                Configs.logger.Debug($"[V1-UserHasResetPermission] Creating context and finding user");
                var auth = new UserPrincipalCL(domain, false);
                ctx = auth.oUserPrincipal.Context;
                up = UserPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, userDN);
            }
            catch (Exception ex)
            {
                Configs.logger.Debug($"[V1-UserHasResetPermission] Exception creating context: {ex.Message}");
                Configs.logger.Debug(ex.ToString());
                throw new Exception("412:Unable to make LDAP connection.");
            }

            if (up == null)
            {
                Configs.logger.Debug($"[V1-UserHasResetPermission] User not found");
                throw new Exception("404:User not found.");
            }

            // The context stays open until the permission is read: UserCannotChangePassword asks the directory.
            using (ctx) valid = (!up.UserCannotChangePassword && up.Enabled.Value);
            up.Dispose();
        
            Configs.logger.Debug($"[V1-UserHasResetPermission] User has reset permission: {valid}");
            Configs.logger.Debug($"[V1-UserHasResetPermission] END");
            return valid;
        }

        /// <summary>
        /// Unlocks a locked-out account found by DN. A missing user and any unlock error are only
        /// logged, so the method never reports failure to its caller.
        /// </summary>
        public void UnlockUserAccount(string userDN, string domain)
        {
            Configs.logger.Debug($"[V1-UnlockUserAccount] START - DN: {userDN}, Domain: {domain}");
            var auth = new UserPrincipalCL(domain, false);
            using var ctx = auth.oUserPrincipal.Context;
            Configs.logger.Debug($"[V1-UnlockUserAccount] Context created, finding user by DN");
            using UserPrincipal up = UserPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, userDN);
            try
            {
                if (up == null)
                {
                    Configs.logger.Debug($"[V1-UnlockUserAccount] No user found");
                }
                else
                {
                    Configs.logger.Debug($"[V1-UnlockUserAccount] User found, calling UnlockAccount");
                    up?.UnlockAccount();
                    Configs.logger.Debug($"[V1-UnlockUserAccount] UnlockAccount completed");
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Warn($"[V1-UnlockUserAccount] Exception: {ex.Message}");
            }
            Configs.logger.Debug($"[V1-UnlockUserAccount] END");
        }
    }
}
