using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text;

namespace ADBusinessLogic
{
    /// <summary>
    /// Lists the GUIDs of all groups a user belongs to, nested groups included, using one of
    /// several strategies.
    /// </summary>
    class UserGroupController
    {
        #region Publics
        /// <summary>
        /// Send List of group guids that the user is member of
        /// </summary>
        public static void GetGroupsOfUser(string userName, string domain, string method, Sender sender)
        {
            if (string.IsNullOrEmpty(userName))
            {
                sender.Send("response", 400, "User name must be provided.");
                return;
            }

            JObject jo = null;
            try
            {
                // The user name may be a sAMAccountName or a UPN; its DN is used by every
                // strategy.
                string userDN = UserController.GetUserBySAMorUPN(userName, domain, "LDAP")["distinguishedname"];

                // The DC host name is qualified with the domain, and the recursive strategies use
                // it as the domain argument.
                string pdc = DCManager.GetDC(domain) + "." + domain;
                //Get group members based on method
                switch (method)
                {
                    case "ldap":
                        jo = GetGroupsOfUserRecursive(userDN, pdc, false, sender);
                        break;
                    case "am":
                        jo = GetGroupsOfUserAM(userDN, domain, sender);
                        break;
                    case "adv":
                        jo = GetGroupsOfUserAdvanced(userDN, sender);
                        break;
                    case "guid":
                        jo = GetGroupsOfUserRecursive(userDN, pdc, true, sender);
                        break;
                    case "bulk":
                        jo = GetGroupsOfUserRecursiveBulk(userDN, pdc, sender);
                        break;
                    default:
                        // Take default method from custom config
                        if (Configs.dorrivioConfig.methods.ContainsKey("getUserGroups"))
                        {
                            method = Configs.dorrivioConfig.methods["getUserGroups"];
                        }
                        string[] methods = new string[] { "ldap", "am", "adv", "guid", "bulk" };
                        Configs.logger.Debug("Default method : " + method);

                        // If not default, use its default method
                        if (methods.Any(m => m.Equals(method)))
                        {
                            // The re-dispatch sends the reply itself, so this call returns without
                            // sending.
                            GetGroupsOfUser(userName, domain, method, sender);
                            return;
                        }
                        else
                        {
                            jo = GetGroupsOfUserRecursive(userDN, pdc, false, sender);
                        }
                        break;
                }

                // Each strategy returns its reply as a JObject with action, status and response,
                // sent here in one place.
                sender.Send(jo["action"].ToString(), jo["status"].ToObject<int>(), jo["response"]);
            }
            catch (Exception e)
            {
				Helper.SendException(e, sender);
			}
        }
        #endregion

        #region Privates
        /// <summary>
        /// My method of finding nested groups in an LDAP server.
        /// </summary>
        /// <param name="msgSender">GroupSender object (talks with LCA RPC Client)</param>
        /// <param name="userName">User's ID value</param>
        /// <param name="domain"></param>
        /// <param name="isGuid">True if the userIDObject is a guid</param>
        private static JObject GetGroupsOfUserRecursive(string userName, string domain, bool isGuid, Sender msgSender)
        {
            // Breadth-first walk: queued groups are expanded once each, and visited is keyed by
            // DN.
            GroupSender<string> gs = new GroupSender<string>(msgSender, "guids");
            JObject jo = null;

            try
            {
                // The user's direct groups are read by DN, so isGuid is false for this first
                // level.
                foreach (Dictionary<string, string> group in GetGroupsOfUserByID(userName, domain, false))
                {
                    gs.groupsToCheck.Enqueue(group);
                }

                while (gs.groupsToCheck.Count > 0)
                {
                    gs.current = gs.groupsToCheck.Dequeue();

                    // One key for visited throughout: with isGuid every level is keyed (and looked up) by GUID.
                    string distinguishedName = gs.current[isGuid ? "objectguid" : "distinguishedname"];
                    if (!gs.visited.Contains(distinguishedName))
                    {
                        gs.visited.Add(distinguishedName);

                        try
                        {
                            gs.groupsOfCurrent = GetGroupsOfUserByID(distinguishedName, domain, isGuid);

                            foreach (Dictionary<string, string> group in gs.groupsOfCurrent)
                            {
                                if (!gs.visited.Contains(group["distinguishedname"]))
                                {
                                    gs.groupsToCheck.Enqueue(group);
                                }
                            }

                            // groupsToSend is locked because GroupSender may read it from another
                            // thread.
                            lock (gs.groupsToSend)
                            {
                                gs.groupsToSend.Add(gs.current["objectguid"]);
                            }
                        }
                        catch (Exception e)
                        {
                            // Only "404:Domain not found." is tolerated, which skips that group;
                            // any other error aborts the whole walk.
                            if (!e.Message.Contains("404:Domain not found.")) {
                                throw;
                            }
                        }
                    }
                }

                jo = gs.End();
            }
            finally
            {
                //Ensure stopwatch stop
                if (gs != null)
                {
                    // The timer is stopped before Dispose in every outcome, including a rethrown
                    // exception.
                    gs.timer.Stop();
                }
                gs?.Dispose();
            }

            return jo;
        }

        /// <summary>
        /// Gets group/groups of the user or group object based on either using ID (DN)
        /// or GUID object. Used mainly for getGroupsOfUserRecursive.
        /// 
        /// Each group will have these properties relevant to a group object: objectguid, distinguishedname
        /// </summary>
        /// <param name="userIDObject">User's ID value</param>
        /// <param name="domain"></param>
        /// <param name="isGuid">True if the userIDObject is a guid</param>
        /// <returns>List of group(s) that this user/group object is a member of</returns>
        private static List<Dictionary<string, string>> GetGroupsOfUserByID(string userIDObject, string domain, bool isGuid)
        {
            List<Dictionary<string, string>> groups = new List<Dictionary<string, string>>();

            try
            {
                string path = isGuid ? "<GUID=" + userIDObject + ">" : userIDObject;
                DirectorySearchCL dsCL = new DirectorySearchCL(domain, path: path);

                // A base-scope search with an empty filter reads only the object named by the
                // path.
                SearchResult user = dsCL.SearchDeForOne("", new[] { "memberOf" }, searchScope: SearchScope.Base, extendedDN: ExtendedDN.Standard);
                ResultPropertyCollection property = user.Properties;

                foreach (var p in property["memberOf"])
                {
                    string[] tmpInfo = ((string)p).Split(';').ToArray();

                    Dictionary<string, string> result = new Dictionary<string, string>();
                    result.Add("objectguid", tmpInfo[0].Substring(6, 36));
                    // A group without a SID yields only two parts, which makes tmpInfo[2] fail;
                    // that exception is logged below and rethrown.
                    result.Add("distinguishedname", isGuid ? tmpInfo[0].Substring(6, 36) : tmpInfo[2]);
                    groups.Add(result);
                }
            }
            catch (Exception e)
            {
                // Errors are rethrown, so the walks skip only a "404:Domain not found." group.
                Configs.logger.Debug(e.Message);
                throw;
            }

            Configs.logger.Debug(groups.Count.ToString());
            return groups;
        }

        /// <summary>
        /// My method of finding nested groups in an LDAP server.
        /// </summary>
        /// <param name="userName">User's ID value</param>
        /// <param name="domain"></param>
        private static JObject GetGroupsOfUserRecursiveBulk(string userName, string domain, Sender msgSender)
        {
            JObject jo = null;

            GroupSender<string> gs = new GroupSender<string>(msgSender, "guids");

            try
            {
                List<Dictionary<string, string>> groupsOfUser = GetGroupsOfUserByID(userName, domain, false);

                DirectorySearchCL dsCL = new DirectorySearchCL(domain, false);

                // The loop ends when a level produces no group that has not been visited.
                while (groupsOfUser.Count > 0)
                {
                    lock (gs.groupsToSend)
                    {
                        gs.groupsToSend.AddRange(
                            groupsOfUser.Select(x => x["objectguid"]).ToArray());
                    }

                    foreach (Dictionary<string, string> group in groupsOfUser)
                    {
                        gs.visited.Add(group["distinguishedname"]);
                    }

                    try
                    {
                        StringBuilder stBuilder = new StringBuilder("(&(objectCategory=group)(|");

                        foreach (var group in groupsOfUser)
                        {
                            // Each DN is escaped before it is added to the OR filter.
                            stBuilder.Append("(member=" + Library.LdapFilter.Escape(group["distinguishedname"]) + ")");
                        }

                        stBuilder.Append("))");

                        gs.groupsOfCurrent = dsCL.GetObjectList(
                            stBuilder.ToString(),
                            new[] { "objectguid", "distinguishedname" });

                        // A copy is made so that visited groups can be removed from it while
                        // gs.groupsOfCurrent is being enumerated.
                        groupsOfUser = gs.groupsOfCurrent.ConvertAll(group => group);

                        foreach (var group in gs.groupsOfCurrent)
                        {
                            if (gs.visited.Contains(group["distinguishedname"]))
                            {
                                groupsOfUser.Remove(group);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (!e.Message.Contains("404:Domain not found.")) {
                            throw;
                        }
                        break;
                    }
                }

                jo = gs.End();
            }
            finally
            {
                //Ensure stopwatch stop
                if (gs != null)
                {
                    gs.timer.Stop();
                }
                gs?.Dispose();
            }
    
            return jo;
        }

        /// <summary>
        /// Get group guids using Advanced query
        /// </summary>
        /// <param name="msgSender"></param>
        /// <param name="userDN">userDN (There are many other ways to indicate a user)</param>
        private static JObject GetGroupsOfUserAdvanced(string userDN, Sender msgSender)
        {
            JObject jo;

            GroupSender<string> gs = new GroupSender<string>(msgSender, "guids");

            try
            {
                // The transitive member rule is run against every known domain, so groups in other
                // domains are found too.
                string filter = "(&(objectCategory=group)(member:1.2.840.113556.1.4.1941:=" + userDN + "))";
                string[] properties = new[] { "objectguid" };

                foreach (string domain in DCManager.domains)
                {
                    DirectorySearchCL dsCL = new DirectorySearchCL(domain, true);

                    // The same group found in two domains would be added twice.
                    foreach (SearchResult group in dsCL.SearchDeForAll(filter, properties, pageSize: 100, Asynchronous: true))
                    {
                        lock (gs.groupsToSend)
                        {
                            gs.groupsToSend.Add(new Guid((byte[])group.Properties["objectguid"][0]).ToString());
                        }
                    }
                }

                jo = gs.End();
            }
            finally
            {
                //Ensure stopwatch stop
                if (gs != null)
                {
                    gs.timer.Stop();
                    gs.Dispose();
                }
            }
            return jo;
        }

        /// <summary>
        /// Get group guids using AM system
        /// </summary>
        /// <param name="msgSender"></param>
        /// <param name="userDN">userDN (There are many other ways to indicate a user)</param>
        private static JObject GetGroupsOfUserAM(string userDN, string domain, Sender msgSender)
        {
            JObject jo;

            GroupSender<string> gs = new GroupSender<string>(msgSender, "guids");

            try
            {
                UserPrincipalCL upCL = new UserPrincipalCL(domain, false);
                PrincipalContext ctx = upCL.oUserPrincipal.Context;

                UserPrincipal user = UserPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, userDN);

                if (user == null)
                {
                    jo = gs.End();
                    return jo;
                }

                // GetAuthorizationGroups returns security groups only, distribution groups are
                // left out, and it resolves nesting.
                var groups = user.GetAuthorizationGroups();

                foreach (GroupPrincipal group in groups)
                {
                    // Guid.ToString() is never empty, so this check always passes.
                    if (!string.IsNullOrEmpty(group.Guid.ToString()))
                    {
                        lock (gs.groupsToSend)
                        {
                            gs.groupsToSend.Add(group.Guid.ToString());
                        }
                    }
                }

                jo = gs.End();
            }
            finally
            {
                //Ensure stopwatch stop
                if (gs != null)
                {
                    gs.timer.Stop();
                    gs.Dispose();
                }
            }

            return jo;
        }
        #endregion
    }
}
