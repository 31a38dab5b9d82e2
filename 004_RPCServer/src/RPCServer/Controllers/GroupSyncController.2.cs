using System;
using System.Collections.Generic;
using GarriLor.Library;
using RPCServer.Library;
using RPCServer.Library.Exceptions;
using RPCServer.Services;

namespace RPCServer.Controllers
{
    /// <summary>
    /// Handles requests for group members and user details, each using one of several
    /// GroupSyncService strategies.
    /// </summary>
    public class GroupSyncController
    {
        public delegate void GetMembersFunc(string ldapGuid, GroupSyncSender gss, HashSet<string> groupGuids);

        private GetMembersFunc GetMembersDefault;

        /// <summary>
        /// Must run before GetMembers is called with an unknown method, or GetMembersDefault is
        /// still null when invoked.
        /// </summary>
        public void SetFunctions()
        {
            if (Configs.dorrivioConfig.methods != null)
            {
                string getMembersMethod = "default";
                // When methods is set but has no "getMembers" key, the value "default" falls
                // through to manual recursion.
                if (Configs.dorrivioConfig.methods.ContainsKey("getMembers"))
                {
                    getMembersMethod = Configs.dorrivioConfig.methods["getMembers"];
                }

                Configs.logger.Info($"Setting groupsync method: {getMembersMethod}");
                switch (getMembersMethod)
                {
                    case "am":
                        GetMembersDefault = GroupSyncService.GetMembersAM;
                        break;
                    case "mr": // ldap queries to get members of groups recursively
                        GetMembersDefault = GroupSyncService.GetMembersManualRecursion;
                        break;
                    case "adv": // retrieve groups with an advanced search filter
                        GetMembersDefault = GroupSyncService.GetMembersAdvancedQuery;
                        break;
                    case "protocols":
                        GetMembersDefault = GroupSyncService.GetMembersProtocols;
                        break;
                    // Unknown configured names also use manual recursion, so a typo in the config
                    // never leaves the delegate unset.
                    default:
                        GetMembersDefault = GroupSyncService.GetMembersManualRecursion;
                        break;
                }
            }
            else
            {
                GetMembersDefault = GroupSyncService.GetMembersManualRecursion;
            }
        }

        public void GetMembers(string ldapGuid, string method, Sender sender)
        {
            if (string.IsNullOrEmpty(ldapGuid))
            {
                sender.Send("response", 400, "ldapGuid must be provided.");
                return;
            }

            GroupSyncSender gss = new GroupSyncSender(sender);
            try
            {
                Configs.logger.Debug("GroupSync Method: " + method);
                // A method named in the request overrides the configured default for this call
                // only.
                switch (method)
                {
                    case "adv":
                        // The null groupGuids argument is passed the same way for every strategy
                        // here.
                        GroupSyncService.GetMembersAdvancedQuery(ldapGuid, gss, null);
                        break;
                    case "mr":
                        GroupSyncService.GetMembersManualRecursion(ldapGuid, gss, null);
                        break;
                    case "am":
                        GroupSyncService.GetMembersAM(ldapGuid, gss, null);
                        break;
                    case "protocols":
                        GroupSyncService.GetMembersProtocols(ldapGuid, gss, null);
                        break;
                    default:
                        GetMembersDefault(ldapGuid, gss, null);
                        break;
                }

                int status = 200;

                // gss.Done() builds the final payload before the finally block disposes gss.
                sender.Send("done", status, gss.Done());
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
            finally
            {
                // gss is always assigned before the try block, so this check never fails;
                // disposing here runs on both success and error.
                if (gss != null)
                    gss.Dispose();
            }
        }

        /// <summary>
        /// Sends everything through TestGS, with no ldapGuid check and no catch in this method.
        /// </summary>
        public void GetMembers2(string ldapGuid, string method, Sender sender)
        {
            GroupSyncService.TestGS(ldapGuid, method, sender);
        }

        public void GetUserInfo(string ldapGuid, Sender sender)
        {
            try
            {
                Dictionary<string, string> user = GroupSyncService.GetUserInfo(ldapGuid);
                sender.Send("response", 200, user);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void GetUserInfoMulti(string[] ldapGuids, Sender sender)
        {
            try
            {
                // A null ldapGuids array throws here and is reported through SendException.
                Configs.logger.Info("Request for " + ldapGuids.Length + " items");
                Dictionary<string, int> responses = GroupSyncService.GetUserInfoMulti(ldapGuids, sender);
                // The final message is "done", which implies per-user results go out through the
                // sender inside GetUserInfoMulti.
                sender.Send("done", 200, responses);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }
    }
}
