using GarriLor.Library;
using Newtonsoft.Json.Linq;
using ADBusinessLogic;
using RPCServer.Controllers;
using System;
using System.Collections.Generic;

namespace RPCServer.Library
{
    public static class Actions
    {
        // controllers
        private static ADController _adController = new ADController();
        private static FileController _fileController = new FileController();
        private static GroupSyncController _gsController = new GroupSyncController();
        public static AuthController _authController = new AuthController();
        private static DORRIVIOController _dorrivioController = new DORRIVIOController();
        private static RegistrationController _regController = new RegistrationController();

        /// <summary>
        /// A named delegate is needed here because this signature has nineteen parameters, and the
        /// generic Action types only go up to sixteen.
        /// </summary>
        private delegate void UpdateConfigs(string mySqlHost, string mySqlUser, string mySqlPass, int mySqlPort, string mySqlDb, string sshHost, string sshUser, string sshPass, bool requiresSshKey, string ldapDomain, int ldapPort, string ldapPath, string ldapUser, string ldapPass, bool ldapSsl, bool useUPN, List<Dictionary<string, object>> domains, bool useMappings, Sender sender);

        // Maps action names to their delegates
        public static Dictionary<string, RPCAction> actionMap;

        /// <summary>
        /// Loads the specified actions into the action map.
        /// </summary>
        /// <param name="actions"></param>
        private static void LoadActions (RPCAction[] actions)
        {
            // This replaces the whole map rather than merging into it, so switching between the
            // full, limited and registration sets drops every action the new set does not list.
            // The new dictionary is assigned before it is filled, so a reader at that moment can
            // see a partly loaded set.
            actionMap = new Dictionary<string, RPCAction>();
            foreach (RPCAction action in actions)
            {
                // Dictionary.Add throws ArgumentException on a repeated key, so each action's Key
                // must be unique within one set. A repeat stops the load part way through and
                // leaves the map partly filled.
                actionMap.Add(action.Key, action);
            }
        }

        /// <summary>
        /// Add a single action to the specified dictionary.
        /// </summary>
        /// <param name="map"></param>
        /// <param name="rpcAction"></param>
        private static void AddAction(Dictionary<string, RPCAction> map, RPCAction rpcAction)
        {
            // This throws ArgumentException if the key is already in the map; it does not
            // overwrite the existing action.
            map.Add(rpcAction.Key, rpcAction);
        }

        public static void SetAllActions()
        {
            // The delegate type given to each RPCAction must match the target method's parameter
            // list exactly, because that explicit type decides which method or overload is bound.
            // A wrong type fails at startup, not when the action is called. The same name may
            // appear under more than one version, each bound to its own handler.
            LoadActions(new RPCAction[] {
                // auth
                new RPCAction("authenticate", "v1", new Action<string, string, string, string, Sender>(_authController.Authenticate), false, new string[] { "ldap", "gc" }),
                new RPCAction("authenticate", "v2", new Action<string, string, string, string, Sender>(UserController.Authenticate), false),
                new RPCAction("getUserGroups", "v1", new Action<string, string, Sender>(_authController.GetGroupsOfUser), false, new string[] { "ldap", "am", "adv", "guid", "bulk" }),
                new RPCAction("getUserGroups", "v2", new Action<string, string, string, Sender>(UserGroupController.GetGroupsOfUser), false, new string[] { "ldap", "am", "adv", "guid", "bulk" }),
                new RPCAction("resetPassword", "v1", new Action<string, string, string, string, bool, string, Sender>(_authController.ResetPassword), false),
                new RPCAction("resetPassword", "v2", new Action<string, string, string, string, bool, Sender>(UserController.ResetPassword), false),
                new RPCAction("getUserInfoNoAuth", "v1", new Action<string, Sender>(_authController.GetUserInfoForReset), false),
                new RPCAction("getUserInfoFromUsername", "v1", new Action<string, string, Sender>(_authController.getUserInfoFromUsername), false),
                new RPCAction("getUserInfoTest", "v1", new Action<string, string, string, int, Sender>(_authController.GetUserInfoTest), false),
                new RPCAction("testAuth-v1", new Action<string, string, string, Sender>(_authController.TestAuthMethods), false),
                new RPCAction("testGroupMethods-v1", new Action<string, string, Sender>(_authController.TestGroupMethods), false),
                // groupsync
                new RPCAction("getMembers", "v1", new Action<string, string, Sender>(_gsController.GetMembers), true, new string[] { "am", "mr", "adv", "protocols"}),
                new RPCAction("getMembers", "v2", new Action<string, string, string, Sender>(MembersController.GetMembers), true, new string[] { "am", "mr", "adv", "protocols"}),
                new RPCAction("getMembers2", "v1", new Action<string, string, Sender>(_gsController.GetMembers2), false),
                new RPCAction("getUserInfo", "v1", new Action<string, Sender>(_gsController.GetUserInfo), false),
                new RPCAction("getUserInfo", "v2", new Action<string, Sender>(UserController.getUserByldap), false),
                new RPCAction("getUserInfoMulti", "v1", new Action<string[], Sender>(_gsController.GetUserInfoMulti), true),
                new RPCAction("getUserInfoMulti", "v2", new Action<string[], Sender>(UserController.GetUserInfoMulti), true),
                // ad
                new RPCAction("getAllGroups", "v1", new Action<string, Sender>(_adController.GetAllGroups), true, new string[] { "ldap", "gc" }),
                new RPCAction("getPagedGroups", "v1", new Action<string, string, Sender>(_adController.GetPagedGroups), true, new string[] { "ldap", "gc" }),
                new RPCAction("getGroup", "v1", new Action<string, Sender>(_adController.GetGroup), false),
                new RPCAction("getGroup", "v2", new Action<string, string, Sender>(MembersController.GetGroup), false),
                new RPCAction("getUserDn", "v1", new Action<string, string, Sender>(_adController.GetUserDN), false),
                new RPCAction("getGroupsForUser", "v1", new Action<string, string, Sender>(_adController.GetGroupsOfUser), false),
                new RPCAction("isUserActive", "v1", new Action<string, Sender>(_adController.IsUserActive), false),
                // file
                new RPCAction("getFQNs", "v1", new Action<string[], Sender>(_adController.GetFQNMulti), true),
                new RPCAction("getDrives", "v1", new Action<string, Sender>(_fileController.GetDrives), false),
                new RPCAction("getDrives", "v2", new Action<string, Sender>(_fileController.GetDrivesChunk), true),
                new RPCAction("getPathInfo", "v1", new Action<string, string, string, Sender>(_fileController.GetPathInfo), false),
                new RPCAction("getDirectoryInfo", "v1", new Action<string, string, string, Sender>(_fileController.GetDirectoryInfo), false),
                new RPCAction("getDirectoryInfo", "v2", new Action<string, string, string, Sender>(_fileController.GetDirectoryInfoChunk), true),
                new RPCAction("createDirectory", "v1", new Action<string, string, string, Sender>(_fileController.CreateDirectory), false),
                new RPCAction("moveFileOrDirectory", "v1", new Action<string, string, string, string, string, string, bool, bool, Sender>(_fileController.MoveFileOrDirectory), false),
                new RPCAction("copyFileOrDirectory", "v1", new Action<string, string, string, string, string, string, bool, bool, Sender>(_fileController.CopyFileOrDirectory), false),
                new RPCAction("readFile", "v1", new Action<string, string, string, Sender>(_fileController.ReadFile), true),
                new RPCAction("removeFileOrDirectory", "v1", new Action<string, string, string, bool, Sender>(_fileController.RemoveFileOrDirectory), false),
                new RPCAction("beginWriteFile", "v1", new Action<string, string, string, string, Sender>(_fileController.BeginWriteFile), false),
                new RPCAction("writeChunkToFile", "v1", new Action<string, int, JObject, Sender>(_fileController.WriteChunkToFile), false),
                new RPCAction("endWriteFile", "v1", new Action<string, Sender>(_fileController.EndWriteFile), false),
                new RPCAction("findFile", "v1", new Action<string, string, string, string, Sender>(_fileController.FindFile), false),
                // drive controller
                new RPCAction("getAllDrives", "v1", new Action<Sender>(_fileController.GetAllDrives), false),
                new RPCAction("getDrive", "v1", new Action<int, Sender>(_fileController.GetDrive), false),
                new RPCAction("detectDrives", "v1", new Action<Sender>(_fileController.DetectDrives), false),
                new RPCAction("deleteUserProfiles", "v1", new Action<string, Sender>(_fileController.DeleteUserProfileFolders), false),
                // dorrivio
                new RPCAction("getInfo-v1", new Action<Sender>(_dorrivioController.GetInfo), false),
                new RPCAction("getStatus-v1", new Action<Sender>(_dorrivioController.GetStatus), false),
                new RPCAction("reconnectWithin-v1", new Action<int, Sender>(_dorrivioController.ReconnectWithin), false),
                new RPCAction("updateDorrivio-v1", new Action<string, Sender>(_dorrivioController.UpdateDORRIVIO), false),
                new RPCAction("testMysql-v1", new Action<string, string, string, int, string, string, string, string, bool, Sender>(_dorrivioController.TestMySql), false),
                new RPCAction("updateMysql-v1", new Action<string, string, string, int, string, string, string, string, bool, Sender>(_dorrivioController.UpdateDbConfig), false),
                new RPCAction("updateMethods-v1", new Action<Dictionary<string, string>, Sender>(_dorrivioController.UpdateDefaultMethods), false),
                new RPCAction("testLdap-v1", new Action<string, int, string, string, string, bool, Sender>(_dorrivioController.TestLdap), false),
                new RPCAction("updateLdap-v1", new Action<string, int, string, string, string, bool, bool, Sender>(_dorrivioController.UpdateLdap), false),
                new RPCAction("getActions-v1", new Action<Sender>(_dorrivioController.GetActionList), false),
                new RPCAction("deactivate-v1", new Action<Sender>(_dorrivioController.Deactivate), false),
                new RPCAction("listLog-v1", new Action<Sender>(_dorrivioController.ListLogs), false),
                new RPCAction("getLog-v1", new Action<Sender>(_dorrivioController.GetLog), true),
                new RPCAction("getLogByName-v1", new Action<string, Sender>(_dorrivioController.GetLogByName), true),
                new RPCAction("getErrorLog-v1", new Action<Sender>(_dorrivioController.GetErrorLog), true),
                new RPCAction("clearLog-v1", new Action<Sender>(_dorrivioController.ClearLog), false),
                new RPCAction("clearErrorLog-v1", new Action<Sender>(_dorrivioController.ClearErrorLog), false),
                new RPCAction("updateSentry-v1", new Action<string, Sender>(_dorrivioController.UpdateSentryInfo), false),
                new RPCAction("updateDrives-v1", new Action<List<Dictionary<string, object>>, Sender>(_dorrivioController.UpdateDrives), false),
                new RPCAction("updateDriveCache-v1", new Action<string, string, string, Sender>(_dorrivioController.UpdateDriveCacheUser), false),
                new RPCAction("detectDomainControllers-v1", new Action<Sender>(_dorrivioController.GetDomainControllers), false),
                new RPCAction("updateDomainControllers-v1", new Action<List<Dictionary<string, object>>, Sender>(_dorrivioController.UpdateDomainControllers), false),
                new RPCAction("updateFullConfigs-v1", new UpdateConfigs(_dorrivioController.UpdateFullConfigs), false),
                new RPCAction("startLog-v1", new Action<int, Sender>(_dorrivioController.StartLog), false),
                new RPCAction("stopLog-v1", new Action<Sender>(_dorrivioController.StopLog), false),
                new RPCAction("changeLogLevel-v1", new Action<int, Sender>(_dorrivioController.ChangeLogLevel), false),
                new RPCAction("updateThreads-v1", new Action<int, Sender>(_dorrivioController.UpdateThreads), false),
                new RPCAction("updateProcesses-v1", new Action<int, Sender>(_dorrivioController.UpdateProcesses), false),
                new RPCAction("updateUseGroupMappings-v1", new Action<bool, Sender>(_dorrivioController.UpdateUseGroupMappings), false),
                new RPCAction("sleepMS-v1", new Action<int, Sender>(_dorrivioController.Sleep), false),
                new RPCAction("Update_Del_User_Prof_Dir_Time-v1", new Action<int, int, int, Sender>(_dorrivioController.Update_DeleteUserProfileFolders_Time), false),
            });
        }

        /// <summary>
        /// This is the reduced set used while deactivated. It keeps status, log, thread and process
        /// control and adds reactivate-v1, which the full set does not have. Deactivate-v1 is
        /// present only in the full set. The fourth argument of the log reads is false here but
        /// true in the full set.
        /// </summary>
        public static void SetLimitedActions()
        {
            LoadActions(new RPCAction[] {
                // dorrivio 
                new RPCAction("getInfo-v1", new Action<Sender> (_dorrivioController.GetInfo), false),
                new RPCAction("getStatus-v1", new Action<Sender>(_dorrivioController.GetStatus), false),
                new RPCAction("updateDorrivio-v1", new Action<string, Sender>(_dorrivioController.UpdateDORRIVIO), false),
                new RPCAction("getActions-v1", new Action<Sender>(_dorrivioController.GetActionList), false),
                new RPCAction("listLog-v1", new Action<Sender>(_dorrivioController.ListLogs), false),
                new RPCAction("getLog-v1", new Action<Sender>(_dorrivioController.GetLog), false),
                new RPCAction("getLogByName-v1", new Action<string, Sender>(_dorrivioController.GetLogByName), false),
                new RPCAction("getErrorLog-v1", new Action<Sender>(_dorrivioController.GetErrorLog), false),
                new RPCAction("clearLog-v1", new Action<Sender>(_dorrivioController.ClearLog), false),
                new RPCAction("clearErrorLog-v1", new Action<Sender>(_dorrivioController.ClearErrorLog), false),
                new RPCAction("updateSentry-v1", new Action<string, Sender>(_dorrivioController.UpdateSentryInfo), false),
                new RPCAction("startLog-v1", new Action<int, Sender>(_dorrivioController.StartLog), false),
                new RPCAction("stopLog-v1", new Action<Sender>(_dorrivioController.StopLog), false),
                new RPCAction("changeLogLevel-v1", new Action<int, Sender>(_dorrivioController.ChangeLogLevel), false),
                new RPCAction("updateThreads-v1", new Action<int, Sender>(_dorrivioController.UpdateThreads), false),
                new RPCAction("updateProcesses-v1", new Action<int, Sender>(_dorrivioController.UpdateProcesses), false),
                new RPCAction("reactivate-v1", new Action<Sender>(_dorrivioController.Reactivate), false),
            });
        }

        /// <summary>
        /// These registration keys carry no version suffix. registrationSuccessful and
        /// registrationError are bound to plain Action delegates, so their handlers receive no
        /// Sender.
        /// </summary>
        public static void SetRegistrationActions()
        {
            LoadActions(new RPCAction[] {
                // registration
                new RPCAction("stopreCredentials", new Action<string, string, int, int, JObject, List<Dictionary<string, object>>, List<Dictionary<string, object>>, Sender>(_regController.Register), false),
                new RPCAction("registrationSuccessful", new Action(_regController.ConfirmRegistration), false),
                new RPCAction("registrationError", new Action(_regController.RegistrationError), false),
                new RPCAction("sendBuildings", new Action<string, List<Dictionary<string, object>>, Sender>(_regController.ReceiveBuildings), false),
            });
        }

        /// <summary>
        /// Only the auth and group sync controllers are set up here; the other controllers get no
        /// matching call.
        /// </summary>
        public static void SetFunctions()
        {
            _authController.SetFunctions();
            _gsController.SetFunctions();
        }

        /// <summary>
        /// The result follows the dictionary's key order, which is not guaranteed to match the
        /// order the actions were listed in. This throws NullReferenceException if none of the Set
        /// methods has run yet, because actionMap is still null.
        /// </summary>
        public static JArray GetAllActions()
        {
            JArray returnArr = new JArray();
            foreach (string action in actionMap.Keys)
            {
                returnArr.Add(GetActionInfo(action));
            }
            return returnArr;
        }

        public static JObject GetActionInfo(string action)
        {
            // An action name that is not in the current set throws KeyNotFoundException; callers
            // get no empty result.
            RPCAction rpcAction = actionMap[action];
            JObject actionInfo = rpcAction.Json();
            // check for the default mathod that is used
            // check that methods is not empty and contains the action
            string method = string.Empty;
            // The configured methods are looked up by the same key used in actionMap. An entry
            // stored under a different key form is silently ignored, and the default stays empty.
            if (Configs.dorrivioConfig.methods != null && Configs.dorrivioConfig.methods.ContainsKey(action))
            {
                method = Configs.dorrivioConfig.methods[action];
            }
            // An empty string, not null and not a missing field, marks "no default configured", so
            // the "default" field is always present in the output.
            actionInfo.Add("default", method);
            return actionInfo;
        }
    }
}
