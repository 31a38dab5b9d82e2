using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using RPCServer.Library.Configs;
using RPCServer.Models;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RPCServer.Services
{
    public class AuthService
    {
        private delegate Dictionary<string, string> GetUserInfo(string protocol, string username, string domain);
        private delegate List<Dictionary<string, string>> GetUserInfoMulti(string username);
        private delegate int VerifyPassword(string username, string password, string domain);
        private GetUserInfo GetUser;
        private GetUserInfoMulti GetUsers;
        private VerifyPassword VerifyPW;

        private AuthContext _authContext = new AuthContext();
        private String[] userPropList = new String[] { "distinguishedname", "mail", "objectguid", "displayname", "givenname", "sn", "homedirectory", "samaccountname", "userprincipalname", "whenchanged" };
        public void SetFunctions()
        {
            if (dorrivioConfig.useUpn)
            {
                Configs.logger.Info("Using UPN");
                GetUser = _authContext.GetUserUPN;
                GetUsers = _authContext.GetUserUPNMulti;
            }
            else
            {
                GetUser = _authContext.GetUser;
                GetUsers = _authContext.GetUserMulti;
            }

        }

        public void SetVerifyMethod(string method)
        {
            switch (method)
            {
                case "ad":
                    Configs.logger.Info("Setting Verify method to ad");
                    VerifyPW = VerifyPasswordAD;
                    break;
                default:
                    Configs.logger.Info("Setting Verify method to logon");
                    VerifyPW = VerifyPasswordLogon;
                    break;
            }
        }

        public static string ConvertAliasToDomain(string alias)
        {
            alias = alias.ToLower();
            if (DCManager.aliases.ContainsKey(alias))
            {
                return DCManager.aliases[alias];
            }

            return alias;
        }

        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var escaped = new StringBuilder();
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

        public JObject AuthenticateLDAP(string username, string password, string domain)
        {
            Dictionary<string, string> userInfo = null;
            JObject response = new JObject();
            JObject userInfoJson = new JObject();
            int status = 401;


            if (!String.IsNullOrEmpty(domain))
            {
                domain = ConvertAliasToDomain(domain);

                userInfo = GetUser("LDAP", username, domain);
            }
            else // did not input a domain.
            {
                var users = GetUsers(username);

                if (users.Count > 1)
                {
                    JObject domains_obj = new JObject();
                    JObject domains_info = new JObject();
                    foreach (Dictionary<string, string> user in users)
                    {
                        var _userInfoJson = PrepareUserJSON(user);
                        domains_info.Add(user["domain"], _userInfoJson);
                    }

                    domains_obj.Add("domains", domains_info);

                    response.Add("action", "response");
                    response.Add("response", domains_obj);
                    response.Add("status", status);

                    return response;
                }
                else if (users.Count == 1)
                {
                    userInfo = users[0];
                    domain = userInfo["domain"];
                    username = (dorrivioConfig.useUpn) ? userInfo["userprincipalname"] : userInfo["samaccountname"];
                }
                else if (users.Count == 0)
                {
                    //No users found
                    Configs.logger.Debug("No users found");
                }

            }

            if (userInfo != null)
            {
                status = VerifyPW(username, password, domain);
            }

            switch(status)
            {
                case 200:
                case 403:
                    userInfoJson = PrepareUserJSON(userInfo);
                    response.Add("response", userInfoJson);
                    response.Add("status", status);
                    response.Add("action", "response");
                    Task.Run(() =>
                    {
                        AddOrUpdateUser(userInfo, password);
                    }).ConfigureAwait(false);
                    break;
                    
                case 423:
                    userInfoJson.Add("authenticateResult", "User is locked.");
                    response.Add("action", "response");
                    response.Add("response", userInfoJson);
                    response.Add("status", status);
                    break;

                default:
                    userInfoJson.Add("authenticateResult", "Invalid username or password");
                    response.Add("action", "response");
                    response.Add("response", userInfoJson);
                    response.Add("status", status);
                    break;


            }

            return response;
        }

        public JObject AuthenticateTest(string username, string password, string domain, int dc)
        {
            Dictionary<string, string> userInfo = null;
            JObject response = new JObject();
            JObject userInfoJson = new JObject();
            int status = 401;
            string dcname = string.Empty;

            if (!String.IsNullOrEmpty(domain))
            {
                if (dc >= 0)
                {
                    dcname = DCManager.GetSpecificDC(domain, dc);

                    DirectoryEntry root = new DirectoryEntry("LDAP://" + dcname + "." + domain, dorrivioConfig.ldapUser, dorrivioConfig.ldapPass);

                    var userdnFil = (dorrivioConfig.useUpn) ?
                        (username.Contains('@')) ? "(&(objectClass=user)(userprincipalname=" + EscapeLdapFilterValue(username) + "))" : "(&(objectClass=user)(userprincipalname=" + EscapeLdapFilterValue(username) + "@*))" :
                        "(&(objectCategory=user)(samaccountname=" + EscapeLdapFilterValue(username) + "))";

                    var userProp = new string[0];
                    userInfo = ADSearcher.GetAllPropertiesFromSr(ADSearcher.SearchDeForOne(root, userdnFil, userProp, 0));
                }
                else
                {
                    userInfo = GetUser("LDAP", username, domain);
                }


            }
            else // did not input a domain.
            {
                var users = GetUsers(username);

                if (users.Count > 1)
                {
                    JObject domains_obj = new JObject();
                    JObject domains_info = new JObject();
                    foreach (Dictionary<string, string> user in users)
                    {
                        var _userInfoJson = PrepareUserJSON(user);
                        domains_info.Add(user["domain"], _userInfoJson);
                    }

                    domains_obj.Add("domains", domains_info);

                    response.Add("action", "response");
                    response.Add("response", domains_obj);
                    response.Add("status", status);

                    return response;
                }
                else if (users.Count == 1)
                {
                    userInfo = users[0];
                    domain = userInfo["domain"];
                }
                else if (users.Count == 0)
                {
                    throw new Exception("404:User not found.");
                }

            }
            userInfoJson = PrepareUserJSON(userInfo);
            userInfoJson.Add("username", username);
            userInfoJson.Add("domain", domain);
            userInfoJson.Add("foundDomain", userInfo["domain"]);
            userInfoJson.Add("domainController", dcname);

            int loginRes = PasswordChecker.CheckPassword(userInfo["userprincipalname"], password, null);
            userInfoJson.Add("loginResultCode", loginRes);

            switch (loginRes)
            {
                case -1:
                    status = 200;
                    break;
                case 1330:
                case 1907:
                    status = 403;
                    break;
            }
            response.Add("response", userInfoJson);
            response.Add("status", status);
            response.Add("action", "response");

            return response;
        }

        public JObject AuthenticateGC(string username, string password, string domain)
        {
            Dictionary<string, string> userInfo = null;
            JObject response = new JObject();
           
            JObject userInfoJson = new JObject();
            int status = 401;

            if (!String.IsNullOrEmpty(domain))
            {
                domain = ConvertAliasToDomain(domain);

                userInfo = GetUser("GC", username, domain);

                var addInfo = _authContext.GetAdditionalInfo(userInfo);
                if (addInfo.ContainsKey("homedirectory") && !userInfo.ContainsKey("homedirectory"))
                {
                    userInfo.Add("homedirectory", addInfo["homedirectory"]);
                }
                if (addInfo.ContainsKey("pwdlastset") && !userInfo.ContainsKey("pwdlastset"))
                {
                    userInfo.Add("pwdlastset", addInfo["pwdlastset"]);
                }
            }
            else // did not input a domain.
            {
                var users = _authContext.GetUserGC(username);

                foreach (Dictionary<string, string> user in users)
                {
                    var addInfo = _authContext.GetAdditionalInfo(user);
                    if (addInfo.ContainsKey("homedirectory") && !user.ContainsKey("homedirectory"))
                    {
                        user.Add("homedirectory", addInfo["homedirectory"]);
                    }
                    if (addInfo.ContainsKey("pwdlastset") && !user.ContainsKey("pwdlastset"))
                    {
                        user.Add("pwdlastset", addInfo["pwdlastset"]);
                    }
                }

                if (users.Count > 1)
                {                    
                    JObject domains_obj = new JObject();
                    JObject domains_info = new JObject();
                    foreach (Dictionary<string, string> user in users)
                    {
                        var _userInfoJson = PrepareUserJSON(user);
                        domains_info.Add(user["domain"], _userInfoJson);
                    }

                    domains_obj.Add("domains", domains_info);

                    response.Add("action", "response");
                    response.Add("response", domains_obj);
                    response.Add("status", status);

                    return response;
                }
                else if (users.Count == 1)
                {
                    userInfo = users[0];
                    domain = userInfo["domain"];
                    username = (dorrivioConfig.useUpn) ? userInfo["userprincipalname"] : userInfo["samaccountname"];
                }
            }



            if (userInfo != null)
            {
                status = VerifyPW(username, password, domain);

            }

            if (status != 401)
            {
                userInfoJson = PrepareUserJSON(userInfo);
                response.Add("response", userInfoJson);
                response.Add("status", status);
                response.Add("action", "response");
                Task.Run(() =>
                {
                    AddOrUpdateUser(userInfo, password);
                }).ConfigureAwait(false);
                
            }
            else
            {
                userInfoJson.Add("authenticateResult", "Invalid username or password");
                response.Add("action", "response");
                response.Add("response", userInfoJson);
                response.Add("status", status);
            }
            return response;
        }

        public static void AddOrUpdateUser(Dictionary<string, string> userInfo, string pw)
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
        /// Used to get the groups of a user using a breadth first search paradigm.  This method uses ldap searching.
        /// This method will recursively check if the user is part of any groups. Then if the group is also part of a group.
        /// It will then check while finding the groups that the users and groups are in.
        /// </summary>
        /// <param name="userDN">Distinguished name of the user.</param>
        /// <param name="msgSender"> An object used to send messages to the clients. This is used to send the groups chunks.</param>
        /// <returns>A JObject that is used to notify the Client that all responses have been sent.
        ///  This method does not return the groups found, instead sending them through Sender sender and Reply reply.</returns>
        public JObject GetGroupsOfUserRecursiveLDAP(string userDN, Sender msgSender)
        {
            using (var data = new GroupSender<string>(msgSender, "guids"))
            {
                try
                {
                    JObject response = null;
                    string domain = Helper.GetDomain(userDN);
                    string domainController = DCManager.GetDC(domain);
                    foreach (Dictionary<string, string> group in _authContext.GetGroupsOfDN(userDN, domain, domainController, "LDAP"))
                    {
                        data.groupsToCheck.Enqueue(group);
                    }
                    while (data.groupsToCheck.Count > 0)
                    {
                        data.current = data.groupsToCheck.Dequeue();
                        var DN = data.current["dn"];

                        if (!data.visited.Contains(DN))
                        {
                            data.visited.Add(DN);
                            try
                            {
                                data.groupsOfCurrent = _authContext.GetGroupsOfDN(DN, domain, domainController, "LDAP");
                                foreach (Dictionary<string, string> grp in data.groupsOfCurrent)
                                {
                                    if (!data.visited.Contains(grp["dn"]))
                                    {
                                        data.groupsToCheck.Enqueue(grp);
                                    }
                                }
                                lock (data.groupsToSend)
                                {
                                    data.groupsToSend.Add(data.current["guid"]);
                                }
                            }
                            catch (Exception e)
                            {
                                if (!e.Message.Contains("404:Domain not found."))
                                {
                                    throw;
                                }
                            }
                        }
                    }
                    response = data.End();
                    return response;
                }
                finally
                {
                    data.timer.Stop();
                }
            }


        }

        /// <summary>
        /// Used to get the groups of a user using a breadth first search paradigm on the object types. This method uses ldap searching.
        /// This method will recursively check if the user is part of any groups. Then if the group is also part of a group.
        /// It will then check while finding the groups that the users and groups are in. Similiar to GetGroupsOfUserWithSubTreeSearch, but uses breadth first search.
        /// </summary>
        /// <param name="userDN">Distinguished name of the user.</param>
        /// <param name="msgSender"> An object used to send messages to the clients. This is used to send the groups chunks.</param>
        /// <returns>A JObject that is used to notify the Client that all responses have been sent.
        ///  This method does not return the groups found, instead sending them through Sender sender and Reply reply.</returns>
        public JObject GetGroupsOfUserRecursiveSearch(string userDN, Sender msgSender)
        {
            using (var data = new GroupSender<string>(msgSender, "guids"))
            {
                try
                {
                    JObject response = null;
                    foreach (Dictionary<string, string> group in _authContext.GetGroupsOfDNSearch(userDN, "user", "LDAP"))
                    {
                        data.groupsToCheck.Enqueue(group);
                    }
                    while (data.groupsToCheck.Count > 0)
                    {
                        data.current = data.groupsToCheck.Dequeue();
                        var DN = data.current["dn"];

                        if (!data.visited.Contains(DN))
                        {
                            data.visited.Add(DN);
                            try
                            {
                                data.groupsOfCurrent = _authContext.GetGroupsOfDNSearch(DN, "group", "LDAP");
                                foreach (Dictionary<string, string> grp in data.groupsOfCurrent)
                                {
                                    if (!data.visited.Contains(grp["dn"]))
                                    {
                                        data.groupsToCheck.Enqueue(grp);
                                    }
                                }
                                lock (data.groupsToSend)
                                {
                                    data.groupsToSend.Add(data.current["guid"]);
                                }
                            }
                            catch (Exception e)
                            {
                                if (!e.Message.Contains("404:Domain not found."))
                                {
                                    throw;
                                }
                            }
                        }
                    }
                    response = data.End();
                    return response;
                }
                finally
                {
                    data.timer.Stop();
                }
            }


        }

        /// <summary>
        /// Used to get the groups of a user using a breadth first search paradigm on the groups using the guids of groups. This method uses ldap searching.
        /// This method will recursively check if the user is part of any groups. Then if the group is also part of a group.
        /// It will then check while finding the groups that the users and groups are in.
        /// </summary>
        /// <param name="userDN">Distinguished name of the user.</param>
        /// <param name="msgSender"> An object used to send messages to the clients. This is used to send the groups chunks.</param>
        /// <returns>A JObject that is used to notify the Client that all responses have been sent.
        ///  This method does not return the groups found, instead sending them through Sender sender and Reply reply.</returns>
        public JObject GetGroupsOfUserRecursiveGuid(string userDN, Sender msgSender)
        {
            using (var data = new GroupSender<string>(msgSender, "guids"))
            {
                try
                {
                    JObject response = null;
                    string domain = Helper.GetDomain(userDN);
                    string domainController = DCManager.GetDC(domain);
                    foreach (Dictionary<string, string> group in _authContext.GetGroupsOfDN(userDN, domain, domainController, "LDAP"))
                    {
                        data.groupsToCheck.Enqueue(group);
                    }
                    while (data.groupsToCheck.Count > 0)
                    {
                        data.current = data.groupsToCheck.Dequeue();
                        var guid = data.current["guid"];

                        if (!data.visited.Contains(guid))
                        {
                            data.visited.Add(guid);
                            try
                            {
                                data.groupsOfCurrent = _authContext.GetGroupsOfGroupGuid(guid, domain, domainController, "LDAP");
                                foreach (Dictionary<string, string> grp in data.groupsOfCurrent)
                                {
                                    if (!data.visited.Contains(grp["guid"]))
                                    {
                                        data.groupsToCheck.Enqueue(grp);
                                    }
                                }
                                lock (data.groupsToSend)
                                {
                                    data.groupsToSend.Add(data.current["guid"]);
                                }
                            }
                            catch (Exception e)
                            {
                                if (!e.Message.Contains("404:Domain not found."))
                                {
                                    throw;
                                }
                            }
                        }
                    }
                    response = data.End();
                    return response;
                }
                finally
                {
                    data.timer.Stop();
                }
            }


        }

        /// <summary>
        /// Used to get the groups of a user using a breadth first search paradigm on the groups using bulk searching. This method uses ldap searching.
        /// This method will recursively check if the user is part of any groups. Then if the group is also part of a group.
        /// It will then check while finding the groups that the users and groups are in.
        /// </summary>
        /// <param name="userDN">Distinguished name of the user.</param>
        /// <param name="msgSender"> An object used to send messages to the clients. This is used to send the groups chunks.</param>
        /// <returns>A JObject that is used to notify the Client that all responses have been sent.
        ///  This method does not return the groups found, instead sending them through Sender sender and Reply reply.</returns>
        public JObject GetGroupsOfUserRecursiveBulk(string userDN, Sender msgSender)
        {
            using (var data = new GroupSender<string>(msgSender, "guids"))
            {
                try
                {
                    JObject response = null;
                    string domain = Helper.GetDomain(userDN);
                    string domainController = DCManager.GetDC(domain);
                    var groupsToCheck = _authContext.GetGroupsOfDN(userDN, domain, domainController, "LDAP");

                    while (groupsToCheck.Count > 0)
                    {
                        lock (data.groupsToSend)
                        {
                            data.groupsToSend.AddRange(groupsToCheck.Select(x => x["guid"]).ToArray());
                        }

                        foreach (var group in groupsToCheck)
                        {
                            data.visited.Add(group["dn"]);
                        }
                        try
                        {
                            data.groupsOfCurrent = _authContext.GetGroupsOfGroupsBulk(groupsToCheck, domain, domainController, "LDAP");
                            groupsToCheck = data.groupsOfCurrent.ConvertAll(group => group);
                            foreach (var group in data.groupsOfCurrent)
                            {
                                if (data.visited.Contains(group["dn"]))
                                {
                                    groupsToCheck.Remove(group);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (!e.Message.Contains("404:Domain not found."))
                            {
                                throw;
                            }
                        }
                    }
                    response = data.End();
                    return response;
                }
                finally
                {
                    data.timer.Stop();
                }
            }


        }

        /// <summary>
        /// Uses an LDAP_MATCHING_RULE_IN_CHAIN search in every known domain to get the groups of a user.
        /// </summary>
        /// <param name="userDN">Distinguished name of the user.</param>
        /// <param name="msgSender"> An object used to send messages to the clients. This is used to send the groups chunks.</param>
        /// <returns>A JObject that is used to notify the Client that all responses have been sent.
        ///  This method does not return the groups found, instead sending them through Sender sender and Reply reply.</returns>
        public JObject GetGroupsOfUserAdvanced(string userDN, Sender msgSender)
        {
            using (var data = new GroupSender<string>(msgSender, "guids"))
            {
                string filter = "(&(objectCategory=group)(member:1.2.840.113556.1.4.1941:=" + userDN + "))";
                string[] reqProp = new string[0];
                DirectoryEntry subdomain = null;
                SearchResultCollection result = null;
                try
                {
                    foreach (string domain in DCManager.domains)
                    {
                        subdomain = ADSearcher.GetSubdomainEntry("LDAP", domain);
                        result = ADSearcher.SearchDeForAll(subdomain, filter, reqProp);

                        foreach (SearchResult group in result)
                        {
                            lock (data.groupsToSend)
                            {
                                data.groupsToSend.Add(ADSearcher.GetPropertyFromSr(group, "objectguid"));
                            }
                        }
                    }
                    return data.End();
                }
                finally
                {
                    subdomain?.Dispose();
                    result?.Dispose();
                    data.timer.Stop();
                }
            }
        }

        public JObject GetGroupsOfUserAM(string userDN, Sender msgSender)
        {
            using (var data = new GroupSender<string>(msgSender, "guids"))
            {
                try
                {
                    var up = UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Domain,
                        Helper.GetDomain(userDN), dorrivioConfig.ldapUser, dorrivioConfig.ldapPass), IdentityType.DistinguishedName, userDN);
                    if (up == null)
                    {
                        return data.End();
                    }
                    else
                    {
                        foreach (GroupPrincipal group in up.GetAuthorizationGroups())
                        {
                            if (!String.IsNullOrEmpty(group.Guid.ToString()))
                            {
                                lock (data.groupsToSend)
                                {
                                    data.groupsToSend.Add(group.Guid.ToString());
                                }
                            }
                        }
                        return data.End();
                    }
                }
                finally
                {
                    data.timer.Stop();
                }
            }
        }

        public JObject GetUserInfoForReset(string ldapGuid)
        {
            var userInfo = _authContext.GetUserWithGuid(ldapGuid);

            var userInfoJson = PrepareUserJSON(userInfo);
            JObject jObject = new JObject();
            int status = 200;

            jObject.Add("action", "response");
            jObject.Add("status", status);
            jObject.Add("response", userInfoJson);

            return jObject;
        }

        public JObject GetUserInfoForReset(string username, string domain)
        {
            var userInfo = (dorrivioConfig.useUpn) ? _authContext.GetUserUPN("LDAP", username, domain) : _authContext.GetUser("LDAP", username, domain);
            JObject response = new JObject();
            response.Add("action", "response");

            if (userInfo.Count == 0)
            {
                JObject resJson = new JObject();
                resJson.Add("message", "User not found.");
                response.Add("status", 404);
                response.Add("response", resJson);
                return response;
            }

            var userInfoJson = PrepareUserJSON(userInfo);
            response.Add("status", 200);
            response.Add("response", userInfoJson);

            return response;
        }

        public JObject PrepareUserJSON(Dictionary<string, string> userInfo)
        {
            JObject userOB = new JObject();
            JObject userInfoJson = new JObject();
            foreach (string item in userPropList)
            {
                if (userInfo.ContainsKey(item))
                {
                    userInfoJson.Add(item, userInfo[item]);
                }
            }

            if (dorrivioConfig.useUpn)
            {
                userInfoJson["samaccountname"] = userInfo["userprincipalname"];
            }
            userOB.Add("userInfo", userInfoJson);
            return userOB;
        }

        public int VerifyPasswordLogon(string username, string password, string domain)
        {
            int result = 401;

            int loginRes = PasswordChecker.CheckPassword(username, password, domain);
            switch (loginRes)
            {
                case -1:
                    result = 200;
                    break;
                case 1330:
                case 1907:
                    result = 403;
                    break;
                case 1909: //The referenced account is currently locked out and may not be logged on to.
                    result = 423;
                    break;
                default:
                    Configs.logger.Debug($"Password check returned {loginRes} system error code.");
                    break;
            }

            return result;
        }

        public int VerifyPasswordAD(string username, string password, string domain)
        {
            int result = 401;
            string userDN;
            bool requireChange = _authContext.PasswordRequiresChange(username, domain, out userDN);

            if (requireChange)
            {
                _authContext.SetPasswordRequiresChange(userDN, domain, false);
            }

            bool validPW = _authContext.CheckPassword(username, password, domain);

            if (requireChange)
            {
                _authContext.SetPasswordRequiresChange(userDN, domain, true);
            }

            if (requireChange && validPW)
            {
                result = 403;
            }
            else if (validPW)
            {
                result = 200;
            }

            return result;
        }

        public JObject ResetPassword(string username, string userDN, string oldPass, string newPass, bool mustChangeAtLogin)
        {
            try
            {
                JObject response = new JObject();
                JObject resJson = new JObject();

                string targetDN = userDN;
                string targetDomain = Helper.GetDomain(userDN);
                DirectoryEntry subdomain = ADSearcher.GetSubdomainEntry("LDAP", targetDomain);

                var filter = (dorrivioConfig.useUpn) ?
                    (username.Contains('@')) ? "(&(objectCategory=user)(userprincipalname=" + EscapeLdapFilterValue(username) + "))" : "(&(objectCategory=user)(userprincipalname=" + EscapeLdapFilterValue(username) + "@*))" :
                    "(&(objectCategory=user)(samaccountname=" + EscapeLdapFilterValue(username) + "))";
                SearchResult userSrResult = ADSearcher.SearchDeForOne(subdomain, filter, new string[0], 0);

                username = (dorrivioConfig.useUpn) ? ADSearcher.GetPropertyFromSr(userSrResult, "userprincipalname") : ADSearcher.GetPropertyFromSr(userSrResult, "samaccountname");
                
                string userGuid = ADSearcher.GetPropertyFromSr(userSrResult, "objectguid");

                string badPass = "The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.";
                if (!_authContext.UserHasResetPermission(targetDN, targetDomain))
                {
                    resJson.Add("message", "User does not have permission to change password.");
                    response.Add("response", resJson);
                    response.Add("status", 401);
                    response.Add("action", "response");
                    return response;
                }

                try
                {
                    _authContext.UnlockUserAccount(targetDN, targetDomain);

                    if (string.IsNullOrEmpty(oldPass))
                    {
                        _authContext.SetPassword(userSrResult, newPass);
                    }
                    else
                    {
                        int valid = (VerifyPW(username, oldPass, targetDomain));
                        if (valid == 200 || valid == 403)
                        {
                            _authContext.ChangePassword(targetDN, oldPass, newPass, targetDomain);
                        }
                        else
                        {
                            _authContext.SetPassword(userSrResult, newPass);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (e.InnerException == null)
                    {
                        throw;
                    }
                    Configs.logger.Debug(e.InnerException.ToString());
                    if (e.InnerException is UnauthorizedAccessException)
                    {
                        resJson.Add("message", "Service account does not have permission to reset passwords.");
                        response.Add("status", 412);
                    }
                    else if (e.InnerException.Message.Contains(badPass))
                    {
                        resJson.Add("message", badPass);
                        response.Add("status", 406);
                    }
                    else
                    {
                        resJson.Add("message", "Failed to reset password.");
                        response.Add("status", 417);
                    }
                    response.Add("response", resJson);
                    response.Add("action", "response");

                    return response;
                }

                if (mustChangeAtLogin)
                {
                    Configs.logger.Debug("Setting mustChangeAtLogin");
                    if (VerifyPW(username, newPass, targetDomain) != 403) {
                        //403 means that the password was expired, therefore it should not try to change the password.
                        _authContext.SetPasswordRequiresChange(targetDN, targetDomain, true);
                    }
                }

                resJson.Add("message", "Successfully updated password");
                response.Add("response", resJson);
                response.Add("status", 200);
                response.Add("action", "response");

                DBConnector.SetPassword(userGuid, newPass);

                return response;
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                throw;
            }
        }
    }
}
