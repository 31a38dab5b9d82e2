/*
 * Builds and holds the server's table of RPC actions, mapping each key to an RPCAction that wraps
 * a delegate bound either to one of the controller instances held here or to a static
 * business-logic method. Three loaders (full, limited and registration) each replace the whole
 * table, so the actions callable at any moment are those of whichever loader ran last.
 * SetFunctions initialises the auth and group-sync controllers. GetAllActions and GetActionInfo
 * read the current table back as JSON, adding each action's configured default method from
 * Configs. The controller instances are created once when the type initialises and are shared by
 * every delegate bound to them.
 */
using System;
using System.Collections.Generic;
using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RPCServer.Controllers;
using NewRelic.Api.Agent;

namespace RPCServer.Library {
    /// <summary>
    /// Because the class is static, the table and the controllers are process-wide. Callers must
    /// run one of the Set*Actions loaders before GetAllActions or GetActionInfo, since actionMap
    /// starts null and both methods dereference it.
    /// </summary>
    public static class Actions {
        #region Fields
        /// <summary>
        /// Created once when the type initialises and then reused: every delegate below that
        /// targets this controller binds this same object, so any state it keeps is shared across
        /// all calls and survives a switch between action sets.
        /// </summary>
        private static ADController _adController = new ADController();
        /// <summary>
        /// Shared the same way as the AD controller. The drive, directory, file-read and chunked
        /// write actions (beginWriteFile, writeChunkToFile, endWriteFile) all bind to this one
        /// object.
        /// </summary>
        private static FileController _fileController = new FileController();
        /// <summary>
        /// Backs the group-sync actions such as getMembers v1, getMembers2 and getUserInfoMulti v1,
        /// and is initialised through SetFunctions alongside the auth controller.
        /// </summary>
        private static GroupSyncController _gsController = new GroupSyncController();

        /// <summary>
        /// This property needs to be set before anything else happens.
        /// </summary>
        public static AuthController _authController = new AuthController();
        /// <summary>
        /// Backs the configuration, logging, drive-cache and update actions. The full and limited
        /// loaders bind the same instance, so switching between those two sets keeps whatever state
        /// it holds.
        /// </summary>
        private static DORRIVIOController _dorrivioController = new DORRIVIOController();
        private static RegistrationController _regController = new RegistrationController();
        /// <summary>
        /// A named delegate type is needed because this signature has 19 parameters, and the
        /// generic System.Action family stops at 16. Its only use here is binding UpdateFullConfigs
        /// for "updateFullConfigs-v1", and the parameter order must match that method exactly.
        /// </summary>
        private delegate void UpdateConfigs(string mySqlHost, string mySqlUser, string mySqlPass, int mySqlPort, string mySqlDb, string sshHost, string sshUser, string sshPass, bool requiresSshKey, string ldapDomain, int ldapPort, string ldapPath, string ldapUser, string ldapPass, bool ldapSsl, bool useUPN, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> domains, bool useMappings, Sender sender);
        #endregion

        /// <summary>
        /// Null until a loader runs. Each loader assigns a fresh dictionary rather than merging
        /// into the old one, so calling SetLimitedActions after SetAllActions leaves only the 18
        /// entries of the limited list and drops every file and directory action.
        /// </summary>
        public static Dictionary<string, RPCAction> actionMap;
#region Loading Action Maps
        [Trace]
        private static void LoadActions(RPCAction[] actions) {
            // actionMap is replaced before the loop starts. If an Add throws, actionMap keeps only
            // the entries added before the failing one, and the previous table is already gone.
            actionMap = new Dictionary<string, RPCAction>();
            foreach(RPCAction action in actions) {
                // Dictionary.Add throws ArgumentException on a repeated key, so every entry in one
                // loader's array must yield a distinct Key. Entries that put the version in the
                // name ("getInfo-v1") and entries that pass it separately ("getMembers", "v1")
                // land in the same dictionary and must not collide.
                actionMap.Add(action.Key, action);
            }
        }
        [Trace]
        private static void AddAction(Dictionary<string, RPCAction> map, RPCAction rpcAction) {
            map.Add(rpcAction.Key, rpcAction);
        }
        /// <summary>
        /// The New Relic agent's Transaction attribute records each run of this loader as its own
        /// transaction, and the Trace-marked helpers it calls show up as segments inside it.
        /// </summary>
        [Transaction]
        public static void SetAllActions() {
            // Each version of a name is a separate entry with its own delegate and options, so
            // "getMembers" v1 goes to the group-sync controller while v2 and v3 go to static
            // MembersController methods. The explicit Action<...> type on each entry decides which
            // overload the delegate binds to and fixes the parameter types and order that entry
            // carries. Some handlers are registered under two names, such as
            // UpdateDeleteUserProfileFoldersTime behind both "updateDelUserProfDirTime-v1" and
            // "Update_Del_User_Prof_Dir_Time-v1", the latter with false passed as its third
            // argument.
            LoadActions(new[] {
                // Keep authentication first, to seed other functionality
                new RPCAction("authenticate", "v1", new Action<string, string, string, string, Sender>(_authController.Authenticate), false, new [] {"ldap", "gc"}),
                new RPCAction("authenticate", "v2", new Action<string, string, string, string, Sender>(ADBusinessLogic.Controllers.UserController.Authenticate), false),
                new RPCAction("authenticate", "v3", new Action<string, string, string, string, Sender>(ADBusinessLogic.Controllers.UserController.Authenticate),false,new [] {"ldap", "gc", "gc-adv", "gc-am", "gc-protocols", "gc-de", "gc-powershell", "ldap-adv", "ldap-am", "ldap-protocols", "ldap-de", "ldap-powershell" }),
                new RPCAction("getUserGroups", "v1", new Action<string, string, Sender>(_authController.GetGroupsOfUser), true, new [] { "ldap", "am", "adv", "guid", "bulk" }),
                new RPCAction("getUserGroups", "v2", new Action<string, string, string, Sender>(ADBusinessLogic.Controllers.UserGroupController.GetGroupsOfUser), false, new string[] { "ldap", "am", "adv", "guid", "bulk" }),
                new RPCAction("getUserGroups", "v3", new Action<string, string, string, Sender>(ADBusinessLogic.Controllers.UserGroupController.GetGroupsOfUser), true,new [] { "ldap", "am", "adv", "guid" , "bulk" , "lgc_ldap" , "lgc_am" , "lgc_adv" , "lgc_guid" , "lgc_bulk","sql"}),
                new RPCAction("resetPassword", "v1", new Action<string, string, string, string, bool, string, Sender>(_authController.ResetPassword)),
                new RPCAction("resetPassword", "v2", new Action<string, string, string, string, bool, string, Sender, string>(ADBusinessLogic.Controllers.UserController.ResetPassword), false),
                new RPCAction("resetPassword", "v3", new Action<string, string, string, string, bool, string, Sender, string>(ADBusinessLogic.Controllers.UserController.ResetPassword), false ,new [] { "am", "ldap", "amset" ,"powershell"}),
                new RPCAction("setUserPassword", "v1", new Action<string, string, string, Sender>(ADBusinessLogic.Controllers.UserController.SetUserPassword)),
                new RPCAction("getUserInfoNoAuth", "v1", new Action<string, string, Sender>(_authController.GetUserInfo), false, new [] { "path", "filter" }),
                new RPCAction("getUserInfoFromUsername", "v1", new Action<string, Sender, string>(_authController.getUserInfoFromUsername)),
                new RPCAction("getUserInfoFromUsername", "v2", new Action<string, Sender, string>(ADBusinessLogic.Controllers.UserController.getUserInfoFromUsername)),
                new RPCAction("getUserInfoTest", "v1", new Action<string, string, string, int, Sender>(_authController.GetUserInfoTest)),
                new RPCAction("testAuth-v1", new Action<string, string, string, Sender>(_authController.TestAuthMethods), group: true),
                new RPCAction("testGroupMethods-v1", new Action<string, string, Sender>(_authController.TestGroupMethods), group: true),

                new RPCAction("cacheGroup-v1",new Action<string[], Sender, string, bool>(ADBusinessLogic.Controllers.CacheGroupsController.CacheGroupInSQL) ,false,new[] { "am", "mr","adv"}),
                new RPCAction("getCacheGroupInfo-v1", new Action<string[], Sender>(ADBusinessLogic.Controllers.CacheGroupsController.GetCacheGroupInfo)),

                // Group Sync Controller
                new RPCAction("getMembers", "v1", new Action<string, string, Sender, bool>(_gsController.GetMembers), group: true ,new [] { "am", "mr" , "adv" ,"protocols","sql" }),
                new RPCAction("getMembers", "v2", new Action<string, string, string, Sender, int,int,bool>(ADBusinessLogic.Controllers.MembersController.GetMembers), group: true ,new [] { "am", "mr" , "adv" ,"protocols","sql" }),
                new RPCAction("getMembers", "v3", new Action<string, string, string, Sender,int, int,bool>(ADBusinessLogic.Controllers.MembersController.GetMembers3), group: true ,new [] { "am", "mr" , "adv" ,"protocols","sql" }),
                new RPCAction("getMembers2", "v1", new Action<string, string, Sender>(_gsController.GetMembers2)),
                new RPCAction("getUserInfo", "v1", new Action<string, Sender>(_gsController.GetUserInfo)),
                new RPCAction("getUserInfo", "v2", new Action<string, Sender>(ADBusinessLogic.Controllers.UserController.getUserByldap)),
                new RPCAction("getUserInfoMulti", "v1", new Action<string[], Sender>(_gsController.GetUserInfoMulti), group: true),
                new RPCAction("getUserInfoMulti", "v2", new Action<string[], Sender>(ADBusinessLogic.Controllers.UserController.GetUserInfoMulti), group: true),
                new RPCAction("getUserInfoByEmail", "v1", new Action<string, Sender, string>(ADBusinessLogic.Controllers.UserController.getUserInfoByEmail)),
                // ADController
                new RPCAction("getAllGroups", "v1", new Action<string, Sender>(_adController.GetAllGroups), group: true, new [] { "ldap", "gc" }),
                new RPCAction("getPagedGroups", "v1", new Action<string, string, Sender>(_adController.GetPagedGroups), group: true, new [] { "ldap", "gc" }),
                new RPCAction("getAllGroupsCounts", "v1", new Action<string, string, Sender>(ADBusinessLogic.Controllers.UserGroupController.GetAllGroupsCounts),false,new [] { "ldap","protocols"}),
                new RPCAction("getGroup", "v1", new Action<string, Sender>(_adController.GetGroup)),
                new RPCAction("getGroup", "v2", new Action<string, string, Sender>(ADBusinessLogic.Controllers.MembersController.GetGroup)),
                new RPCAction("getUserDn", "v1", new Action<string, string, Sender>(_adController.GetUserDN)),
                new RPCAction("getUserDn", "v2", new Action<string, string, Sender>(ADBusinessLogic.Controllers.UserController.GetUserDN)),
                new RPCAction("getGroupsForUser", "v1", new Action<string, string, Sender>(_adController.GetGroupsOfUser), group: true),
                new RPCAction("getGroupsForUser", "v2", new Action<string, string, Sender>(ADBusinessLogic.Controllers.UserGroupController.GetGroupsForUser), group: true),
                new RPCAction("isUserActive", "v1", new Action<string, Sender>(_adController.IsUserActive)),
                new RPCAction("getFQNs", "v1", new Action<string[], Sender>(_adController.GetFQNMulti), group: true),

                new RPCAction("getDrives", "v1", new Action<string, Sender>(_fileController.GetDrives)),
                new RPCAction("getDrives", "v2", new Action<string, Sender>(_fileController.GetDrivesChunk), group: true),
                new RPCAction("getPathInfo", "v1", new Action<string, string, string, Sender>(_fileController.GetPathInfo)),
                new RPCAction("getDirectoryInfo", "v1", new Action<string, string, string, Sender>(_fileController.GetDirectoryInfo)),
                new RPCAction("getDirectoryInfo", "v2", new Action<string, string, string, Sender>(_fileController.GetDirectoryInfoChunk), group: true),
                new RPCAction("createDirectory", "v1", new Action<string, string, string, Sender>(_fileController.CreateDirectory)),
                new RPCAction("moveFileOrDirectory", "v1", new Action<string, string, string, string, string, string, bool, bool, Sender>(_fileController.MoveFileOrDirectory)),
                new RPCAction("copyFileOrDirectory", "v1", new Action<string, string, string, string, string, string, bool, bool, Sender>(_fileController.CopyFileOrDirectory)),
                new RPCAction("readFile", "v1", new Action<string, string, string, Sender>(_fileController.ReadFile), group: true),
                new RPCAction("removeFileOrDirectory", "v1", new Action<string, string, string, bool, Sender>(_fileController.RemoveFileOrDirectory)),
                new RPCAction("beginWriteFile", "v1", new Action<string, string, string, string, Sender>(_fileController.BeginWriteFile)),
                new RPCAction("writeChunkToFile", "v1", new Action<string, int, JObject, Sender>(_fileController.WriteChunkToFile)),
                new RPCAction("endWriteFile", "v1", new Action<string, Sender, string>(_fileController.EndWriteFile)),
                new RPCAction("endWriteFile", "v2", new Action<string, Sender, string>(_fileController.EndWriteFileV2)),
                new RPCAction("findFile", "v1", new Action<string, string, string, string, Sender>(_fileController.FindFile)),
                new RPCAction("pathExists", "v1", new Action<string, string, string, Sender>(_fileController.PathExists)),
                new RPCAction("testGetDrives", "v1", new Action<string, Sender>(_fileController.TestGetDrives)),

                new RPCAction("getAllDrives", "v1", new Action<Sender>(_fileController.GetAllDrives)),
                new RPCAction("getDrive", "v1", new Action<int, Sender>(_fileController.GetDrive)),
                new RPCAction("detectDrives", "v1", new Action<Sender>(_fileController.DetectDrives)),

                new RPCAction("deleteUserProfiles", "v1", new Action<string, Sender, int>(_fileController.DeleteUserProfileFolders)),
                new RPCAction("beginLocalTempWriteFile", "v1", new Action<Sender>(_fileController.BeginLocalTempWriteFile)),

                // DORRIVIO Controller
                new RPCAction("getInfo-v1", new Action<Sender>(_dorrivioController.GetInfo)),
                new RPCAction("getStatus-v1", new Action<Sender>(_dorrivioController.GetStatus)),
                new RPCAction("reconnectWithin-v1", new Action<int, Sender>(_dorrivioController.ReconnectWithin)),
                new RPCAction("updateDorrivio-v1", new Action<string, Sender>(_dorrivioController.UpdateDORRIVIO)),
                new RPCAction("autoUpdateDorrivio", "v1" , new Action<int, int, Sender>(_dorrivioController.AutoUpdateDORRIVIO_Task)),
                new RPCAction("updateDorrivioFromUpload", "v1", new Action<string, Sender, string>(_dorrivioController.UpdateDORRIVIOFromUpload)),
                new RPCAction("testMysql-v1", new Action<string, string, string, int, string, string, string, string, bool, Sender>(_dorrivioController.TestMySql)),
                new RPCAction("updateMysql-v1", new Action<string, string, string, int, string, string, string, string, bool, Sender>(_dorrivioController.UpdateDbConfig)),
                new RPCAction("updateMethods-v1", new Action<Dictionary<string, string>, Sender>(_dorrivioController.UpdateDefaultMethods)),
                new RPCAction("testLdap-v1", new Action<string, int, string, string, string, bool, Sender>(_dorrivioController.TestLdap)),
                new RPCAction("updateLdap-v1", new Action<string, int, string, string, string, bool, bool, Sender>(_dorrivioController.UpdateLdap)),
                new RPCAction("getActions-v1", new Action<Sender>(_dorrivioController.GetActionList)),
                new RPCAction("deactivate-v1", new Action<Sender>(_dorrivioController.Deactivate)),
                new RPCAction("listLog-v1", new Action<Sender>(_dorrivioController.ListLogs)),
                new RPCAction("getLog-v1", new Action<Sender>(_dorrivioController.GetLog), group: true),
                new RPCAction("getFullLog-v1", new Action<Sender, bool>(_dorrivioController.GetLogV2), group: true),
                new RPCAction("getLogByName-v1", new Action<string, Sender>(_dorrivioController.GetLogByName), group: true),
                new RPCAction("getErrorLog-v1", new Action<Sender>(_dorrivioController.GetErrorLog), group: true),
                new RPCAction("clearLog-v1", new Action<Sender>(_dorrivioController.ClearLog)),
                new RPCAction("clearErrorLog-v1", new Action<Sender>(_dorrivioController.ClearErrorLog)),
                new RPCAction("updateSentry-v1", new Action<string, Sender>(_dorrivioController.UpdateSentryInfo), false),
                new RPCAction("updateDrives-v1", new Action<List<Dictionary<string, object>>, Sender>(_dorrivioController.UpdateDrives)),
                new RPCAction("updateDriveCache-v1", new Action<string, string, string, Sender>(_dorrivioController.UpdateDriveCacheUser)),
                new RPCAction("detectDomainControllers-v1", new Action<Sender>(_dorrivioController.GetDomainControllers)),
                new RPCAction("updateDomainControllers-v1", new Action<List<Dictionary<string, object>>, Sender>(_dorrivioController.UpdateDomainControllers)),
                new RPCAction("updateFullConfigs-v1", new UpdateConfigs(_dorrivioController.UpdateFullConfigs)),
                new RPCAction("updateConfigs", "v1", new Action<JObject, Sender>(_dorrivioController.UpdateConfigs)),
                new RPCAction("updateOpenConfigs", "v1", new Action<JObject, Sender>(_dorrivioController.UpdateOpenConfigs)),
                new RPCAction("startLog-v1", new Action<int, Sender>(_dorrivioController.StartLog)),
                new RPCAction("stopLog-v1", new Action<Sender>(_dorrivioController.StopLog)),
                new RPCAction("changeLogLevel-v1", new Action<int , Sender>(_dorrivioController.ChangeLogLevel)),
                new RPCAction("updateThreads-v1", new Action<int, Sender>(_dorrivioController.UpdateThreads)),
                new RPCAction("updateProcesses-v1", new Action<int, Sender>(_dorrivioController.UpdateProcesses)),
                new RPCAction("updateUseGroupMappings-v1", new Action<bool, Sender>(_dorrivioController.UpdateUseGroupMappings)),
                new RPCAction("sleepMS-v1", new Action<int, Sender>(_dorrivioController.Sleep)),
                new RPCAction("updateDelUserProfDirTime-v1", new Action<int, int, int, Sender>(_dorrivioController.UpdateDeleteUserProfileFoldersTime)),
                new RPCAction("Update_Del_User_Prof_Dir_Time-v1", new Action<int, int, int, Sender>(_dorrivioController.UpdateDeleteUserProfileFoldersTime), false),
                new RPCAction("updateDeleteUserProfileFoldersIgnoreList", "v1", new Action<string[], Sender>(_dorrivioController.UpdateDeleteUserProfileFoldersIgnoreList)),
                new RPCAction("readDeleteUserProfileFoldersIgnoreList", "v1", new Action<Sender>(_dorrivioController.ReadDeleteUserProfileFoldersIgnoreList)),
                new RPCAction("getActionPerformanceData", "v1", new Action<Sender>(_dorrivioController.GetActionPerformanceData)),

                new RPCAction("getUserPassword", "v1", new Action<string, Sender>(ADBusinessLogic.Controllers.UserController.GetPassword)),
                new RPCAction("addOrUpdateUserPassword", "v1", new Action<string, string, string, Sender>(ADBusinessLogic.Controllers.UserController.AddOrUpdatePassword)),
                new RPCAction("deleteUserPassword", "v1", new Action<string, string, Sender>(ADBusinessLogic.Controllers.UserController.DeletePassword)),
                new RPCAction("updateShard","v1",new Action<Sender>(_dorrivioController.UpdateDORRIVIOShard)),
                new RPCAction("getDomainDCs", "v1", new Action<Sender>(ADBusinessLogic.Controllers.ADControllerV2.GetDomainDCs)),
                new RPCAction("getResourcePerformanceData", "v1", new Action<Sender>(RPCServer.Controllers.ResourceDataController.GetResourcePerformanceData), group:true),
            });
        }

        [Transaction]
        public static void SetLimitedActions() {
            // Reduced table that uses the same DORRIVIO controller handlers as the full set for
            // info, status, update, log and tuning calls. It adds "reactivate-v1", which the full
            // set lacks, and leaves out "deactivate-v1" and the config-test actions. Its
            // "getLog-v1" entry omits the group: true that the full set passes, so the same key
            // carries different options depending on which loader ran. "getDomainDCs" v1 is the
            // only entry not on the DORRIVIO controller.
            LoadActions(new[] {
                // DORRIVIO Controller
                new RPCAction("getInfo-v1", new Action<Sender>(_dorrivioController.GetInfo)),
                new RPCAction("getStatus-v1", new Action<Sender>(_dorrivioController.GetStatus)),
                new RPCAction("updateDorrivio-v1", new Action<string, Sender>(_dorrivioController.UpdateDORRIVIO)),
                new RPCAction("getActions-v1", new Action<Sender>(_dorrivioController.GetActionList)),
                new RPCAction("listLog-v1", new Action<Sender>(_dorrivioController.ListLogs)),
                new RPCAction("getLog-v1", new Action<Sender>(_dorrivioController.GetLog)),
                new RPCAction("getLogByName-v1", new Action<string, Sender>(_dorrivioController.GetLogByName)),
                new RPCAction("getErrorLog-v1", new Action<Sender>(_dorrivioController.GetErrorLog)),
                new RPCAction("clearLog-v1", new Action<Sender>(_dorrivioController.ClearLog)),
                new RPCAction("clearErrorLog-v1", new Action<Sender>(_dorrivioController.ClearErrorLog)),
                new RPCAction("updateSentry-v1", new Action<string, Sender>(_dorrivioController.UpdateSentryInfo), false),
                new RPCAction("startLog-v1", new Action<int, Sender>(_dorrivioController.StartLog)),
                new RPCAction("stopLog-v1", new Action<Sender>(_dorrivioController.StopLog)),
                new RPCAction("changeLogLevel-v1", new Action<int , Sender>(_dorrivioController.ChangeLogLevel)),
                new RPCAction("updateThreads-v1", new Action<int, Sender>(_dorrivioController.UpdateThreads)),
                new RPCAction("updateProcesses-v1", new Action<int, Sender>(_dorrivioController.UpdateProcesses)),
                new RPCAction("reactivate-v1", new Action<Sender>(_dorrivioController.Reactivate)),
                new RPCAction("getDomainDCs", "v1", new Action<Sender>(ADBusinessLogic.Controllers.ADControllerV2.GetDomainDCs)),
            });
        }

        [Transaction]
        public static void SetRegistrationActions() {
            // Registration table of four entries, none with a version string.
            // "registrationSuccessful" and "registrationError" wrap a parameterless Action with no
            // Sender, unlike every other entry in this file. Loading this set removes every other
            // action until another loader runs.
            LoadActions(new[] {
                new RPCAction("storeCredentials", new Action<string, string, int, int, JObject, List<Dictionary<string, object>>, List<Dictionary<string, object>>, Sender>(_regController.Register)),
                new RPCAction("registrationSuccessful", new Action(_regController.ConfirmRegistration)),
                new RPCAction("registrationError", new Action(_regController.RegistrationError)),
                new RPCAction("sendBuildings", new Action<string, List<Dictionary<string, object>>, Sender>(_regController.ReceiveBuildings))
            });
        }
#endregion

        #region Set DORRIVIO Functions
        /// <summary>
        /// This function should be run prior to any actions being caller. This sets the delegate functions
        /// in Program.cs to be called in other classes.
        /// </summary>
        [Transaction]
        public static void SetFunctions() {
            // Only the auth and group-sync controllers are initialised here, auth first and group
            // sync second. The AD, file, DORRIVIO and registration controllers get no such call in
            // this method, and the action table is not touched, so this can run before or after a
            // loader.
            _authController.SetFunctions();
            _gsController.SetFunctions();
        }
        #endregion

        #region Get Action Functions
        /// <summary>
        /// Returns a JArray of JObjects, where each JObject is a single action
        /// </summary>
        [Transaction]
        public static JArray GetAllActions() {
            // An empty actionMap yields an empty array. A null actionMap, when no loader has run
            // yet, makes the loop below throw NullReferenceException.
            JArray actionArray = new JArray();

            // Produces one element per registered key, in the dictionary's enumeration order.
            // Going through GetActionInfo means every element carries the action's current default
            // method, read from Configs at call time rather than cached.
            foreach (var action in actionMap.Keys) {
                actionArray.Add(GetActionInfo(action));
            }

            return actionArray;
        }

        /// <summary>
        /// Returns a JObject of an action
        /// </summary>
        [Trace]
        public static JObject GetActionInfo(string action) {
            // The indexer throws KeyNotFoundException for an unregistered key, so callers must
            // pass full keys taken from actionMap, not bare action names. Json() supplies the base
            // object, which is then extended with the default.
            var result = actionMap[action].Json();
            // Name, not Key, drives the lookup below. For example, if Methods maps "getMembers" to
            // "am", then getMembers v1, v2 and v3 each report "am", while an action whose name has
            // no entry reports an empty default.
            string name = actionMap[action].Name;

            // This fallback keeps the "default" property present in every result, even when
            // Methods is null or has no entry for this name, so readers of the array can rely on
            // the field existing.
            var defaultMethod = string.Empty;
            // Methods is keyed by the bare action name (as updateMethods stores it and the
            // controllers read it), so every version of a name shows the same default.
            if (Configs.dorrivioConfig.Methods != null && Configs.dorrivioConfig.Methods.ContainsKey(name)) {
                defaultMethod = Configs.dorrivioConfig.Methods[name];
            }
            // JObject.Add throws ArgumentException if a property with that name already exists, so
            // the object from Json() must not already contain a "default" property.
            result.Add("default", defaultMethod);
            return result;
        }
        #endregion
    }
}
