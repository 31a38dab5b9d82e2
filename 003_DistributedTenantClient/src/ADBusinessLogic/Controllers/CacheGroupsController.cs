/*
 * Caches Active Directory group membership into MySQL and builds filtered queries over that cache.
 * A sync pass gets the group GUIDs from the building over RPC, prunes cache rows for groups no
 * longer listed, and orders the rest. For each group it finds the group in a configured domain and
 * stages every member row in tempgroupcache. It then swaps those rows into groupcache unless the
 * removal threshold holds them back. groupcacheinfo records each group's start, end and last
 * successful sync, and open start marks make later runs wait or skip. The static GroupsList is
 * shared between the daily pass and the UI entry points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using static RPCServer.Library.Configs;
using RPCServer.Library.Exceptions;
using GarriLor.Library;
using RPCServer.Library.HelperClasses;
using MySql.Data.MySqlClient;
using RPCServer.Library.Enums;
using ADBusinessLogic.Library;
using ADBusinessLogic.Searchers;

namespace ADBusinessLogic.Controllers
{
    /// <summary>
    /// Every member is static, so all callers in the process share GroupsList and the cache tables
    /// through this one class.
    /// </summary>
    public class CacheGroupsController
    {
        /// <summary>
        /// Result of the single-group CacheGroupInSQL. Cached means the staged rows replaced the
        /// cache, HeldByThreshold means ClearGroupCache kept the old rows, and NotFound means no
        /// configured domain resolved the GUID. CacheGroupsInSQL counts the last two for its
        /// warnings.
        /// </summary>
        public enum GroupCacheResult
        {
            Cached,
            HeldByThreshold,
            NotFound
        }


        /// <summary>
        /// Result of a full CacheGroupsInSQL pass. NotRun covers a lock held elsewhere, the 23 hour
        /// limit and an unexpected error. SkippedUnfinishedCache goes only to DC or UI callers that
        /// find another group mid-cache. Partial comes from GroupSyncTally over the pass's
        /// counters.
        /// </summary>
        public enum GroupSyncOutcome { Completed, Partial, SkippedUnfinishedCache, NotRun }

        /// <summary>
        /// Selects which groupcacheinfo statement UpdateGroupCacheInfo runs. Start opens a row with
        /// CacheEnd NULL, End stamps CacheEnd and lastSynced, and EndWithoutSync stamps only
        /// CacheEnd, so the previous lastSynced survives.
        /// </summary>
        private enum TransactionType
            : int
        {
            Start,
            End,
            EndWithoutSync,
        }

        private static string GroupsListHash = string.Empty;
        /// <summary>
        /// This list is static and shared. GetGroupsList and the UI path replace it,
        /// and SortGroupsList and CleanupGroupCache filter against it.
        /// </summary>
        private static List<string> GroupsList = new List<string>();

        // Set true when this pass could not reach the building's group list and
        // continued with the groups already in the cache. Lets the caller report
        // a partial Group Sync instead of a clean success.
        [ThreadStatic]
        private static bool groupsListFetchFailed;

        /// <summary>
        /// Comparison operators accepted from a filter value in GetGroups and GetUsers.
        /// SafeOperator replaces anything else with '=', so only these strings are ever spliced
        /// into a HAVING clause.
        /// </summary>
        private static readonly HashSet<string> AllowedOperators = new HashSet<string> { "=", "<", ">", "<=", ">=", "!=", "<>" };


        /// <summary>
        /// Gets GroupsList from building in Configs
        /// </summary>
        private static void GetGroupsList()
        {
            string url = "";
            string sendData = "";
            RpcClient comm = null;
            // Reset at the start of each fetch so the flag reflects only this attempt. Because the
            // field is thread-static, CacheGroupsInSQL later reads the value set on its own thread
            // by the GetGroupsList call inside SortGroupsList.
            groupsListFetchFailed = false;
            try
            {
                JObject data = new JObject();
                // The payload carries the configured buildingId and an empty hash value; the reply
                // is read as a JArray of group GUID strings.
                data.Add("buildingId", RPCServer.Library.Configs.rpcConfig.buildingId);
                data.Add("hash", string.Empty);
                comm = new RpcClient(rpcConfig.GetSecuredAMQPConfig(true), rpcConfig.encKeys, ResponseType.JArray);
                // Blocks on .Result until the RPC returns, then replaces the shared GroupsList
                // outright, so any list a UI call set earlier is discarded here. A reply that is
                // not a JArray throws InvalidCastException, which lands in the catch below.
                GroupsList = ((JArray)comm.RpcAnyAsync("listAllDBGroups", data).Result).ToObject<List<string>>();
                ControllerLog.WriteLog($"GetGroupsList : There are {GroupsList.Count} groups in the current building!", LogType.Debug);
                // prune cache rows for groups no longer in the building's list. Runs here regardless of
                // caller so cron runs, UI-triggered cache, and overrideMethod path all sync-on.
                CleanupGroupCache();
            }
            catch (Exception err)
            {
                // if the refresh fails, cleaning up against a stale list would delete the
                // entire cache, so the cache is left untouched.
                ControllerLog.WriteLog($"Failed getting groupList from URL : {url + sendData} \n {err}", LogType.Warn);
                // With the list empty, SortGroupsList falls back to every group already in
                // groupcacheinfo, so no never-cached group can be added this pass. Any later
                // CleanupGroupCache call also returns without deleting.
                GroupsList.Clear();
                groupsListFetchFailed = true;
            }
            finally
            {
                // The RPC client is disposed on both paths; it stays null if its constructor
                // threw, hence the null-conditional.
                comm?.Dispose();
            }
        }

        /// <summary>
        /// Caches a group (and its nested member groups) into the SQL DC from Configs. This thread
        /// uses Thread.Sleep and must not run on the main UI thread.
        /// </summary>
        public static GroupSyncOutcome CacheGroupsInSQL(string dc = "", string domainName = "", bool overrideThreshold = false)
        {
            // A call that names a dc or a domain comes from the DC or UI path.
            bool singleGroupCacheCall = !string.IsNullOrWhiteSpace(dc) || !string.IsNullOrWhiteSpace(domainName);
            // The daily run's id joins the configured userGuid with the process id, so the lock
            // holder is identified per process. Every DC or UI call shares the fixed id 'SQL Cache
            // UI'. The same id is passed again in finally.
            string _transactionId = singleGroupCacheCall ? "SQL Cache UI" : rpcConfig.userGuid + Process.GetCurrentProcess().Id;
            // Emptied before the lock is taken. SortGroupsList refills it through GetGroupsList,
            // and if that fetch fails it stays empty.
            GroupsList.Clear();
            // A getMembers entry in the Methods config picks the caching strategy for the whole
            // pass; without that entry the pass uses 'am'. The UI entry point repeats the same
            // lookup when its method argument is empty.
            string methodOverride = Configs.dorrivioConfig.Methods != null && Configs.dorrivioConfig.Methods.ContainsKey("getMembers")
                            ? Configs.dorrivioConfig.Methods["getMembers"]
                            : "am";

            // The outer catch turns any failure outside the per-group try, such as a lock or
            // IsCacheRunning query error, into NotRun, and finally still runs.
            try
            {
                // Hold the SQL lock for the whole run, not just a start stamp, so a second overlapping
                // process fails fast at entry instead of passing a start-only check.
                if (!DBConnector.GetSQLLock("GroupSyncOnceADay", _transactionId, 23 * 3600 + 3300))
                {
                    ControllerLog.WriteLog(_transactionId + " skipped Group Sync: another run holds the GroupSyncOnceADay lock", LogType.Info);
                    return GroupSyncOutcome.NotRun;
                }
                // The lock span is 23*3600+3300 = 86100 seconds (23 h 55 min), which leaves 55
                // minutes beyond this 23 hour work limit.
                TimeSpan ts = new TimeSpan(23, 00, 0);  //23hr
                Stopwatch stopWatch = new Stopwatch();
                // One stopwatch covers both the waiting loop and the caching loop, so hours spent
                // sleeping count against the same 23 hour budget.
                stopWatch.Start();

                // Bounded retries while any group is mid-cache, total wait capped at 24 hours. Past that, end the run.
                for (int i = 0; i < 24; i++)
                {

                    //If elapsed time is greater than 23hrs, end the groups cache task
                    if (stopWatch.Elapsed > ts)
                    {
                        // With one hour sleeps the limit is crossed on the 24th check: after 23
                        // sleeps plus query time the elapsed time exceeds 23 hours. A cache that
                        // never finishes therefore ends the run here as NotRun rather than running
                        // out the loop.
                        ControllerLog.WriteLog($"CacheGroupsInSQL: 23 hours has elapsed since group cache started, ending groups cache task", LogType.Debug);
                        return GroupSyncOutcome.NotRun;
                    }

                    // IsCacheRunning only counts start marks from the last four hours, so a group
                    // left mid-cache by a crashed run stops blocking once its start mark is four
                    // hours old.
                    if (!IsCacheRunning())
                        break;

                    // A DC- or UI-initiated run must not block on another in-flight group: end the run as
                    // skipped. Only the daily Group Sync run waits through the overlap, which is
                    // what self-heals a stuck transaction.
                    if (singleGroupCacheCall)
                    {
                        ControllerLog.WriteLog($"{_transactionId} skipped Group Sync: a group cache started in the last 4 hours has not finished", LogType.Info);
                        return GroupSyncOutcome.SkippedUnfinishedCache;
                    }

                    ControllerLog.WriteLog($"CacheGroupsInSQL: Determined cache is currently running, sleeping for 1 hr", LogType.Debug);
                    // Sleeps the calling thread for a full hour; with the 23 hour limit, this loop
                    // can hold the thread for most of a day.
                    Thread.Sleep(1000 * 60 * 60); //Sleeps 1hr
                }

                // Sort the caching to favor never cached, then oldest, then most recently cached
                string[] groups = SortGroupsList();
                // These counters feed both the closing warnings and GroupSyncTally. Cached results
                // are not counted separately; the processed total is groups.Length.
                int notFound = 0, heldBySafeguard = 0, failed = 0;
                foreach (var group in groups)
                {
                    try
                    {
                        // Each group is cached with the pass's method and threshold override. The
                        // dc and domainName given to this pass go along for every group, and the
                        // single-group method only applies dc inside the named domain.
                        GroupCacheResult result = CacheGroupInSQL(group, methodOverride, overrideThreshold, null, dc, domainName);
                        if (result == GroupCacheResult.NotFound)
                            notFound++;
                        else if (result == GroupCacheResult.HeldByThreshold)
                            heldBySafeguard++;
                    }
                    catch (Exception err)
                    {
                        // one group's failure must not cancel processing of the rest.
                        failed++;
                        // failed counts exceptions from CacheGroupInSQL. That method rethrows
                        // domain or connection errors only after marking the group's info row
                        // ended, so a failed group does not keep IsCacheRunning true for the next
                        // run.
                        ControllerLog.WriteLog($"{_transactionId} Group Sync: caching group {group} failed, continuing with the next group: {err}", LogType.Error);
                    }

                    //If elapsed time is greater than 23hrs, end the groups cache task
                    if (stopWatch.Elapsed > ts)
                    {
                        // Checked after each group, so a group that starts before 23 hours can run
                        // past the limit. The pass stops before starting another and returns
                        // NotRun, even though earlier groups were already committed.
                        ControllerLog.WriteLog($"CacheGroupsInSQL: 23 hours has elapsed since group cache started, ending groups cache task.", LogType.Debug);
                        return GroupSyncOutcome.NotRun;
                    }
                }

                // When the fetch failed, groups is whatever SortGroupsList found in
                // groupcacheinfo, so groups.Length counts cached groups rather than the building's
                // list.
                if (groupsListFetchFailed)
                {
                    // Could not reach the building group list. The pass continued with the groups already in
                    // the cache and no cleanup ran. Not a clean success.
                    ControllerLog.WriteLog($"{_transactionId} completed Group Sync without the building's group list: processed the {groups.Length} group(s) already in the cache; groups never cached before were skipped", LogType.Warn);
                }
                else
                {
                    ControllerLog.WriteLog($"{_transactionId} completed Group Sync: {groups.Length} group(s) processed", LogType.Trace);
                }
                if (notFound > 0)
                {
                    ControllerLog.WriteLog($"{_transactionId} Group Sync: {notFound} of {groups.Length} group(s) were not found in any configured domain", LogType.Warn);
                }
                if (heldBySafeguard > 0)
                {
                    ControllerLog.WriteLog($"{_transactionId} Group Sync: {heldBySafeguard} of {groups.Length} group(s) were held unchanged by the removal threshold", LogType.Warn);
                }
                if (failed > 0)
                {
                    ControllerLog.WriteLog($"{_transactionId} Group Sync: {failed} of {groups.Length} group(s) failed to cache", LogType.Warn);
                }
                // GroupSyncTally.IsPartial takes the fetch flag and the three counters to choose
                // between Partial and Completed; the completion log above is written either way.
                return GroupSyncTally.IsPartial(groupsListFetchFailed, notFound, heldBySafeguard, failed)
                    ? GroupSyncOutcome.Partial
                    : GroupSyncOutcome.Completed;
            }
            catch (Exception err)
            {
                ControllerLog.WriteLog($"Error Occured in Thread CacheGroupInSQL:" + err.ToString(), LogType.Debug);
                return GroupSyncOutcome.NotRun;
            }
            finally
            {
                // Release the Group Sync lock so the next scheduled run is not blocked by the lock TTL.
                DBConnector.GetSQLLock("GroupSyncOnceADay", _transactionId, 5);
            }
        }

        /// <summary>
        /// This is the entry point for UI requests. An empty groupGUIDs array caches the whole
        /// building list, which also prunes the cache through GetGroupsList. Otherwise the given
        /// GUIDs replace the shared GroupsList. The caller gets an answer within about 5
        /// seconds while caching goes on on a pool thread.
        /// </summary>
        public static void CacheGroupInSQL(string[] groupGUIDs, Sender sender, string method = "am", bool overrideThreshold = false)
        {
            try
            {
                // Logs the list left from a previous call before it is replaced. A null groupGUIDs
                // throws here and is answered by the catch with a 404.
                ControllerLog.WriteLog($"Caching the following groups1:{groupGUIDs.Length} : {GroupsList.Count} {String.Join(",", GroupsList)}", LogType.Debug);
                // An empty array fetches the building list, which also runs CleanupGroupCache. If
                // that fetch fails, GroupsList ends up empty and nothing is queued, yet the caller
                // still gets the 200 reply below.
                if (groupGUIDs.Length == 0) GetGroupsList();
                else GroupsList = new List<string>(groupGUIDs);
                ControllerLog.WriteLog($"Caching the following groups2:{groupGUIDs.Length} : {GroupsList.Count} {String.Join(",", GroupsList)}", LogType.Debug);

                // The same event goes into each group's cache call, which makes
                // UpdateGroupCacheInfo throw on database errors instead of swallowing them. It is
                // set once the whole batch finishes.
                var autoResetEvent = new AutoResetEvent(false);
                if (string.IsNullOrEmpty(method))
                {
                    method = Configs.dorrivioConfig.Methods != null && Configs.dorrivioConfig.Methods.ContainsKey("getMembers")
                        ? Configs.dorrivioConfig.Methods["getMembers"]
                        : "am";
                }

                // A copy is taken so the queued work keeps this batch even if another call
                // replaces the static GroupsList before the pool thread runs.
                string[] groupsToCache = GroupsList.ToArray();
                // Groups run one after another on a single pool thread, and a failing group is
                // logged before the loop moves on. This path takes neither the GroupSyncOnceADay
                // lock nor the IsCacheRunning check that CacheGroupsInSQL uses.
                ThreadPool.QueueUserWorkItem(c =>
                {
                    foreach (var group in groupsToCache)
                    {
                        try
                        {
                            // The GroupCacheResult is not used here, so groups that are not found
                            // or are held by the threshold show only in the log.
                            CacheGroupInSQL(group, method, overrideThreshold, autoResetEvent);
                        }
                        catch (Exception err)
                        {
                            ControllerLog.WriteLog("Error Occured in Action CacheGroupInSQL for group " + group + ":" + err.ToString(), LogType.Error);
                        }
                    }
                    autoResetEvent.Set();
                }, autoResetEvent);
                // Waits up to 5000 ms. A batch that completes in time answers 'Groups successfully
                // cached'; otherwise the reply is 'Updating...' while the pool thread continues.
                // Both use status 200, even when some groups failed, since per-group errors are
                // caught inside the work item.
                if (autoResetEvent.WaitOne(5000))
                    sender.Send("response", 200, "Groups successfully cached");
                else
                {
                    sender.Send("response", 200, "Updating...");
                }
            }
            catch (Exception err)
            {
                ControllerLog.WriteLog("Error Occured in Action CacheGroupInSQL:" + err.ToString(), LogType.Debug);
                // Only errors raised on the request thread reach this 404, such as a null array or
                // a failure while queuing the work; errors on the pool thread are logged there.
                sender.Send("response", 404, "An error occured when attempting to cache groups: " + err.Message);
            }
        }

        public static void GetCacheGroupInfo(string[] groupGUIDs, Sender sender)
        {
            MySqlConnection conn = null;
            try
            {
                conn = DBConnector.Connect(false);
                MySqlCommand result = conn.CreateCommand();
                StringBuilder query = new StringBuilder();
                // With no GUIDs the WHERE clause is left out, and every row of groupcacheinfo is
                // returned.
                if (groupGUIDs.Length > 0)
                {
                    // Builds one placeholder per GUID: for three GUIDs the clause is IN
                    // (@idParam1, @idParam2, @idParam3), and the values travel as parameters, not
                    // as SQL text.
                    query.Append("WHERE `groupGuid` IN (");
                    bool first = true;
                    int id = 1;
                    foreach (string guid in groupGUIDs)
                    {
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            query.Append(", ");
                        }

                        string lbl = "@idParam" + id;
                        query.Append(lbl);

                        result.Parameters.AddWithValue(lbl, guid);
                        id++;
                    }
                    // Once the WHERE prefix is appended, query is never empty, so this branch
                    // always closes the parenthesis and adds the semicolon.
                    if (query.Length > 0)
                    {
                        query.Append(");");
                    }
                }



                // COALESCE turns NULLs into display text: a missing CacheEnd shows '-', TimeToSync
                // shows 'Caching' while CacheEnd is NULL, and a never-synced group shows '-' for
                // lastSynced. The columns are read by position below, so the order of the select
                // list matters.
                result.CommandText = $"SELECT groupGuid, CacheStart,  COALESCE(CacheEnd,'-'), COALESCE(TIMEDIFF(CacheEnd, CacheStart), 'Caching') AS `TimeToSync`, COALESCE(lastSynced,'-') FROM `groupcacheinfo` {query}";
                MySqlDataReader reader = result.ExecuteReader();
                JArray ret = new JArray();
                while (reader.Read())
                {
                    var dat = new JObject();
                    dat.Add("groupGuid", reader.GetString(0));
                    dat.Add("CacheStart", reader.GetString(1));
                    dat.Add("CacheEnd", reader.GetString(2));
                    dat.Add("TimeToSync", reader.GetString(3));
                    dat.Add("lastSynced", reader.GetString(4));
                    ret.Add(dat);
                }
                // An empty result still gets status 200, with a text message instead of an array.
                if (ret.Count > 0)
                    sender.Send("response", 200, ret);
                else
                    sender.Send("response", 200, "Group(s) not found.");
            }
            catch (Exception e)
            {
                RPCServer.Library.Helper.SendException(e, sender);
            }
            finally
            {
                conn?.Close();
            }
        }


        public static GroupCacheResult CacheGroupInSQL(string groupGUID, string method = "am", bool overrideThreshold = false, AutoResetEvent autoResetEvent = null, string dc = "", string domainName = "")
        {
            // For a blank method the log shows 'mr', because a blank value falls to the default
            // branch of the switch below, which runs manual recursion.
            ControllerLog.WriteLog($"Caching group {groupGUID} using {(string.IsNullOrWhiteSpace(method) ? "mr" : method)} method", LogType.Trace);
            ControllerLog.WriteLog("Caching using " + method + " method", LogType.Trace);
            // DCManager.domains is used when set; otherwise the keys of the configured Domains
            // dictionary are used.
            IEnumerable<string> DomainsList = DCManager.domains ?? Configs.dorrivioConfig.Domains?.Keys;
            // Ordered domain search plan. When the caller names a domain, the group is known to live there, so it
            // is searched first. The rest stay in the configured order as the fallback. A token that is not a
            // configured domain is dropped.
            List<string> orderedDomains = GroupDomainSearchPlan.Build(domainName, DomainsList);
            // Only the preferred domain gets the caller's dc; every other domain is searched with
            // an empty dc value.
            string preferredDomain = string.IsNullOrWhiteSpace(domainName) ? null : domainName;
            bool cacheDone = false;
            foreach (var Domain in orderedDomains)
            {
                try
                {
                    // The match ignores case, so a domainName that differs only in letter case
                    // still gets the dc.
                    string dcForDomain = string.Equals(Domain, preferredDomain, StringComparison.OrdinalIgnoreCase) ? dc : "";
                    UserPrincipalCL upc = new UserPrincipalCL(Domain);
                    // The lookup is by objectGUID within this domain's context. A null result
                    // means the group is not in this domain, and the next domain is tried without
                    // touching groupcacheinfo.
                    GroupPrincipal GroupInfo = GroupPrincipal.FindByIdentity(upc.oUserPrincipal.Context, IdentityType.Guid, groupGUID);
                    if (GroupInfo == null)
                    {
                        continue;
                    }
                    else
                    {
                        // The Start mark is written only once the group is found, so NotFound
                        // groups never get an open row that IsCacheRunning would count. cacheDone
                        // records that the mark exists so the catch can close it.
                        UpdateGroupCacheInfo(groupGUID, TransactionType.Start, autoResetEvent);
                        cacheDone = true;
                    }
                    // 'am' and 'protocols' do not take the dc. Only 'adv' and manual recursion
                    // ('mr' or any unrecognised method) aim their searches at it.
                    switch (method)
                    {
                        case "am":
                            CacheGroupsAM(Domain, GroupInfo);
                            break;
                        case "adv":
                            CacheGroupsAdv(Domain, GroupInfo, dcForDomain);
                            break;
                        case "mr":
                            CacheGroupsManualRecursion(Domain, GroupInfo, null, "", dcForDomain);
                            break;
                        case "protocols":
                            CacheGroupProtocols(Domain, GroupInfo);
                            break;
                        default:
                            CacheGroupsManualRecursion(Domain, GroupInfo, null, "", dcForDomain);
                            break;
                    }

                    // Every strategy only stages rows in tempgroupcache. ClearGroupCache decides
                    // whether they replace groupcache and writes the End or EndWithoutSync mark.
                    // Returning here means the first domain that resolves the group is the only
                    // one cached.
                    return ClearGroupCache(groupGUID, overrideThreshold) ? GroupCacheResult.HeldByThreshold : GroupCacheResult.Cached;
                }
                catch (Exception err)
                {
                    ControllerLog.WriteLog("err occured during CacheGroupInSQL :" + err.ToString(), LogType.Debug);
                    // Closing the row with EndWithoutSync sets CacheEnd but leaves lastSynced, so
                    // the failure neither counts as a sync nor leaves an open mark for
                    // IsCacheRunning. Exceptions raised before the group was found skip this step.
                    if (cacheDone)
                    {
                        UpdateGroupCacheInfo(groupGUID, TransactionType.EndWithoutSync);
                    }
                    //There is likely an issue with the domain / connection, let the caller(s) know and stop caching.
                    throw;
                }
            }
            // Not found in any configured domain. Log it so an unresolvable group no longer fails silently.
            ControllerLog.WriteLog($"Group {groupGUID} was not found in any configured domain; nothing was cached.", LogType.Warn);
            // Reached only when every domain in the plan returned null from FindByIdentity, or the
            // plan was empty.
            return GroupCacheResult.NotFound;
        }

        private static void CacheGroupsAM(string domain, GroupPrincipal GroupInfo)
        {
            // GetMembers(true) expands nested groups itself, so this single call yields the
            // flattened member list.
            PrincipalSearchResult<Principal> members = GroupInfo.GetMembers(true);
            foreach (var member in members)
            {
                using (DirectoryEntry obDirEntry = member.GetUnderlyingObject() as DirectoryEntry)
                {
                    string whenChanged = DirectorySearchCL.GetProperty(obDirEntry, "whenChanged");
                    // Each member is cast to AuthenticablePrincipal. Enabled is a nullable bool,
                    // so a member with no known state is stored as an empty string rather than
                    // True or False.
                    string accountEnabled = ((AuthenticablePrincipal)member).Enabled.ToString();
                    // Every row is staged under the top group's name and GUID together with the
                    // member's objectGUID, one database round trip per member.
                    InsertGroupMember(GroupInfo.SamAccountName, GroupInfo.Guid.ToString(), domain, member.Guid.ToString(), whenChanged, accountEnabled);
                }
            }
        }

        private static void CacheGroupsAdv(string domain, GroupPrincipal GroupInfo, string dc = "")
        {
            // Match direct and nested users in one pass.
            var filter = LdapFilter.MemberUsersTransitive(GroupInfo.DistinguishedName);
            // userAccountControl is fetched only to derive the enabled flag; objectguid and
            // whenchanged are staged as GetProperty returns them.
            string[] Properties = { "objectguid", "whenchanged", "userAccountControl" };

            // When the caller gave a dc, it steers this search to that controller. The controller
            // actually used is read back from directorySearch.DC for the info row.
            DirectorySearchCL directorySearch = new DirectorySearchCL(domain, true, "", "", dc);
            SearchResultCollection results = directorySearch.SearchDeForAll(filter, Properties);
            foreach (SearchResult result in results)
            {

                string userGuid = DirectorySearchCL.GetProperty(result, "objectguid");
                string whenChanged = DirectorySearchCL.GetProperty(result, "whenchanged");
                string userAccessControl = DirectorySearchCL.GetProperty(result, "userAccountControl");
                // Bit 0x0002 of userAccountControl is the disabled flag. For 512, 512 & 2 = 0, so
                // enabled is True; for 514 the result is 2, so enabled is False. A non-numeric
                // value makes Convert.ToInt32 throw, which ends this group's caching.
                bool accountEnabled = !(Convert.ToBoolean(Convert.ToInt32(DirectorySearchCL.GetProperty(result, "userAccountControl")) & 0x0002));
                InsertGroupMember(GroupInfo.SamAccountName, GroupInfo.Guid.ToString(), domain, userGuid, whenChanged, accountEnabled.ToString());
            }

            // Writes '<DC>.<domain>' into CachedByDC. The row exists by now because
            // CacheGroupInSQL wrote the Start mark before calling this method.
            LogDCNameCachingGroup(GroupInfo.Guid.ToString(), $"{directorySearch.DC}.{domain}");
        }

        /// <summary>
        /// This walks nested groups by DN. Every level stages rows under the top group's name and
        /// GUID, so the cache holds one flattened member list. visitedGroupDNs holds the DNs already
        /// searched and stops cycles between groups.
        /// </summary>
        private static void CacheGroupsManualRecursion(string domain, GroupPrincipal GroupInfo, HashSet<string> visitedGroupDNs = null, string searchGroupDN = "", string dc = "")
        {

            // The first call passes no DN and starts from the group itself; nested calls pass the
            // DN to search.
            searchGroupDN = string.IsNullOrEmpty(searchGroupDN) ? GroupInfo.DistinguishedName : searchGroupDN;
            //recursively searching nested distributed groups
            if (visitedGroupDNs != null && visitedGroupDNs.Contains(searchGroupDN))
                return;
            // The set is created on the first call and shared by reference with every nested call,
            // so a DN reached through two paths is searched once.
            if (visitedGroupDNs == null)
                visitedGroupDNs = new HashSet<string>();

            // Marking the DN before searching stops a group that lists itself, or a loop such as A
            // in B in A, from recursing again.
            visitedGroupDNs.Add(searchGroupDN);

            string[] GroupProperties = { "distinguishedname", "samaccountname", "objectguid" };
            // This check runs after the DN was added to the visited set. A group with no DN ends
            // the whole walk with an exception whose message starts with 404.
            if (string.IsNullOrEmpty(GroupInfo.DistinguishedName))
                throw new Exception("404:Group not found.");
            string[] UserProperties = { "objectguid", "whenchanged", "userAccountControl" };
            string[] SecGrpProperties = { "distinguishedname" };
            List<String> grpLevel2 = new List<String>();

            // Each level opens its own DirectorySearchCL. Nested levels get dc as its default
            // empty string, because the recursive call below does not pass it, so only the top
            // level is pinned to the caller's controller.
            DirectorySearchCL directorySearch = new DirectorySearchCL(domain, true, "", "", dc);
            string filter = LdapFilter.MemberUsers(searchGroupDN);
            // Finds the direct user members of this one DN; nested users are reached through the
            // group recursion below.
            SearchResultCollection results = directorySearch.SearchDeForAll(filter, UserProperties);
            foreach (SearchResult result in results)
            {

                string Guid = DirectorySearchCL.GetProperty(result, "objectguid");
                bool AccountEnabled = !(Convert.ToBoolean(Convert.ToInt32(DirectorySearchCL.GetProperty(result, "userAccountControl")) & 0x0002));
                string WhenChanged = DirectorySearchCL.GetProperty(result, "whenchanged");
                // Rows from every level carry the top group's SamAccountName and GUID. A user in
                // both the group and a nested group is inserted twice, and the second insert is
                // ignored if the database reports a duplicate.
                InsertGroupMember(GroupInfo.SamAccountName, GroupInfo.Guid.ToString(), domain, Guid, WhenChanged, AccountEnabled.ToString());
            }



            // Nested security groups are collected fully before any recursion starts; only DNs not
            // yet visited are queued.
            filter = LdapFilter.MemberSecurityGroups(searchGroupDN);
            foreach (SearchResult result in directorySearch.SearchDeForAll(filter, SecGrpProperties))
            {
                Dictionary<string, string> groupProperties = DirectorySearchCL.GetSelectedProperties(result, GroupProperties);

                if (!visitedGroupDNs.Contains(groupProperties["distinguishedname"]))
                    grpLevel2.Add(groupProperties["distinguishedname"]);

            }

            foreach (string nestedGroupDN in grpLevel2)
            {
                // Recursion goes depth first, one nested group at a time, adding one stack frame
                // and one directory searcher per level of nesting.
                CacheGroupsManualRecursion(domain, GroupInfo, visitedGroupDNs, nestedGroupDN);
            }



            // Each level writes CachedByDC after its nested calls return, so the top level's write
            // comes last and is the value left in the row.
            LogDCNameCachingGroup(GroupInfo.Guid.ToString(), $"{directorySearch.DC}.{domain}");
        }

        /// <summary>
        /// This is the same flattened walk over System.DirectoryServices.Protocols, with pages of
        /// 100 entries. Errors are logged and rethrown, so the caller does not go on to
        /// ClearGroupCache with a partial walk.
        /// </summary>
        private static void CacheGroupProtocols(string domain, GroupPrincipal GroupInfo, HashSet<string> visitedGroupDNs = null, string searchGroupDN = "")
        {
            // Uses the same visited-set pattern as manual recursion, but here the DN is only
            // marked after the user pages are read, just before nested groups are searched.
            if (visitedGroupDNs == null)
                visitedGroupDNs = new HashSet<string>();

            searchGroupDN = string.IsNullOrEmpty(searchGroupDN) ? GroupInfo.DistinguishedName : searchGroupDN;

            DirectoryEntry de = null;

            // The search base for both searches below comes from Helper.GetOUPath applied to the
            // group DN.
            string ouDomainPath = Helper.GetOUPath(searchGroupDN);

            // The domain name is used as the LDAP server, and the credentials come from dorrivioConfig.
            using LdapConnection searchProtocol = new LdapConnection(domain);
            // Every level takes its credentials from LdapUser, LdapPass and LdapDomain in
            // dorrivioConfig. Each level opens a new LdapConnection, which is disposed when that
            // level returns.
            NetworkCredential cred = new NetworkCredential(dorrivioConfig.LdapUser, dorrivioConfig.LdapPass, dorrivioConfig.LdapDomain);
            searchProtocol.Credential = cred;

            SearchResponse searchResponse;

            // whenchanged values are parsed as generalized time with one fractional digit and a
            // trailing Z, then rewritten as yyyy-MM-dd HH:mm:ss.
            string strDateTimeFormat = "yyyyMMddHHmmss.f'Z'";
            DateTime convertedDate;

            try
            {
                string filter = "";

                filter = LdapFilter.MemberUsers(searchGroupDN);
                // Pages hold 100 entries. The server's cookie is copied into this same control so
                // the next SendRequest asks for the following page.
                PageResultRequestControl pageResultRequestControl = new PageResultRequestControl(100);//250 <- this number can be anywhere from 1 to 1000 REQ
                PageResultResponseControl pageResponse;
                // DomainScope asks the server not to return referrals to other domains.
                SearchOptionsControl searchOptionsControl = new SearchOptionsControl(SearchOption.DomainScope);
                ControllerLog.WriteLog($"{ouDomainPath}, {filter}", LogType.Debug);
                // A null attribute list requests all attributes of each matching entry.
                SearchRequest searchRequest = new SearchRequest(ouDomainPath, filter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                searchRequest.Controls.Add(pageResultRequestControl);
                searchRequest.Controls.Add(searchOptionsControl);
                do
                {
                    searchResponse = (SearchResponse)searchProtocol.SendRequest(searchRequest);

                    // A reply without exactly one page control ends this level with a normal
                    // return. The caller then goes on to ClearGroupCache with the rows staged so
                    // far and no nested groups from this level.
                    if (searchResponse.Controls.Length != 1 || !(searchResponse.Controls[0] is PageResultResponseControl))
                    {
                        ControllerLog.WriteLog($"Server cannot page result set", LogType.Debug);
                        return;
                    }
                    ControllerLog.WriteLog($"{searchResponse.Entries.Count} entries", LogType.Debug);
                    foreach (SearchResultEntry entry in searchResponse.Entries)
                    {
                        SearchResultAttributeCollection attributes = entry.Attributes;
                        DirectoryAttribute userGuid = attributes["objectguid"];
                        // Uses the same disabled-bit test as the other strategies: 514 & 2 = 2
                        // gives False, and 512 gives True. A missing userAccountControl attribute
                        // throws here and ends the walk through the catch below.
                        bool AccountEnabled = !(Convert.ToBoolean(Convert.ToInt32(attributes["userAccountControl"][0]) & 0x0002));
                        DirectoryAttribute whenChanged = attributes["whenchanged"];

                        string WhenChanged = String.Empty;
                        try
                        {
                            // A value that does not match the pattern is logged and staged as an
                            // empty string; the member is still inserted.
                            convertedDate = DateTime.ParseExact(whenChanged[0].ToString(), strDateTimeFormat, CultureInfo.CurrentCulture);
                            WhenChanged = convertedDate.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch (Exception)
                        {
                            ControllerLog.WriteLog("CacheGroupController.protocols: Failed to change date time", LogType.Debug);
                        }
                        // objectguid arrives as raw bytes, and new Guid(byte[]) yields the string
                        // form stored in userGUID.
                        InsertGroupMember(GroupInfo.SamAccountName, GroupInfo.Guid.ToString(), domain, new Guid((byte[])userGuid[0]).ToString(), WhenChanged, AccountEnabled.ToString());
                    }
                    pageResponse = (PageResultResponseControl)searchResponse.Controls[0];
                    ControllerLog.WriteLog(pageResponse.TotalCount.ToString() + " estimated total", LogType.Debug);
                    // An empty cookie marks the last page; the break and the loop condition test
                    // the same thing.
                    if (pageResponse.Cookie.Length == 0)
                        break;
                    pageResultRequestControl.Cookie = pageResponse.Cookie;
                }
                while (pageResponse.Cookie.Length != 0);


                //recursively searching nested distributed groups
                visitedGroupDNs.Add(searchGroupDN);
                // Nested groups are found with a second paged search over the same base, using a
                // fresh page control.
                filter = LdapFilter.MemberGroups(searchGroupDN);
                pageResultRequestControl = new PageResultRequestControl(100);//250 <- this number can be anywhere from 1 to 1000 REQ
                searchOptionsControl = new SearchOptionsControl(SearchOption.DomainScope);
                searchRequest = new SearchRequest(ouDomainPath, filter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                searchRequest.Controls.Add(pageResultRequestControl);
                searchRequest.Controls.Add(searchOptionsControl);
                do
                {
                    searchResponse = (SearchResponse)searchProtocol.SendRequest(searchRequest);
                    if (searchResponse.Controls.Length != 1 || !(searchResponse.Controls[0] is PageResultResponseControl))
                    {
                        ControllerLog.WriteLog($"Server cannot page result set", LogType.Debug);
                        return;
                    }
                    foreach (SearchResultEntry entry in searchResponse.Entries)
                    {
                        SearchResultAttributeCollection attributes = entry.Attributes;
                        // The variables are named for a GUID, but the value read is the nested
                        // group's distinguishedname. That DN keys the visited set and sets the
                        // next level's search.
                        DirectoryAttribute userGuid = attributes["distinguishedname"];
                        string Guid = userGuid[0].ToString();
                        // Each nested group is walked, on its own connection, while this page is
                        // being read and before the next page is requested.
                        if (!visitedGroupDNs.Contains(Guid))
                            CacheGroupProtocols(domain, GroupInfo, visitedGroupDNs, Guid);
                    }
                    pageResponse = (PageResultResponseControl)searchResponse.Controls[0];
                    if (pageResponse.Cookie.Length == 0)
                        break;
                    pageResultRequestControl.Cookie = pageResponse.Cookie;
                }

                while (pageResponse.Cookie.Length != 0);

                return;

            }
            catch (Exception err)
            {
                ControllerLog.WriteLog(err.ToString(), LogType.Debug);
                throw;
            }
            finally
            {
                de?.Dispose();
            }
        }

        static bool UpdateGroupCacheInfo(string groupGuid, TransactionType transactionType, AutoResetEvent autoResetEvent = null)
        {

            try
            {
                using (MySqlConnection conn = DBConnector.Connect(false, 2))
                {
                    string query = string.Empty;
                    switch (transactionType)
                    {
                        case TransactionType.End:
                            // End stamps both columns. lastSynced is what SortGroupsList orders by
                            // and what GetGroups and GetUsers require to be non-null.
                            query = "UPDATE groupcacheinfo SET CacheEnd = NOW(), lastSynced=NOW() WHERE groupGuid=@groupGuid; ";
                            break;
                        case TransactionType.Start:
                            // The upsert either creates the row or reopens an existing one with a
                            // fresh CacheStart and CacheEnd NULL, leaving lastSynced untouched.
                            // Until an End mark arrives, IsCacheRunning counts the group for four
                            // hours.
                            query = "INSERT INTO groupcacheinfo(groupGuid, CacheStart, CacheEnd) VALUES(@groupGuid, NOW(), NULL) ON DUPLICATE KEY UPDATE CacheStart = NOW(), CacheEnd=NULL; ";
                            break;
                        case TransactionType.EndWithoutSync:
                            query = "UPDATE groupcacheinfo SET CacheEnd = NOW() WHERE groupGuid=@groupGuid; ";
                            break;
                    }
                    using (MySqlCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.Parameters.AddWithValue("@groupGuid", groupGuid);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception err)
            {
                ControllerLog.WriteLog("UpdateGroupCacheInfo Exception :" + err, LogType.Debug);
                // Without an event, as in the daily pass, a database failure here is only logged
                // and caching continues. With the UI's event it becomes an exception that stops
                // that group. The method returns false in every case.
                if (autoResetEvent != null)
                    throw new Exception("Unable to make database connection in UpdateGroupCacheInfo");
            }
            return false;
        }

        public static bool ClearGroupCache(string GroupGuid, bool overrideThreshold = false)
        {
            //Clear old group users prior to inserting new and also handle threshold check

            MySqlConnection conn = DBConnector.Connect(false);
            //Move over new groups, delete the temp group cache.
            bool hitThreshold = false;

            // The caller's override skips the threshold query entirely, so the staged rows always
            // replace the cache.
            if (overrideThreshold)
            {
                ControllerLog.WriteLog($"GroupsCacheThreshold will be disabled because a method override was detected.", LogType.Debug);
            }
            else
            {
                // The threshold is measured before the transaction, on its own connection.
                // CheckGroupsThreshold returns false on any error, which lets the swap go ahead.
                hitThreshold = CheckGroupsThreshold(GroupGuid);
            }

            // The delete, the copy and the temp cleanup commit or roll back together.
            MySqlTransaction trans = conn.BeginTransaction();
            try
            {
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = trans;
                    cmd.Parameters.AddWithValue("@groupGuid", GroupGuid);
                    if (!hitThreshold)
                    {
                        cmd.CommandText = "DELETE FROM `groupcache` WHERE `groupGUID` = @groupGuid";
                        cmd.ExecuteNonQuery();

                        // SELECT * copies tempgroupcache columns by position, so both tables must
                        // keep the same column count and order.
                        cmd.CommandText = "INSERT INTO `groupcache` SELECT * FROM `tempgroupcache` WHERE `groupGUID` = @groupGuid";
                        cmd.ExecuteNonQuery();
                    }
                    // Temp rows are removed whether or not the threshold held the cache, so the
                    // next run stages from scratch.
                    cmd.CommandText = "DELETE FROM `tempgroupcache` WHERE `groupGUID` = @groupGuid";
                    cmd.ExecuteNonQuery();

                    trans.Commit();
                }
            }
            catch (Exception err)
            {
                ControllerLog.WriteLog(err.ToString(), LogType.Debug);
                //Rollback in the event of an exception
                trans.Rollback();
                // On failure the info row is not updated here; the rethrow reaches
                // CacheGroupInSQL, which writes EndWithoutSync.
                throw;
            }
            finally
            {
                conn.Close();
            }

            // A held group gets EndWithoutSync, so its lastSynced keeps its previous value and
            // SortGroupsList keeps ranking it as older. A swapped group gets End.
            UpdateGroupCacheInfo(GroupGuid, hitThreshold ? TransactionType.EndWithoutSync : TransactionType.End);
            return hitThreshold;
        }

        public static bool CheckGroupsThreshold(string GroupGuid)
        {
            try
            {
                using (MySqlConnection conn = DBConnector.Connect(false))
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    // One command and one parameter serve all three queries. ReadUserGuids swaps
                    // the command text and disposes each reader so the next query can run on the
                    // same connection.
                    cmd.Parameters.AddWithValue("@groupGuid", GroupGuid);

                    // materialize both user GUID sets so the math is testable
                    List<string> newUsers = ReadUserGuids(cmd,
                        "SELECT userGUID FROM tempgroupcache WHERE groupGUID = @groupGuid");
                    List<string> oldUsers = ReadUserGuids(cmd,
                        "SELECT userGUID FROM groupcache WHERE groupGUID = @groupGuid");

                    ControllerLog.WriteLog($"CheckGroupsThreshold: {newUsers.Count} new user records in tempgroupcache table", LogType.Debug);
                    ControllerLog.WriteLog($"CheckGroupsThreshold: {oldUsers.Count} old user records in groupcache table", LogType.Debug);

                    // SqlCacheThreshold is read as a whole percentage and handed to
                    // GroupCacheThreshold.Evaluate together with both GUID lists.
                    int thresholdPercentage = Configs.dorrivioConfig.SqlCacheThreshold;

                    GroupCacheThreshold.Result outcome = GroupCacheThreshold.Evaluate(oldUsers, newUsers, thresholdPercentage);

                    // group name for the log lines
                    cmd.CommandText = "SELECT groupName from groupcache WHERE groupGUID = @groupGuid";
                    // groupName comes from the current groupcache rows. For a group never cached
                    // before it is null, and the log lines show an empty name.
                    object groupName = cmd.ExecuteScalar();

                    // With no removals the cache is never held, however many users were added.
                    if (outcome.Removed == 0)
                    {
                        ControllerLog.WriteLog($"{groupName} has no user removals, skipping threshold check...", LogType.Debug);
                        return false;
                    }

                    ControllerLog.WriteLog($"{groupName} has {outcome.Removed} old user(s) being removed..", LogType.Debug);
                    ControllerLog.WriteLog($"{groupName} has {outcome.Added} new user(s) being added...", LogType.Debug);

                    if (outcome.IsHit)
                        ControllerLog.WriteLog(
                            $"GroupsCacheThreshold hit for {groupName}, cache left unchanged until a re-cache with Override Thresholds. " +
                            $"Old user count: {outcome.OldCount} New user count: {outcome.NewCount}. " +
                            $"Set threshold: {thresholdPercentage}%. Calculated group removal change: {outcome.RemovalPercent:0.##}%", LogType.Error);
                    else
                        ControllerLog.WriteLog(
                            $"GroupsCacheThreshold not hit for {groupName}, groups cache will be updated. " +
                            $"Old user count: {outcome.OldCount} New user count: {outcome.NewCount}. " +
                            $"Set threshold: {thresholdPercentage}%. Calculated group removal change: {outcome.RemovalPercent:0.##}%", LogType.Debug);

                    return outcome.IsHit;
                }
            }
            catch (Exception err)
            {
                ControllerLog.WriteLog("Error while calculating groupsCacheThreshold. " +
                    "Thresholds will be disabled: " + err.ToString(), LogType.Debug);
                // Any error disables the threshold for this group, so ClearGroupCache goes ahead
                // with the swap.
                return false;
            }
        }

        private static List<string> ReadUserGuids(MySqlCommand cmd, string query)
        {
            var results = new List<string>();
            cmd.CommandText = query;
            using (MySqlDataReader rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    // NULL userGUID values are skipped, so they count as neither old nor new
                    // users.
                    if (!rd.IsDBNull(0))
                        results.Add(rd.GetString(0));
                }
            }
            return results;
        }


        public static void InsertGroupMember(string groupName, string groupGUID, string domain, string userGUID, string whenChanged, string accountEnabled)
        {
            // Opens a connection for every member row and closes it in finally, so a large group
            // means one connection and one insert per member.
            MySqlConnection conn = DBConnector.Connect(false);
            try
            {
                string query = "INSERT INTO `TempGroupCache` " +
                    "(`groupName`, `groupGUID`, `domain`, `userGUID`, `whenChanged`, `accountEnabled`)" +
                    " VALUES (@groupName, @groupGuid, @domain, @userGuid, @whenChanged, @accountEnabled) ";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Parameters.AddWithValue("@groupName", groupName);
                    cmd.Parameters.AddWithValue("@groupGuid", groupGUID);
                    cmd.Parameters.AddWithValue("@domain", domain);
                    cmd.Parameters.AddWithValue("@userGuid", userGUID);
                    cmd.Parameters.AddWithValue("@whenChanged", whenChanged);
                    cmd.Parameters.AddWithValue("@accountEnabled", accountEnabled);

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception err)
            {
                // A failure whose message mentions 'duplicate' is treated as already staged and
                // ignored, so a user reached through more than one nested group does not end the
                // walk. Any other failure is logged and rethrown.
                if (err.Message.ToLower().Contains("duplicate"))
                    return;
                ControllerLog.WriteLog(err.ToString(), LogType.Warn);
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        public static void LogDCNameCachingGroup(string groupGUID, string DomainDc)
        {
            MySqlConnection conn = DBConnector.Connect(false);
            try
            {
                // This only updates an existing row; the Start mark written in CacheGroupInSQL
                // creates the row first.
                string query = "UPDATE `groupcacheinfo` SET `CachedByDC` = @cachedByDc WHERE `groupGUID` = @groupGuid";
                ControllerLog.WriteLog($"SQL Cache currently using - Domain Controller: {DomainDc} for Group GUID: {groupGUID}", LogType.Debug);
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    cmd.Parameters.AddWithValue("@cachedByDc", DomainDc);
                    cmd.Parameters.AddWithValue("@groupGuid", groupGUID);

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception err)
            {
                // Failures are logged and swallowed, so recording the DC never stops a cache.
                ControllerLog.WriteLog(err.ToString(), LogType.Warn);
            }
            finally
            {
                conn.Close();
            }
        }

        public static bool IsCacheRunning()
        {
            // Counts rows whose CacheEnd is NULL and whose CacheStart falls within the last four
            // hours. A row started five hours ago and never ended is not counted, which is how a
            // crashed run stops blocking later ones.
            var query = "SELECT COUNT(*) from `groupcacheinfo` WHERE CacheEnd IS NULL AND CacheStart >= NOW() - INTERVAL 4 HOUR";

            using (MySqlConnection conn = DBConnector.Connect(false))
            using (MySqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = query;
                // A single open row is enough to make the result true, including one opened by
                // this process's UI path.
                if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reorders unique groups as never cached, oldest, then most recently cached
        /// </summary>
        /// <returns>Returned reordered array of unique group guids</returns>
        public static string[] SortGroupsList()
        {
            try
            {
                // Refreshes GroupsList first, which also runs CleanupGroupCache, so rows for
                // dropped groups are gone before this query reads groupcacheinfo.
                GetGroupsList();
                List<string> groupsSortCachedRecently = new List<string>();
                List<string> tempGroupsListRecently = new List<string>();

                // In MySQL an ascending sort places NULL first, so groups that were never
                // successfully synced lead each bucket built below.
                string query = @"SELECT * from `groupcacheinfo` GROUP BY `groupGuid` ORDER BY lastSynced ASC";
                DateTime currentTime = DateTime.Now;
                using (MySqlConnection conn = DBConnector.Connect(false))
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query;
                    MySqlDataReader rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        var groupGuid = rd.GetString("GroupGuid");

                        DateTime cacheStart = rd.GetDateTime("CacheStart");

                        var cacheEndIndex = rd.GetOrdinal("CacheEnd");

                        // An empty GroupsList, as after a failed fetch, admits every row;
                        // otherwise rows for groups outside the list are ignored.
                        if (!(GroupsList?.Count > 0) || GroupsList.Contains(groupGuid))
                        {
                            // A row still open more than a day after its start goes to the stale
                            // bucket. Everything else, whether finished or started within the last
                            // day, goes to the recent bucket in lastSynced order.
                            if (rd.IsDBNull(cacheEndIndex) && cacheStart < currentTime.AddDays(-1))
                                //If it hasn't been cached in 24 hours and never finished adding it to the cache
                                tempGroupsListRecently.Add(groupGuid);
                            else
                                // Groups recently cached or groups that are updated more than once a day may not
                                // be caught by the earlier condition.  This is for those groups for which we need
                                // to remember the time they were last cached.
                                groupsSortCachedRecently.Add(groupGuid);
                        }
                    }
                }

                // Note: Important that these lines are in this order. We need to cache the groups that do not appear
                // in the table at all, then cache the groups that are in the table starting with the oldest and ending
                // with the most recently synced.

                // Cache the groups we don't have in our table
                List<string> groupsToCache = new List<string>();
                // Groups from the list with no row at all come first. Example: the list is A, B,
                // C; B has an open row from two days back and C finished, so the result is A, B,
                // C. With an empty list nothing is added here.
                groupsToCache.AddRange(GroupsList.Where(p => !groupsSortCachedRecently.Contains(p) && !tempGroupsListRecently.Contains(p)));
                ControllerLog.WriteLog($"SortGroupsList: Groups never cached: {String.Join(",", groupsToCache)}", LogType.Debug);

                // Cache groups that have not been synced in 24 hours
                groupsToCache.AddRange(tempGroupsListRecently);
                ControllerLog.WriteLog($"SortGroupsList: Groups not recently cached: {String.Join(",", tempGroupsListRecently)}", LogType.Debug);

                // Cache the groups that were synced more recently
                groupsToCache.AddRange(groupsSortCachedRecently);
                ControllerLog.WriteLog($"SortGroupsList: Groups recently cached: {String.Join(",", groupsSortCachedRecently)}", LogType.Debug);
                ControllerLog.WriteLog($"SortGroupsList: Final sorted groupsList: {String.Join(",", groupsToCache)}", LogType.Debug);

                return groupsToCache.ToArray();
            }
            catch (Exception err)
            {
                // Log error reverting to list default sort
                ControllerLog.WriteLog($"SortGroupsList: Error while sorting groups list for caching. Using default list order: {err}", LogType.Debug);
                // On any error the list is returned in the building's order. If the fetch had
                // failed, that list is empty and the pass caches nothing.
                return GroupsList.ToArray();
            }
        }


        /// <summary>
        /// Builds the query but does not run it; the caller executes the returned command on the
        /// connection it passed in.
        /// </summary>
        public static MySqlCommand GetGroups(Dictionary<string, string> filter, MySqlConnection conn, string domain)
        {
            MySqlCommand result = conn.CreateCommand();

            int count = 0;
            string having = "";

            try
            {
                // The join drops cached groups that have no info row, and lastSynced IS NOT NULL
                // drops groups never swapped in successfully.
                string query = "SELECT `groupName`, groupcache.`groupGUID`, COUNT(DISTINCT `userGUID`) AS `memberships`, `lastSynced` FROM `groupcache`";

                query += " INNER JOIN `groupcacheinfo` t2 ON groupcache.`groupGUID` = t2.`groupGUID` WHERE `lastSynced` IS NOT NULL";

                if (filter.Count > 0)
                {
                    foreach (var kvp in filter)
                    {
                        // Numeric filters arrive as 'value@operator'. 'memberships' is an
                        // aggregate, so it goes into HAVING after GROUP BY rather than into WHERE.
                        if (kvp.Key == "memberships")
                        {
                            // A value with no '@' makes str[1] throw IndexOutOfRangeException,
                            // which is logged and rethrown below.
                            var str = kvp.Value.Split('@');
                            var val = str[0];
                            var op = str[1];

                            // '{}' selects an inclusive range. As the first filter,
                            // '1,000-5,000@{}' gives start 1000 and end 5000 and produces HAVING
                            // `memberships` >= @0 AND `memberships` <= @1, using two parameter
                            // slots.
                            if (op == "{}")
                            {
                                var r = val.Split('-');
                                int start = int.Parse(StripCommas(r[0]));
                                int end = int.Parse(StripCommas(r[1]));
                                result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.Int32, start));
                                having += $"HAVING `{kvp.Key}` >= @{count}";
                                count++;
                                result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.Int32, end));
                                having += $" AND `{kvp.Key}` <= @{count}";
                            }
                            else
                            {
                                result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.Int32, int.Parse(StripCommas(val))));
                                // Any other operator goes through SafeOperator: '>=' is kept, and
                                // an unknown one becomes '='.
                                having += $"HAVING `{kvp.Key}` {SafeOperator(op)} @{count}";
                            }
                        }
                        else if (kvp.Key == "lastSynced")
                        {
                            // lastSynced filters go into WHERE as an inclusive range from the
                            // start date to 23:59:59 of the end date.
                            var range = GetLastSyncedRange(kvp.Value);
                            result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.DateTime, range[0]));
                            query += $" AND `{kvp.Key}` >= @{count}";
                            count++;
                            result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.DateTime, range[1]));
                            query += $" AND `{kvp.Key}` <= @{count}";
                        }
                        else
                        {
                            // Any other key matches its groupcache column by substring with LIKE.
                            // The key becomes a column name after its backticks are doubled, and
                            // the value is bound as a parameter.
                            result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.VarChar, "%" + kvp.Value + "%"));
                            query += $" AND groupcache.`{EscapeIdentifier(kvp.Key)}` LIKE @{count}";
                        }

                        // Parameters are named by position, so each filter, and each half of a
                        // range, takes the next number; the SQL refers to them as @0, @1 and so
                        // on.
                        count++;
                    }
                }

                // At most one HAVING clause can appear, because the dictionary holds the
                // 'memberships' key at most once.
                query += " GROUP BY `groupName` " + having;
                result.CommandText = query;
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog("Error occurred - GetGroups :" + e.ToString(), LogType.Debug);
                throw;
            }

            return result;
        }

        public static MySqlCommand GetUsers(Dictionary<string, string> filter, MySqlConnection conn, string domain)
        {
            MySqlCommand result = conn.CreateCommand();

            int count = 0;

            string having = "";

            try
            {
                // Joins groupcache to the user table by LdapGUID, so cached members with no user
                // row are left out. COUNT over the joined rows is exposed as `groups`.
                string query = "SELECT DISTINCT `DisplayName`, `FirstName`, `LastName`, `LdapGUID`, groupcache.`groupGUID`, COUNT(LdapGUID) AS groups, t1.`lastSynced` FROM groupcache";

                query += " INNER JOIN (SELECT DISTINCT `lastSynced`, groupcacheinfo.`groupGuid` FROM `groupcacheinfo`) t1 ON groupcache.`groupGUID` = t1.`groupGUID`";

                query += " INNER JOIN user ON user.LdapGUID=groupcache.userGUID WHERE `lastSynced` IS NOT NULL";

                if (filter.Count > 0)
                {
                    foreach (var kvp in filter)
                    {
                        // 'groups' follows the same 'value@operator' and '{}' range rules as
                        // memberships in GetGroups.
                        if (kvp.Key == "groups")
                        {
                            var str = kvp.Value.Split('@');
                            var val = str[0];
                            var op = str[1];

                            if (op == "{}")
                            {
                                var range = val.Split('-');
                                int start = int.Parse(StripCommas(range[0]));
                                int end = int.Parse(StripCommas(range[1]));
                                result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.Int32, start));
                                having += $"HAVING `{kvp.Key}` >= @{count}";
                                count++;
                                result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.Int32, end));
                                having += $" AND `{kvp.Key}` <= @{count}";
                            }
                            else
                            {
                                result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.Int32, val));
                                having += $"HAVING `{kvp.Key}` {SafeOperator(op)} @{count}";
                            }
                        }
                        else if (kvp.Key == "lastSynced")
                        {
                            var range = GetLastSyncedRange(kvp.Value);
                            result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.DateTime, range[0]));
                            query += $" AND `{kvp.Key}` >= @{count}";
                            count++;
                            result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.DateTime, range[1]));
                            query += $" AND `{kvp.Key}` <= @{count}";
                        }
                        else if (kvp.Key == "name")
                        {
                            result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.VarChar, "%" + kvp.Value + "%"));
                            // 'name' reuses one parameter for three LIKE tests, so it matches on
                            // any of DisplayName, FirstName or LastName.
                            query += $" AND (`DisplayName` LIKE @{count} OR `FirstName` LIKE @{count} OR `LastName` LIKE @{count})";
                        }
                        else
                        {
                            result.Parameters.Add(CreateParamForQuery(result, count, MySqlDbType.VarChar, "%" + kvp.Value + "%"));
                            // Other keys are unqualified column names, so they resolve against
                            // whichever joined table has that column.
                            query += $" AND `{EscapeIdentifier(kvp.Key)}` LIKE @{count}";
                        }

                        count++;
                    }
                }

                // Grouping by LdapGUID gives one row per user, and the count is that user's number
                // of cached group memberships.
                query += " GROUP BY `LdapGUID` " + having;
                result.CommandText = query;
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog("Error occurred - GetUsers :" + e.ToString(), LogType.Debug);
                throw;
            }

            return result;
        }

        public static MySqlParameter CreateParamForQuery(MySqlCommand result, int index, MySqlDbType type, object value)
        {
            MySqlParameter param = result.CreateParameter();
            // The name is only the index, matching the @0, @1 references written into the SQL.
            param.ParameterName = $"{index}";
            param.MySqlDbType = type;
            param.Value = value;

            return param;
        }

        // lastSynced is in the form: DateTime - DateTime
        private static DateTime[] GetLastSyncedRange(string lastSynced)
        {
            // Splits on '-' and takes the first and last pieces, so each side must be date text
            // without hyphens; DateTime.Parse accepts the spaces around the separator.
            string[] range = lastSynced.Split('-');

            DateTime start = DateTime.Parse(range.First());
            DateTime end;
            end = DateTime.Parse(range.Last());
            // The end is moved to 23:59:59 of its day so the whole end date is included.
            end = end.Date.Add(GetTimeForDate("23:59:59"));

            return new DateTime[] { start, end };
        }

        private static TimeSpan GetTimeForDate(string time)
        {
            // Expects 'h:m:s'; any other shape, or a non-numeric part, yields zero. '23:59:59'
            // gives 23 h 59 min 59 s.
            string[] hms = time.Split(':');

            if (hms.Length != 3)
            {
                return new TimeSpan(0, 0, 0);
            }

            string h = hms[0];
            string m = hms[1];
            string s = hms[2];

            if (!(TryParseNum(h) && TryParseNum(m) && TryParseNum(s)))
            {
                return new TimeSpan(0, 0, 0);
            }

            return new TimeSpan(int.Parse(h), int.Parse(m), int.Parse(s));
        }

        static bool TryParseNum(string text)
        {
            int num;
            // Reports whether the text parses as an int once commas are removed; the parsed value
            // is discarded.
            return int.TryParse(StripCommas(text), out num);
        }

        private static string StripCommas(string str)
        {
            // '1,000' becomes '1000'; text without commas is returned as is. A null string throws
            // here.
            if (!str.Contains(","))
                return str;

            return str.Replace(",", "");
        }

        private static string SafeOperator(string op)
        {
            // Null becomes empty and is then mapped to '='; ' <= ' is trimmed to '<='.
            string trimmed = op?.Trim() ?? "";
            return AllowedOperators.Contains(trimmed) ? trimmed : "=";
        }

        private static string EscapeIdentifier(string name)
        {
            // Doubling backticks keeps a key inside its backtick quotes: a`b becomes a``b. Null
            // becomes an empty name.
            return (name ?? "").Replace("`", "``");
        }

        /// <summary>
        /// prune groupcacheinfo (and the groupcache members for any dropped group) against the building's
        /// current GroupsList so deleted AD groups no longer linger. Skipped when GroupsList is empty, since purging
        /// against an empty list would wipe the whole cache.
        /// </summary>
        public static void CleanupGroupCache()
        {
            if (GroupsList.Count == 0)
            {
                ControllerLog.WriteLog("CleanupGroupCache skipped: the building returned no groups", LogType.Debug);
                return;
            }
            try
            {
                using MySqlConnection conn = DBConnector.Connect(false);
                using MySqlTransaction trans = conn.BeginTransaction();
                using MySqlCommand command = conn.CreateCommand();

                var parameters = new List<string>();
                foreach (string guid in GroupsList)
                {
                    // One parameter per GUID, named from @idParam1 upward, so the IN list is built
                    // from placeholders only.
                    string lbl = "@idParam" + (parameters.Count + 1);
                    parameters.Add(lbl);
                    command.Parameters.AddWithValue(lbl, guid);
                }
                string inList = String.Join(", ", parameters);

                command.Transaction = trans;
                // Member rows are deleted first, then info rows, within one transaction;
                // tempgroupcache is not touched here.
                command.CommandText = "DELETE FROM `groupcache` WHERE `groupGUID` NOT IN (" + inList + ")";
                command.ExecuteNonQuery();

                command.CommandText = "DELETE FROM `groupcacheinfo` WHERE `groupGuid` NOT IN (" + inList + ")";
                command.ExecuteNonQuery();

                // If a delete throws before this commit, the using block disposes the transaction,
                // which rolls back both deletes.
                trans.Commit();
                ControllerLog.WriteLog("CleanupGroupCache successful", LogType.Debug);
            }
            catch (Exception err)
            {
                // Errors are only logged, so a failed cleanup never stops GetGroupsList or the
                // caching that follows.
                ControllerLog.WriteLog("err occured while CleanupGroupCache :" + err, LogType.Debug);
            }
        }
    }
}
