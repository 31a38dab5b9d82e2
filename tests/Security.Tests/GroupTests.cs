using System.Diagnostics;
using ADBusinessLogic.Library;
using GarriLor.Library;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// A user's groups, groups and members, and the group cache in SQL, through the worker's dispatch against the
    /// Samba DC's seeded users and nested groups (alice in Engineering, Engineering inside Staff, bob in Staff) and MariaDB.
    /// </summary>
    public class GroupTests : IClassFixture<DirectoryWorker>
    {
        static readonly string Domain = Services.Get("AD_REALM").ToLower(), AliceDn = "CN=Alice Anders,CN=Users," + Services.Get("AD_BASE_DN");
        readonly WorkerRun worker;
        readonly string alice, bob, staff, engineering;

        public GroupTests(DirectoryWorker fixture)
        {
            worker = fixture.Worker;
            (alice, bob) = ((string)Call("getUserInfoFromUsername", new { username = "alice" }, "v1")["response"]["userInfo"]["objectguid"],
                (string)Call("getUserInfoFromUsername", new { username = "bob" }, "v1")["response"]["userInfo"]["objectguid"]);
            (staff, engineering) = ((string)Call("getGroup", new { groupName = "Staff", domain = Domain }, "v2")["response"]["groupGuid"],
                (string)Call("getGroup", new { groupName = "Engineering", domain = Domain }, "v2")["response"]["groupGuid"]);
        }

        JObject Call(string action, object args, string version = "v1", string method = "") => (JObject)worker.Send(action, args, version, method);
        JArray Chunks(string action, object args, string version = "v1", string method = "") => (JArray)worker.Send(action, args, version, method, ResponseType.JObjectChunk);
        static HashSet<string> Keys(JArray chunks) => chunks.SelectMany(c => ((JObject)c).Properties().Select(p => p.Name)).ToHashSet();
        static HashSet<string> Guids(JObject reply) => reply["response"]["guids"].Select(g => (string)g).ToHashSet();

        [Fact]
        public void UserGroupsIncludeTheNestedGroupByEveryMethod()
        {
            var both = new HashSet<string> { engineering, staff };
            void Has(JToken reply, string what)
            {
                Assert.True(200 == (int)reply["status"], what + ": " + reply);
                Assert.Superset(both, Guids((JObject)reply));
            }
            foreach (var method in new[] { "ldap", "am", "adv", "guid", "bulk" })
                Has(Call("getUserGroups", new { userDN = AliceDn }, "v1", method), "v1 " + method);
            foreach (var method in new[] { "ldap", "am", "adv", "guid", "bulk", "lgc_ldap", "lgc_am", "lgc_adv", "lgc_guid", "lgc_bulk" })
                Has(Call("getUserGroups", new { userName = "alice", domain = Domain }, "v3", method), "v3 " + method);
            Has(Call("getGroupsForUser", new { username = "alice", domain = Domain }, "v1"), "getGroupsForUser v1");
            Has(Call("getGroupsForUser", new { userName = "alice", domain = Domain }, "v2"), "getGroupsForUser v2");
            var tested = Call("testGroupMethods", new { username = "alice", domain = Domain })["response"]["getUserGroups"];
            Assert.Equal(new[] { "ldap", "search", "am", "adv", "guid", "bulk" }, tested.Select(t => (string)t["method"]));
            foreach (var t in tested) Has(t, "testGroupMethods " + t["method"]);
            // bob is in Staff only; no name is refused.
            Assert.Equal(new HashSet<string> { staff }, Guids(Call("getUserGroups", new { userName = "bob", domain = Domain }, "v3", "guid")));
            Assert.Equal(400, (int)Call("getUserGroups", new { userName = "", domain = Domain }, "v3", "ldap")["status"]);
        }

        [Fact]
        public void AGroupReachedDirectlyAndThroughNestingIsListedOnce()
        {
            // Made for this test: a user in groups A and B, each inside the other, and A inside C; A's name holds an open parenthesis.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8), user = "gu" + id, a = "ga(" + id, b = "gb" + id, c = "gc" + id;
            PasswordWorker.SambaTool("user", "create", user, "Group#Pass1");
            try
            {
                PasswordWorker.SambaTool("group", "add", a);
                PasswordWorker.SambaTool("group", "add", b);
                PasswordWorker.SambaTool("group", "addmembers", a, user + "," + b);
                PasswordWorker.SambaTool("group", "addmembers", b, user + "," + a);
                PasswordWorker.SambaTool("group", "add", c);
                PasswordWorker.SambaTool("group", "addmembers", c, a);
                string GuidOf(string group) => (string)Call("getGroup", new { groupName = group, domain = Domain }, "v2")["response"]["groupGuid"];
                var all = new[] { GuidOf(a), GuidOf(b), GuidOf(c) }.Order();
                foreach (var method in new[] { "guid", "bulk" })
                    Assert.Equal(all, Guids(Call("getUserGroups", new { userName = user, domain = Domain }, "v3", method)).Order());
                // The search and bulk methods put each DN, escaped, in their member filters, and find C through A.
                var tested = Call("testGroupMethods", new { username = user, domain = Domain })["response"]["getUserGroups"];
                foreach (var method in new[] { "search", "bulk" })
                    Assert.Equal(all, Guids((JObject)tested.Single(t => (string)t["method"] == method)).Order());
            }
            finally
            {
                foreach (var (kind, name) in new[] { ("user", user), ("group", a), ("group", b), ("group", c) })
                    try { PasswordWorker.SambaTool(kind, "delete", name); } catch (Exception) { }
            }
        }

        [Fact]
        public void GroupListsCountsAndLookups()
        {
            foreach (var method in new[] { "ldap", "gc" })
            {
                var all = Call("getAllGroups", new { }, "v1", method)["response"];
                Assert.Superset(new HashSet<string> { staff, engineering }, all.Select(g => (string)g["objectguid"]).ToHashSet());
                Assert.Equal(new[] { staff }, Call("getPagedGroups", new { filter = "sta" }, "v1", method)["response"].Select(g => (string)g["objectguid"]));
                // The search text is escaped: "*" is no wildcard.
                Assert.Empty(Call("getPagedGroups", new { filter = "*" }, "v1", method)["response"]);
                foreach (var counted in new[] { "ldap", "protocols" })
                {
                    int Count(string text) => (int)Call("getAllGroupsCounts", new { searchString = text }, "v1", counted)["response"]["TotalCounts"];
                    Assert.Equal((all.Count(), 1, 0), (Count(""), Count("engin"), Count("*")));
                }
            }
            var group = Call("getGroup", new { ldapGuid = staff }, "v1")["response"];
            Assert.Equal(("Staff", "CN=Staff,CN=Users," + Services.Get("AD_BASE_DN")), ((string)group["samaccountname"], (string)group["distinguishedname"]));
            Assert.Matches(@"^S-1-5-21-\d+-\d+-\d+-\d+$", (string)group["objectsid"]);
            Assert.Equal(404, (int)Call("getGroup", new { ldapGuid = Guid.NewGuid().ToString() }, "v1")["status"]);
            var named = Call("getGroup", new { groupName = "Engineering", domain = Domain }, "v2")["response"];
            Assert.Equal(("Engineering", Domain + "\\Engineering"), ((string)named["samAccountName"], (string)named["qualifiedName"]));
            Assert.Equal(404, (int)Call("getGroup", new { groupName = "Nobody", domain = Domain }, "v2")["status"]);
        }

        [Fact]
        public void MembersOfTheNestedGroupByEveryMethod()
        {
            var members = new HashSet<string> { alice, bob };   // Staff: bob, and alice through Engineering
            foreach (var method in new[] { "am", "mr", "adv", "protocols" })
            {
                Assert.Equal(members, Keys(Chunks("getMembers", new { ldapGuid = staff }, "v1", method)));
                var done = Call("getMembers", new { ldapGuid = staff }, "v1", method);
                Assert.Equal((200, 2, false), ((int)done["status"], (int)done["response"]["totalRecords"], (bool)done["response"]["isPartial"]));
                var v2 = Chunks("getMembers", new { groupName = "Staff", domain = Domain }, "v2", method);
                Assert.Equal(members, Keys(v2));
                Assert.All(v2.SelectMany(c => ((JObject)c).Properties()), p => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)p.Value));
                var v3 = Chunks("getMembers", new { groupName = "Staff", domain = Domain }, "v3", method);
                Assert.Equal(members, Keys(v3));
                Assert.All(v3.SelectMany(c => ((JObject)c).Properties()), p => Assert.Equal("True", (string)p.Value["accountEnabled"]));
            }
            // chunkSize 1 sends one member per chunk (a long chunkTime keeps the timer out); the done reply counts them.
            foreach (var version in new[] { "v2", "v3" })
            {
                var args = new { groupName = "Staff", domain = Domain, chunkTime = 60000, chunkSize = 1 };
                Assert.All(Chunks("getMembers", args, version, "mr"), c => Assert.Single((JObject)c));
                var done = Call("getMembers", args, version, "mr")["response"];
                Assert.Equal((2, 2), ((int)done["totalRecords"], (int)done["chunks"]));
            }
            Assert.Equal(404, (int)Call("getMembers", new { groupName = "Nobody", domain = Domain }, "v3", "mr")["status"]);
            // A group no domain holds is a partial read: 424 when the caller asked to fail on it, else 200 and flagged.
            string unknown = Guid.NewGuid().ToString();
            Assert.Equal(424, (int)Call("getMembers", new { ldapGuid = unknown, failOnPartial = true }, "v1", "am")["status"]);
            var partial = Call("getMembers", new { ldapGuid = unknown }, "v1", "am");
            Assert.Equal((200, true), ((int)partial["status"], (bool)partial["response"]["isPartial"]));
            foreach (var method in new[] { "advancedQuery", "manualRecursion", "" })
            {
                Assert.Equal(members, Chunks("getMembers2", new { ldapGuid = staff }, "v1", method).Select(g => (string)g).ToHashSet());
                var done = Call("getMembers2", new { ldapGuid = staff }, "v1", method)["response"];
                Assert.Equal(2, (int)done["totalRecords"]);
            }
        }

        [Fact]
        public void GroupCacheInSql()
        {
            // DistributedTenantClient migrates the database before it starts workers (CachedByDC comes from a migration).
            using (var connection = new MySqlConnection(ConnectionString))
            {
                var migrator = new SimpleMigrations.SimpleMigrator(typeof(DistributedTenantClient.Program).Assembly, new SimpleMigrations.DatabaseProvider.MysqlDatabaseProvider(connection));
                migrator.Load();
                migrator.MigrateToLatest();
            }
            Sql("DELETE FROM groupcache; DELETE FROM tempgroupcache; DELETE FROM groupcacheinfo");
            HashSet<string> Cached(string group) => Sql("SELECT userGUID FROM groupcache WHERE groupGUID = @0", group).Select(r => r[0]).ToHashSet();
            string[] Info(string group) => Sql("SELECT lastSynced, CacheEnd, CachedByDC FROM groupcacheinfo WHERE groupGuid = @0", group).Single();
            string Cache(object args, string method) => (string)Call("cacheGroup", args, "v1", method)["response"];

            foreach (var method in new[] { "am", "protocols", "mr", "adv" })
            {
                Sql("DELETE FROM groupcache");
                Assert.Equal("Groups successfully cached", Cache(new { groupGUIDs = new[] { staff } }, method));
                Assert.Equal(new HashSet<string> { alice, bob }, Cached(staff));
            }
            Assert.Equal("dc1." + Domain, Info(staff)[2]);
            var info = (JArray)Call("getCacheGroupInfo", new { groupGUIDs = new[] { staff } })["response"];
            Assert.Equal((staff, Info(staff)[0]), ((string)info.Single()["groupGuid"], DateTime.Parse((string)info.Single()["lastSynced"]).ToString()));
            Assert.Equal("Group(s) not found.", (string)Call("getCacheGroupInfo", new { groupGUIDs = new[] { engineering } })["response"]);

            // The sql methods read the cache: bob's row taken out, he is no member there.
            Sql("DELETE FROM groupcache WHERE userGUID = @0", bob);
            Assert.Equal(new HashSet<string> { alice }, Keys(Chunks("getMembers", new { ldapGuid = staff }, "v1", "sql")));
            foreach (var version in new[] { "v2", "v3" })
                Assert.Equal(new HashSet<string> { alice }, Keys(Chunks("getMembers", new { groupName = "Staff", domain = Domain }, version, "sql")));
            Assert.Equal(new HashSet<string> { staff }, Guids(Call("getUserGroups", new { userName = "alice", domain = Domain }, "v3", "sql")));

            // A re-cache that would remove 1 of 2 cached users (50 %, over SqlCacheThreshold 5) leaves the cache as it was
            // and does not count as synced; overrideThreshold lets it through.
            string gone = Guid.NewGuid().ToString();
            Sql("INSERT INTO groupcache VALUES ('Staff', @0, @1, @2, '', 'True')", staff, Domain, gone);
            var synced = Info(staff)[0];
            Cache(new { groupGUIDs = new[] { staff } }, "mr");
            Assert.Equal(new HashSet<string> { alice, gone }, Cached(staff));
            Assert.Equal(synced, Info(staff)[0]);
            Assert.NotNull(Info(staff)[1]);
            Cache(new { groupGUIDs = new[] { staff }, overrideThreshold = true }, "mr");
            Assert.Equal(new HashSet<string> { alice, bob }, Cached(staff));

            // No groups named: the building's list comes from the cloud (listAllDBGroups); groups not in it leave the cache.
            string dropped = Guid.NewGuid().ToString();
            Sql("INSERT INTO groupcache VALUES ('Old', @0, @1, @2, '', 'True'); INSERT INTO groupcacheinfo VALUES (@0, NOW(), NOW(), NOW(), NULL)", dropped, Domain, alice);
            using var cloud = new CloudRun(new JObject { { "buildings", new JObject { { worker.Rpc.buildingId.ToString(), new JObject { { "groups", new JArray(staff, engineering) } } } } } });
            Assert.Equal("Groups successfully cached", Cache(new { groupGUIDs = new string[0] }, "adv"));
            Assert.Equal(worker.Rpc.buildingId, (int)Assert.Single(cloud.Requests("listAllDBGroups"))["buildingId"]);
            Assert.Equal(new HashSet<string> { alice, bob }, Cached(staff));
            Assert.Equal(new HashSet<string> { alice }, Cached(engineering));
            Assert.Empty(Sql("SELECT groupGuid FROM groupcacheinfo WHERE groupGuid = @0 UNION SELECT groupGUID FROM groupcache WHERE groupGUID = @0", dropped));
            Assert.Equal(new HashSet<string> { staff, engineering }, Guids(Call("getUserGroups", new { userName = "alice", domain = Domain }, "v3", "sql")));
            // Named groups are cached alone: engineering, on the building's list, is not cached again with staff.
            Sql("DELETE FROM groupcache WHERE groupGUID = @0", engineering);
            Assert.Equal("Groups successfully cached", Cache(new { groupGUIDs = new[] { staff } }, "am"));
            Assert.Empty(Cached(engineering));

            // A computer among the members (the am method gets it as a ComputerPrincipal) is taken like a user.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8), group = "gc" + id, computer = "pc" + id;
            PasswordWorker.SambaTool("computer", "create", computer);
            try
            {
                PasswordWorker.SambaTool("group", "add", group);
                PasswordWorker.SambaTool("group", "addmembers", group, computer + "$,alice");
                string guid = (string)Call("getGroup", new { groupName = group, domain = Domain }, "v2")["response"]["groupGuid"];
                Assert.Equal("Groups successfully cached", Cache(new { groupGUIDs = new[] { guid } }, "am"));
                var cached = Cached(guid);
                Assert.Equal(2, cached.Count);
                Assert.Contains(alice, cached);
                var done = Call("getMembers", new { groupName = group, domain = Domain }, "v3", "am")["response"];
                Assert.Equal((2, false), ((int)done["totalRecords"], (bool)done["isPartial"]));
            }
            finally
            {
                foreach (var (kind, name) in new[] { ("group", group), ("computer", computer) })
                    try { PasswordWorker.SambaTool(kind, "delete", name); } catch (Exception) { }
            }
        }

        static readonly string ConnectionString = $"server={Services.Get("DB_HOST")};port={Services.Get("DB_PORT")};user={Services.Get("DB_USER")};password={Services.Get("DB_PASS")};database={Services.Get("DB_NAME")}";

        static List<string[]> Sql(string sql, params object[] args)
        {
            using var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            using var command = new MySqlCommand(sql, connection);
            for (int i = 0; i < args.Length; i++) command.Parameters.AddWithValue("@" + i, args[i]);
            using var reader = command.ExecuteReader();
            var rows = new List<string[]>();
            while (reader.Read()) rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i))).ToArray());
            return rows;
        }

    }

    /// <summary>The rules the group jobs rest on.</summary>
    public class GroupRuleTests
    {
        [Fact]
        public void FilterEscapingDomainOrderAndPartialSync()
        {
            // A DN's own escapes and a group name's brackets and star stay literal in the filter.
            Assert.Equal(@"(&(objectCategory=user)(memberOf=CN=Doe\5c, J \28Ops\29\2a,DC=x))", LdapFilter.MemberUsers(@"CN=Doe\, J (Ops)*,DC=x"));
            // The domain the caller named is searched first and once, whatever its case; blanks are skipped.
            Assert.Equal(new[] { "b.test", "a.test" }, GroupDomainSearchPlan.Build("b.test", new[] { "a.test", "B.TEST", " " }));
            Assert.Equal(new[] { "a.test" }, GroupDomainSearchPlan.Build(null, new[] { "a.test" }));
            // A sync is partial when the list fetch failed or any group was not found, held by the threshold or failed.
            Assert.Equal(new[] { false, true, true, true, true },
                new[] { (false, 0, 0, 0), (true, 0, 0, 0), (false, 1, 0, 0), (false, 0, 1, 0), (false, 0, 0, 1) }.Select(t => GroupSyncTally.IsPartial(t.Item1, t.Item2, t.Item3, t.Item4)));
        }
    }
}
