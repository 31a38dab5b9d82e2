/*
 * Answers directory lookups for user DNs, group lists, single groups and GUID-to-name maps by
 * calling into the UserController, LDAPContext and ADSearcher. Collection lookups give null rather
 * than an empty result, and the group calls that take a Sender wrap the list in a response
 * JObject. GetFQNMulti shares one JObject under a lock between its loop and a ChunkSender timer.
 */
using System;
using System.Collections.Generic;
using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using RPCServer.Models;

namespace RPCServer.Services
{
    /// <summary>
    /// The directory lookups behind ADController, over LDAPContext and ADSearcher. A null result
    /// means nothing was found.
    /// </summary>
    public class ADService
    {
        LDAPContext _ldapContext = new LDAPContext();

        public string GetUserDN(string username, string domain)
        {
            // Any exception from the lookup or the indexer, such as no matching user, is logged at
            // Debug level and turns into null.
            try { return ADBusinessLogic.Controllers.UserController.GetUserBySAMorUPN(username, domain)[ADBusinessLogic.Constants.distinguishedname]; }
            catch (Exception ex) { Configs.logger.Debug("GetUserDN: " + ex.Message); return null; }
        }

        public object GetAllGroups(string method)
        {
            // Only the exact string "gc" takes the GC call; any other value, null included, takes
            // the LDAP one.
            var groups = method == "gc" ? _ldapContext.GetAllGroupsGC(null) : _ldapContext.GetAllGroupsLDAP(null);
            return groups.Count > 0 ? groups : null;
        }

        public JObject GetAllGroupsGC(string filter, Sender sender) => Reply(_ldapContext.GetAllGroupsGC(filter));

        public JObject GetAllGroupsLDAP(string filter, Sender sender) => Reply(_ldapContext.GetAllGroupsLDAP(filter));

        static JObject Reply(object groups) => new JObject { { "action", "response" }, { "status", 200 }, { "response", JToken.FromObject(groups) } };

        public object GetGroup(string ldapGuid)
        {
            var group = _ldapContext.GetGroup(ldapGuid);
            return group.Count > 0 ? group : null;
        }

        /// <summary>
        /// Sends "guid": "domain\sAMAccountName" for each GUID found, in chunks, and returns the
        /// totals.
        /// </summary>
        public Dictionary<string, int> GetFQNMulti(string[] ldapGuids, Sender sender)
        {
            var fqns = new JObject();
            using var cs = new ChunkSender(3000, 0, sender);
            // Each tick sends what has been collected and then empties it. The lock stops the loop
            // from adding a pair between the send and the clear, where it would be lost.
            cs.timer.Elapsed += (s, e) => { lock (fqns) { cs.ThresholdReached(fqns, fqns.Count); fqns.RemoveAll(); } };
            foreach (var ldapGuid in ldapGuids)
            {
                using var de = ADSearcher.GetEntryGuidMultiDomain("LDAP", ldapGuid);
                // GUIDs with no entry are skipped, so they are absent from what is sent.
                if (de == null) continue;
                var fqn = Helper.GetDomain(ADSearcher.GetPropertyFromDe(de, "distinguishedName")) + "\\" + ADSearcher.GetPropertyFromDe(de, "sAMAccountName");
                lock (fqns) fqns[ldapGuid] = fqn;
            }
            lock (fqns)
            {
                // The timer stops inside the lock so that no tick races the final send or Done.
                // The leftover batch is sent only when it is not empty.
                cs.timer.Stop();
                if (fqns.Count > 0) cs.ThresholdReached(fqns, fqns.Count);
                return cs.Done();
            }
        }

        // userAccountControl bit 2 is ACCOUNTDISABLE.
        public bool IsUserActive(string ldapGuid) => (Convert.ToInt32(_ldapContext.GetUserUAC(ldapGuid)) & 2) == 0;
    }
}
