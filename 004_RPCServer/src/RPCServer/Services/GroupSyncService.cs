/*
 * Enumerates the user members of a directory group, including members of nested groups, and passes
 * their guids on in batches to a message sender. The GroupSync class runs one enumeration per
 * request on a background task. The task buffers guids in a shared list that a chunk sender
 * drains, while a one-shot hard timer cancels the task and reports a timeout if no flush pushes
 * its deadline back. GsList holds each running sync by id until it finishes or times out. The
 * static GetMembers methods walk a group by different means (paged raw LDAP, directory searches,
 * principal lookups or a MySQL query) and hand each member guid and change time to a
 * GroupSyncSender; several of them record partial results instead of throwing. GetUserInfo and
 * GetUserInfoMulti read a fixed attribute list for users, the latter retrying each guid in one
 * domain after another and sending results in chunks.
 */
using ADBusinessLogic.Library;
using NLog;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using SearchOption = System.DirectoryServices.Protocols.SearchOption;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using RPCServer.Library;
using GarriLor.Library;
using ADBusinessLogic.Searchers;
using System.Timers;

namespace RPCServer.Services
{
    public static class GroupSyncService
    {
        /// <summary>
        /// Tracks one running group sync. The constructor starts the enumeration task and the hard
        /// timer, the worker fills userList, and the flush handlers and the chunk sender drain it.
        /// Whichever comes first, completion or timeout, sends the done message, disposes the chunk
        /// sender and timer and removes the entry from GsList. The completion paths skip this once
        /// the token is cancelled.
        /// </summary>
        public class GroupSync
        {
            /// <summary>
            /// Key of this sync in GsList, drawn by TestGS so that no other running sync holds it.
            /// </summary>
            public string id;
            // The chunk sender counts what it sent; the done messages report its totals.
            public int totalRecords => cs.totalRecords;
            public int chunks => cs.chunks;
            /// <summary>
            /// Flush thresholds compared with userList.Count. Both stay at their default 0 unless
            /// set from outside, in which case the comparisons mean the buffer is not empty.
            /// </summary>
            public int start;
            public int end;
            public ChunkSender cs;
            /// <summary>
            /// One-shot hard deadline of GsTimeLimit seconds; it fires only after that long passes
            /// without either flush handler calling ResetTimer.
            /// </summary>
            public System.Timers.Timer timer;
            /// <summary>
            /// The hard timer cancels this source; the workers poll ct between members and between
            /// domains and stop early.
            /// </summary>
            public CancellationTokenSource cts;
            public CancellationToken ct;
            public Sender msgSender;
            /// <summary>
            /// Guids found but not yet handed to the chunk sender. Every add, flush and clear holds
            /// lockObj, because the worker task and timer threads touch it concurrently.
            /// </summary>
            public List<string> userList = new List<string>();
            /// <summary>
            /// Group guids already entered by ManualGroupSync, so a group nested in itself,
            /// directly or through other groups, is walked only once.
            /// </summary>
            public HashSet<string> groupGuids = new HashSet<string>();
            public object lockObj = new object();

            /// <summary>
            /// ldapGuid names the group to enumerate, and method picks the walk: advancedQuery,
            /// manualRecursion or, for any other value, the principal-based default.
            /// </summary>
            public GroupSync(string guid, string ldapGuid, Sender msgSender, string method)
            {
                id = guid;
                cs = new ChunkSender(msgSender);
                this.msgSender = msgSender;
                // When the chunk sender signals its threshold, the buffer is passed on and emptied
                // under the lock, and the hard deadline is pushed back on each such flush.
                cs.OnThresholdReached += delegate
                {
                    lock (lockObj)
                    {
                        ResetTimer();
                        cs.ThresholdReached(userList);
                        userList.Clear();
                    }
                };
                // The chunk sender's own timer flushes whatever has built up between thresholds,
                // so a slow walk still sends partial batches. With start at 0, the hard deadline
                // is reset here only when something was buffered.
                cs.timer.Elapsed += delegate
                {
                    lock (lockObj)
                    {
                        if (start < userList.Count)
                        {
                            ResetTimer();
                        }
                        cs.ThresholdReached(userList);
                        userList.Clear();
                    }
                };
                try
                {
                    cts = new CancellationTokenSource();
                    ct = cts.Token;
                    // The worker runs on the thread pool, so the constructor returns at once while
                    // the walk goes on.
                    switch (method)
                    {
                        case "advancedQuery":
                            Task.Run(() => GroupSyncAdvancedQuery(ldapGuid));
                            break;
                        case "manualRecursion":
                            Task.Run(() => GroupSyncManualRecursion(ldapGuid));
                            break;
                        default:
                            Task.Run(() => GroupSyncDefault(ldapGuid));
                            break;
                    }
                    // The interval is in milliseconds, so GsTimeLimit 300 gives 300000. With
                    // AutoReset false the timer fires at most once unless ResetTimer restarts it.
                    timer = new System.Timers.Timer();
                    timer.Interval = Configs.dorrivioConfig.GsTimeLimit * 1000;
                    timer.Enabled = true;
                    timer.AutoReset = false;
                    // The token is cancelled first, so the worker's completion branch sees it and
                    // skips its own done message. The 504 done message carries the chunk and
                    // record counts sent so far.
                    timer.Elapsed += delegate
                    {
                        Configs.logger.Info("HARD TIMEOUT REACHED");
                        Configs.logger.Info($"groupsync timed out");
                        cts.Cancel();
                        JObject data = new JObject();
                        data.Add("chunks", chunks);
                        data.Add("totalRecords", totalRecords);
                        data.Add("message", "groupsync timed out");
                        msgSender.Send("done", 504, data);
                        timer.Dispose();
                        if (cs != null) cs.Dispose();
                        lock (GsList) GsList.Remove(id);
                    };
                }
                catch (Exception ex)
                {
                    Configs.logger.Debug(ex.ToString());
                }
            }

            /// <summary>
            /// Walks the group through the account-management API in every domain and buffers each
            /// member guid. GetMembers(true) expands nested groups, so no visited set is needed
            /// here.
            /// </summary>
            public void GroupSyncDefault(string ldapGuid)
            {
                PrincipalContext oContext = null;
                GroupPrincipal g = null;
                PrincipalSearchResult<Principal> members = null;
                try
                {
                    //Loop through all DCs and sync even if already checked
                    foreach (string domain in DCManager.domains)
                    {
                        // Checked between domains as well as between members, so cancellation is
                        // noticed even while no members are arriving.
                        if (ct.IsCancellationRequested) break;
                        // Each domain gets its own context. FindByIdentity returns null where the
                        // guid is not a group in that domain, and that domain is skipped.
                        oContext = new UserPrincipalCL(domain, false).oUserPrincipal.Context;
                        g = GroupPrincipal.FindByIdentity(oContext, IdentityType.Guid, ldapGuid);
                        if (g != null)
                        {
                            members = g.GetMembers(true);
                            foreach (Principal m in members)
                            {
                                if (ct.IsCancellationRequested)
                                {
                                    break;
                                }
                                string guid = m.Guid.ToString();

                                lock (lockObj)
                                {
                                    userList.Add(guid);
                                    cs.IncrementCounter();
                                }
                            }
                            // Sends what is left after this domain's members instead of waiting
                            // for the next threshold or timer tick.
                            if (end < userList.Count)
                            {
                                lock (lockObj)
                                {
                                    cs.ThresholdReached(userList);
                                    userList.Clear();
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (oContext != null) oContext.Dispose();
                    if (g != null) g.Dispose();
                    if (members != null) members.Dispose();
                }
                // Reached on normal completion. If the hard timer has already cancelled, it has
                // sent the done message and removed the entry, so this branch is skipped to avoid
                // a second report.
                if (!ct.IsCancellationRequested)
                {
                    JObject data = new JObject();
                    data.Add("chunks", chunks);
                    data.Add("totalRecords", totalRecords);
                    data.Add("message", "groupsync cancelled");
                    msgSender.Send("done", 410, data);
                    if (cs != null) cs.Dispose();
                    timer.Dispose();
                    lock (GsList) GsList.Remove(id);
                }
            }

            /// <summary>
            /// Runs the recursive directory-search walk and then reports completion the same way as
            /// GroupSyncDefault.
            /// </summary>
            public void GroupSyncManualRecursion(string ldapGuid)
            {
                ManualGroupSync(ldapGuid);
                if (!ct.IsCancellationRequested)
                {
                    JObject data = new JObject();
                    data.Add("chunks", chunks);
                    data.Add("totalRecords", totalRecords);
                    data.Add("message", "groupsync cancelled");
                    msgSender.Send("done", 410, data);
                    if (cs != null) cs.Dispose();
                    timer.Dispose();
                    lock (GsList) GsList.Remove(id);
                }
            }

            /// <summary>
            /// Buffers the direct user members of one group, then calls itself for each nested
            /// security group not yet in groupGuids. The group's entry is looked up by guid only to
            /// read its distinguished name and domain; both searches then run against that domain's
            /// root entry.
            /// </summary>
            public void ManualGroupSync(string ldapGuid)
            {
                DirectoryEntry de = null;
                SearchResultCollection src = null;
                SearchResultCollection grps = null;
                try
                {
                    de = ADSearcher.GetEntryGuid("LDAP", ldapGuid);
                    string groupDn = ADSearcher.GetPropertyFromDe(de, "distinguishedname");

                    string groupDomain = Helper.GetDomain(groupDn);
                    Configs.logger.Debug($"Checking {groupDn}");
                    // Marking the group visited before searching keeps a nested group that
                    // contains this one from leading back here.
                    groupGuids.Add(ldapGuid);

                    de.Dispose();
                    de = ADSearcher.GetSubdomainEntry("LDAP", groupDomain, null);

                    string filter = LdapFilter.MemberUsers(groupDn);
                    string[] properties = new string[1] { "objectguid" };

                    src = ADSearcher.SearchDeForAll(de, filter, properties);
                    foreach (SearchResult sr in src)
                    {
                        if (ct.IsCancellationRequested) break;
                        string guid = ADSearcher.GetPropertyFromSr(sr, "objectguid");
                        lock (lockObj)
                        {
                            userList.Add(guid);
                        }
                        cs.IncrementCounter();
                    }
                    // Flushes this group's members before descending, so they go out ahead of any
                    // nested group's members.
                    if (end < userList.Count)
                    {
                        lock (lockObj)
                        {
                            cs.ThresholdReached(userList);
                            userList.Clear();
                        }
                    }

                    filter = LdapFilter.MemberSecurityGroups(groupDn);
                    properties = new string[1] { "objectguid" };

                    grps = ADSearcher.SearchDeForAll(de, filter, properties);
                    // Stops the chunk sender's timer, whose Elapsed handler in the constructor
                    // flushes the buffer, before the nested groups are walked. Later flushes come
                    // from the threshold event or the explicit flush after each group's user
                    // search.
                    cs.timer.Stop();
                    foreach (SearchResult sr in grps)
                    {
                        // Returning unwinds one level of recursion after the finally disposes this
                        // level's objects; each outer level hits the same check at its next group.
                        if (ct.IsCancellationRequested)
                        {
                            return;
                        }
                        string guid = ADSearcher.GetPropertyFromSr(sr, "objectguid");
                        if (!groupGuids.Contains(guid))
                        {
                            // Recursion depth grows with the depth of group nesting, and
                            // groupGuids is shared across every level.
                            ManualGroupSync(guid);
                        }
                    }
                }
                finally
                {
                    if (de != null) de.Dispose();
                    if (src != null) src.Dispose();
                    if (grps != null) grps.Dispose();
                }
            }

            /// <summary>
            /// Makes no recursive calls. Each domain gets one search with the filter from
            /// MemberUsersTransitive, built from the group's distinguished name, and the buffer is
            /// flushed after each domain.
            /// </summary>
            public void GroupSyncAdvancedQuery(string ldapGuid)
            {
                DirectoryEntry de = null;
                SearchResultCollection src = null;
                try
                {
                    de = ADSearcher.GetEntryGuid("LDAP", ldapGuid);
                    string groupDn = ADSearcher.GetPropertyFromDe(de, "distinguishedname");
                    Configs.logger.Debug(groupDn);
                    foreach (string subdomain in DCManager.domains)
                    {
                        if (ct.IsCancellationRequested) break;
                        Configs.logger.Info("Checking " + subdomain + " for group sync");
                        // On the first pass this disposes the entry found by guid; on each later
                        // pass it disposes the previous domain's root entry.
                        de.Dispose();
                        de = ADSearcher.GetSubdomainEntry("LDAP", subdomain, null);
                        string filter = LdapFilter.MemberUsersTransitive(groupDn);
                        string[] properties = new string[1] { "objectguid" };
                        src = ADSearcher.SearchDeForAll(de, filter, properties);
                        foreach (SearchResult sr in src)
                        {
                            if (ct.IsCancellationRequested) break;
                            string guid = ADSearcher.GetPropertyFromSr(sr, "objectguid");
                            lock (lockObj)
                            {
                                userList.Add(guid);
                            }
                            cs.IncrementCounter();
                        }
                        if (end < userList.Count)
                        {
                            lock (lockObj)
                            {
                                cs.ThresholdReached(userList);
                                userList.Clear();
                            }
                        }
                        src.Dispose();
                    }
                }
                finally
                {
                    if (de != null) de.Dispose();
                    if (src != null) src.Dispose();
                }
                // Same completion report as GroupSyncDefault, skipped when the hard timer has
                // already cancelled and reported.
                if (!ct.IsCancellationRequested)
                {
                    JObject data = new JObject();
                    data.Add("chunks", chunks);
                    data.Add("totalRecords", totalRecords);
                    data.Add("message", "groupsync cancelled");
                    msgSender.Send("done", 410, data);
                    if (cs != null) cs.Dispose();
                    timer.Dispose();
                    lock (GsList) GsList.Remove(id);
                }
            }

            /// <summary>
            /// Stop followed by Enabled = true restarts the countdown from the full interval rather
            /// than resuming it, so the deadline becomes GsTimeLimit seconds from now.
            /// </summary>
            public void ResetTimer()
            {
                Configs.logger.Info("Hard timer reset");
                timer.Stop();
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Running syncs by id. TestGS adds an entry, and whichever comes first, completion or hard
        /// timeout, removes it, each under a lock on the dictionary itself.
        /// </summary>
        public static Dictionary<string, GroupSync> GsList = new Dictionary<string, GroupSync>();
        /// <summary>
        /// Attributes read for each user by GetUserInfo and GetUserInfoMulti; the latter also needs
        /// distinguishedname to derive the domain key it adds.
        /// </summary>
        public static string[] userPropList = new string[]
        {
            "distinguishedname",
            "mail",
            "objectguid",
            "displayname",
            "givenname",
            "sn",
            "homedirectory",
            "samaccountname",
            "userprincipalname",
            "whenchanged"
        };

        /// <summary>
        /// Enumerates a group's user members over raw LDAP with paged searches and recurses into
        /// member groups, sharing groupGuids down the recursion so each group is walked once.
        /// Failures inside the searches are logged and recorded through gss.MarkPartial instead of
        /// thrown, so a nested group that fails there leaves its parent's walk running.
        /// </summary>
        public static void GetMembersProtocols(string ldapGuid, GroupSyncSender gss, HashSet<string> groupGuids = null)
        {
            if (groupGuids == null)
                groupGuids = new HashSet<string>();

            Object thisLock = new Object();
            DirectoryEntry de = null;
            DateTime date;
            string groupDn = null;
            string ouPath = null;
            string groupDomain = null;

            LdapConnection connection;
            NetworkCredential cred;
            SearchResponse results;
            DirectoryAttribute guidAttribute, whenChangedAttribute;

            string filter;
            string userChanged, groupGuid;

            Configs.logger.Debug($"Group guid: {ldapGuid}");

            // Takes the first domain in which the guid resolves; a lookup that throws counts as
            // not found in that domain. groupDomain, the server to connect to, and ouPath, the
            // base of both searches, come from the distinguished name.
            foreach (string domain in DCManager.domains)
            {
                try
                {
                    de = ADSearcher.GetEntryGuidWithDomain("LDAP", ldapGuid, domain);
                }
                catch
                {
                    continue;
                }
                groupDn = ADSearcher.GetPropertyFromDe(de, "distinguishedname");

                groupGuids.Add(ldapGuid);

                groupDomain = Helper.GetDomain(groupDn);
                ouPath = Helper.GetOUPath(groupDn);

                if (de == null) break;
                de.Dispose();
                break;
            }

            if (string.IsNullOrEmpty(groupDn))
            {
                Configs.logger.Info($"GetMembersProtocols: group {ldapGuid} not resolved in any domain; skipping");
                gss.MarkPartial($"GetMembersProtocols: group {ldapGuid} not resolved in any domain");
                return;
            }
            Configs.logger.Debug($"Group domain: {groupDomain}");
            
            Configs.logger.Debug($"{groupDomain}, {Configs.dorrivioConfig.LdapUser}, {Configs.dorrivioConfig.LdapDomain}");
            connection = new LdapConnection(groupDomain);
            connection.SessionOptions.ProtocolVersion = 3; // the controls below need LDAPv3 (libldap on Linux starts at v2)
            // windows server edition domain name might be short not include com net etc.
            cred = new NetworkCredential(Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, Configs.dorrivioConfig.LdapDomain);
            connection.Credential = cred;
            // Matches whenchanged in generalized-time form: fourteen digits from year down to
            // second, one fraction digit, then a literal Z.
            string dateFormat = "yyyyMMddHHmmss.f'Z'";

            try
            {
                //USERS
                filter = LdapFilter.MemberUsers(groupDn);

                // Each request asks for at most MaxResults entries per page. DomainScope tells the
                // server not to generate referrals to other domains, so the search stays within
                // the connected domain.
                var pageRequest = new PageResultRequestControl(Configs.dorrivioConfig.MaxResults);
                SearchOptionsControl optionsControl = new SearchOptionsControl(SearchOption.DomainScope);

                Configs.logger.Debug($"{ouPath}, {filter}");
                // A null attribute list asks for all attributes, which covers the objectguid and
                // whenchanged values read below.
                var searchRequest = new SearchRequest(ouPath, filter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                searchRequest.Controls.Add(pageRequest);
                searchRequest.Controls.Add(optionsControl);

                while (true)
                {
                    var searchResponse = connection.SendRequest(searchRequest) as SearchResponse;
                    // Further pages can only be requested with the cookie from the page response
                    // control. Without exactly one such control the walk stops, and the result is
                    // marked partial because only part of the set may have been read.
                    if (searchResponse.Controls.Length != 1 ||
                        !(searchResponse.Controls[0] is PageResultResponseControl))
                    {
                        Configs.logger.Debug("Server cannot page result set");
                        Configs.logger.Info($"GetMembersProtocols: server cannot page user result set for {groupDn}; enumeration aborted");
                        gss.MarkPartial($"GetMembersProtocols: server cannot page user result set for {groupDn}; enumeration aborted mid-collection");
                        return;
                    }
                    Configs.logger.Debug($"{searchResponse.Entries.Count} entries");
                    foreach (SearchResultEntry sre in searchResponse.Entries)
                    {
                        var properties = sre.Attributes;
                        guidAttribute = properties["objectguid"];
                        whenChangedAttribute = properties["whenchanged"];
                        userChanged = string.Empty;

                        // A missing whenchanged leaves the attribute null, so the read throws.
                        // That exception, like a text that does not match dateFormat, is caught
                        // here, and the user is still added with an empty change time.
                        try
                        {
                            date = DateTime.ParseExact(whenChangedAttribute[0].ToString(), dateFormat, CultureInfo.CurrentCulture);
                            // Written back with a 24-hour clock, such as 14:05:09 for five past
                            // two in the afternoon.
                            userChanged = date.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch (Exception)
                        {
                            Configs.logger.Debug("Failed to change date time");
                        }

                        lock (thisLock)
                        {
                            // objectGUID is read as bytes (the indexer gives a string when they are UTF-8). new Guid(byte[]) reads it in
                            // the same byte order that ToString uses for the guids compared
                            // elsewhere.
                            gss.AddUser(new Guid((byte[])guidAttribute.GetValues(typeof(byte[]))[0]).ToString(), userChanged);
                        }
                    }
                    var pageResponse =
                        (PageResultResponseControl)searchResponse.Controls[0];
                    Configs.logger.Debug(pageResponse.TotalCount.ToString() + " estimated total");

                    // Cookie will be updated on every search response. Cookie length will be
                    // '0' when the last page in the search results is returned. We will
                    // break then.
                    if (pageResponse.Cookie.Length == 0)
                        break;

                    // Pass the search cookie back to server in next paged request
                    pageRequest.Cookie = pageResponse.Cookie;
                }
                
                
                //GROUPS
                groupGuids.Add(ldapGuid);
                // Member groups come from a second paged search over the same base. Each nested
                // group is recursed into while this connection stays open, and every recursion
                // opens its own connection.
                filter = LdapFilter.MemberGroups(groupDn);
                pageRequest = new PageResultRequestControl(Configs.dorrivioConfig.MaxResults);
                optionsControl = new SearchOptionsControl(SearchOption.DomainScope);

                searchRequest = new SearchRequest(ouPath, filter, System.DirectoryServices.Protocols.SearchScope.Subtree, null);
                searchRequest.Controls.Add(pageRequest);
                searchRequest.Controls.Add(optionsControl);


                while (true)
                {
                    results = (SearchResponse)connection.SendRequest(searchRequest);
                    if (results.Controls.Length != 1 ||
                        !(results.Controls[0] is PageResultResponseControl))
                    {
                        Configs.logger.Debug("Server cannot page result set");
                        Configs.logger.Info($"GetMembersProtocols: server cannot page nested-group result set for {groupDn}; enumeration aborted");
                        gss.MarkPartial($"GetMembersProtocols: server cannot page nested-group result set for {groupDn}; enumeration aborted mid-collection");
                        return;
                    }
                    foreach (SearchResultEntry sre in results.Entries)
                    {
                        var properties = sre.Attributes;
                        guidAttribute = properties["objectguid"];
                        groupGuid = new Guid((byte[])guidAttribute.GetValues(typeof(byte[]))[0]).ToString();
                        // ldapGuid was added to groupGuids before this search, so a group that
                        // lists itself, or a cycle back to any group already walked, is not
                        // entered again.
                        if (!groupGuids.Contains(groupGuid))
                        {
                            GetMembersProtocols(groupGuid, gss, groupGuids);
                        }
                    }

                    var pageResponse =
                            (PageResultResponseControl)results.Controls[0];
                    // Cookie will be updated on every search response. Cookie length will be
                    // '0' when the last page in the search results is returned. We will
                    // break then.
                    if (pageResponse.Cookie.Length == 0)
                        break;

                    // Pass the search cookie back to server in next paged request
                    pageRequest.Cookie = pageResponse.Cookie;
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                // An exception of type T with message M is recorded as "GetMembersProtocols: T:
                // M".
                string reason = $"{ex.GetType().Name}: {ex.Message}";
                Configs.logger.Info($"GetMembersProtocols: group {ldapGuid} enumeration aborted: {reason}");
                gss.MarkPartial($"GetMembersProtocols: {reason}");
            }
            finally
            {
                de?.Dispose();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Walks the group with directory searches. It resolves the group, then in every domain
        /// adds the user members with their whenchanged values and gathers nested security groups
        /// to visit afterwards. It throws "404:Group not found." when the group resolves nowhere,
        /// and nothing here catches that, so a nested group that resolves nowhere ends the whole
        /// walk.
        /// </summary>
        public static void GetMembersManualRecursion(string ldapGuid, GroupSyncSender gss, HashSet<string> groupGuids = null)
        {
            if (groupGuids == null)
                groupGuids = new HashSet<string>();

            DirectoryEntry de = null;
            SearchResultCollection src = null;
            SearchResultCollection grps = null;

            string filter = string.Empty;
            string[] properties = new string[2] { "objectguid", "whenchanged" };
            string[] properties2 = new string[1] { "objectguid" };

            string guid = string.Empty;
            string update = string.Empty;
            string guid2 = string.Empty;

            List<string> groups = new List<string>();

            try
            {
                string groupDn = string.Empty;

                // The first domain where the guid resolves supplies the distinguished name and
                // marks the group visited.
                foreach (string domain in DCManager.domains)
                {
                    try
                    {
                        de = ADSearcher.GetEntryGuidWithDomain("LDAP", ldapGuid, domain);
                    }
                    catch
                    {
                        continue;
                    }
                    groupDn = ADSearcher.GetPropertyFromDe(de, "distinguishedname");
                    Configs.logger.Debug("Checking " + groupDn);
                    groupGuids.Add(ldapGuid);
                    de.Dispose();
                    break;
                }
                if (string.IsNullOrEmpty(groupDn))
                {
                    throw new Exception("404:Group not found.");
                }

                // Unlike ManualGroupSync, which searches only the group's own domain, this runs
                // the same member filters in every domain.
                foreach (string domain in DCManager.domains)
                {
                    filter = LdapFilter.MemberUsers(groupDn);
                    de = ADSearcher.GetSubdomainEntry("LDAP", domain);

                    Configs.logger.Debug(filter);
                    src = ADSearcher.SearchDeForAll(de, filter, properties);
                    foreach (SearchResult sr in src)
                    {
                        guid = ADSearcher.GetPropertyFromSr(sr, "objectguid");
                        update = ADSearcher.GetPropertyFromSr(sr, "whenchanged");

                        gss.AddUser(guid, update);
                    }

                    filter = LdapFilter.MemberSecurityGroups(groupDn);

                    grps = ADSearcher.SearchDeForAll(de, filter, properties2);
                    foreach (SearchResult sr in grps)
                    {
                        guid2 = ADSearcher.GetPropertyFromSr(sr, "objectguid");
                        if (!groupGuids.Contains(guid2))
                        {
                            // can't recursively call here, doing so will cause same guid to be added for each domain
                            groups.Add(guid2);
                        }
                    }
                }
            }
            finally
            {
                if (de != null) de.Dispose();
                if (src != null) src.Dispose();
                if (grps != null) grps.Dispose();
            }
            // Recursion starts only after the finally, once every domain has been searched and the
            // last entry and result collections are released.
            foreach (string g in groups)
            {
                GetMembersManualRecursion(g, gss, groupGuids);
            }
        }

        /// <summary>
        /// Resolves the group to its distinguished name, then runs one search per domain with the
        /// MemberUsersTransitive filter and passes every hit to gss with its whenchanged value. An
        /// unresolved group is marked partial and the method returns; search failures propagate to
        /// the caller.
        /// </summary>
        public static void GetMembersAdvancedQuery(string ldapGuid, GroupSyncSender gss, HashSet<string> groupGuids = null)
        {
            DirectoryEntry de = null;
            SearchResultCollection src = null;

            string filter;
            string[] properties;
            string guid;
            string update;

            try
            {
                string groupDN = string.Empty;

                // The entry from the first domain that resolves stays open until the first pass of
                // the domain loop below disposes it.
                foreach (string domain in DCManager.domains)
                {
                    try
                    {
                        de = ADSearcher.GetEntryGuidWithDomain("LDAP", ldapGuid, domain);
                    }
                    catch
                    {
                        continue;
                    }
                    groupDN = ADSearcher.GetPropertyFromDe(de, "distinguishedname");
                    Configs.logger.Debug(groupDN);
                    break;
                }
                if (string.IsNullOrEmpty(groupDN))
                {
                    gss.MarkPartial($"GetMembersAdvancedQuery: group {ldapGuid} not resolved in any domain");
                    return;
                }

                List<string> domains = DCManager.domains;
                filter = LdapFilter.MemberUsersTransitive(groupDN);
                properties = new string[2] { "objectguid", "whenchanged" };

                foreach (string domain in domains)
                {
                    Configs.logger.Info("Checking " + domain + " for group sync");
                    de.Dispose();
                    de = ADSearcher.GetSubdomainEntry("LDAP", domain);
                    src = ADSearcher.SearchDeForAll(de, filter, properties);
                    foreach (SearchResult sr in src)
                    {
                        guid = ADSearcher.GetPropertyFromSr(sr, "objectguid");
                        update = ADSearcher.GetPropertyFromSr(sr, "whenchanged");
                        gss.AddUser(guid, update);
                    }
                    src.Dispose();
                }
            }
            finally
            {
                if (de != null) de.Dispose();
                if (src != null) src.Dispose();
            }
        }

        /// <summary>
        /// Enumerates through the account-management API, letting GetMembers(true) expand nested
        /// groups, and reads each member's whenChanged from its underlying directory entry. Every
        /// domain where the group is found is enumerated, so a member can be passed to gss once per
        /// such domain.
        /// </summary>
        public static void GetMembersAM(string ldapGuid, GroupSyncSender gss, HashSet<string> groupGuids = null)
        {
            bool groupFound = false;

            try
            {
                foreach (string domain in DCManager.domains)
                {
                    PrincipalContext oContext = null;
                    GroupPrincipal group = null;
                    PrincipalSearchResult<Principal> members = null;

                    try
                    {
                        oContext = new UserPrincipalCL(domain, true).oUserPrincipal.Context;

                        group = GroupPrincipal.FindByIdentity(oContext, IdentityType.Guid, ldapGuid);
                        // The continue still runs the finally, so a domain without the group
                        // disposes its context before the next domain is tried.
                        if (group == null) continue;

                        groupFound = true;
                        members = group.GetMembers(true);

                        foreach (Principal p in members)
                        {
                            string guid = p.Guid.ToString();
                            string whenChanged = string.Empty;

                            using (DirectoryEntry de = p.GetUnderlyingObject() as DirectoryEntry)
                            {
                                // A member without whenChanged is passed with an empty string.
                                if (de.Properties.Contains("whenChanged"))
                                {
                                    whenChanged = ADSearcher.GetPropertyFromDe(de, "whenChanged");
                                }
                            }

                            gss.AddUser(guid, whenChanged);
                        }
                    }
                    finally
                    {
                        if (members != null) members.Dispose();
                        if (group != null) group.Dispose();
                        if (oContext != null) oContext.Dispose();
                    }
                }
                // Marked partial only when no domain knows the group; an empty group found
                // somewhere is not marked.
                if (!groupFound)
                {
                    gss.MarkPartial($"GetMembersAM: group {ldapGuid} not found in any domain");
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                // A timeout is recognised by its message and rethrown so it reaches the caller;
                // any other failure ends the walk and is recorded as partial with its type and
                // message.
                if (ex.Message.Equals("Group sync timed out")) throw;
                string reason = $"{ex.GetType().Name}: {ex.Message}";
                gss.MarkPartial($"GetMembersAM: {reason}");
            }
        }

        /// <summary>
        /// Reads a group's members from MySQL through the command that DBConnector.GetGroups
        /// builds; column 0 is the user guid and column 1 the change time as text. A NULL in either
        /// column makes GetString throw, and that error, like any other, is logged and rethrown.
        /// Once a command exists, its connection is closed on every path.
        /// </summary>
        public static void GetMembersSQL(string ldapGuid, GroupSyncSender gss, HashSet<string> groupGuids = null)
        {
            MySqlCommand cmd = null;
            try
            {
                var param = new Dictionary<string, string>();
                param.Add("groupGUID", ldapGuid);
                cmd = DBConnector.GetGroups(param);
                MySqlDataReader rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    string userGuid = rdr.GetString(0);
                    string userChanged = rdr.GetString(1);

                    gss.AddUser(userGuid, userChanged);
                }
                rdr.Dispose();
            }
            catch (Exception ex)
            {
                Configs.logger.Debug("Excepiton at MembersController.GetMembers : " + ex.ToString());
                throw;
            }
            finally
            {
                cmd?.Connection.Close();
            }
        }

        /// <summary>
        /// Starts a GroupSync and returns without waiting for it or handing back its id; progress
        /// and the done message all go through sender.
        /// </summary>
        public static void TestGS(string ldapGuid, string method, Sender sender)
        {
            string id = Guid.NewGuid().ToString();
            // GsList is locked by every reader and writer. A new id is drawn until it is not
            // already a key in GsList, so Add below cannot hit a duplicate key.
            lock (GsList)
            {
                while (true)
                {
                    if (!GsList.ContainsKey(id)) break;
                    id = Guid.NewGuid().ToString();
                }
                // The constructor already starts the worker task and the hard timer, whose Remove
                // waits on the lock until the entry is added to GsList.
                GroupSync gs = new GroupSync(id, ldapGuid, sender, method);
                GsList.Add(gs.id, gs);
            }
        }

        /// <summary>
        /// Any exception from the lookup or the attribute read propagates to the caller, and the
        /// entry is disposed either way.
        /// </summary>
        public static Dictionary<string, string> GetUserInfo(string ldapGuid)
        {
            Dictionary<string, string> user = new Dictionary<string, string>();
            DirectoryEntry de = null;
            try
            {
                de = ADSearcher.GetEntryGuid("LDAP", ldapGuid);
                user = ADSearcher.GetSelectedPropertiesFromDe(de, userPropList);
            }
            finally
            {
                if (de != null) de.Dispose();
            }
            return user;
        }

        /// <summary>
        /// Looks up each guid one domain at a time. A found guid is buffered with its attributes
        /// plus a domain key taken from its distinguished name, and a guid that fails is retried in
        /// the next domain. For example, with guids A, B and C, if the first domain yields A and C,
        /// only B is tried in the second; a guid found in no domain is dropped without a record.
        /// Buffered users go out on the chunk sender's timer and once more at the end, and the
        /// totals from Done are returned.
        /// </summary>
        public static Dictionary<string, int> GetUserInfoMulti(string[] ldapGuids, Sender msgSender)
        {
            ChunkSender cs = new ChunkSender(1000, 0, msgSender);
            Dictionary<string, int> user = new Dictionary<string, int>();
            List<Dictionary<string, string>> userList = new List<Dictionary<string, string>>();
            Dictionary<string, string> newUser;
            DirectoryEntry de = null;

            try
            {
                // The timer fires on another thread while the loop below is still adding users, so
                // both sides lock userList.
                cs.timer.Elapsed += delegate
                {
                    lock (userList)
                    {
                        cs.ThresholdReached(userList);
                        userList.Clear();
                    }
                };

                foreach (string domain in DCManager.domains)
                {
                    // Stops early once every guid has been found.
                    if (ldapGuids.Length == 0) break;
                    List<string> guidsWithIssue = new List<string>();
                    de = ADSearcher.GetSubdomainEntry("LDAP", domain);
                    foreach (string guid in ldapGuids)
                    {
                        try
                        {
                            newUser = ADSearcher.GetSelectedPropertiesFromSr(
                                        ADSearcher.GetSrWithGuid(de, guid, userPropList), userPropList);
                            newUser.Add("domain", Helper.GetDomain(newUser["distinguishedname"]));
                            lock (userList)
                            {
                                userList.Add(new Dictionary<string, string>(newUser));
                            }
                        }
                        catch
                        {
                            // Any exception from the lookup, the attribute read or the domain
                            // derivation puts the guid on the retry list for the next domain.
                            guidsWithIssue.Add(guid);
                            continue;
                        }
                    }
                    // Only the guids that failed in this domain are carried into the next one.
                    ldapGuids = guidsWithIssue.ToArray();
                }

                // The final flush and Done hold the same lock as the timer handler, so a timer
                // tick cannot flush at the same moment.
                lock (userList)
                {
                    if (userList.Count > 0)
                    {
                        cs.ThresholdReached(userList);
                        userList.Clear();
                    }
                    user = cs.Done();
                }
            }
            finally
            {
                if (de != null) de.Dispose();
                if (cs != null) cs.Dispose();
            }
            return user;
        }
    }
}
