/*
 * Copies Active Directory group membership into MySQL cache tables and builds filtered queries
 * over the cached data. CacheGroupsInSQL runs a sync: it takes a SQL lock, waits out any cache
 * still running, then orders the building's group list, which is fetched over RPC. It then caches
 * each group through the single-group CacheGroupInSQL. That method finds the group's domain and
 * opens its groupcacheinfo row. One of four directory walks then fills tempgroupcache, and
 * ClearGroupCache moves those rows into groupcache unless the removal threshold holds them. The
 * static GroupsList and the thread-static fetch-failed flag are shared between the list fetch, the
 * sort and the cleanup, so these calls must run in that order on one thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using SearchOption = System.DirectoryServices.Protocols.SearchOption;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Data;
using System.Threading;
using ADBusinessLogic.Library;
using ADBusinessLogic.Searchers;
using GarriLor.Library;
using RPCServer.Library;
using static System.Net.Mime.MediaTypeNames;
using ByteSizeLib;
using MySql.Data.MySqlClient;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using ADBusinessLogic.Models;

namespace ADBusinessLogic.Controllers
{
    /// <summary>
    /// Every member is static, so all state lives in the two static fields and in the MySQL tables
    /// groupcache, tempgroupcache and groupcacheinfo, which every caching path reads and writes.
    /// </summary>
    public class CacheGroupsController
    {
        static string GroupsListHash = string.Empty;
        /// <summary>
        /// Holds the group GUIDs of the current run. GetGroupsList replaces it from the RPC reply
        /// or clears it on failure, the string[] overload of CacheGroupInSQL replaces it with the
        /// given GUIDs, and CacheGroupsInSQL clears it at start. SortGroupsList and
        /// CleanupGroupCache read it. Being static, it is shared by every thread that runs these
        /// methods.
        /// </summary>
        static List<string> GroupsList = new List<string>();

        // Set while the last GetGroupsList() call failed. A failed fetch leaves an empty
        // GroupsList behind, which otherwise looks like a building with no groups; this
        // flag lets the callers tell the two apart. Thread static, because every caller
        // builds and consumes the list on its own thread.
        [ThreadStatic] static bool groupsListFetchFailed;

        /// <summary>
        /// Asks the RPC service for every group GUID of the configured building through
        /// listAllDBGroups. The reply is stored in GroupsList, and the cache tables are then pruned
        /// against it through CleanupGroupCache. On any failure the list is emptied and the
        /// thread-static flag is set, so a caller on this same thread can tell a failed fetch from
        /// an empty building.
        /// </summary>
        static void GetGroupsList()
        {
            string url = "";
            string body = "";
            RpcClient client = null;
            // Reset first, so a failure left from an earlier call on this thread does not carry
            // into this one.
            groupsListFetchFailed = false;
            try
            {
                JObject input = new JObject()
                {
                    { "buildingId", RPCServer.Library.Configs.rpcConfig.buildingId },
                    { "hash", string.Empty }
                };

                // The client is created inside the try, so a failing constructor lands in the
                // catch; the finally disposes it only when it exists.
                client = new RpcClient(RPCServer.Library.Configs.rpcConfig.GetSecuredAMQPConfig(true), RPCServer.Library.Configs.rpcConfig.encKeys, ResponseType.JObjectChunk);
                // Blocks on the async call through .Result, so a faulted call surfaces here as an
                // exception. The reply is cast to a JArray and converted to strings, so a reply of
                // any other shape also throws and counts as a failed fetch.
                GroupsList = ((JArray)client.RpcAnyAsync("listAllDBGroups", input).Result).ToObject<List<string>>();

                ADBusinessLogic.Library.ControllerLog.WriteLog($"GetGroupsList : There are {GroupsList.Count} groups in the current building!", LogType.Debug);

                // Reached only after a successful fetch, so a failed fetch never prunes the cache.
                CleanupGroupCache();
            }
            catch (Exception e)
            {
                ADBusinessLogic.Library.ControllerLog.WriteLog($"Failed getting groupList from URL : {url + body} \n {e}", LogType.Warn);
                // Emptied so callers never work from a list left by a previous fetch.
                GroupsList.Clear();
                groupsListFetchFailed = true;
            }
            finally
            {
                client?.Dispose();
            }
        }

        // Runs one automatic group sync. The outcome tells the caller whether
        // the run completed, was partial, was skipped or did not run.
        public static GroupSyncOutcome CacheGroupsInSQL(string dc = "", string domainName = "", bool overrideThreshold = false)
        {
            // Automatic runs (no explicit dc/domain chosen in the UI) are owned by
            // this process; a UI-chosen run is owned by "SQL Cache UI".
            bool isUserInitiated = !string.IsNullOrWhiteSpace(dc) || !string.IsNullOrWhiteSpace(domainName);
            // Identifies the lock holder. Automatic runs join the configured user GUID with the
            // current process ID, so two processes on one machine get different owners; every UI
            // run uses the same fixed owner string.
            string owner = !isUserInitiated ? $"{RPCServer.Library.Configs.rpcConfig.userGuid}{Process.GetCurrentProcess().Id.ToString()}" : "SQL Cache UI";
            // Emptied so that SortGroupsList below starts from a fresh fetch rather than from a
            // list left by an earlier call.
            GroupsList.Clear();
            // Default to "am" when the config constant is missing.
            string method = "am";
            // A configured getMembers value replaces the default and later picks the branch of the
            // switch in the single-group CacheGroupInSQL.
            if (RPCServer.Library.Configs.dorrivioConfig.Methods != null && RPCServer.Library.Configs.dorrivioConfig.Methods.ContainsKey("getMembers"))
            {
                method = RPCServer.Library.Configs.dorrivioConfig.Methods["getMembers"];
            }

            // The lock call sits inside the try, so the finally also calls GetSQLLock for this
            // owner on the early NotRun return, when the lock was not obtained.
            try
            {
                // Cross-process/node serialization: only one sync may hold
                // GroupSyncOnceADay at a time.
                if (!Library.DBConnector.GetSQLLock("GroupSyncOnceADay", owner, 86100))
                {
                    ControllerLog.WriteLog($"{owner} skipped Group Sync: another run holds the GroupSyncOnceADay lock", LogType.Info);
                    // NotRun tells the caller that no group was cached in this call.
                    return GroupSyncOutcome.NotRun;
                }

                // Budget for the whole call. It is checked before each wait and after each group,
                // and going over it returns NotRun even when some groups were already cached.
                TimeSpan maxRunTime = new TimeSpan(23, 0, 0);
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // At most 24 rounds of check and sleep. Each sleep lasts at least one hour, so
                // after 23 sleeps the budget check at the top of the 24th round ends a
                // still-blocked daily run with NotRun.
                for (int i = 0; i < 24; i++)
                {
                    if (sw.Elapsed > maxRunTime)
                    {
                        ControllerLog.WriteLog("CacheGroupsInSQL: 23 hours has elapsed since group cache started, ending groups cache task", LogType.Debug);
                        return GroupSyncOutcome.NotRun;
                    }

                    // A cache row that started more than four hours ago no longer counts as
                    // running (see IsCacheRunning), so a row left unfinished blocks later runs for
                    // at most about four hours after its start.
                    if (!IsCacheRunning()) break;

                    // A UI-initiated run does not wait out an in-flight cache; the
                    // daily run waits as long as the cache takes (up to the 23h budget).
                    if (isUserInitiated)
                    {
                        ControllerLog.WriteLog($"{owner} skipped Group Sync: a group cache started in the last 4 hours has not finished", LogType.Info);
                        return GroupSyncOutcome.SkippedUnfinishedCache;
                    }

                    //try again later
                    ControllerLog.WriteLog("CacheGroupsInSQL: Determined cache is currently running, sleeping for 1 hr", LogType.Debug);
                    // The thread is blocked for the full hour, and the finally that calls
                    // GetSQLLock with the short value does not run until this call ends.
                    Thread.Sleep(3600000); //wait for an hour before retrying
                }

                // caching groups with the least recently cached group at top of group list
                // ensures that groups are cached evenly and consistently on the day cache task is being completed
                string[] groupsList = SortGroupsList();

                // Per-group outcome tally for the run summary below. NotFound is
                // a group that no configured domain resolved; HeldByThreshold is the
                // removal threshold leaving a group unchanged. Failed counts groups
                // whose caching threw; the catch keeps those per-group so one bad
                // group cannot end the rest of the cycle.
                int notFound = 0;
                int heldByThreshold = 0;
                int failed = 0;

                // SortGroupsList fetched the group list on this same thread, which is why
                // groupsListFetchFailed can be read after the loop.
                foreach (var GUID in groupsList)
                {
                    try
                    {
                        // Pass the dc and domain the UI chose down, so the matching domain
                        // is searched first and asked through the chosen domain controller.
                        var result = CacheGroupInSQL(GUID, method, overrideThreshold, null, dc, domainName);
                        // Cached results need no counter of their own: they are the group count
                        // minus the three counters.
                        if (result == CacheGroupsOutcome.NotFound)
                            notFound++;
                        else if (result == CacheGroupsOutcome.HeldByThreshold)
                            heldByThreshold++;
                    }
                    catch (Exception e)
                    {
                        failed++;
                        ControllerLog.WriteLog($"{owner} Group Sync: caching group {GUID} failed, continuing with the next group: {e}", LogType.Error);
                    }

                    // Checked after each group, so a long list stops within one group of the
                    // budget; the counters gathered so far are not logged on this path.
                    if (sw.Elapsed > maxRunTime)
                    {
                        ControllerLog.WriteLog("CacheGroupsInSQL: 23 hours has elapsed since group cache started, ending groups cache task.", LogType.Debug);
                        return GroupSyncOutcome.NotRun;
                    }
                }

                // A failed group-list fetch ends this cycle with empty counters, just like
                // an ordinary cycle. The flag tells the two apart.
                if (groupsListFetchFailed)
                    ControllerLog.WriteLog($"{owner} completed Group Sync without the building's group list: processed the {groupsList.Length} group(s) " +
                        $"already in the cache; groups never cached before were skipped", LogType.Warn);
                else
                    ControllerLog.WriteLog($"{owner} completed Group Sync: {groupsList.Length} group(s) processed", LogType.Trace);

                // Each counter is logged only when it is non-zero, and always against the full
                // length of groupsList.
                if (notFound > 0)
                    ControllerLog.WriteLog($"{owner} Group Sync: {notFound} of {groupsList.Length} group(s) were not found in any configured domain", LogType.Warn);
                if (heldByThreshold > 0)
                    ControllerLog.WriteLog($"{owner} Group Sync: {heldByThreshold} of {groupsList.Length} group(s) were held unchanged by the removal threshold", LogType.Warn);
                if (failed > 0)
                    ControllerLog.WriteLog($"{owner} Group Sync: {failed} of {groupsList.Length} group(s) failed to cache", LogType.Warn);

                // A threshold-held group leaves SQL with a stale member set, so it
                // counts toward a partial run as well.
                return GroupSyncTally.IsPartial(groupsListFetchFailed, notFound, heldByThreshold, failed)
                    ? GroupSyncOutcome.Partial
                    : GroupSyncOutcome.Completed;
            }
            catch (Exception e)
            {
                // Covers failures outside the per-group catch, such as the lock call,
                // IsCacheRunning or the summary logging.
                ControllerLog.WriteLog("Error Occured in Thread CacheGroupInSQL:" + e.ToString(), LogType.Debug);
                return GroupSyncOutcome.NotRun;
            }
            finally
            {
                // Best-effort release of the sync lock
                Library.DBConnector.GetSQLLock("GroupSyncOnceADay", owner, 5);
            }
        }

        /// <summary>
        /// Given GUIDs replace the shared GroupsList, so only they are cached.
        /// </summary>
        public static void CacheGroupInSQL(string[] groupGUIDs, Sender sender, string method = "am", bool overrideThreshold = false){
            // Returns after about five seconds at most, while the caching goes on in a thread-pool
            // thread; the reply says which of the two happened.
            try
            {
                // Written before GroupsList is replaced, so the count and GUIDs shown here are
                // those left by the previous caller.
                ControllerLog.WriteLog($"Caching the following groups1:{groupGUIDs.Length} : {GroupsList.Count} " + String.Join(",", GroupsList), LogType.Debug);

                // An empty array means the whole building: the fetch also prunes the cache through
                // CleanupGroupCache. When that fetch fails, GroupsList is empty and the background
                // loop has nothing to cache.
                if (groupGUIDs.Length == 0)
                {
                    // if no group list was specified, get the whole group list from web service
                    GetGroupsList();
                }
                else
                {
                    // Replaces the shared static list, which later readers such as SortGroupsList
                    // and CleanupGroupCache also see.
                    GroupsList = new List<string>(groupGUIDs); // the given groups are the list of groups we are going to cache
                }

                ControllerLog.WriteLog($"Caching the following groups2:{groupGUIDs.Length} : {GroupsList.Count} " + String.Join(",", GroupsList), LogType.Debug);

                // Set by the background loop only after every group was tried. The same event is
                // passed to each single-group call, which makes UpdateGroupCacheInfo throw on a
                // database failure instead of swallowing it.
                var autoResetEvent = new AutoResetEvent(false);

                // Reached only when the caller passes null or empty explicitly, since the
                // parameter defaults to "am".
                if (string.IsNullOrEmpty(method))
                {
                    if (RPCServer.Library.Configs.dorrivioConfig.Methods != null && RPCServer.Library.Configs.dorrivioConfig.Methods.ContainsKey("getMembers"))
                        method = RPCServer.Library.Configs.dorrivioConfig.Methods["getMembers"];
                    else
                        method = "am";
                }

                // ToArray copies the list, so the background loop is not affected when another
                // caller reassigns or clears GroupsList meanwhile.
                string[] groupsToCache = GroupsList.ToArray();
                // Groups are cached one after another; an exception from one group is logged and
                // the next group is still tried.
                ThreadPool.QueueUserWorkItem(o => {
                    foreach (var GUID in groupsToCache)
                    {
                        try
                        {
                            CacheGroupInSQL(GUID, method, overrideThreshold, autoResetEvent);
                        }
                        catch (Exception e)
                        {
                            ControllerLog.WriteLog("Error Occured in Action CacheGroupInSQL for group " + GUID + ":" + (e.ToString()), LogType.Error);
                        }
                    }
                    autoResetEvent.Set();
                }, autoResetEvent);

                // Waits 5000 ms. If every group finishes within that time, the reply says the
                // groups were cached; otherwise the reply is sent anyway and the work continues,
                // so "Updating..." also carries status 200.
                if (autoResetEvent.WaitOne(5000))
                {
                    sender.Send("response", 200, "Groups successfully cached");
                }
                else sender.Send("response", 200, "Updating...");
            }
            catch (Exception e)
            {
                // Failures before the background work starts, for example a null groupGUIDs array,
                // end here and are reported with status 404 and the exception message.
                ControllerLog.WriteLog("Error Occured in Action CacheGroupInSQL:" + (e.ToString()), LogType.Debug);
                sender.Send("response", 404, "An error occured when attempting to cache groups: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the groupcacheinfo rows for the given GUIDs, or every row when the array is empty,
        /// and replies with one JSON object per row.
        /// </summary>
        public static void GetCacheGroupInfo(string[] groupGUIDs, Sender sender)
        {
            MySqlConnection conn = null;
            try
            {
                conn = DBConnector.Connect(false);

                MySqlCommand comm = conn.CreateCommand();

                var sv = new StringBuilder();

                // Each GUID gets its own numbered parameter, so two GUIDs give WHERE `groupGuid`
                // IN (@idParam1, @idParam2); and no GUID is ever written into the SQL text.
                if (groupGUIDs.Length > 0)
                {
                    sv.Append("WHERE `groupGuid` IN (");
                    var first = true;
                    int i = 1;
                    foreach (var GUID in groupGUIDs)
                    {
                        if (first)
                            first = false;
                        else
                            sv.Append(", ");

                        var param = "@idParam" + i.ToString();

                        sv.Append(param);
                        comm.Parameters.AddWithValue(param, GUID);
                        i++;
                    }

                    // Inside this branch sv always holds at least the WHERE prefix, so the closing
                    // parenthesis is always added.
                    if (sv.Length > 0)
                        sv.Append(");");
                }


                // COALESCE turns NULL columns into display strings. A row whose CacheEnd is NULL
                // shows '-' as its end and 'Caching' as its duration, and a group never synced
                // shows '-' for lastSynced, so GetString below gets text for those columns.
                comm.CommandText = $"SELECT groupGuid, CacheStart,  COALESCE(CacheEnd,'-'), COALESCE(TIMEDIFF(CacheEnd, CacheStart), 'Caching') AS `TimeToSync`, COALESCE(lastSynced,'-') FROM `groupcacheinfo` {sv.ToString()}";

                var reader = comm.ExecuteReader();

                JArray array = new JArray();

                while (reader.Read())
                {
                    var obj = new JObject()
                    {
                        { "groupGuid", reader.GetString(0) },
                        { "CacheStart", reader.GetString(1) },
                        { "CacheEnd", reader.GetString(2) },
                        { "TimeToSync", reader.GetString(3)},
                        { "lastSynced", reader.GetString(4) }
                    };
                    array.Add(obj);
                }

                // An empty result is still a 200 reply; it carries a text message instead of an
                // array.
                if (array.Count > 0)
                    sender.Send("response", 200, array);
                else
                    sender.Send("response", 200, "Group(s) not found.");



            }
            catch (Exception e)
            {
                RPCServer.Library.Helper.SendException(e, sender);
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
        }

        /// <summary>
        /// Caches one group. It finds the domain that holds the GUID, opens the group's
        /// groupcacheinfo row, fills tempgroupcache through the chosen walk, and lets
        /// ClearGroupCache move the rows into groupcache or hold them back. It returns NotFound
        /// when no domain resolves the GUID and rethrows every exception.
        /// </summary>
        public static CacheGroupsOutcome CacheGroupInSQL(string groupGUID, string method = "am", bool overrideThreshold = false, AutoResetEvent autoResetEvent = null, string dc = "", string domainName = "")
        {
            // A blank method is logged as "mr" because the switch below sends any value it does
            // not name, blank included, to manual recursion.
            ControllerLog.WriteLog($"Caching group {groupGUID} using {(String.IsNullOrWhiteSpace(method) ? "mr" : method)} method", LogType.Trace);
            ControllerLog.WriteLog("Caching using " + method + " method", LogType.Trace);

            // DCManager.domains is used when set; otherwise the keys of the configured Domains are
            // used. The result is handed to GroupDomainSearchPlan.Build, which sets the order
            // searched below.
            var domains = (IEnumerable<string>)DCManager.domains ?? RPCServer.Library.Configs.dorrivioConfig.Domains?.Keys;
            // Walk the chosen domain first when the caller named one; the others stay in the loop so a group that does not live there still resolves. The UI passes a domain name of either shape (bare for LDAPS-FQDN credentials, FQDN for AD-only) or none at all.
            List<string> searchOrder = GroupDomainSearchPlan.Build(domainName, domains);
            // Null when the caller named no domain, so the domainDc comparison below matches no
            // domain and the dc argument is not used.
            string matchedDomainName = String.IsNullOrWhiteSpace(domainName) ? null : domainName;
            bool cacheTransactionStarted = false;
            // An exception in any domain, even one searched before the group is found, ends the
            // whole search and propagates; only a null lookup moves on to the next domain.
            foreach (var domain in searchOrder)
            {
                try
                {
                    // scope the UI dc override to the chosen domain so it is not reused against the other domains
                    var domainDc = String.Equals(domain, matchedDomainName, StringComparison.OrdinalIgnoreCase) ? dc : "";

                    // A fresh principal context for each domain; FindByIdentity searches through
                    // its Context.
                    UserPrincipalCL objQBEUser = new UserPrincipalCL(domain, true);

                    GroupPrincipal GroupInfo = GroupPrincipal.FindByIdentity(objQBEUser.oUserPrincipal.Context, IdentityType.Guid, groupGUID);

                    if (GroupInfo == null) continue; // group is not in this domain, try the next one

                    // The group resolved in this domain, so its cache transaction is
                    // opened now; the catch below closes it as EndWithoutSync if a
                    // later step throws, so the unfinished-cache check does not keep
                    // skipping this group.
                    UpdateGroupCacheInfo(groupGUID, TransactionType.Start, autoResetEvent);
                    // Set before the walk starts, so the catch below knows the info row was opened
                    // and must be closed.
                    cacheTransactionStarted = true;
                    

                    // "protocols" gets no dc and "am" takes none, so a chosen dc only reaches the
                    // "adv", "mr" and default branches.
                    switch (method)
                    {
                        case "am":
                            CacheGroupsAM(domain, GroupInfo);
                            break;
                        case "adv":
                            CacheGroupsAdv(domain, GroupInfo, domainDc);
                            break;
                        case "mr":
                            CacheGroupsManualRecursion(domain, GroupInfo, dc: domainDc);
                            break;
                        case "protocols":
                            CacheGroupProtocols(domain, GroupInfo, null, "");
                            break;
                        default:
                            CacheGroupsManualRecursion(domain, GroupInfo, dc: domainDc);
                            break;
                    }
                    // ClearGroupCache returns true when the threshold held the group. It also
                    // writes the closing groupcacheinfo update, so this path needs no close of its
                    // own.
                    return ClearGroupCache(groupGUID, overrideThreshold)
                        ? CacheGroupsOutcome.HeldByThreshold
                        : CacheGroupsOutcome.Cached;
                }
                catch (Exception e)
                {
                    ControllerLog.WriteLog("err occured during CacheGroupInSQL :" + e.ToString(), LogType.Debug);
                    // Only a failure after the Start update gets the row closed. This call passes
                    // no event, so a database error here is swallowed and the original exception
                    // is still rethrown.
                    if (cacheTransactionStarted)
                        // close the transaction opened above before rethrowing
                        UpdateGroupCacheInfo(groupGUID, TransactionType.EndWithoutSync);
                    throw;
                }
            }

            ControllerLog.WriteLog("Group " + groupGUID + " was not found in any configured domain; nothing was cached.", LogType.Warn);
            // Reached when every domain in the search order returned null for the GUID, or when
            // the order is empty; no info row was opened.
            return CacheGroupsOutcome.NotFound;
        }

        /// <summary>
        /// Uses the AccountManagement recursive member listing, which flattens nested groups, and
        /// writes one tempgroupcache row per member under the top group's name and GUID. Unlike the
        /// manual-recursion and adv walks, it does not record the domain controller through
        /// LogDCNameCachingGroup.
        /// </summary>
        private static void CacheGroupsAM(string domain, GroupPrincipal GroupInfo)
        {
            // https://msdn.microsoft.com/en-us/library/system.directoryservices.accountmanagement.principal.getmembers(v=vs.110).aspx

            // Can't do get Adv on this because guid mess up.
            foreach (Principal p in GroupInfo.GetMembers(true))
            {

                // The using disposes each member's DirectoryEntry after its whenChanged has been
                // read.
                using (DirectoryEntry de = p.GetUnderlyingObject() as DirectoryEntry)
                {
                    String whenchanged = DirectorySearchCL.GetProperty(de, "whenChanged");
                    // Each member is cast to AuthenticablePrincipal to read Enabled, a nullable
                    // bool whose ToString gives "True", "False" or an empty string. A member of
                    // another principal type makes the cast throw, which fails the group through
                    // the caller's catch.
                    String accountEnabled = ((AuthenticablePrincipal)p).Enabled.ToString();

                    InsertGroupMember(GroupInfo.SamAccountName, GroupInfo.Guid.ToString(), domain, p.Guid.ToString(), whenchanged, accountEnabled);
                }
            }
        }

        /// <summary>
        /// Runs one LDAP search with the filter from LdapFilter.MemberUsersTransitive and writes
        /// every result row to tempgroupcache under the top group, with no recursion here.
        /// </summary>
        private static void CacheGroupsAdv(string domain, GroupPrincipal GroupInfo, string dc = "")
        {
            //MemberOf isn't ranged so doesn't need to be chunked https://devblogs.microsoft.com/scripting/how-can-i-receive-more-than-1500-user-properties-from-an-active-directory-query/
            String SearchString = LdapFilter.MemberUsersTransitive(GroupInfo.DistinguishedName);

            string[] search = { "objectguid", "whenchanged", "userAccountControl" };
            // The dc argument reaches DirectorySearchCL here; the searcher's DC property is logged
            // with the domain at the end.
            DirectorySearchCL DC = new DirectorySearchCL(domain, true, "", "", dc);
            var results = DC.SearchDeForAll(SearchString, search);

            foreach (SearchResult r in results)
            {
                String GUID = DirectorySearchCL.GetProperty(r, "objectguid");
                String whenChanged = DirectorySearchCL.GetProperty(r, "whenchanged");
                DirectorySearchCL.GetProperty(r, "userAccountControl");
                //if account is disabled it is flipping the 2nd bit 1 else its 0
                var accountEnabled = !Convert.ToBoolean(Convert.ToInt32(DirectorySearchCL.GetProperty(r, "userAccountControl")) & 2);

                InsertGroupMember(GroupInfo.SamAccountName, GroupInfo.Guid.ToString(), domain, GUID, whenChanged, accountEnabled.ToString());
            }

            // Written after all rows. The caller opened the info row earlier, so this UPDATE finds
            // it.
            LogDCNameCachingGroup(GroupInfo.Guid.ToString(), DC.DC + "." + domain);
        }

        /// <summary>
        /// For one group DN it inserts the direct user members, then finds the groups that are
        /// members of it and recurses into each one not yet seen. The visited set is shared across
        /// the recursion. Suppose A holds B and C, and B holds C: C is reached through B first and
        /// then skipped when A's own loop reaches it. Every level writes rows under the top group's
        /// name and GUID, so nested members are flattened into the top group.
        /// </summary>
        private static void CacheGroupsManualRecursion(string domain, GroupPrincipal GroupInfo, HashSet<string> visitedGroupDNs = null, String searchGroupDN = "", string dc = "")
        {
            // The first call passes no DN and starts at the top group's DN; recursive calls pass
            // the nested group's DN.
            searchGroupDN = String.IsNullOrEmpty(searchGroupDN) ? GroupInfo.DistinguishedName : searchGroupDN;

            if (visitedGroupDNs != null)
            {
                if (visitedGroupDNs.Contains(searchGroupDN)) return; // break from loop if this group has already been found
            }
            else
            {
                visitedGroupDNs = new HashSet<string>();
            }

            visitedGroupDNs.Add(searchGroupDN);

            string[] searchGroup = { "distinguishedname", "samaccountname", "objectguid"};

            // Tested after the DN was marked visited. It always tests the top group's DN, because
            // GroupInfo is the same object at every level.
            if (string.IsNullOrEmpty(GroupInfo.DistinguishedName))
                throw new Exception("404:Group not found.");

            String SearchString = LdapFilter.MemberUsers(searchGroupDN);


            string[] search = { "objectguid", "whenchanged", "userAccountControl" };


            string[] searchUserDN = { "distinguishedname" };
            List<string> groupDNs = new List<string>();
            // A new searcher at every level. Only the first level gets the dc argument, because
            // the recursive call below passes none.
            DirectorySearchCL DC = new DirectorySearchCL(domain, true, "", "", dc);

            var results = DC.SearchDeForAll(SearchString, search); //users
            foreach (SearchResult r in results)
            {
                String GUID = DirectorySearchCL.GetProperty(r, "objectguid");
                //if account is disabled it is flipping the 2nd bit 1 else its 0
                var accountEnabled = !Convert.ToBoolean(Convert.ToInt32(DirectorySearchCL.GetProperty(r, "userAccountControl")) & 2);
                String whenchanged = DirectorySearchCL.GetProperty(r, "whenchanged");
                InsertGroupMember(GroupInfo.SamAccountName, GroupInfo.Guid.ToString(), domain, GUID, whenchanged, accountEnabled.ToString());
            }

            SearchString = LdapFilter.MemberSecurityGroups(searchGroupDN); //searching for all the groups that the current group starts memberof=searchGroupDN

            // The nested groups are gathered into groupDNs before any recursion starts, so these
            // results are read in full first.
            results = DC.SearchDeForAll(SearchString, searchUserDN);//searching for the next group
            foreach (SearchResult r in results)
            {
                Dictionary<string, string> selectValues = DirectorySearchCL.GetSelectedProperties(r, searchGroup);

                // Filtered here and again on entry to each call. The entry check is what catches a
                // DN that an earlier sibling's recursion has already visited.
                if(!visitedGroupDNs.Contains(selectValues["distinguishedname"]))
                {
                    groupDNs.Add(selectValues["distinguishedname"]);
                }
            }

            foreach(string DN in groupDNs)
            {
                CacheGroupsManualRecursion(domain, GroupInfo, visitedGroupDNs, DN);
            }

            // Runs at the end of every level, nested ones included, so CachedByDC is written once
            // for each visited group.
            LogDCNameCachingGroup(GroupInfo.Guid.ToString(), DC.DC + "." + domain);
        }

        /// <summary>
        /// Paged LDAP walk of users, then nested groups, using the configured LDAP credentials.
        /// Each recursion level opens its own connection. All exceptions are logged and rethrown
        /// here, so a failed walk does not return normally and ClearGroupCache is not reached.
        /// </summary>
        static private void CacheGroupProtocols(string domain, GroupPrincipal GroupInfo, HashSet<String> visitedGroupDNs = null, String searchGroupDN = "") {

            // The top-level call gets a new set, and nested calls share the caller's set.
            if (visitedGroupDNs == null)
                visitedGroupDNs = new HashSet<string>();

            searchGroupDN = String.IsNullOrEmpty(searchGroupDN) ? GroupInfo.DistinguishedName : searchGroupDN;

            DirectoryEntry directoryEntry = null;

            DateTime d;

            // extract the base path to search from the group's distinguished name
            string ouPath = RPCServer.Library.Helper.GetOUPath(searchGroupDN);

            using LdapConnection ldap = new LdapConnection(domain);
            ldap.SessionOptions.ProtocolVersion = 3; // the controls below need LDAPv3 (libldap on Linux starts at v2)
            // The bind uses the configured LDAP user, password and domain rather than the running
            // account. The domain argument is only the connection target.
            NetworkCredential ldapUser = new NetworkCredential(RPCServer.Library.Configs.dorrivioConfig.LdapUser, RPCServer.Library.Configs.dorrivioConfig.LdapPass, RPCServer.Library.Configs.dorrivioConfig.LdapDomain);

            ldap.Credential = ldapUser;

            SearchResponse ber;
            DirectoryAttribute af;
            DirectoryAttribute af2;

            // Reused: in the first loop it holds the formatted whenChanged of each user, and in
            // the second loop it holds a nested group's DN.
            string dt = string.Empty;

            // format in which the date is returned by AD
            string dtFormat = "yyyyMMddHHmmss.f'Z'";

            try
            {
                string userArgs = LdapFilter.MemberUsers(searchGroupDN);

                // create a page result request control with an initial page size of 100
                PageResultRequestControl prrc = new PageResultRequestControl(100);
                PageResultResponseControl presc;

                // restrict the search to the domain
                SearchOptionsControl soc = new SearchOptionsControl(SearchOption.DomainScope);
                ControllerLog.WriteLog(ouPath + ", " + userArgs, LogType.Debug);
                // The search base is the OU path taken from the group DN, with subtree scope. A
                // null attribute list asks for all attributes.
                SearchRequest sr = new SearchRequest(ouPath, userArgs, System.DirectoryServices.Protocols.SearchScope.Subtree, null);

                sr.Controls.Add(prrc);
                sr.Controls.Add(soc);

                do
                {
                    // while we find something
                    ber = (SearchResponse)ldap.SendRequest(sr);

                    // A response without exactly one paging control ends this level with a plain
                    // return. No error is raised, the user rows already inserted stay, and the
                    // nested groups of this DN are not searched.
                    if (ber.Controls.Length != 1 || !(ber.Controls[0] is PageResultResponseControl))
                    {
                        ControllerLog.WriteLog("Server cannot page result set", LogType.Debug);
                        return;
                    }

                    ControllerLog.WriteLog($"{ber.Entries.Count} entries", LogType.Debug);

                    foreach (SearchResultEntry res in ber.Entries)
                    {
                        SearchResultAttributeCollection r = res.Attributes;

                        af = r["objectguid"];
                        var userEnable = !Convert.ToBoolean(Convert.ToInt32(r["userAccountControl"][0]) & 2);

                        af2 = r["whenchanged"];
                        dt = string.Empty;

                        try
                        {
                            // A whenChanged of fourteen digits, a dot, one digit and a trailing Z
                            // is parsed and rewritten as yyyy-MM-dd HH:mm:ss. On any parse failure
                            // dt stays empty and the row is still inserted with an empty
                            // whenChanged.
                            d = DateTime.ParseExact(af2[0].ToString(), dtFormat, CultureInfo.CurrentCulture);
                            dt = d.ToString(@"yyyy-MM-dd HH:mm:ss");
                        }
                        catch (Exception)
                        {
                            ControllerLog.WriteLog("CacheGroupController.protocols: Failed to change date time", LogType.Debug);
                        }

                        // objectGUID is read as bytes (the indexer gives a string when they happen to be UTF-8)
                        // and converted with the Guid(byte[]) constructor.
                        InsertGroupMember(GroupInfo.SamAccountName, GroupInfo.Guid.ToString(), domain, new Guid((byte[])af.GetValues(typeof(byte[]))[0]).ToString(), dt, userEnable.ToString());
                    }

                    // read the paging control of this response
                    presc = (PageResultResponseControl)ber.Controls[0];
                    // cookie is the key, sorta like a reference point, it's used to get the next page,
                    ControllerLog.WriteLog(presc.TotalCount.ToString() + " estimated total", LogType.Debug);
                    // An empty cookie marks the last page. Otherwise the cookie is copied into the
                    // request control, which is already in sr.Controls, so the next SendRequest
                    // returns the following page.
                    if (presc.Cookie.Length == 0)
                        break;

                    // pass the search cookie back to server in next paged request
                    prrc.Cookie = presc.Cookie;
                } while (presc.Cookie.Length != 0);

                // The set is shared across the recursion like the visited set in manual
                // recursion. This DN is marked before its nested groups are searched.
                visitedGroupDNs.Add(searchGroupDN);
                // The second phase searches for groups that are members of this DN, with a fresh
                // paging control so no cookie from the user phase carries over.
                userArgs = LdapFilter.MemberGroups(searchGroupDN);

                prrc = new PageResultRequestControl(100);

                // restrict the search to the domain
                soc = new SearchOptionsControl(SearchOption.DomainScope);
                sr = new SearchRequest(ouPath, userArgs, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                sr.Controls.Add(prrc);
                sr.Controls.Add(soc);

                // each member group not visited yet is searched recursively
                do
                {
                    // while we find something
                    ber = (SearchResponse)ldap.SendRequest(sr);

                    if (ber.Controls.Length != 1 || !(ber.Controls[0] is PageResultResponseControl))
                    {
                        ControllerLog.WriteLog("Server cannot page result set", LogType.Debug);
                        return;
                    }
                    foreach (SearchResultEntry res in ber.Entries)
                    {

                        af = res.Attributes["distinguishedname"];
                        dt = af[0].ToString();

                        // The called level does not check the set itself, so this test is what
                        // stops cycles and repeat visits.
                        if (!visitedGroupDNs.Contains(dt))
                        {
                            // The recursion runs while this level's page loop is still open, so
                            // this connection stays open during the nested searches.
                            CacheGroupProtocols(domain, GroupInfo, visitedGroupDNs, dt);
                        }
                    }

                    // read the paging control of this response
                    presc = (PageResultResponseControl)ber.Controls[0];

                    if (presc.Cookie.Length == 0)
                        break;

                    // pass the search cookie back to server in next paged request
                    prrc.Cookie = presc.Cookie;
                } while (presc.Cookie.Length != 0);
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog(e.ToString(), LogType.Debug);
                // Rethrown after logging, so the single-group CacheGroupInSQL catch closes the
                // info row.
                throw;
            }
            finally
            {
                directoryEntry?.Dispose();
            }
        }

        /// <summary>
        /// Writes the one groupcacheinfo row of a group. Start upserts CacheStart = NOW() with
        /// CacheEnd NULL, which IsCacheRunning and SortGroupsList read as unfinished. End sets both
        /// CacheEnd and lastSynced. EndWithoutSync sets only CacheEnd, so lastSynced keeps the time
        /// of the last real swap.
        /// </summary>
        static private bool UpdateGroupCacheInfo(string groupGuid, TransactionType transactionType, AutoResetEvent autoResetEvent = null)
        {
            try
            {
                MySqlConnection conn = null;
                // pedatic ensure this command is cloesd
                using (conn = DBConnector.Connect(false, 2))
                {
                    string query;

                    switch (transactionType)
                    {
                        case TransactionType.EndWithoutSync:
                            query = "UPDATE groupcacheinfo SET CacheEnd = NOW() WHERE groupGuid=@groupGuid; ";
                            break;
                        case TransactionType.Start:
                            // ON DUPLICATE KEY turns a re-cache of a known group into an update of
                            // its row, resetting the end time to NULL.
                            query = "INSERT INTO groupcacheinfo(groupGuid, CacheStart, CacheEnd) VALUES(@groupGuid, NOW(), NULL) ON DUPLICATE KEY UPDATE CacheStart = NOW(), CacheEnd=NULL; ";
                            break;
                        default:
                            query = "UPDATE groupcacheinfo SET CacheEnd = NOW(), lastSynced=NOW() WHERE groupGuid=@groupGuid; ";
                            break;
                    }

                    using (MySqlCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = query;
                        comm.Parameters.AddWithValue("@groupGuid", groupGuid);
                        comm.ExecuteNonQuery();
                    }
                }
            }
            catch(Exception e)
            {
                // Errors are logged and swallowed unless an event was passed, which happens on the
                // batch path of the string[] overload. There a generic exception replaces the
                // original one, so that group's caching fails.
                ControllerLog.WriteLog("UpdateGroupCacheInfo Exception :"+ e, LogType.Debug);
                if(autoResetEvent != null)
                {
                    throw new Exception("Unable to make database connection in UpdateGroupCacheInfo");
                }
            }
            // Every path that returns gives false.
            return false;
        }

        // Returns whether the removal threshold left the live cache untouched
        // (CacheGroupsOutcome.HeldByThreshold).
        public static bool ClearGroupCache(string GroupGuid, bool overrideThreshold = false)
        {
            // Opened before the threshold check, which uses a connection of its own.
            MySqlConnection conn = DBConnector.Connect(false);

            bool thresholdHit = false;

            if (overrideThreshold)
            {
                ControllerLog.WriteLog("GroupsCacheThreshold will be disabled because a method override was detected.", LogType.Debug);
            }
            else
            {
                thresholdHit = CheckGroupsThreshold(GroupGuid);
            }

            // The delete, the copy and the temp cleanup run in one transaction. A failure rolls
            // all of them back, so groupcache keeps its old rows and tempgroupcache keeps the new
            // ones.
            MySqlTransaction transaction = conn.BeginTransaction();
            try
            {
                using (MySqlCommand comm = conn.CreateCommand())
                {
                    comm.Transaction = transaction;

                    comm.Parameters.AddWithValue("@groupGuid", GroupGuid);

                    // When the threshold holds, groupcache is left untouched and only the temp
                    // rows are removed, so the next run of this group starts with an empty temp
                    // set.
                    if (!thresholdHit)
                    {
                        comm.CommandText = "DELETE FROM `groupcache` WHERE `groupGUID` = @groupGuid";
                        comm.ExecuteNonQuery();

                        comm.CommandText = "INSERT INTO `groupcache` SELECT * FROM `tempgroupcache` WHERE `groupGUID` = @groupGuid";
                        comm.ExecuteNonQuery();
                    }

                    comm.CommandText = "DELETE FROM `tempgroupcache` WHERE `groupGUID` = @groupGuid";
                    comm.ExecuteNonQuery();

                    transaction.Commit();
                }
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog(e.ToString(), LogType.Debug);
                transaction.Rollback();
                // Rethrown without updating groupcacheinfo; the single-group CacheGroupInSQL catch
                // then closes the row as EndWithoutSync.
                throw;
            }
            finally
            {
                conn.Close();
            }

            // Runs after the connection is closed. A held group is closed without a new
            // lastSynced.
            UpdateGroupCacheInfo(GroupGuid, thresholdHit ? TransactionType.EndWithoutSync : TransactionType.End);
            return thresholdHit;
        }

        /// <summary>
        /// Compares the new member set in tempgroupcache with the live set in groupcache.
        /// GroupCacheThreshold.Evaluate decides the result using the configured SqlCacheThreshold
        /// percentage. Only a change that removes users can hit the threshold. Any error returns
        /// false, so a failed check lets the cache update go ahead.
        /// </summary>
        public static bool CheckGroupsThreshold(string GroupGuid)
        {
            try
            {
                using (MySqlConnection conn = DBConnector.Connect(false))
                {
                    using (MySqlCommand comm = conn.CreateCommand())
                    {
                        // This one parameter serves all three queries below, which reuse the
                        // command by swapping its text.
                        comm.Parameters.AddWithValue("@groupGuid", GroupGuid);

                        var newUserGuids = ReadUserGuids(comm, "SELECT userGUID FROM tempgroupcache WHERE groupGUID = @groupGuid");
                        var oldUserGuids = ReadUserGuids(comm, "SELECT userGUID FROM groupcache WHERE groupGUID = @groupGuid");

                        ControllerLog.WriteLog($"CheckGroupsThreshold: {newUserGuids.Count} new user records in tempgroupcache table", LogType.Debug);
                        ControllerLog.WriteLog($"CheckGroupsThreshold: {oldUserGuids.Count} old user records in groupcache table", LogType.Debug);

                        int threshold = RPCServer.Library.Configs.dorrivioConfig.SqlCacheThreshold;
                        var evaluation = GroupCacheThreshold.Evaluate(oldUserGuids, newUserGuids, threshold);

                        comm.CommandText = "SELECT groupName from groupcache WHERE groupGUID = @groupGuid";
                        // The name comes from the live table, so for a group never cached before
                        // gn is null and the logs below show an empty name.
                        var gn = comm.ExecuteScalar();

                        if (evaluation.Removed == 0)
                        {
                            ControllerLog.WriteLog($"{gn} has no user removals, skipping threshold check...", LogType.Debug);
                            return false;
                        }

                        ControllerLog.WriteLog($"{gn} has {evaluation.Removed} old user(s) being removed..", LogType.Debug);
                        ControllerLog.WriteLog($"{gn} has {evaluation.Added} new user(s) being added...", LogType.Debug);

                        if (evaluation.IsHit)
                        {
                            // Nothing has touched the live group cache yet on this path, so
                            // holding it here leaves the cached membership unchanged.
                            ControllerLog.WriteLog($"GroupsCacheThreshold hit for {gn}, cache left unchanged until a re-cache with Override Thresholds." +
                                $" Old user count: {evaluation.OldCount} New user count: {evaluation.NewCount}. " +
                                $"Set threshold: {threshold}%. Calculated group removal change: {evaluation.RemovalPercent:0.##}%", LogType.Error);
                        }
                        else
                        {
                            ControllerLog.WriteLog($"GroupsCacheThreshold not hit for {gn}, groups cache will be updated." +
                                $" Old user count: {evaluation.OldCount} New user count: {evaluation.NewCount}. " +
                                $"Set threshold: {threshold}%. Calculated group removal change: {evaluation.RemovalPercent:0.##}%", LogType.Debug);
                        }

                        return evaluation.IsHit;
                    }
                }
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog("Error while calculating groupsCacheThreshold. Thresholds will be disabled: " + e.ToString(), LogType.Debug);
            }

            return false;
        }

        /// <summary>
        /// Runs query on the given command, keeping its parameters, and returns the non-null
        /// first-column values. The reader is disposed before returning, because a MySqlConnection
        /// allows only one open reader at a time and the caller runs another query right after.
        /// </summary>
        private static List<string> ReadUserGuids(MySqlCommand cmd, string query)
        {
            List<string> guids = new List<string>();
            cmd.CommandText = query;

            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (reader.IsDBNull(0)) continue;
                    guids.Add(reader.GetString(0));
                }
            }

            return guids;
        }

        // Duplicate members are ignored without logging
        public static void InsertGroupMember(string groupName, string groupGUID, string domain, string userGUID, string whenChanged, string accountEnabled)
        {
            // Each member row opens and closes its own connection.
            MySqlConnection conn = DBConnector.Connect(false);
            try
            {
                // Rows go to the temp table only; ClearGroupCache later copies them into
                // groupcache.
                string query = "INSERT INTO `TempGroupCache` (`groupName`, `groupGUID`, `domain`, `userGUID`, `whenChanged`, `accountEnabled`) " +
                            "VALUES (@groupName, @groupGuid, @domain, @userGuid, @whenChanged, @accountEnabled) ";

                using (MySqlCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = query;
                    comm.Parameters.AddWithValue("@groupName", groupName);
                    comm.Parameters.AddWithValue("@groupGuid", groupGUID);
                    comm.Parameters.AddWithValue("@domain", domain);
                    comm.Parameters.AddWithValue("@userGuid", userGUID);
                    comm.Parameters.AddWithValue("@whenChanged", whenChanged);
                    comm.Parameters.AddWithValue("@accountEnabled", accountEnabled);

                    comm.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Matched on the lowercased exception message. Any other failure is logged and
                // rethrown, which ends the group's walk.
                if (e.Message.ToLower().Contains("duplicate")) return;

                ControllerLog.WriteLog(e.ToString(), LogType.Warn);
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Records in groupcacheinfo.CachedByDC which domain controller served this group's cache.
        /// Failures are logged but not thrown, so they never fail a cache. When the group has no
        /// info row, the UPDATE changes nothing.
        /// </summary>
        public static void LogDCNameCachingGroup(string groupGUID, string DomainDc)
        {
            MySqlConnection conn = DBConnector.Connect(false);
            try
            {
                string query = @"UPDATE `groupcacheinfo` SET `CachedByDC` = @cachedByDc WHERE `groupGUID` = @groupGuid";

                ControllerLog.WriteLog("SQL Cache currently using - Domain Controller: " + DomainDc + " for Group GUID: " + groupGUID, LogType.Debug);

                using (MySqlCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = query;

                    comm.Parameters.AddWithValue("@cachedByDc", DomainDc);
                    comm.Parameters.AddWithValue("@groupGuid", groupGUID);

                    comm.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog(e.ToString(), LogType.Warn);
            }
            finally
            {
                conn.Close();
            }
        }

        // Reports whether a group cache started in the last 4 hours has not finished yet.
        public static bool IsCacheRunning()
        {
            // A row with no end time counts only during the four hours after its start.
            // SortGroupsList moves it to the front once it is a day old.
            string query = "SELECT COUNT(*) from `groupcacheinfo` WHERE CacheEnd IS NULL AND CacheStart >= NOW() - INTERVAL 4 HOUR";

            using (MySqlConnection conn = DBConnector.Connect(false))
            {
                using (MySqlCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = query;
                    // A count of one is enough, even when it is a single group from another run.
                    if (Convert.ToInt32(comm.ExecuteScalar()) > 0)
                        return true;
                }
            }

            return false;
        }

        // method sorts the groups so that groups that aren't being checked are run first, and groups that have already been checked,
        // are only run again if there are groups that need to be checked.
        // this ensures that groups are checked the same amount of times throughout the day and all groups are checked at least once
        public static string[] SortGroupsList()
        {
            try
            {
                // This also sets groupsListFetchFailed on this thread, which CacheGroupsInSQL
                // reads after the loop.
                GetGroupsList(); // ensure the grouplist is up to date

                List<string> notCachedRecently = new List<string>();
                List<string> cachedRecently = new List<string>();
                List<string> sortedGroups = new List<string>();

                // GROUP BY gives one row per group. In MySQL an ascending order on lastSynced puts
                // NULLs first, so in both lists below never-synced rows come before older syncs,
                // and the most recent sync comes last.
                string query = "SELECT * from `groupcacheinfo` GROUP BY `groupGuid` ORDER BY lastSynced ASC";
                DateTime now = DateTime.Now;

                using (MySqlConnection conn = DBConnector.Connect(false))
                {
                    using (MySqlCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = query;

                        MySqlDataReader reader = comm.ExecuteReader();

                        while (reader.Read())
                        {
                            string guid = reader.GetString("GroupGuid");
                            DateTime cacheStart = reader.GetDateTime("CacheStart");
                            int cacheEndColIdx = reader.GetOrdinal("CacheEnd");

                            // to speed up sorting, only run if groups are found in groupslist
                            if (GroupsList?.Count > 0 && !GroupsList.Contains(guid)) // guid not found in groupslist
                                continue; // skip this group

                            // a cache that started more than a day ago and never finished
                            // is retried ahead of the groups that were cached
                            if (reader.IsDBNull(cacheEndColIdx) && cacheStart < now.AddDays(-1))
                                notCachedRecently.Add(guid);
                            else
                                cachedRecently.Add(guid);
                        }
                    }
                }

                // first add any group which may have never been cached
                // order is important to minimize repeat  cache attempts.
                sortedGroups.AddRange(GroupsList.Where(p => !cachedRecently.Contains(p) && !notCachedRecently.Contains(p)));
                // Take GroupsList as A, B, C and D. B finished earlier, C has been unfinished for
                // two days, D finished most recently, and A has no info row. A comes first, then
                // C, then B and D in lastSynced order, which gives A, C, B, D.
                ControllerLog.WriteLog("SortGroupsList: Groups never cached: " + String.Join(",", sortedGroups), LogType.Debug);

                // followed by any groups which may have not been cached in more than 24 hours
                sortedGroups.AddRange(notCachedRecently);
                ControllerLog.WriteLog("SortGroupsList: Groups not recently cached: " + String.Join(",", notCachedRecently), LogType.Debug);

                // followed by groups that were cached most recently to place them at end of list
                sortedGroups.AddRange(cachedRecently);
                ControllerLog.WriteLog("SortGroupsList: Groups recently cached: " + String.Join(",", cachedRecently), LogType.Debug);

                // logs the final output of the sorted list of groups
                ControllerLog.WriteLog("SortGroupsList: Final sorted groupsList: " + String.Join(",", sortedGroups), LogType.Debug);

                // casts final list to string[] as CacheGroupInSQL was originally passed a string[]
                return sortedGroups.ToArray();
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog($"SortGroupsList: Error while sorting groups list for caching. Using default list order: {e}", LogType.Debug);
                // The fallback returns GroupsList unsorted. After a failed fetch it is empty, so
                // nothing is cached.
                return GroupsList.ToArray();
            }
        }

        /// <summary>
        /// Builds, but does not run, a query over groupcache joined with groupcacheinfo. It covers
        /// groups synced at least once and returns one row per group name with its distinct member
        /// count. Filter values reach SQL only as numbered parameters; only operators from
        /// AllowedOperators and escaped column names reach its text. The caller executes the
        /// command.
        /// </summary>
        public static MySqlCommand GetGroups(Dictionary<string, string> filter, MySqlConnection conn, string domain)
        {
            MySqlCommand comm = conn.CreateCommand();

            // Parameters are numbered 0, 1, 2 and so on. A two-bound filter uses two numbers: the
            // inner param++ covers the first and the loop's param++ the second.
            int param = 0;
            // Collects HAVING text, which must follow GROUP BY because it tests the aggregated
            // count.
            string afterGroupBy = "";

            try
            {

                string SelectQuery = "SELECT `groupName`, groupcache.`groupGUID`, COUNT(DISTINCT `userGUID`) AS `memberships`, `lastSynced` FROM `groupcache`";

                SelectQuery += " INNER JOIN `groupcacheinfo` t2 ON groupcache.`groupGUID` = t2.`groupGUID` WHERE `lastSynced` IS NOT NULL";


                if (filter.Count > 0)
                {
                    foreach (var field in filter)
                    {
                        switch (field.Key)
                        {
                            case "memberships":
                                // The value is "number@operator" or "min-max@{}". For example,
                                // "1,000-5,000@{}" gives HAVING `memberships` >= @0 AND
                                // `memberships` <= @1 with 1000 and 5000, and "10@>=" gives HAVING
                                // `memberships` >= @0 with 10. A value without '@' throws on
                                // attr[1].
                                var attr = field.Value.Split('@');
                                var val = attr[0];
                                var op = attr[1];
                                if (op == "{}")
                                {
                                    var range = val.Split('-');
                                    var min = int.Parse(StripCommas(range[0]));
                                    var max = int.Parse(StripCommas(range[1]));

                                    comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.Int32, min));
                                    afterGroupBy += $"HAVING `{field.Key}` >= @{param}";
                                    param++;

                                    comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.Int32, max));
                                    afterGroupBy += $" AND `{field.Key}` <= @{param}";
                                }
                                else
                                {
                                    var value = int.Parse(StripCommas(val));
                                    comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.Int32, value));
                                    afterGroupBy += $"HAVING `{field.Key}` {SafeOperator(op)} @{param}";
                                }
                                break;
                            case "lastSynced":
                                // The date bounds go into WHERE, since lastSynced is a plain
                                // column and not an aggregate.
                                var dateRange = GetLastSyncedRange(field.Value);
                                var minDate = dateRange[0];
                                var maxDate = dateRange[1];

                                comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.DateTime, minDate));
                                SelectQuery += $" AND `{field.Key}` >= @{param}";
                                param++;

                                comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.DateTime, maxDate));
                                SelectQuery += $" AND `{field.Key}` <= @{param}";
                                break;
                            default:
                                comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.VarChar, $"%{field.Value}%"));
                                // Any other key is a substring LIKE match on the groupcache column
                                // of that name; for example, key groupName with value adm matches
                                // every name that contains adm.
                                SelectQuery += $" AND groupcache.`{EscapeIdentifier(field.Key)}` LIKE @{param}";
                                break;
                        }

                        param++;
                    }
                }

                // GROUP BY is placed after every WHERE condition and before the collected HAVING
                // text.
                SelectQuery = SelectQuery + " GROUP BY `groupName` " + afterGroupBy;
                comm.CommandText = SelectQuery;
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog("Error occurred - GetGroups :" + e.ToString(), LogType.Debug);
                throw;
            }

            return comm;
        }

        /// <summary>
        /// Same scheme for users: groupcache is joined to the sync info and to the user table
        /// through the member GUID. The result has one row per LDAP GUID, with its count of cached
        /// memberships as groups.
        /// </summary>
        public static MySqlCommand GetUsers(Dictionary<string, string> filter, MySqlConnection conn, string domain)
        {
            MySqlCommand comm = conn.CreateCommand();

            int param = 0;
            string afterGroupBy = "";

            try
            {
                string SelectQuery = "SELECT DISTINCT `DisplayName`, `FirstName`, `LastName`, `LdapGUID`, groupcache.`groupGUID`, COUNT(LdapGUID) AS groups, t1.`lastSynced` FROM groupcache";

                // The derived table gives the distinct lastSynced values per groupGuid from
                // groupcacheinfo.
                SelectQuery += " INNER JOIN (SELECT DISTINCT `lastSynced`, groupcacheinfo.`groupGuid` FROM `groupcacheinfo`) t1 ON groupcache.`groupGUID` = t1.`groupGUID`";
                SelectQuery += " INNER JOIN user ON user.LdapGUID=groupcache.userGUID WHERE `lastSynced` IS NOT NULL";

                if (filter.Count > 0)
                {
                    foreach (var field in filter)
                    {


                        switch (field.Key)
                        {
                            case "groups":
                                var groupAttr = field.Value.Split('@');
                                var groupVal = groupAttr[0];
                                var groupOp = groupAttr[1];
                                if (groupOp == "{}")
                                {
                                    var range = groupVal.Split('-');
                                    var min = int.Parse(StripCommas(range[0]));
                                    var max = int.Parse(StripCommas(range[1]));

                                    comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.Int32, min));
                                    afterGroupBy += $"HAVING `{field.Key}` >= @{param}";
                                    param++;

                                    comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.Int32, max));
                                    afterGroupBy += $" AND `{field.Key}` <= @{param}";
                                }
                                else
                                {
                                    comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.Int32, groupVal));

                                    afterGroupBy += $"HAVING `{field.Key}` {SafeOperator(groupOp)} @{param}";
                                }
                                break;
                            case "lastSynced":
                                var dateRange = GetLastSyncedRange(field.Value);
                                var minDate = dateRange[0];
                                var maxDate = dateRange[1];

                                comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.DateTime, minDate));
                                SelectQuery += $" AND `{field.Key}` >= @{param}";
                                param++;

                                comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.DateTime, maxDate));
                                SelectQuery += $" AND `{field.Key}` <= @{param}";
                                break;
                            case "name":
                                comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.VarChar, $"%{field.Value}%"));
                                // One parameter is referenced three times, so the value is matched
                                // against the display, first or last name.
                                SelectQuery += $" AND (`DisplayName` LIKE @{param} OR `FirstName` LIKE @{param} OR `LastName` LIKE @{param})";
                                break;
                            default:
                                comm.Parameters.Add(CreateParamForQuery(comm, param, MySqlDbType.VarChar, $"%{field.Value}%"));
                                // Unlike GetGroups, the column here is not qualified with a table
                                // name.
                                SelectQuery += $" AND `{EscapeIdentifier(field.Key)}` LIKE @{param}";
                                break;
                        }

                        param++;

                    }
                }

                SelectQuery = SelectQuery + " GROUP BY `LdapGUID` " + afterGroupBy;
                comm.CommandText = SelectQuery;
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog("Error occurred - GetUsers :" + e.ToString(), LogType.Debug);
                throw;
            }

            return comm;
        }

        /// <summary>
        /// The only comparison operators that may appear in the SQL text of a HAVING clause.
        /// </summary>
        private static readonly HashSet<string> AllowedOperators = new HashSet<string> { "=", "<", ">", "<=", ">=", "!=", "<>" };

        // only plain comparison operators may reach the SQL text
        private static string SafeOperator(string op)
        {
            // For example, " >= " trims to ">=" and passes, while "LIKE" or null becomes "=".
            var trimmed = op?.Trim();
            return trimmed != null && AllowedOperators.Contains(trimmed) ? trimmed : "=";
        }

        // keeps a column name inside its backtick quotes
        private static string EscapeIdentifier(string name)
        {
            // For example, the key a`b becomes a``b, which MySQL reads inside backticks as the
            // name a`b.
            return name.Replace("`", "``");
        }

        public static MySqlParameter CreateParamForQuery(MySqlCommand result, int index, MySqlDbType type, Object value)
        {
            // The name is the bare index, such as "0" or "1", while the query text writes @0 and
            // @1. The parameter is created from the command but not added to it, so the caller
            // adds it.
            var param = result.CreateParameter();
            param.ParameterName = $"{index}";
            param.MySqlDbType = type;
            param.Value = value;
            return param;
        }

        private static DateTime[] GetLastSyncedRange(string lastSynced)
        {
            // The value is "start-end", split on '-'. The first piece is the lower bound as
            // parsed, time included; the last piece gives the upper day, extended to 23:59:59. A
            // value with no '-' gives one piece used for both bounds, covering that whole day.
            // DateTime.Parse uses the current culture.
            var data = lastSynced.Split('-');
            var minDate = DateTime.Parse(data.First());

            var maxDate = DateTime.Parse(data.Last());
            maxDate = maxDate.Date;
            var maxDateTime = maxDate + GetTimeForDate("23:59:59");

            return new DateTime[] { minDate, maxDateTime };
        }

        /// <summary>
        /// "23:59:59" gives 23 h 59 min 59 s. A string without exactly three parts, or with a part
        /// that is not a number, gives a zero TimeSpan.
        /// </summary>
        private static TimeSpan GetTimeForDate(string time)
        {
            var split = time.Split(':');
            if (split.Length != 3) return new TimeSpan();

            var hours = split[0];
            var minutes = split[1];
            var seconds = split[2];

            if (TryParseNum(hours) && TryParseNum(minutes) && TryParseNum(seconds))
                return new TimeSpan(int.Parse(hours), int.Parse(minutes), int.Parse(seconds));

            return new TimeSpan();
        }

        private static bool TryParseNum(string text)
        {
            // Commas are dropped before parsing, so "1,000" counts as a number.
            return int.TryParse(StripCommas(text), out int result);
        }

        private static string StripCommas(string str)
        {
            // The input is returned unchanged when it has no comma; otherwise every comma is
            // removed, so "1,000" becomes "1000".
            if (!str.Contains(",")) return str;
            return str.Replace(",", "");
        }

        /// <summary>
        /// Deletes the cache and info rows of every group missing from GroupsList, both in one
        /// transaction, so a failure in either statement leaves both tables as they were.
        /// GetGroupsList calls it after a successful fetch. Errors are logged, not thrown.
        /// </summary>
        public static void CleanupGroupCache()
        {
            // An empty list means the groups fetch returned nothing; cleaning up
            // against it would delete every cached group. Skipping keeps the
            // orphans until a real list arrives.
            if (GroupsList.Count == 0)
            {
                ControllerLog.WriteLog("CleanupGroupCache skipped: the building returned no groups", LogType.Debug);
                return;
            }

            try{
                using (MySqlConnection conn = DBConnector.Connect(false)){
                    using (MySqlTransaction transaction = conn.BeginTransaction()){
                        using (MySqlCommand comm = conn.CreateCommand()){

                            // Build a parameterized IN(...) clause so the group
                            // list is never inlined into the SQL text.
                            var notInParams = new List<string>();
                            foreach (var guid in GroupsList)
                            {
                                // For example, three GUIDs give NOT IN (@idParam1, @idParam2,
                                // @idParam3), and the same parameters serve both DELETE
                                // statements.
                                var param = "@idParam" + (notInParams.Count + 1).ToString();
                                notInParams.Add(param);
                                comm.Parameters.AddWithValue(param, guid);
                            }
                            string notInClause = string.Join(", ", notInParams);
                            comm.Transaction = transaction;

                            // removes groups that have been deleted from the cacheTable
                            comm.CommandText = "DELETE FROM `groupcache` WHERE `groupGUID` NOT IN (" + notInClause + ")";
                            comm.ExecuteNonQuery();

                            comm.CommandText = "DELETE FROM `groupcacheinfo` WHERE `groupGuid` NOT IN (" + notInClause + ")";
                            comm.ExecuteNonQuery();

                            transaction.Commit();
                            ControllerLog.WriteLog("CleanupGroupCache successful", LogType.Debug);
                        }
                    }
                }
            }
            catch (Exception e){
                ControllerLog.WriteLog("err occured while CleanupGroupCache :" + e.ToString(), LogType.Debug);
            }
        }

        /// <summary>
        /// Result of CacheGroupsInSQL. Completed and Partial come from GroupSyncTally.IsPartial
        /// applied to the counters. SkippedUnfinishedCache is returned only for UI runs that find a
        /// cache running. NotRun covers a lock not obtained, the 23-hour budget and an unexpected
        /// error.
        /// </summary>
        public enum GroupSyncOutcome
        {
            Completed = 0,
            Partial = 1,
            SkippedUnfinishedCache = 2,
            NotRun = 3,
        }

        /// <summary>
        /// Picks the statement in UpdateGroupCacheInfo: Start opens the row, End closes it with a
        /// new lastSynced, and EndWithoutSync closes it without one.
        /// </summary>
        private enum TransactionType
        {
            Start = 0,
            End = 1,
            EndWithoutSync = 2,
        }
    }
}

namespace ADBusinessLogic.Models
{
    /// <summary>
    /// Returned by the single-group CacheGroupInSQL. Cached means the rows were swapped into
    /// groupcache, HeldByThreshold means CheckGroupsThreshold blocked the swap, and NotFound means
    /// no domain resolved the GUID. A failure is thrown rather than returned.
    /// </summary>
    public enum CacheGroupsOutcome
    {
        Cached = 0,
        HeldByThreshold = 1,
        NotFound = 2,
    }
}
