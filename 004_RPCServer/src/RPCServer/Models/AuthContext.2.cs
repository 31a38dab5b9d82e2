using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using RPCServer.Services;
using RPCServer.Library;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using NLog;
using Sentry;
using Microsoft.Win32.SafeHandles;

namespace RPCServer.Models
{
    public class AuthContext
    {
        /// <summary>
        /// Escapes the characters that have a special meaning inside an LDAP filter value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns a dictionary with the properties of a user specified by guid
        /// </summary>
        /// <param name="ldapGuid"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetUserWithGuid(String ldapGuid)
        {
            Dictionary<string, string> properties;
            DirectoryEntry de = null;
            try
            {
                de = ADSearcher.GetEntryGuid("LDAP", ldapGuid);
                properties = ADSearcher.GetAllPropertiesFromDe(de);
            }
            finally
            {
                if (de != null)
                    de.Dispose();
            }
            return properties;
        }

        /// <summary>
        /// Attempts to  locate a user:
        /// verify dc is running, requery on failure
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="dc"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public SearchResult GetUserInfo(String domain, String dc, String filter)
        {
            Configs.logger.Debug("Searching for " + filter + " using " + dc + " on " + domain);
            DirectoryEntry de = null;
            SearchResult sr = null;

            try
            {
                de = ADSearcher.GetSubdomainEntry("LDAP", domain, dc);
                //better search if timeout on initial fails
                sr = ADSearcher.SearchDeForOne(de, filter, new string[] { }, 5000);
            }
            catch
            {
                try
                {
                    if (de != null)
                    {
                        de.Dispose();
                    }
                    dc = DCManager.GetSpecificDC(domain, Configs.dorrivioConfig.domains[domain].IndexOf(dc) + 1);
                    de = ADSearcher.GetSubdomainEntry("LDAP", domain, dc);
                    //better search if timeout on initial fails
                    sr = ADSearcher.SearchDeForOne(de, filter, new string[] { }, 5000);
                }
                catch
                {
                    //do nothing just return null SearchResult
                }
            }
            finally {
                if (de != null)
                {
                    de.Dispose();
                }
            }
            return sr;
        }

        /// <summary>
        /// Used to get dn, domain, guid, and groups when domain is not specified
        /// If more than one unique user is found will return list with each user
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetUserMulti(String username)
        {
            Dictionary<string, string> user;
            List<Dictionary<string, string>> userList = new List<Dictionary<string, string>>();
            String filter = @"(&(objectClass=user)(objectCategory=Person)(!(samaccounttype=0x30000001))(!(userAccountControl:1.2.840.113556.1.4.803:=2))(samaccountname=" + EscapeLdapFilterValue(username) + "))";

            if(DCManager.domains == null || DCManager.domains.Count == 0)
            {
                throw new Exception("412:Unable to make LDAP connection.");
            }

            foreach (String domain in DCManager.domains)
            {
                try
                {
                    String dc = DCManager.GetDC(domain);
                    SearchResult sr = GetUserInfo(domain, dc, filter);

                    if (sr != null)
                    {
                        //user found in a domain              
                        user = ADSearcher.GetAllPropertiesFromSr(sr);
                        user.Add("domain", domain);
                        userList.Add(user);
                    }
                }
                catch(Exception e)
                {
                    Configs.logger.Trace(e.ToString());
                }
            }
            return userList;
        }

        public List<Dictionary<string, string>> GetUserUPNMulti(String username)
        {
            Dictionary<string, string> user;
            List<Dictionary<string, string>> userList = new List<Dictionary<string, string>>();
            string filter = string.Empty;

            if (DCManager.domains == null || DCManager.domains.Count == 0)
            {
                throw new Exception("412:Unable to make LDAP connection.");
            }

            foreach (String domain in DCManager.domains)
            {
                filter = username.Contains("@") ? "(&(objectCategory=user)(userprincipalname=" + EscapeLdapFilterValue(username) + "))" : "(&(objectCategory=user)(userprincipalname=" + EscapeLdapFilterValue(username) + "@*))";
                try
                {
                    String dc = DCManager.GetDC(domain);
                    SearchResult sr = GetUserInfo(domain, dc, filter);


                    if (sr != null)
                    {
                        //user found in a domain              
                        user = ADSearcher.GetAllPropertiesFromSr(sr);
                        user.Add("domain", domain);
                        userList.Add(user);
                    }
                }
                catch (Exception e)
                {
                    Configs.logger.Trace(e.ToString());
                }
            }
            return userList;
        }

        /// <summary>
        /// Returns a user's dn, domain, guid, and groups
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetUser(String protocol, String username, String domain)
        {
            Dictionary<string, string> user = new Dictionary<string, string>();
            String filter = @"(&(objectCategory=user)(samaccountname=" + EscapeLdapFilterValue(username) + "))";
            try
            {
                string dc = DCManager.GetDC(domain);
                SearchResult sr = GetUserInfo(domain, dc, filter);

                if (sr != null)
                {
                    //user found in a domain
                    user = ADSearcher.GetAllPropertiesFromSr(sr);
                    user.Add("domain", domain);
                }
            }
            catch 
            {
            }
            return user;
        }

        /// <summary>
        /// Returns a user's dn, domain, guid, and groups
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetUserUPN(String protocol, String username, String domain)
        {
            Dictionary<string, string> user = new Dictionary<string, string>();
            string filter = username.Contains("@") ? "(&(objectClass=user)(userprincipalname=" + EscapeLdapFilterValue(username) + "))" : "(&(objectClass=user)(userprincipalname=" + EscapeLdapFilterValue(username) + "@*))";
            try
            {
                string dc = DCManager.GetDC(domain);
                SearchResult sr = GetUserInfo(domain, dc, filter);

                if (sr != null)
                {
                    //user found in a domain
                    user = ADSearcher.GetAllPropertiesFromSr(sr);
                    user.Add("domain", domain);
                }
            }
            catch
            {
            }
            return user;
        }

        /// <summary>
        /// Used to get dn, domain, guid, and groups when domain is not specified
        /// If more than one unique user is found will return list with each user
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetUserGC(String username)
        {
            List<Dictionary<string, string>> users = new List<Dictionary<string, string>>();
            SearchResultCollection src = null;
            DirectoryEntry de = null;

            String filter = "(&(objectCategory=user)(objectCategory=Person)(!(samaccounttype=0x30000001))(!(userAccountControl:1.2.840.113556.1.4.803:=2))(samaccountname=" + EscapeLdapFilterValue(username) + "))";
            String[] props = new String[0]; //no props

            try
            {
                de = ADSearcher.GetMainEntry("GC");
                src = ADSearcher.SearchDeForAll(de, filter, props);

                foreach (SearchResult sr in src)
                {
                    users.Add(ADSearcher.GetAllPropertiesFromSr(sr));
                }
            }
            catch(Exception e) {
                if (!e.Message.Contains("404:")) //if not match will get thown to caller
                { 
                    throw;
                }
            }
            finally
            {
                if(de != null)
                    de.Dispose();
                if(src != null)
                    src.Dispose();
            }
            return users;
        }

        /// <summary>
        /// Returns relevant additional properties for user
        /// </summary>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetAdditionalInfo(Dictionary<string, string> userInfo)
        {
            Dictionary<string, string> props = null;
            DirectoryEntry de = null;
            String filter = "(&(objectCategory=user)(samaccountname=" + userInfo["samaccountname"] + "))";
            String[] attrs = new String[] { "homedirectory", "pwdlastset" };
            String domain = Helper.GetDomain(userInfo["distinguishedname"]);

            try
            {
                de = ADSearcher.GetSubdomainEntry("LDAP", domain, null);
                props = ADSearcher.GetAllPropertiesFromSr(ADSearcher.SearchDeForOne(de, filter, attrs, 0));
            }
            finally { 
                if(de != null)
                    de.Dispose();
            }
            return props;
        }


        /// <summary>
        /// Returns a list of dictionaries with guids and dns of groups a specified dn is a member of
        /// </summary>
        /// <param name="distinguishedName"></param>
        /// <param name="domain"></param>
        /// <param name="dc"></param>
        /// <param name="protocol"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetGroupsOfDN(String distinguishedName, String domain, String dc, String protocol)
        {
            List<Dictionary<string, string>> allGroups = new List<Dictionary<string, string>>();
            Dictionary<string, string> group;
            DirectoryEntry de = null;

            try
            {
                de = ADSearcher.GetSubdomainEntryWithPath(protocol, domain, distinguishedName, dc);

                foreach (String token in ADSearcher.SearchDeGroups(de))
                {
                    group = new Dictionary<string, string>();
                    int index1 = token.IndexOf(';');
                    int index2 = token.IndexOf(';', index1 + 1);
                    String guid = token.Substring(0, index1).Substring(6, 36);
                    String dn = token.Substring(index2 + 1);

                    group.Add("guid", guid);
                    group.Add("dn", dn);

                    allGroups.Add(group);
                }
            }
            finally {
                if(de != null)
                    de.Dispose();
            }
            return allGroups;
        }

        /// <summary>
        /// Returns a list of dictionaries with guid and dn of groups a specified dn is a member of
        /// </summary>
        /// <param name="distinguishedName"></param>
        /// <param name="objectCategory"></param>
        /// <param name="protocol"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetGroupsOfDNSearch(String distinguishedName, String objectCategory, String protocol)
        {
            List<Dictionary<string, string>> allGroups = new List<Dictionary<string, string>>();
            Dictionary<string, string> group;
            DirectoryEntry de = null;

            try
            {
                foreach(String domain in DCManager.domains)
                {
                    de = ADSearcher.GetSubdomainEntry(protocol, domain, null);
                    String filter = "(&(objectCategory=" + objectCategory + ")(member=" + distinguishedName + "))";


                    foreach (SearchResult sr in ADSearcher.SearchDeForAll(de, filter, new string[] { }))
                    {
                        group = new Dictionary<string, string>();
                        var guid = ADSearcher.GetPropertyFromSr(sr, "objectguid");
                        var dn = ADSearcher.GetPropertyFromSr(sr, "distinguishedname");

                        group.Add("guid", guid);
                        group.Add("dn", dn);

                        allGroups.Add(group);
                    }
                }
            }
            finally
            {
                if (de != null)
                    de.Dispose();
            }
            return allGroups;
        }

        /// <summary>
        /// Returns a list of dictionaries with guid and dn of groups the group specified by group guid is a member of
        /// </summary>
        /// <param name="groupGuid"></param>
        /// <param name="domain"></param>
        /// <param name="dc"></param>
        /// <param name="protocol"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetGroupsOfGroupGuid(String groupGuid, String domain, String dc, String protocol)
        {
            List<Dictionary<string, string>> allGroups = new List<Dictionary<string, string>>();
            Dictionary<string, string> group;
            DirectoryEntry de = null;

            try
            {
                de = ADSearcher.GetEntryGuidWithDomain(protocol, groupGuid, domain, dc);

                foreach (String token in ADSearcher.SearchDeGroups(de))
                {
                    group = new Dictionary<string, string>();
                    int index1 = token.IndexOf(';');
                    int index2 = token.IndexOf(';', index1 + 1);
                    String guid = token.Substring(0, index1).Substring(6, 36);
                    String dn = token.Substring(index2 + 1);

                    group.Add("guid", guid);
                    group.Add("dn", dn);

                    allGroups.Add(group);
                }
            }
            finally {
                if(de != null)
                    de.Dispose();
            }
            return allGroups;
        }

        /// <summary>
        /// Returns a list of dictionaries with guid and dn of groups any of the specified groups is a member of
        /// </summary>
        /// <param name="groups"></param>
        /// <param name="domain"></param>
        /// <param name="dc"></param>
        /// <param name="protocol"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetGroupsOfGroupsBulk(List<Dictionary<string, string>> groups, String domain, String dc, String protocol)
        {
            List<Dictionary<string, string>> allGroups = new List<Dictionary<string, string>>();
            Dictionary<string, string> group;
            DirectoryEntry de = null;
            SearchResultCollection src = null;

            String filter = "(&(objectCategory=group)(|";

            foreach(Dictionary<string, string> gp in groups)
            {
                filter += "(member=" + gp["dn"] + ")"; 
            }
            filter += "))";

            try
            {
                de = ADSearcher.GetSubdomainEntry(protocol, domain, dc);
                src = ADSearcher.SearchDeForAll(de, filter, new string[] { });

                foreach (SearchResult sr in src)
                {
                    group = new Dictionary<string, string>();
                    var guid = ADSearcher.GetPropertyFromSr(sr, "objectguid");
                    var dn = ADSearcher.GetPropertyFromSr(sr, "distinguishedname");

                    group.Add("guid", guid);
                    group.Add("dn", dn);

                    allGroups.Add(group);
                }
            }
            finally
            {
                if (de != null)
                    de.Dispose();
                if(src != null)
                    src.Dispose();
            }
            return allGroups;
        }

        /// <summary>
        /// Returns a bool determining if a user must change password at next login
        /// true if it requires change false if not
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <param name="userDN"></param>
        /// <returns></returns>
        public bool PasswordRequiresChange(string username, string domain, out string userDN)
        {
            DirectoryEntry deUser = null;
            DirectoryEntry de = null;
            Int64 num;
            Int32 exp;

            try {
                de = ADSearcher.GetSubdomainEntry("LDAP", domain, null);

                String filter = Configs.dorrivioConfig.useUpn ? (username.Contains("@") ? "(&(objectCategory=user)(userprincipalname=" + EscapeLdapFilterValue(username) + "))" : "(&(objectCategory=user)(userprincipalname=" + EscapeLdapFilterValue(username) + "@" + domain + "))") : "(&(objectCategory=user)(samaccountname=" + EscapeLdapFilterValue(username) + "))";
                deUser = ADSearcher.SearchDeForOne(de, filter, new String[] { }, 0).GetDirectoryEntry();

                userDN = ADSearcher.GetPropertyFromDe(deUser, "distinguishedname");

                if (deUser.Properties.Contains("pwdLastSet") && deUser.Properties["pwdLastSet"][0] != null)
                {
                    num = Helper.ConvertADSLargeIntegerToInt64(deUser.Properties["pwdLastSet"][0]);
                }
                else
                {
                    throw new Exception("Could not determine if password needs reset. Check Permissions");
                }

                if (deUser.Properties["UserAccountControl"][0] != null)
                {
                    exp = (int)deUser.Properties["UserAccountControl"][0];
                }
                else
                {
                    throw new Exception("Could not determine if password needs reset. Check Permissions");
                }

            }
            catch (Exception e)
            {
                Configs.logger.Debug(e.ToString());
                userDN = null;
                return false;
            }
            finally {
                if (de != null)
                    de.Dispose();
                if(deUser != null)
                    deUser.Dispose();
            }
            if (num == 0 && (exp & 0x00010000) == 0)
            {
                return true;
            }
            return false;
        }

        public bool CheckPassword(string username, string password, string domain)
        {
            bool correctCreds = false;

            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, domain, Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass))
            {
                correctCreds = principalContext.ValidateCredentials(username, password, ContextOptions.Negotiate);
            }

            return correctCreds;
        }

        /// <summary>
        /// changes the member object pwdLastSet variable
        /// requiresChange defaults to zero which will set until user changes check value first
        /// </summary>
        /// <param name="userDN"></param>
        /// <param name="domain"></param>
        /// <param name="requiresChange"></param>
        public void SetPasswordRequiresChange(string userDN, string domain, bool requiresChange)
        {
            Configs.logger.Debug("In SetPasswordRequresChange");
            DirectoryEntry de = null;
            try
            {
                de = new DirectoryEntry("LDAP://" + domain + "/" + userDN, Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass);

                if (de.Properties["pwdLastSet"].Value != null)
                {
                    de.Properties["pwdLastSet"].Value = requiresChange ? 0 : -1;
                    de.CommitChanges();
                }
                else
                {
                    throw new Exception("Could not determine if password needs reset");
                }
            }
            catch (Exception e)
            {
                Configs.logger.Debug(e.ToString());
            }
            finally {
                if(de != null)
                    de.Dispose();
            }
        }


        /// <summary>
        /// Change a password. This can be used when a user knows their current password
        /// </summary>
        /// <param name="userDN"></param>
        /// <param name="oldPass"></param>
        /// <param name="newPass"></param>
        /// <param name="domain"></param>
        public void ChangePassword(string userDN, string oldPass, string newPass, string domain)
        {
            Configs.logger.Debug("In ChangePassword");
            //path does not include specific domain controller
            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, domain, Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass))
            {
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.DistinguishedName, userDN))
                {
                    try
                    {
                        if (userPrincipal == null)
                        {
                            throw new Exception("No user found.");
                        }
                        userPrincipal?.ChangePassword(oldPass, newPass);

                    }
                    catch (Exception e)
                    {
                        Configs.logger.Warn("Failed to reset password: " + e.Message);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the password on an ADUSer. This can be used by an Administrator to reset a user's password without requring the user to know
        /// their current password.
        /// </summary>
        /// <param name="sr"></param>
        /// <param name="newPass"></param>
        public void SetPassword(SearchResult sr, String newPass)
        {
            DirectoryEntry de = null;
            Configs.logger.Debug("In SetPassword2");
            try
            {
                de = sr.GetDirectoryEntry();
                de.UsePropertyCache = true;
                de.Invoke("SetPassword", new object[] { newPass });
                de.CommitChanges();
                Configs.logger.Debug("New password set");
            }
            catch (Exception e)
            {
                Configs.logger.Warn("FAiled to set password: " + e.Message);
                if (e.InnerException != null)
                {
                    Configs.logger.Debug(e.InnerException.ToString());
                }
                throw;
            }
            finally
            {
                if (de != null)
                    de.Dispose();
            }
        }

        /// <summary>
        /// Determines if a user has the ability to reset their own password
        /// return true if user can change password false if not
        /// </summary>
        /// <param name="userDN"></param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public bool UserHasResetPermission(String userDN, String domain)
        {
            bool hasPermission = false;
            UserPrincipal userPrincipal = null;

            try
            {
                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, domain, Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass))
                {
                    userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.DistinguishedName, userDN);
                }
            }
            catch (Exception e) {
                Configs.logger.Debug(e.ToString());
                throw new Exception("412:Unable to make LDAP connection.");

            }

            if (userPrincipal == null)
            {
                throw new Exception("404:User not found.");
            }

            hasPermission = !userPrincipal.UserCannotChangePassword && (bool)userPrincipal.Enabled;
            userPrincipal.Dispose();
            Configs.logger.Debug("User has reset permission: " + hasPermission);
            return hasPermission;
        }

        /// <summary>
        /// resets user account to unlocked
        /// </summary>
        /// <param name="userDN"></param>
        /// <param name="domain"></param>
        public void UnlockUserAccount(string userDN, string domain)
        {
            Configs.logger.Debug("Unlocking user account.");
            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, domain, Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass))
            {
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.DistinguishedName, userDN))
                {
                    try
                    {
                        if (userPrincipal == null)
                        {
                            Configs.logger.Debug("No user found");
                        }
                        userPrincipal?.UnlockAccount();
                    }
                    catch (Exception e)
                    {
                        Configs.logger.Warn(e.Message);
                    }
                }
            }
        }
    }
}
