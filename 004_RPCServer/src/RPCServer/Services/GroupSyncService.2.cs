using GarriLor.Servers;
using RPCServer.Library;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;
using System.DirectoryServices;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.DirectoryServices.AccountManagement;
using System.Management.Instrumentation;
using GarriLor.Library;
using System.Timers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace RPCServer.Services
{
    public static class GroupSyncService
    {
        public static Dictionary<string, GroupSync> GsList = new Dictionary<string, GroupSync>();
        public static string[] userPropList = new string[]{
            "distinguishedname",
            "mail",
            "objectguid",
            "displayname",
            "givenname",
            "sn",
            "homedirectory",
            "samaccountname",
            "userprincipalname",
            "whenchanged"};

        /// <summary>
        /// Escapes the LDAP filter metacharacters backslash, '*', '(', ')' and NUL as a backslash
        /// plus two hex digits, so a distinguished name that contains them matches literally and
        /// cannot change the filter's structure. Each character is handled once, so an escaped
        /// backslash is never escaped again. Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    case '*':
                        sb.Append("\\2a");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '\0':
                        sb.Append("\\00");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// One running group sync. It collects member GUIDs into userList and passes them to the
        /// ChunkSender in batches. A hard timer cancels the sync if no batch is sent within
        /// gsTimeLimit seconds. lockObj guards userList, because the worker task and both timer
        /// callbacks all flush it.
        /// </summary>
        public class GroupSync
        {
            public string id;
            public List<string> userList = new List<string>();
            public HashSet<string> groupGuids = new HashSet<string>();
            public int totalRecords; //done message
            public int chunks; //done message
            public int start;
            public int end;
            public object lockObj = new object();
            public ChunkSender cs;
            public System.Timers.Timer timer;
            public CancellationTokenSource cts;
            public CancellationToken ct;
            public GarriLor.Library.Sender msgSender;
            public GroupSync(string guid, string ldapGuid, GarriLor.Library.Sender msgSender, string method)
            {
                id = guid;
                cs = new ChunkSender(msgSender);
                this.msgSender = msgSender;
                // A full chunk restarts the hard timer. The time limit therefore measures the
                // silence between chunks, not the total run time. Clearing happens under the same
                // lock as adding, so no GUID is added between the send and the clear.
                cs.OnThresholdReached += () =>
                {
                    lock (lockObj)
                    {
                        ResetTimer();
                        cs.ThresholdReached(userList);
                        userList.Clear();
                    }
                };
                // The ChunkSender's own timer flushes whatever has collected so far, even a
                // partial chunk. The hard timer is pushed back only when start is below the number
                // of pending entries.
                cs.timer.Elapsed += new System.Timers.ElapsedEventHandler((sender, e) =>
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
                });
                try
                {
                    // The token must exist before the worker task starts, because every search
                    // loop polls ct.
                    cts = new CancellationTokenSource();
                    ct = cts.Token;
                    switch (method)
                    {
                        case "advancedQuery":
                            // The work starts on a thread-pool task, so the constructor returns at
                            // once. The caller registers this instance in GsList afterwards.
                            Task.Run(() => GroupSyncAdvancedQuery(ldapGuid));
                            break;
                        case "manualRecursion": 
                            Task.Run(() => GroupSyncManualRecursion(ldapGuid));
                            break;
                        default:
                            Task.Run(() => GroupSyncDefault(ldapGuid));
                            break;
                    }
                    timer = new System.Timers.Timer();
                    // gsTimeLimit is in seconds; for example, 300 gives a 300000 ms interval.
                    // AutoReset is false, so the timer fires only once unless ResetTimer re-arms
                    // it.
                    timer.Interval = Configs.dorrivioConfig.gsTimeLimit*1000;
                    timer.Enabled = true;
                    timer.AutoReset = false;
                    // On timeout the worker is cancelled and the client gets a 504 "done" message
                    // with the counts reached so far. The sync then removes itself from GsList.
                    timer.Elapsed += (_, __) =>
                    {
                        Configs.logger.Info("HARD TIMEOUT REACHED");
                        Configs.logger.Info("groupsync timed out");
                        cts.Cancel();
                        JObject a = new JObject();
                        a.Add("chunks", chunks);
                        a.Add("totalRecords", totalRecords);
                        a.Add("message", "groupsync timed out");
                        this.msgSender.Send("done", 504, a);
                        timer.Dispose();
                        if (cs != null)
                        {
                            cs.Dispose();
                        }
                        GroupSyncService.GsList.Remove(id);
                    };
                }
                catch (Exception e)
                {
                    Configs.logger.Debug(e.ToString());
                }
            }

            #region timers
            /// <summary>
            /// Stopping and then re-enabling a System.Timers.Timer restarts its full interval from
            /// now.
            /// </summary>
            public void ResetTimer()
            {
                Configs.logger.Info("Hard timer reset");
                timer.Stop();
                timer.Enabled = true;
            }
            #endregion

            #region Select User Guids
            //default getmember
            public void GroupSyncDefault(string ldapGuid) //  using Principle Context.
            {
                PrincipalContext pc = null;
                GroupPrincipal gp = null;
                PrincipalSearchResult<Principal> queryResult = null;
                try
                {
                    // GetMembers(true) expands nested groups. Each domain that resolves the GUID
                    // adds its members.
                    foreach (string d in DCManager.domains)
                    {
                        if (ct.IsCancellationRequested){break;}
                        pc = new PrincipalContext(ContextType.Domain, d,
                            Configs.dorrivioConfig.ldapUser,
                            Configs.dorrivioConfig.ldapPass);
                        gp = GroupPrincipal.FindByIdentity(pc,
                            IdentityType.Guid,
                            ldapGuid);
                        if (gp != null)
                        {
                            queryResult = gp.GetMembers(true);
                            foreach (Principal p in queryResult)
                            {
                                if (ct.IsCancellationRequested) {break; }
                                var GuidNull = p.Guid;
                                string strGuid = GuidNull.ToString(); ;
                                lock (lockObj)
                                {
                                    userList.Add(strGuid);
                                    cs.IncrementCounter();
                                }
                            }
                            // Sends the tail that is below the chunk threshold after each domain,
                            // instead of waiting for the flush timer.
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
                }//try
                finally
                {
                    if (pc != null)
                    {
                        pc.Dispose();
                    }
                    if (gp != null)
                    {
                        gp.Dispose();
                    }
                    if (queryResult != null)
                    {
                        queryResult.Dispose();
                    }
                }
                // The completion message is sent only when not cancelled. A cancelled run has
                // already been reported and cleaned up by the hard-timeout handler.
                if (!ct.IsCancellationRequested)
                {
                    var a = new JObject();
                    a.Add("chunks", chunks);
                    a.Add("totalRecords", totalRecords);
                    a.Add("message", "groupsync cancelled");
                    msgSender.Send("done", 410, a);
                    if (cs != null)
                    {
                        cs.Dispose();
                    }
                    timer.Dispose();
                    GroupSyncService.GsList.Remove(id);
                }
            }//GroupSyncDefault
            
            public void GroupSyncManualRecursion(string ldapGuid)
            {
                ManualGroupSync(ldapGuid);
                if (!ct.IsCancellationRequested)
                {
                    var a = new JObject();
                    a.Add("chunks", chunks);
                    a.Add("totalRecords", totalRecords);
                    a.Add("message", "groupsync cancelled");
                    msgSender.Send("done", 410, a);
                    if (cs != null)
                    {
                        cs.Dispose();
                    }
                    timer.Dispose();
                    GroupSyncService.GsList.Remove(id);
                }
            }
            /// <summary>
            /// Depth-first walk. groupGuids records every group already visited, so a membership
            /// cycle or a group reached by two paths is expanded only once.
            /// </summary>
            public void ManualGroupSync(string ldapGuid) //first the users of the group, then the groups that are members of it, recursively
            {
                DirectoryEntry de = null;
                SearchResultCollection dsrc = null;
                SearchResultCollection dsrc2 = null;
                try
                {
                    de = ADSearcher.GetEntryGuid("LDAP", ldapGuid);
                    string dn = ADSearcher.GetPropertyFromDe(de, "distinguishedname");
                    string domain = Helper.GetDomain(dn);
                    Configs.logger.Debug("Checking " + dn);
                    // The group is marked visited before its members are searched, so a subgroup
                    // that lists this group is not re-entered.
                    groupGuids.Add(ldapGuid);
                    de.Dispose();
                    de = ADSearcher.GetSubdomainEntry("LDAP", domain);
                    string searchDirectoryTriple = "(&(objectCategory=user)(memberOf=" + EscapeLdapFilterValue(dn) + "))";
                    string[] propertiesTriple = { "objectguid" };
                    dsrc = ADSearcher.SearchDeForAll(de, searchDirectoryTriple, propertiesTriple);
                    foreach (SearchResult d in dsrc)
                    {
                        if (ct.IsCancellationRequested) { break; }
                        string guid = ADSearcher.GetPropertyFromSr(d, "objectguid");
                        lock (lockObj)
                        {
                            userList.Add(guid);
                        }
                        cs.IncrementCounter();
                    }//user search
                    if (end < userList.Count)
                    {
                        lock (lockObj)
                        {
                            cs.ThresholdReached(userList);
                            userList.Clear();
                        }
                    }
                    // The groupType bitwise-AND rule with 2147483648 (0x80000000) keeps only
                    // security-enabled groups, so distribution groups are not descended into.
                    searchDirectoryTriple = "(&(objectCategory=group)(memberOf=" + EscapeLdapFilterValue(dn) + ")(groupType:1.2.840.113556.1.4.803:=2147483648))";
                    propertiesTriple = new string[] { "objectguid" };
                    dsrc2 = ADSearcher.SearchDeForAll(de, searchDirectoryTriple, propertiesTriple);
                    // The flush timer is stopped before recursing, so partial flushes do not
                    // interleave with the nested walk.
                    cs.timer.Stop();
                    foreach (SearchResult d in dsrc2)
                    {
                        // This returns instead of breaking, so a cancelled walk skips the
                        // remaining subgroups at every recursion level.
                        if (ct.IsCancellationRequested) { return; }
                        string guid = ADSearcher.GetPropertyFromSr(d, "objectguid");
                        if (!groupGuids.Contains(guid))
                        {
                            ManualGroupSync(guid);
                        }
                    }
                }
                finally
                {
                    if (de != null)
                    {
                        de.Dispose();
                    }
                    if (dsrc != null)
                    {
                        dsrc.Dispose();
                    }
                    if (dsrc2 != null)
                    {
                        dsrc2.Dispose();
                    }
                }
            }
            public void GroupSyncAdvancedQuery(string ldapGuid)
            {
                DirectoryEntry root = null;
                SearchResultCollection src = null;
                try
                {
                    root = ADSearcher.GetEntryGuid("LDAP", ldapGuid);
                    string dnvalue = ADSearcher.GetPropertyFromDe(root, "distinguishedname");
                    Configs.logger.Debug(dnvalue);
                    foreach (string d in DCManager.domains)
                    {
                        if (ct.IsCancellationRequested) { break; }
                        Configs.logger.Info("Checking " + d + " for group sync");
                        // The entry found by GUID is only needed for its DN. It is released before
                        // each domain root is opened.
                        root.Dispose();
                        root = ADSearcher.GetSubdomainEntry("LDAP", d);
                        // The matching rule 1.2.840.113556.1.4.1941 (in-chain) makes the directory
                        // resolve nested membership server-side, so no recursion is needed here.
                        string searchDirectoryTriple = "(&(objectCategory=user)(memberOf:1.2.840.113556.1.4.1941:=" + EscapeLdapFilterValue(dnvalue) + "))";
                        string[] propertiesTriple = { "objectguid" };
                        src = ADSearcher.SearchDeForAll(root,
                            searchDirectoryTriple,
                            propertiesTriple);
                        foreach (SearchResult ds in src)
                        {
                            if (ct.IsCancellationRequested) { break; }
                            string guid = ADSearcher.GetPropertyFromSr(ds, "objectguid");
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
                        // Disposed per domain, because src is reassigned on the next pass. The
                        // finally block covers only the last pass or an exception.
                        src.Dispose();
                    }
                }
                finally
                {
                    if (root != null )
                    {
                        root.Dispose();
                    }
                    if (src != null)
                    {
                        src.Dispose();
                    }
                }
                if (!ct.IsCancellationRequested)
                {
                    var a = new JObject();
                    a.Add("chunks", chunks);
                    a.Add("totalRecords", totalRecords);
                    a.Add("message", "groupsync cancelled");
                    msgSender.Send("done", 410, a);
                    if (cs != null)
                    {
                        cs.Dispose();
                    }
                    timer.Dispose();
                    GroupSyncService.GsList.Remove(id);
                }
            } //advanced query for group membership
            #endregion
        }

        /// <summary>
        /// Walks nested membership over System.DirectoryServices.Protocols and reports each user
        /// with its whenchanged time to gss. groupGuids is shared across recursion to stop cycles.
        /// </summary>
        public static void GetMembersProtocols(string ldapGuid, GroupSyncSender gss, HashSet<string> groupGuids = null)
        {
            //OLD CODE
            if (groupGuids == null)
            {
                groupGuids = new HashSet<string>();
            }
            DirectoryEntry findGuid = null;
            string distinguishedname = null;
            string ou = null;
            string domain = null;

            // The first domain that resolves the GUID supplies the DN, domain and OU path. Domains
            // that throw are skipped.
            foreach (string d in DCManager.domains)
            {
                try
                {
                    findGuid = ADSearcher.GetEntryGuidWithDomain("LDAP", ldapGuid, d);
                }
                catch
                {
                    continue;
                }
                distinguishedname = ADSearcher.GetPropertyFromDe(findGuid, "distinguishedname");
                Configs.logger.Debug("Checking " + distinguishedname);
                groupGuids.Add(ldapGuid);

                domain = Helper.GetDomain(distinguishedname);
                ou = Helper.GetOUPath(distinguishedname);
                findGuid.Dispose();
                break;
            }
            //bypasses the ldap pool because it has a RequestTimeout that works
            Configs.logger.Debug(domain + ", " + Configs.dorrivioConfig.ldapUser + " , " + Configs.dorrivioConfig.ldapDomain);
            LdapConnection myLdapConnection = new LdapConnection(domain);
            NetworkCredential myCredentials = new NetworkCredential(Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, Configs.dorrivioConfig.ldapDomain);
            myLdapConnection.Credential = myCredentials;
            // Parses LDAP generalized time, for example "20240102030405.0Z". An entry that fails
            // to parse is still reported, with an empty change time.
            string timeStampDateFormat = "yyyyMMddHHmmss.f'Z'";
            
            //user
            try
            {
                string searchDirectoryTriple = "(&(objectCategory=user)(memberOf=" + EscapeLdapFilterValue(distinguishedname) + "))";
                // Pages of 100 entries. DomainScope keeps the search in this domain, so the server
                // returns no referrals.
                PageResultRequestControl pagerequest = new PageResultRequestControl(100);
                SearchOptionsControl searchop = new SearchOptionsControl(SearchOption.DomainScope);
                Configs.logger.Debug(ou + ", " + searchDirectoryTriple);
                SearchRequest findusers = new SearchRequest(ou, searchDirectoryTriple, System.DirectoryServices.Protocols.SearchScope.Subtree);
                findusers.Controls.Add(pagerequest);
                findusers.Controls.Add(searchop);
                while (true)
                {
                    SearchResponse response = (SearchResponse)myLdapConnection.SendRequest(findusers);
                    // Without a paging control in the response the cookie loop cannot continue, so
                    // the whole walk stops here, including the subgroup pass.
                    if (response.Controls.Length != 1 || !(response.Controls[0] is PageResultResponseControl))
                    {
                        Configs.logger.Debug("Server cannot page result set");
                        return;
                    }
                    Configs.logger.Debug(string.Format("{0} entries", response.Entries.Count));
                    foreach (SearchResultEntry entries in response.Entries)
                    {
                        SearchResultAttributeCollection attributes = entries.Attributes;
                        DirectoryAttribute guidTriple = attributes["objectguid"];
                        DirectoryAttribute whenchanged = attributes["whenchanged"];
                        string formattedDatetime = string.Empty;
                        DateTime dt;
                        try
                        {
                            dt = DateTime.ParseExact(whenchanged[0].ToString(), timeStampDateFormat, CultureInfo.CurrentCulture);
                            formattedDatetime = dt.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch (Exception)
                        {
                            Configs.logger.Debug("Failed to change date time");
                        }
                        gss.AddUser(new Guid((byte[])guidTriple[0]).ToString(), formattedDatetime);
                    }
                    PageResultResponseControl presponse = (PageResultResponseControl)response.Controls[0];
                    Configs.logger.Debug(presponse.TotalCount.ToString() + " estimated total");
                    // An empty cookie marks the last page. Otherwise the cookie is sent back to
                    // fetch the next page.
                    if (presponse.Cookie.Length == 0)
                        break;
                    pagerequest.Cookie = presponse.Cookie;
                }

                //group
                groupGuids.Add(ldapGuid);
                searchDirectoryTriple = "(&(objectCategory=group)(memberOf=" + EscapeLdapFilterValue(distinguishedname) + "))";
                pagerequest = new PageResultRequestControl(100);
                searchop = new SearchOptionsControl(SearchOption.DomainScope);
                findusers = new SearchRequest(ou, searchDirectoryTriple, System.DirectoryServices.Protocols.SearchScope.Subtree);
                findusers.Controls.Add(pagerequest);
                findusers.Controls.Add(searchop);
                while (true)
                {
                    SearchResponse response = (SearchResponse)myLdapConnection.SendRequest(findusers);
                    if (response.Controls.Length != 1 || !(response.Controls[0] is PageResultResponseControl))
                    {
                        Configs.logger.Debug("Server cannot page result set");
                        return;
                    }
                    foreach (SearchResultEntry entries in response.Entries)
                    {
                        DirectoryAttribute guidTriple = entries.Attributes["objectguid"];
                        Guid guidNull = new Guid((byte[])guidTriple[0]);
                        string guidString = guidNull.ToString();
                        
                        // Subgroups are recursed into while the paged search is still open,
                        // sharing this LdapConnection's page state with the new call.
                        if (!groupGuids.Contains(guidString))
                        {
                            GetMembersProtocols(guidString, gss, groupGuids);
                        }
                    }
                    PageResultResponseControl presponse = (PageResultResponseControl)response.Controls[0];
                    if (presponse.Cookie.Length == 0)
                        break;
                    pagerequest.Cookie = presponse.Cookie;
                }
            }catch(Exception e)
            {
                Configs.logger.Debug(e.ToString());
            }finally
            {
                if (findGuid != null)
                {
                    findGuid.Dispose();
                }
            }
        }//nested manual membership query but in protocols
        /// <summary>
        /// Collects subgroup GUIDs across all domains first and recurses only after the finally
        /// block, so this level's directory handles are released before descending.
        /// </summary>
        public static void GetMembersManualRecursion(string ldapGuid, GroupSyncSender gss, HashSet<string> groupGuids = null)
        {
            if (groupGuids == null)
            {
                groupGuids = new HashSet<string>();
            }
            DirectoryEntry de = null;
            SearchResultCollection src = null;
            SearchResultCollection src2 = null;
            string ou = string.Empty;
            string[] propertiesTriple = { "objectguid", "whenchanged" };
            string[] propertiesGroup = { "objectguid" };
            string guid = string.Empty;
            string whenchanged = string.Empty;
            string groupGuidS = string.Empty;
            List<string> groupGuidList = new List<string>();
            try
            {
                string distinguishedname_table_in = string.Empty;
                foreach (string d in DCManager.domains)
                {
                    try
                    {
                        de = ADSearcher.GetEntryGuidWithDomain("LDAP", ldapGuid, d);
                    }
                    catch
                    {
                        continue;
                    }
                    distinguishedname_table_in = ADSearcher.GetPropertyFromDe(de, "distinguishedname");
                    Configs.logger.Debug("Checking " + distinguishedname_table_in);
                    groupGuids.Add(ldapGuid);
                    de.Dispose();
                    break;
                }
                // If no domain resolved the GUID, this throws with a "404:" prefixed message
                // instead of searching with an empty DN.
                if (string.IsNullOrEmpty(distinguishedname_table_in))
                {
                    throw new Exception("404:Group not found.");
                }
                foreach (string d in DCManager.domains)
                {
                    ou = "(&(objectCategory=user)(memberOf=" + EscapeLdapFilterValue(distinguishedname_table_in) + "))";
                    de = ADSearcher.GetSubdomainEntry("LDAP", d);
                    Configs.logger.Debug(ou);
                    src = ADSearcher.SearchDeForAll(de, ou, propertiesTriple);
                    foreach (SearchResult ds in src)
                    {
                        guid = ADSearcher.GetPropertyFromSr(ds, "objectguid");
                        whenchanged = ADSearcher.GetPropertyFromSr(ds, "whenchanged");
                        gss.AddUser(guid, whenchanged);
                    }
                    // Only security-enabled subgroups are followed, as in ManualGroupSync.
                    ou = "(&(objectCategory=group)(memberOf=" + EscapeLdapFilterValue(distinguishedname_table_in) + ")(groupType:1.2.840.113556.1.4.803:=2147483648))";
                    src2 = ADSearcher.SearchDeForAll(de, ou, propertiesGroup);
                    foreach (SearchResult ds in src2)
                    {
                        groupGuidS = ADSearcher.GetPropertyFromSr(ds, "objectguid");
                        // Only groups not yet visited are queued. A group seen twice at this level
                        // before being visited can still be queued twice, but the recursion marks
                        // it and the second call finds the same members.
                        if (!groupGuids.Contains(groupGuidS))
                        {
                            groupGuidList.Add(groupGuidS);
                        }
                    }
                }
            }
            finally
            {
                if (de != null)
                {
                    de.Dispose();
                }
                if (src != null)
                {
                    src.Dispose();
                }
                if (src2 != null)
                {
                    src2.Dispose();
                }
            }
            foreach (string g in groupGuidList)
            {
                GetMembersManualRecursion(g, gss, groupGuids);
            }
        }
        /// <summary>
        /// Uses the in-chain matching rule, so nested members come back in one query per domain.
        /// groupGuids is not used.
        /// </summary>
        public static void GetMembersAdvancedQuery(string ldapGuid, GroupSyncSender gss, HashSet<string> groupGuids = null)
        {
            DirectoryEntry de = null;
            SearchResultCollection src = null;
            try
            {
                string distinguishedname_table_in = string.Empty;
                // There is no break here, so the DN comes from the last domain that resolves the
                // GUID.
                foreach (string d in DCManager.domains)
                {
                    try
                    {
                        de = ADSearcher.GetEntryGuidWithDomain("LDAP", ldapGuid, d);
                    }
                    catch
                    {
                        continue;
                    }
                    distinguishedname_table_in = ADSearcher.GetPropertyFromDe(de, "distinguishedname");
                    Configs.logger.Debug(distinguishedname_table_in);
                }
                List<string> trees = DCManager.domains;
                string searchDirectoryTriple = "(&(objectCategory=user)(memberOf:1.2.840.113556.1.4.1941:=" + EscapeLdapFilterValue(distinguishedname_table_in) + "))";
                string[] propertiesTriple = { "objectguid", "whenchanged" };
                foreach (string t in trees)
                {
                    Configs.logger.Info("Checking " + t + " for group sync");
                    de.Dispose();
                    de = ADSearcher.GetSubdomainEntry("LDAP", t);
                    src = ADSearcher.SearchDeForAll(de, searchDirectoryTriple, propertiesTriple);
                    foreach (SearchResult sr in src)
                    {
                        string guid = ADSearcher.GetPropertyFromSr(sr, "objectguid");
                        string whenchanged = ADSearcher.GetPropertyFromSr(sr, "whenchanged");
                        gss.AddUser(guid,whenchanged);
                    }
                    src.Dispose();
                }
            }
            finally
            {
                if (de != null)
                {
                    de.Dispose();
                }
                if (src != null)
                {
                    src.Dispose();
                }
            }
        }//advanced query membership
        public static void GetMembersAM(string ldapGuid, GroupSyncSender gss, HashSet<string> groupGuids = null)
        {
            //Old way of selecting group members for select groups
            PrincipalContext pc = null;
            GroupPrincipal gp = null;
            PrincipalSearchResult<Principal> queryResult = null;
            try
            {
                foreach (string d in DCManager.domains)
                {
                    // With port 636 the context is opened with Negotiate and SSL. Otherwise the
                    // default options are used.
                    if (Configs.dorrivioConfig.ldapPort == 636) //should only use with a hostname in port 389 or this fails with no disconnect
                    {
                        pc = new PrincipalContext(ContextType.Domain, d, null,
                            ContextOptions.Negotiate | ContextOptions.SecureSocketLayer, Configs.dorrivioConfig.ldapUser,
                            Configs.dorrivioConfig.ldapPass);
                    }
                    else
                    {
                        pc = new PrincipalContext(ContextType.Domain, d,
                            Configs.dorrivioConfig.ldapUser,
                            Configs.dorrivioConfig.ldapPass);
                    }
                    gp = GroupPrincipal.FindByIdentity(pc,
                        IdentityType.Guid,
                        ldapGuid);
                    if (gp != null)
                    {
                        queryResult = gp.GetMembers(true);
                        foreach (Principal p in queryResult)
                        {
                            string guid = p.Guid.ToString();
                            string whenchanged = string.Empty;
                            // whenChanged is read from the underlying DirectoryEntry. A member
                            // without it is reported with an empty change time.
                            using (DirectoryEntry de = p.GetUnderlyingObject() as DirectoryEntry)
                            {
                                if (de.Properties.Contains("whenChanged"))
                                {
                                    whenchanged = ADSearcher.GetPropertyFromDe(de, "whenChanged");
                                }
                            }
                            gss.AddUser(guid,whenchanged);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Configs.logger.Debug(e.ToString());
                // Only the timeout exception, matched by its exact message text, reaches the
                // caller. Any other failure is logged and ends the walk quietly.
                if (e.Message.Equals("Group sync timed out"))
                {
                    throw;
                }
            }
            finally
            {
                if (pc != null)
                {
                    pc.Dispose();
                }
                if (gp != null)
                {
                    gp.Dispose();
                }
                if (queryResult != null)
                {
                    queryResult.Dispose();
                }
            }
        }

        /// <summary>
        /// Draws GUID keys until one is not already in GsList. The constructor starts the sync
        /// before the key is added.
        /// </summary>
        public static void TestGS(string ldapGuid, string method, GarriLor.Library.Sender sender)
        {
            var key = Guid.NewGuid().ToString();
            while (true)
            {
                if (!GsList.ContainsKey(key))
                {
                    break;
                }
                key = Guid.NewGuid().ToString();
            }
            GroupSync gs = new GroupSync(key, ldapGuid, sender, method);
            GsList.Add(gs.id, gs);
        } //Test group sync

        public static Dictionary<string, string> GetUserInfo(string ldapGuid)
        {
            Dictionary<string, string> gui = new Dictionary<string, string>();
            DirectoryEntry entry = null;
            try
            {
                entry = ADSearcher.GetEntryGuid("LDAP", ldapGuid);
                gui = ADSearcher.GetSelectedPropertiesFromDe(entry, userPropList);
            }
            finally
            {
                if (entry != null)
                {
                    entry.Dispose();
                }
            }
            return gui;
        }//user info for groups

        /// <summary>
        /// Looks up each GUID domain by domain. GUIDs not found in a domain are retried in the next
        /// one, and the loop stops early once all are found. A GUID found in no domain is dropped
        /// from the results.
        /// </summary>
        public static Dictionary<string, int> GetUserInfoMulti(string[] ldapGuids,GarriLor.Library.Sender msgSender)
        {
            ChunkSender cs = new ChunkSender(1000,0,msgSender);
            Dictionary<string, int> results = new Dictionary<string, int>();
            List<Dictionary<string, string>> userList = new List<Dictionary<string, string>>();
            Dictionary<string,string> guis;
            cs.timer.Elapsed += new ElapsedEventHandler((sender, e) =>
            {
                    lock (userList)
                    {
                        cs.ThresholdReached(userList);
                        userList.Clear();
                    }
            });
            DirectoryEntry de = null;
            try
            {
                foreach (string d in DCManager.domains)
                {
                    if (ldapGuids.Length == 0)
                    {
                        break;
                    }
                    List<string> badGuids = new List<string>();
                    de = ADSearcher.GetSubdomainEntry("LDAP", d);
                    foreach (string g in ldapGuids)
                    {
                        try
                        {
                            guis = ADSearcher.GetSelectedPropertiesFromSr(ADSearcher.GetSrWithGuid(de, g, userPropList), userPropList);
                            // The "domain" entry is derived from the DN. A result without a DN
                            // throws here and the GUID is retried in the next domain.
                            guis.Add("domain", Helper.GetDomain(guis["distinguishedname"]));
                            lock (userList)
                            {
                                // A copy is added, because guis is reassigned on every lookup.
                                userList.Add(new Dictionary<string, string>(guis));
                            }
                        }
                        catch
                        {
                            badGuids.Add(g);
                            continue;
                        }
                    }
                    ldapGuids = badGuids.ToArray();
                }
                // Flushes the remainder below the threshold before Done, so the final counts
                // include it.
                if (userList.Count>0)
                {
                    lock (userList)
                    {
                            cs.ThresholdReached(userList);
                            userList.Clear();
                    }
                }
                lock (userList)
                {
                    results = cs.Done();
                }
            }
            finally
            {
                if (de != null)
                {
                    de.Dispose();
                }
                if (cs != null)
                {
                    cs.Dispose();
                }
            }

            return results;
        }//multi user get
    }
}
