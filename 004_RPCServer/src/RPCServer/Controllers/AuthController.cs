/*
 * Routes remote authentication, user-lookup, group-membership and password-reset requests to an
 * AuthService instance and returns each result through the caller's Sender as an action name, an
 * integer status and a response token. SetFunctions reads the configured method names and binds
 * the AuthUser and GetGroups delegates, so it must run before any request that falls back to those
 * delegates. Incoming passwords arrive encrypted and are decrypted with a key built from the
 * tenant and building ids before they reach the service. The test endpoints run several lookup
 * strategies in turn, time each one with a Stopwatch and gather the outcomes into one JSON reply.
 * GetGroupsOfUser instead retries other strategies when one answers 404 or 500.
 */
using ADBusinessLogic.Controllers;
using ADBusinessLogic.Library;
using GarriLor.Library;
using RPCServer.Library;
using Crypto = RPCServer.Library.Crypto;
using RPCServer.Services;
using Newtonsoft.Json.Linq;
using NewRelic.Api.Agent;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using System.Linq;
using ADBusinessLogic.Searchers;
using System.Diagnostics;

namespace RPCServer.Controllers
{
    /// <summary>
    /// Holds one AuthService and the two delegates chosen at start-up. Every public method answers
    /// through the Sender it is given rather than by a return value.
    /// </summary>
    public class AuthController
    {
        #region PROPERTIES
        /// <summary>
        /// A single service instance serves every request handled by this controller. The delegates
        /// below are bound to its methods, so replacing it after SetFunctions would leave them
        /// pointing at the old instance.
        /// </summary>
        AuthService _authService = new AuthService();
        /// <summary>
        /// Signature shared by AuthenticateLDAP and AuthenticateGC, which lets either one be stored
        /// in AuthUser.
        /// </summary>
        private delegate JObject AuthenticateUser(string username, string password, string domain);
        /// <summary>
        /// Signature of the group-lookup methods on the service. TestGroupMethods also uses it to
        /// store those methods in a dictionary keyed by name.
        /// </summary>
        public delegate JObject GetUserGroups(string userDN, Sender sender);
        /// <summary>
        /// Null until SetFunctions runs. It is used as the fallback whenever a caller's method name
        /// matches no explicit case.
        /// </summary>
        public GetUserGroups GetGroups;
        /// <summary>
        /// Bound in SetFunctions and used by Authenticate when the request names no explicit
        /// method.
        /// </summary>
        private AuthenticateUser AuthUser;

        #endregion


        [Trace]
        public void SetFunctions()
        {
            // Declared outside the config check, so the verify method is still set to "default"
            // when no Methods map exists.
            string verifyMethod = "default";

            // With no Methods map, the else branch binds the LDAP variants for both delegates.
            if (Configs.dorrivioConfig.Methods != null)
            {
                string authMethod = "default";
                string groupsMethod = "default";

                // A missing key keeps "default", which the switches below map to the LDAP
                // variants.
                if (Configs.dorrivioConfig.Methods.ContainsKey("authenticate"))
                    authMethod = Configs.dorrivioConfig.Methods["authenticate"];

                if (Configs.dorrivioConfig.Methods.ContainsKey("getUserGroups"))
                    groupsMethod = Configs.dorrivioConfig.Methods["getUserGroups"];

                if (Configs.dorrivioConfig.Methods.ContainsKey("verifyPassword"))
                    verifyMethod = Configs.dorrivioConfig.Methods["verifyPassword"];

                #region Set AuthUser delegate
                Configs.logger.Info("Setting auth method: " + authMethod);
                // Only "ldap" and "gc" are recognised. Any other name, such as "default" or a
                // misspelling, binds AuthenticateLDAP.
                switch (authMethod)
                {
                    case "ldap":
                        AuthUser = new AuthenticateUser(_authService.AuthenticateLDAP);
                        break;
                    case "gc":
                        AuthUser = new AuthenticateUser(_authService.AuthenticateGC);
                        break;
                    default:
                        AuthUser = new AuthenticateUser(_authService.AuthenticateLDAP);
                        break;
                }
                #endregion

                #region Set GetGroups delegate
                Configs.logger.Info("Setting group method: " + groupsMethod);
                // For example, getUserGroups set to "bulk" binds GetGroupsOfUserRecursiveBulk,
                // while an unlisted value such as "gc" falls through to the recursive LDAP lookup.
                switch (groupsMethod)
                {
                    case "ldap":
                        GetGroups = new GetUserGroups(_authService.GetGroupsOfUserRecursiveLDAP);
                        break;
                    case "search":
                        GetGroups = new GetUserGroups(_authService.GetGroupsOfUserRecursiveSearch);
                        break;
                    case "am":
                        GetGroups = new GetUserGroups(_authService.GetGroupsOfUserAM);
                        break;
                    case "adv":
                        GetGroups = new GetUserGroups(_authService.GetGroupsOfUserAdvanced);
                        break;
                    case "guid":
                        GetGroups = new GetUserGroups(_authService.GetGroupsOfUserRecursiveGuid);
                        break;
                    case "bulk":
                        GetGroups = new GetUserGroups(_authService.GetGroupsOfUserRecursiveBulk);
                        break;
                    default:
                        GetGroups = new GetUserGroups(_authService.GetGroupsOfUserRecursiveLDAP);
                        break;
                }
                #endregion
            }
            else
            {
                AuthUser = new AuthenticateUser(_authService.AuthenticateLDAP);
                GetGroups = new GetUserGroups(_authService.GetGroupsOfUserRecursiveLDAP);
            }

            //verify methods
            _authService.SetFunctions();
            // The service runs its own SetFunctions before SetVerifyMethod receives the chosen
            // name, and both steps happen whichever branch of the config check was taken.
            Configs.logger.Info("Setting verify method: " + verifyMethod);
            _authService.SetVerifyMethod(verifyMethod);
        }

        #region API Methods
        /// <summary>
        /// Cloud API to authenticate a provided user/pass combo.
        /// </summary>
        /// <param name="username">Username for AD user attempting to authenticate.</param>
        /// <param name="password">Password for AD user attempting to authenticate.</param>
        /// <param name="domain">Domain of the AD user.</param>
        /// <param name="sender">Asynchronous sender object to send the response back once complete.</param>
        [Transaction]
        public void Authenticate(string username, string password, string domain, string method, Sender sender)
        {
            try
            {
                // The decryption key is the tenant id and the building id joined by an underscore;
                // for example, tenant 7 and building 3 give "7_3". A decryption failure lands in
                // the outer catch below.
                string incomingPass = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString(), password);
                JObject out_params;

                // An explicit method overrides the configured delegate for this call only. Any
                // other value, including null, uses AuthUser, which needs SetFunctions to have run
                // first.
                switch (method)
                {
                    case "ldap":
                        out_params = _authService.AuthenticateLDAP(username, incomingPass, domain);
                        break;
                    case "gc":
                        out_params = _authService.AuthenticateGC(username, incomingPass, domain);
                        break;
                    default:
                        out_params = AuthUser(username, incomingPass, domain);
                        break;
                }

                // The service result is expected to carry action, status and response keys. The
                // reply is sent before the userInfo walk below, so nothing in that walk changes
                // what the caller receives.
                sender.Send(out_params.GetValue("action").ToString()
                            , out_params.GetValue("status").ToObject<int>()
                            , out_params.GetValue("response")
                            );

                // Only a 200 result goes on to walk the userInfo map.
                if (out_params.GetValue("status").ToObject<int>() == 200)
                {
                    try
                    {
                        

                        // response.userInfo is converted to a string dictionary. A missing
                        // userInfo or a value that is not a string throws here; the inner catch
                        // logs it, so it never reaches the caller.
                        foreach (System.Collections.Generic.KeyValuePair<string, string> entry in JObject.FromObject(JObject.FromObject(out_params.GetValue("response"))
                                                                                                       .GetValue("userInfo")).ToObject<Dictionary<string, string>>())
                        {

                            // The keys homedirectory and sn are skipped, and the loop stops at the
                            // first other key whose value is null or empty.
                            if (entry.Key != "homedirectory" && entry.Key != "sn")
                            {
                                if (String.IsNullOrEmpty(entry.Value))
                                {

                                    break;
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        Configs.logger.Error("Error occured while sending sentry report"+e.ToString());
                    }
                }

            }
            catch (System.Exception e)
            {
                // An error whose message contains "1793" is answered as 401 with the second
                // colon-separated part of the message; for example, "x:bad account:y" sends "bad
                // account". All other errors go through Helper.SendException.
                if (e.Message.Contains("1793"))
                {
                    sender.Send("response", 401, e.Message.Split(':')[1]);
                }
                else
                {
                    Helper.SendException(e, sender);
                }
            }
        }

        /// <summary>
        /// DORRIVIO Controller that will try:
        ///     Auth Methods: ["gc", "ldap"]
        ///     GetGroups Methods: ["gc", "ldap", "am", "adv", "guid", "bulk"]
        /// Results are then returned.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="domain"></param>
        /// <param name="sender"></param>
        [Transaction]
        public void TestAuthMethods(string username, string password, string domain, Sender sender)
        {
            JObject output = new JObject();

            // Decryption happens outside any try, so a malformed password string throws out of
            // this method instead of being reported through the sender.
            string incomingPass = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString(), password);
            // Both strategies are always attempted in this order, GC first, whichever of them
            // succeeds.
            Func<string, string, string, JObject>[] authMethods =
                                                        {
                                                        _authService.AuthenticateGC,
                                                        _authService.AuthenticateLDAP
                                                        };

            #region Test Authenticate
            // One Stopwatch is reused for every attempt. It is reset after each method, so each
            // recorded time covers only that single call.
            Stopwatch stopwatch = new Stopwatch();
            JObject methodOut;
            JArray authArray = new JArray();
            string userDN = string.Empty;

            foreach (var method in authMethods)
            {
                methodOut = null;
                stopwatch.Start();
                methodOut = method(username, incomingPass, domain);
                stopwatch.Stop();

                // The action key is dropped and the time and method name are added, so each array
                // entry describes exactly one attempt.
                methodOut.Remove("action");
                methodOut.Add("time", stopwatch.Elapsed.TotalMilliseconds.ToString() + " ms");
                // Method.Name yields the service method's own name, such as AuthenticateGC.
                methodOut.Add("method", method.Method.Name);
                authArray.Add(methodOut);
                stopwatch.Reset();

                // Only the first result that carries response.userInfo.distinguishedname supplies
                // the DN, and later results cannot overwrite it.
                if (string.IsNullOrEmpty(userDN)
                    && methodOut.GetValue("response").ToObject<JObject>().ContainsKey("userInfo")
                    && methodOut.GetValue("response").ToObject<JObject>().GetValue("userInfo").ToObject<JObject>().ContainsKey("distinguishedname")
                    )
                {
                    userDN = methodOut.GetValue("response").ToObject<JObject>()
                                        .GetValue("userInfo").ToObject<JObject>()
                                        .GetValue("distinguishedname").ToString();
                    Configs.logger.Debug("Found userDN: " + userDN);
                }
            }

            output.Add("authenticate", authArray);
            #endregion

            // If neither authentication produced a DN, the group tests are skipped and the reply
            // contains only the authenticate array.
            if (!string.IsNullOrEmpty(userDN))
            {
                #region Test getUserGroups
                // "gc" matches no case in the switch below, so it runs the configured GetGroups
                // delegate through the default branch.
                string[] groupsMethods = { "gc", "ldap", "am", "adv", "guid", "bulk" };
                JArray groupArray = new JArray();
                foreach (var method in groupsMethods)
                {
                    methodOut = null;
                    stopwatch.Start();
                    switch (method)
                    {
                        case "ldap":
                            methodOut = _authService.GetGroupsOfUserRecursiveLDAP(userDN, sender);
                            break;
                        case "search":
                            methodOut = _authService.GetGroupsOfUserRecursiveSearch(userDN, sender);
                            break;
                        case "am":
                            methodOut = _authService.GetGroupsOfUserAM(userDN, sender);
                            break;
                        case "adv":
                            methodOut = _authService.GetGroupsOfUserAdvanced(userDN, sender);
                            break;
                        case "guid":
                            methodOut = _authService.GetGroupsOfUserRecursiveGuid(userDN, sender);
                            break;
                        case "bulk":
                            methodOut = _authService.GetGroupsOfUserRecursiveBulk(userDN, sender);
                            break;
                        default:
                            methodOut = GetGroups(userDN, sender);
                            break;
                    }
                    stopwatch.Stop();

                    methodOut.Remove("action");
                    methodOut.Add("time", stopwatch.Elapsed.TotalMilliseconds.ToString() + " ms");
                    methodOut.Add("method", method);
                    groupArray.Add(methodOut);
                    stopwatch.Reset();
                }
                output.Add("getUserGroups", groupArray);
                #endregion
            }

            // The reply always uses action "done" and status 200. The outcome of each individual
            // attempt is visible only inside the arrays.
            sender.Send("done", 200, output);
        }

        /// <summary>
        /// DORRIVIO Controller that will try:
        ///     Data Retrieval Method: ["ldap", "search", "am", "adv", "guid", "bulk"]
        /// Results are then returned.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <param name="sender"></param>
        [Transaction]
        public void TestGroupMethods(string username, string domain, Sender sender)
        {
            try
            {
                // The user is found by username and domain, and the DN is read from
                // response.userInfo.distinguishedname. A missing step in that path throws, and the
                // outer catch reports it.
                JObject userInfo = _authService.GetUserInfoForReset(username, domain);
                Configs.logger.Debug(userInfo.ToString());
                string userDN = userInfo["response"]["userInfo"]["distinguishedname"].ToString();

                JObject output = new JObject();

                #region Test getUserGroups
                Stopwatch stopwatch = new Stopwatch();
                // Unlike TestAuthMethods, the strategies are stored as GetUserGroups delegates
                // keyed by the name that appears in the output.
                Dictionary<string, GetUserGroups> groupsMethods = new Dictionary<string, GetUserGroups>();
                groupsMethods.Add("ldap", _authService.GetGroupsOfUserRecursiveLDAP);
                groupsMethods.Add("search", _authService.GetGroupsOfUserRecursiveSearch);
                groupsMethods.Add("am", _authService.GetGroupsOfUserAM);
                groupsMethods.Add("adv", _authService.GetGroupsOfUserAdvanced);
                groupsMethods.Add("guid", _authService.GetGroupsOfUserRecursiveGuid);
                groupsMethods.Add("bulk", _authService.GetGroupsOfUserRecursiveBulk);

                JObject methodOut;
                JArray groupArray = new JArray();
                foreach (var method in groupsMethods)
                {
                    methodOut = null;

                    stopwatch.Start();
                    // Each strategy runs in its own try. A failure adds an entry holding the
                    // method name and err, and the loop goes on to the next strategy.
                    try
                    {
                        methodOut = method.Value(userDN, sender);
                        stopwatch.Stop();

                        methodOut.Remove("action");
                        methodOut.Add("time", stopwatch.Elapsed.TotalMilliseconds.ToString() + " ms");
                        methodOut.Add("method", method.Key);
                        groupArray.Add(methodOut);
                        stopwatch.Reset();
                    }
                    catch (System.Exception e)
                    {
                        // The stopwatch is stopped and reset here as well; otherwise the failed
                        // call's time would be added to the next method's measurement.
                        stopwatch.Stop();
                        stopwatch.Reset();

                        methodOut = new JObject();
                        methodOut.Add("method", method.Key);
                        methodOut.Add("err", e.Message);
                        groupArray.Add(methodOut);
                    }

                }
                output.Add("getUserGroups", groupArray);
                #endregion

                sender.Send("done", 200, output);
                return;
            }
            catch (System.Exception e)
            {
                Helper.SendException(e, sender);
                return;
            }

        }

        [Transaction]
        public void GetUserInfoTest(string username, string password, string domain, int dc, Sender sender)
        {
            // The password is passed to AuthenticateTest as received, without the Decrypt2 step
            // that Authenticate uses, together with the dc number. There is no try here, so
            // exceptions propagate to the caller.
            JObject output = _authService.AuthenticateTest(username, password, domain, dc);
            sender.Send(output["action"].ToString(),
                        output["status"].ToObject<int>(),
                        output["response"]);
        }

        /// <summary>
        /// Cloud API to return User Information needed for Self-Service Pass Reset and Change.
        /// </summary>
        /// <param name="ldapGuid"></param>
        /// <param name="sender"></param>
        [Transaction]
        public void GetUserInfo(string ldapGuid, string method, Sender sender)
        {
            // Only "am" selects the account-management lookup. "path", null and any other value
            // use GetUserInfoForReset.
            switch (method)
            {
                case "path":
                    GetUserInfoForReset(ldapGuid, sender);
                    break;
                case "am":
                    GetUserInfoAM(ldapGuid, sender);
                    break;
                default:
                    GetUserInfoForReset(ldapGuid, sender);
                    break;
            }
        }

        /// <summary>
        /// Cloud API to return User Information needed for Self-Service Pass Reset and Change.
        /// </summary>
        /// <param name="ldapGuid"></param>
        /// <param name="sender"></param>
        [Transaction]
        public void GetUserInfoForReset(string ldapGuid, Sender sender)
        {
            Configs.logger.Trace("In GetUserInfo Path");
            // The lookup uses the guid alone, and the service's action, status and response are
            // forwarded unchanged.
            JObject output = _authService.GetUserInfoForReset(ldapGuid);
            sender.Send(output["action"].ToString(),
                        output["status"].ToObject<int>(),
                        output["response"]);
        }

        [Transaction]
        public void GetUserInfoAM(string ldapGuid, Sender sender)
        {
            Configs.logger.Trace("In GetUserInfoAM");


            // Domains are tried in DCManager order. The first domain where both the guid lookup
            // and the follow-up account-name lookup succeed answers 200 and returns.
            foreach (var domain in DCManager.domains)
            {
                try
                {
                    UserPrincipalCL userPrincipalCL = new UserPrincipalCL(domain);
                    User userPrincipal = userPrincipalCL.GetUserByldap(ldapGuid);
                    // The samaccountname from the principal lookup feeds a second lookup in the
                    // same domain, with 0 as its third argument. That lookup's property map
                    // becomes userInfo in the reply.
                    Dictionary<string, string> userProperties = UserController.GetUserBySAMorUPN(userPrincipal.samaccountname, domain, 0);
                    JObject result = new JObject();
                    result.Add("userInfo", JToken.FromObject(userProperties));

                    sender.Send("response", 200, result);
                    return;
                }
                catch { }
            }

            // Reached only when every domain threw or the domain list is empty. Exceptions raised
            // for each domain are discarded without logging.
            sender.Send("response", 404, "User not found.");
            return;
        }

        /// <summary>
        /// Cloud API to return User Information by username, and domain if wanted.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <param name="sender"></param>
        [Transaction]
        public void GetUserInfoForReset(string username, string domain, Sender sender)
        {
            // This overload is selected by the arguments (username, domain, sender). It forwards
            // the service result without a try, so exceptions propagate to the caller.
            JObject output = _authService.GetUserInfoForReset(username, domain);
            sender.Send(output["action"].ToString(),
                        output["status"].ToObject<int>(),
                        output["response"]);

        }

        /// <summary>
        /// Performs the same lookup as the overload below, but takes domain before sender and
        /// handles no exceptions.
        /// </summary>
        public void getUserInfoFromUsername(string username, string domain, Sender sender)
        {
            JObject jObject = _authService.GetUserInfoForReset(username, domain);
            sender.Send(jObject["action"].ToString(), jObject["status"].ToObject<int>(), jObject["response"]);
        }

        /// <summary>
        /// Should not be used. Use GetUserInfo instead.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="sender"></param>
        /// <param name="domain"></param>
        [Transaction]
        public void getUserInfoFromUsername(string username, Sender sender, string domain = null)
        {
            // Errors here are sent back through Helper.SendException instead of propagating.
            // domain defaults to null when the caller omits it.
            try
            {
                JObject output = _authService.GetUserInfoForReset(username, domain);
                sender.Send(output["action"].ToString(),
                            output["status"].ToObject<int>(),
                            output["response"]);

            }
            catch (System.Exception e)
            {
                Helper.SendException(e, sender);
            }
        }

        /// <summary>
        /// Returns a list of group memberships for a user specificed by their userDN.
        /// </summary>
        /// <param name="userDN">User's LDAP distinguished name.</param>
        /// <param name="sender">Asynchronous sender object to send the response back once complete.</param>
        [Transaction]
        public void GetGroupsOfUser(string userDN, string method, Sender sender)
        {
            // A null or empty DN is rejected with 400 before any lookup is made.
            if (string.IsNullOrEmpty(userDN))
            {
                sender.Send("response", 400, "User DN must be provided.");
                return;
            }

            JObject output = null;
            // MethodRotation is built from the five names and the requested method. Its Next call
            // supplies the name to try after a failure, and a null or empty result ends the loop.
            MethodRotation methodrotate = new MethodRotation(new string[] { "ldap", "am", "adv", "guid", "bulk" }, method);

            try
            {
                //Iterate over all available methods to set method.
                string newMethod;
                // Only statuses 404 and 500 trigger a retry, and any other status, such as 400 or
                // 401, is final. For example, "am" answering 500 moves on to the name returned by
                // Next; if that answers 200, the loop breaks and sends it. When Next runs out, the
                // last failing result is sent.
                do
                {
                    // A name outside the five cases, including null, uses the configured GetGroups
                    // delegate.
                    switch (method)
                    {
                        case "ldap":
                            output = _authService.GetGroupsOfUserRecursiveLDAP(userDN, sender);
                            break;
                        case "am":
                            output = _authService.GetGroupsOfUserAM(userDN, sender);
                            break;
                        case "adv":
                            output = _authService.GetGroupsOfUserAdvanced(userDN, sender);
                            break;
                        case "guid":
                            output = _authService.GetGroupsOfUserRecursiveGuid(userDN, sender);
                            break;
                        case "bulk":
                            output = _authService.GetGroupsOfUserRecursiveBulk(userDN, sender);
                            break;
                        default:
                            output = GetGroups(userDN, sender);
                            break;
                    }

                    //Break if the method didnt error out, or throw exception.
                    if (output["status"].ToObject<int>() != 404 && output["status"].ToObject<int>() != 500) { break; }

                    //Set the next method to test.
                    newMethod = methodrotate.Next();
                    method = newMethod;
                } while (!String.IsNullOrEmpty(newMethod));

                sender.Send(output["action"].ToString(),
                            output["status"].ToObject<int>(),
                            output["response"]);
            }
            catch (System.Exception e)
            {
                // An exception thrown by a strategy ends the rotation at once instead of moving on
                // to the next method.
                Helper.SendException(e, sender);
            }
        }

        /// <summary>
        /// Cloud API to reset an AD user password from the RPC side.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="oldPass"></param>
        /// <param name="newPass"></param>
        /// <param name="sender"></param>
        [Transaction]
        public void ResetPassword(string username, string userDN, string oldPass, string newPass, bool mustChangeAtLogin, string method, Sender sender)
        {

            // Each log line starts with the sender's correlation id and elapsed time, so the steps
            // of one request can be followed together.
            ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V1-ResetPassword] ResetPassword START - User: {username}, DN: {userDN}, Method: {method}", LogType.Debug);

            ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V1-ResetPassword] Decrypting old password", LogType.Trace);
            
            // Both passwords are decrypted before the try, so a decryption error leaves the method
            // rather than being reported through Helper.SendException.
            string incomingold = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString(), oldPass);

            ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V1-ResetPassword] Decrypting new password", LogType.Trace);
            string incomingnew = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString() + "_" + Configs.rpcConfig.buildingId.ToString(), newPass);

            JObject output = null;

            try
            {
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V1-ResetPassword] Calling AuthService.ResetPassword", LogType.Debug);

                // mustChangeAtLogin is passed to the service unchanged, and the service's action,
                // status and response are forwarded to the sender.
                output = _authService.ResetPassword(username, userDN, incomingold, incomingnew, mustChangeAtLogin);

                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V1-ResetPassword] AuthService.ResetPassword completed - Status: {output["status"]}", LogType.Debug);

                sender.Send(output["action"].ToString(),
                    output["status"].ToObject<int>(),
                    output["response"]);

                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V1-ResetPassword] ResetPassword END - Success", LogType.Debug);
            }
            catch (System.Exception e)
            {
                ControllerLog.WriteLog($"{sender.CorrelationId}|{sender.TimeElapsed}|[V1-ResetPassword] ResetPassword EXCEPTION: {e.Message}", LogType.Error);
                Helper.SendException(e, sender);
            }
        }
        #endregion

    }
}
