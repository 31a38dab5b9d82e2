using GarriLor.GarriLorLib;
using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using static RPCServer.Library.Configs;
using RPCServer.Services;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.Net.Sockets;

namespace RPCServer.Controllers
{
    public class AuthController
    {
        delegate JObject AuthenticateUser(string username, string password, string domain);

        public delegate JObject GetUserGroups(string userDN, Sender sender);

        public GetUserGroups GetGroups;

        private AuthenticateUser AuthUser;

        private AuthService _authService = new AuthService();

        public void SetFunctions()
        {
            string verifyMethod = "default";

            if (dorrivioConfig.methods != null)
            {
                string authMethod = "default";
                string groupMethod = "default";

                if (dorrivioConfig.methods.ContainsKey("authenticate"))
                {
                    authMethod = dorrivioConfig.methods["authenticate"];
                }
                if (dorrivioConfig.methods.ContainsKey("getUserGroups"))
                {
                    groupMethod = dorrivioConfig.methods["getUserGroups"];
                }
                if (dorrivioConfig.methods.ContainsKey("verifyPassword"))
                {
                    verifyMethod = dorrivioConfig.methods["verifyPassword"];
                }

                logger.Info("Setting auth method: " + authMethod);
                switch (authMethod)
                {
                    case "ldap":
                        AuthUser = _authService.AuthenticateLDAP;
                        break;
                    case "gc":
                        AuthUser = _authService.AuthenticateGC;
                        break;
                    default:
                        AuthUser = _authService.AuthenticateLDAP;
                        break;
                }

                logger.Info("Setting group method: " + groupMethod);
                switch (groupMethod)
                {
                    case "ldap":
                        GetGroups = _authService.GetGroupsOfUserRecursiveLDAP;
                        break;
                    case "search":
                        GetGroups = _authService.GetGroupsOfUserRecursiveSearch;
                        break;
                    case "am":
                        GetGroups = _authService.GetGroupsOfUserAM;
                        break;
                    case "adv":
                        GetGroups = _authService.GetGroupsOfUserAdvanced;
                        break;
                    case "guid":
                        GetGroups = _authService.GetGroupsOfUserRecursiveGuid;
                        break;
                    case "bulk":
                        GetGroups = _authService.GetGroupsOfUserRecursiveBulk;
                        break;
                    default:
                        GetGroups = _authService.GetGroupsOfUserRecursiveLDAP;
                        break;
                }
            }
            else
            {
                AuthUser = _authService.AuthenticateLDAP;
                GetGroups = _authService.GetGroupsOfUserRecursiveLDAP;
            }

            _authService.SetFunctions();

            logger.Info("Setting verify method: " + verifyMethod);
            _authService.SetVerifyMethod(verifyMethod);

            return;
        }

        public void Authenticate(string username, string password, string domain, string method, Sender sender)
        {
            string decryptedPassword = Crypto.Decrypt2(rpcConfig.tenantId + "_" + rpcConfig.buildingId, password);

            JObject authResponse;

            switch (method)
            {
                case "ldap":
                    authResponse = _authService.AuthenticateLDAP(username, decryptedPassword, domain);
                    break;
                case "gc":
                    authResponse = _authService.AuthenticateGC(username, decryptedPassword, domain);
                    break;
                default:
                    authResponse = AuthUser.Invoke(username, decryptedPassword, domain);
                    break;
            }
            sender.Send(authResponse.GetValue("action").ToString(), authResponse.GetValue("status").ToObject<int>(), authResponse.GetValue("response"));
        }

        public void TestAuthMethods(string username, string password, string domain, Sender sender)
        {
            JObject main = new JObject();

            string decryptedPassword = Crypto.Decrypt2(rpcConfig.tenantId + "_" + rpcConfig.buildingId, password);

            var funcs = new Func<string, string, string, JObject>[] { _authService.AuthenticateGC, _authService.AuthenticateLDAP };

            Stopwatch stopwatch = new Stopwatch();
            JObject response;
            JArray array = new JArray();
            string userDN = string.Empty;
            foreach (var func in funcs)
            {
                response = null;
                stopwatch.Start();
                response = func.Invoke(username, decryptedPassword, domain);
                stopwatch.Stop();
                response.Remove("action");
                response.Add("time", stopwatch.Elapsed.TotalMilliseconds.ToString() + " ms");
                response.Add("method", func.Method.Name);
                array.Add(response);
                stopwatch.Reset();
                if (string.IsNullOrEmpty(userDN) && response.GetValue("response").ToObject<JObject>().ContainsKey("userInfo") && response.GetValue("response").ToObject<JObject>().GetValue("userInfo").ToObject<JObject>().ContainsKey("distinguishedname"))
                {
                    userDN = response.GetValue("response").ToObject<JObject>().GetValue("userInfo").ToObject<JObject>().GetValue("distinguishedname").ToString();
                    logger.Debug("Found userDN: " + userDN);
                }
            }
            main.Add("authenticate", array);
            if (!string.IsNullOrEmpty(userDN))
            {
                string[] gFuncs = new string[] { "gc", "ldap", "am", "adv", "guid", "bulk" };
                JArray array2 = new JArray();
                foreach (var func in gFuncs)
                {
                    response = null;
                    stopwatch.Start();
                    switch (func)
                    {
                        case "ldap":
                            response = _authService.GetGroupsOfUserRecursiveLDAP(userDN, sender);
                            break;
                        case "search":
                            response = _authService.GetGroupsOfUserRecursiveSearch(userDN, sender);
                            break;
                        case "am":
                            response = _authService.GetGroupsOfUserAM(userDN, sender);
                            break;
                        case "adv":
                            response = _authService.GetGroupsOfUserAdvanced(userDN, sender);
                            break;
                        case "guid":
                            response = _authService.GetGroupsOfUserRecursiveGuid(userDN, sender);
                            break;
                        case "bulk":
                            response = _authService.GetGroupsOfUserRecursiveBulk(userDN, sender);
                            break;
                        default:
                            response = GetGroups.Invoke(userDN, sender);
                            break;
                    }
                    stopwatch.Stop();
                    response.Remove("action");
                    response.Add("time", stopwatch.Elapsed.TotalMilliseconds.ToString() + " ms");
                    response.Add("method", func);
                    array2.Add(response);
                    stopwatch.Reset();
                }
                main.Add("getUserGroups", array2);
            }
            sender.Send("done", 200, main);
        }

        public void TestGroupMethods(string username, string domain, Sender sender)
        {
            try
            {
                var info = _authService.GetUserInfoForReset(username, domain);
                logger.Debug(info.ToString());
                var userDN = info["response"]["userInfo"]["distinguishedname"].ToString();
                JObject main = new JObject();
                Stopwatch stopwatch = new Stopwatch();

                Dictionary<string, GetUserGroups> tests = new Dictionary<string, GetUserGroups>();
                tests.Add("ldap", _authService.GetGroupsOfUserRecursiveLDAP);
                tests.Add("search", _authService.GetGroupsOfUserRecursiveSearch);
                tests.Add("am", _authService.GetGroupsOfUserAM);
                tests.Add("adv", _authService.GetGroupsOfUserAdvanced);
                tests.Add("guid", _authService.GetGroupsOfUserRecursiveGuid);
                tests.Add("bulk", _authService.GetGroupsOfUserRecursiveBulk);

                JObject jObject;
                JArray array2 = new JArray();
                foreach (var test in tests)
                {
                    jObject = null;
                    stopwatch.Start();
                    try
                    {
                        jObject = test.Value(userDN, sender);
                        stopwatch.Stop();
                        jObject.Remove("action");
                        jObject.Add("time", stopwatch.Elapsed.TotalMilliseconds.ToString() + " ms");
                        jObject.Add("method", test.Key);
                        array2.Add(jObject);
                        stopwatch.Reset();
                    }
                    catch (Exception e)
                    {
                        stopwatch.Stop();
                        stopwatch.Reset();
                        jObject = new JObject();
                        jObject.Add("method", test.Key);
                        jObject.Add("err", e.Message);
                        array2.Add(jObject);
                    }
                }
                main.Add("getUserGroups", array2);
                sender.Send("done", 200, main);

            }
            catch(Exception e)
            {
                Helper.SendException(e, sender);
            }
        }

        public void GetUserInfoTest(string username, string password, string domain, int dc, Sender sender)
        {
            JObject jObject = _authService.AuthenticateTest(username, password, domain, dc);
            sender.Send(jObject["action"].ToString(), jObject["status"].ToObject<int>(), jObject["response"]);
        }

        public void GetUserInfoForReset(string ldapGuid, Sender sender)
        {
            JObject jObject = _authService.GetUserInfoForReset(ldapGuid);
            sender.Send(jObject["action"].ToString(), jObject["status"].ToObject<int>(), jObject["response"]);
        }

        public void GetUserInfoForReset(string username, string domain, Sender sender)
        {
            JObject jObject = _authService.GetUserInfoForReset(username, domain);
            sender.Send(jObject["action"].ToString(), jObject["status"].ToObject<int>(), jObject["response"]);
        }

        public void getUserInfoFromUsername(string username, string domain, Sender sender)
        {
            JObject jObject = _authService.GetUserInfoForReset(username, domain);
            sender.Send(jObject["action"].ToString(), jObject["status"].ToObject<int>(), jObject["response"]);
        }

        public void GetGroupsOfUser(string userDN, string method, Sender sender)
        {
            if (string.IsNullOrEmpty(userDN))
            {
                sender.Send("response", 400, "User DN must be provided.");
                return;
            }

            JObject jObject = null;
            try
            {
                switch (method)
                {
                    case "ldap":
                        jObject = _authService.GetGroupsOfUserRecursiveLDAP(userDN, sender);
                        break;
                    case "search":
                        jObject = _authService.GetGroupsOfUserRecursiveSearch(userDN, sender);
                        break;
                    case "am":
                        jObject = _authService.GetGroupsOfUserAM(userDN, sender);
                        break;
                    case "adv":
                        jObject = _authService.GetGroupsOfUserAdvanced(userDN, sender);
                        break;
                    case "guid":
                        jObject = _authService.GetGroupsOfUserRecursiveGuid(userDN, sender);
                        break;
                    case "bulk":
                        jObject = _authService.GetGroupsOfUserRecursiveBulk(userDN, sender);
                        break;
                    default:
                        jObject = GetGroups.Invoke(userDN, sender);
                        break;
                }
                
                sender.Send(jObject["action"].ToString(), jObject["status"].ToObject<int>(), jObject["response"]);
            }
            catch (Exception e)
            {
                Helper.SendException(e, sender);
            }
        }

        public void ResetPassword(string username, string userDN, string oldPass, string newPass, bool mustChangeAtLogin, string method, Sender sender)
        {
            string oldDecrypted = Crypto.Decrypt2(rpcConfig.tenantId + "_" + rpcConfig.buildingId, oldPass);
            string newDecrypted = Crypto.Decrypt2(rpcConfig.tenantId + "_" + rpcConfig.buildingId, newPass);

            JObject jObject = null;
            try
            {
                jObject = _authService.ResetPassword(username, userDN, oldDecrypted, newDecrypted, mustChangeAtLogin);
                sender.Send(jObject["action"].ToString(), jObject["status"].ToObject<int>(), jObject["response"]);
            }
            catch (Exception e)
            {
                Helper.SendException(e, sender);
            }
        }
    }
}
