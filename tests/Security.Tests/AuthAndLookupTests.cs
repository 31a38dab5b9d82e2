using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// One registered worker pointed at the Samba DC (dc1 of the seeded domain, the admin as LdapUser, NTLM on,
    /// passwords verified against the directory: Methods verifyPassword "ad"). The process's own identity, which
    /// Windows gives a service, is the admin too (the directory stand-in's LDAP_DEFAULT_USER).
    /// </summary>
    public sealed class DirectoryWorker : IDisposable
    {
        public readonly WorkerRun Worker = new WorkerRun(true, (rpc, d) => d.Methods = new Dictionary<string, string> { { "verifyPassword", "ad" } },
            new Dictionary<string, string> { { "LDAP_DEFAULT_USER", Services.Get("AD_ADMIN_UPN") }, { "LDAP_DEFAULT_PASSWORD", Services.Get("AD_ADMIN_PW") } });
        public void Dispose() => Worker.Dispose();
    }

    /// <summary>
    /// authenticate, testAuth, the user lookups and the domain controllers, through the worker's dispatch against the
    /// users services.sh seeds (alice in Engineering, bob, carol disabled).
    /// </summary>
    public class AuthAndLookupTests : IClassFixture<DirectoryWorker>
    {
        static readonly string Domain = Services.Get("AD_REALM").ToLower();
        static readonly string AliceDn = "CN=Alice Anders,CN=Users," + Services.Get("AD_BASE_DN");
        readonly WorkerRun worker;

        public AuthAndLookupTests(DirectoryWorker fixture) { worker = fixture.Worker; }

        JObject Call(string action, object args, string version = "", string method = "") => (JObject)worker.Send(action, args, version, method);
        JArray Chunks(string action, object args, string version = "v1") => (JArray)worker.Send(action, args, version, "", ResponseType.JObjectChunk);

        /// <summary>A password as the cloud sends it: encrypted with the connector's keys under "tenantId_buildingId".</summary>
        string Encrypt(string password)
        {
            lock (typeof(Configs)) { Crypto.SetKeys(worker.Rpc.encKeys); return Crypto.Encrypt2($"{worker.Rpc.tenantId}_{worker.Rpc.buildingId}", password); }
        }

        string GuidOf(string user) => (string)Call("getUserInfoFromUsername", new { username = user, domain = (string)null }, "v1")["response"]["userInfo"]["objectguid"];

        [Fact]
        public void DomainControllersAreFoundAtStart()
        {
            Assert.Equal(new[] { "dc1" }, Call("detectDomainControllers", new { })["response"]["domainControllers"][Domain].ToObject<string[]>());
            var dc = Call("getDomainDCs", new { }, "v1")["response"][Domain]["dc1"];
            Assert.True((bool)dc["IsSelected"]);
            Assert.EndsWith(" ms", (string)dc["response"]);
            // The NetBIOS name DCManager read at start stands for its domain.
            var alias = Call("authenticate", new { username = "alice", password = Encrypt("Alice#Pass1"), domain = Services.Get("AD_DOMAIN") }, "v1", "ldap");
            Assert.Equal(200, (int)alias["status"]);
            Assert.Equal(AliceDn, (string)alias["response"]["userInfo"]["distinguishedname"]);
        }

        [Fact]
        public void AuthenticateWithEachMethod()
        {
            foreach (var (version, method, domain) in new[] { ("v1", "ldap", null), ("v1", "gc", null), ("v3", "ldap-am", Domain), ("v3", "gc-am", Domain),
                ("v3", "ldap-protocols", Domain), ("v3", "gc-protocols", Domain), ("v3", "ldap-de", Domain), ("v3", "gc-de", Domain) })
            {
                var reply = Call("authenticate", new { username = "alice", password = Encrypt("Alice#Pass1"), domain }, version, method);
                Assert.True(200 == (int)reply["status"], $"{version} {method}: {reply}");
                Assert.Equal(AliceDn, (string)reply["response"]["userInfo"]["distinguishedname"]);
            }
        }

        [Fact]
        public void TestAuthRunsEveryMethod()
        {
            JObject TestAuth(string user, string password) => (JObject)Call("testAuth", new { username = user, password = Encrypt(password), domain = (string)null })["response"];
            var right = TestAuth("alice", "Alice#Pass1");
            Assert.Equal(new[] { 200, 200 }, right["authenticate"].Select(m => (int)m["status"]));
            // The group methods run on the DN found: alice is in Engineering and, through it, in Staff.
            Assert.Equal(new[] { "gc", "ldap", "am", "adv", "guid", "bulk" }, right["getUserGroups"].Select(m => (string)m["method"]));
            Assert.All(right["getUserGroups"], m => Assert.True((int)m["status"] == 200 && m["response"]["guids"].Count() >= 2, m.ToString()));
            // A wrong password, a disabled user and an empty name are refused by both, and no group method runs.
            foreach (var (user, password) in new[] { ("bob", "Wrong#Pass1"), ("carol", "Carol#Pass1"), ("", "Alice#Pass1") })
            {
                var refused = TestAuth(user, password);
                Assert.Equal(new[] { 401, 401 }, refused["authenticate"].Select(m => (int)m["status"]));
                Assert.Null(refused["getUserGroups"]);
            }
        }

        [Fact]
        public void LookupsByName()
        {
            Assert.Equal(AliceDn, (string)Call("getUserInfoFromUsername", new { username = "alice", domain = (string)null }, "v1")["response"]["userInfo"]["distinguishedname"]);
            Assert.Equal(AliceDn, (string)Call("getUserInfoFromUsername", new { username = "alice", domain = Domain }, "v2")["response"][0]["distinguishedname"]);
            Assert.Equal(AliceDn, (string)Call("getUserInfoByEmail", new { email = "alice.anders@" + Domain }, "v1")["response"][0]["distinguishedname"]);
            foreach (var version in new[] { "v1", "v2" })
                Assert.Equal(AliceDn, (string)Call("getUserDn", new { username = "alice", domain = Domain }, version)["response"]["dn"]);
            // getUserInfoTest reads the user through the DC the index names; the logon check is advapi32's LogonUser (-2: not on Linux).
            var test = Call("getUserInfoTest", new { username = "alice", password = "Alice#Pass1", domain = Domain, dc = 0 }, "v1")["response"];
            Assert.Equal((AliceDn, "dc1", -2), ((string)test["userInfo"]["distinguishedname"], (string)test["domainController"], (int)test["loginResultCode"]));

            // An unknown user.
            Assert.Equal(404, (int)Call("getUserInfoFromUsername", new { username = "nobody", domain = (string)null }, "v1")["status"]);
            Assert.Equal(404, (int)Call("getUserInfoFromUsername", new { username = "nobody", domain = Domain }, "v2")["status"]);
            Assert.Equal(404, (int)Call("getUserInfoByEmail", new { email = "nobody@" + Domain }, "v1")["status"]);
            foreach (var version in new[] { "v1", "v2" })
                Assert.Equal(404, (int)Call("getUserDn", new { username = "nobody", domain = Domain }, version)["status"]);
            Assert.Contains("404:User not found.", (string)Call("getUserInfoTest", new { username = "nobody", password = "x", domain = "", dc = 0 }, "v1")["response"]);
        }

        [Fact]
        public void LookupsByGuid()
        {
            string alice = GuidOf("alice"), carol = GuidOf("carol"), unknown = Guid.NewGuid().ToString();
            foreach (var version in new[] { "v1", "v2" })
            {
                Assert.Equal(AliceDn, (string)Call("getUserInfo", new { ldapGuid = alice }, version)["response"]["distinguishedname"]);
                Assert.Equal(404, (int)Call("getUserInfo", new { ldapGuid = unknown }, version)["status"]);
                var multi = Chunks("getUserInfoMulti", new { ldapGuids = new[] { alice, unknown } }, version);
                Assert.Equal(new[] { AliceDn }, multi.Select(u => (string)u["distinguishedname"]));
                Assert.Equal(Domain, (string)multi[0]["domain"]);
            }
            Assert.Equal($"{Domain}\\alice", (string)Assert.Single(Chunks("getFQNs", new { ldapGuids = new[] { alice, unknown } }))[alice]);
            Assert.True((bool)Call("isUserActive", new { ldapGuid = alice }, "v1")["response"]["isActive"]);
            Assert.False((bool)Call("isUserActive", new { ldapGuid = carol }, "v1")["response"]["isActive"]);
            Assert.Equal(500, (int)Call("isUserActive", new { ldapGuid = unknown }, "v1")["status"]);   // no catch of its own: the handler's error reply
            foreach (var method in new[] { "path", "filter" })
            {
                Assert.Equal(AliceDn, (string)Call("getUserInfoNoAuth", new { ldapGuid = alice }, "v1", method)["response"]["userInfo"]["distinguishedname"]);
                Assert.Equal(404, (int)Call("getUserInfoNoAuth", new { ldapGuid = unknown }, "v1", method)["status"]);
            }
            // A GUID that is no GUID: the DC refuses the <GUID=...> name, the lookup answers 404.
            var bad = Call("getUserInfo", new { ldapGuid = "not-a-guid" }, "v2");
            Assert.Equal((404, "Could not find AD object."), ((int)bad["status"], (string)bad["response"]["message"]));
        }

        [Fact]
        public void AnUnknownUserIsRefusedByTheGlobalCatalogMethods()
        {
            string password = Encrypt("Any#Pass1");
            Assert.Equal(401, (int)Call("authenticate", new { username = "nobody", password, domain = Domain }, "v1", "gc")["status"]);
            var v3 = Call("authenticate", new { username = "nobody", password, domain = Domain }, "v3", "gc");
            Assert.Equal((401, "Invalid username or password"), ((int)v3["status"], (string)v3["response"]["authenticateResult"]));
            var tested = Call("testAuth", new { username = "nobody", password, domain = Domain });
            Assert.Equal(new[] { 401, 401 }, tested["response"]["authenticate"].Select(m => (int)m["status"]));
        }

        [Fact]
        public void UserLookupsWaitTheirTimeoutInSeconds()
        {
            // GetUserTimeout (9 by default) is seconds: a directory whose answers come 1.5 s late is still waited for (taken
            // as 9 ms the search gave up; Protocols on Linux notices a client timeout only in whole seconds).
            using var slow = new Relay("127.0.0.1", 0, Services.Get("AD_HOST"), int.Parse(Services.Get("AD_LDAP_PORT")), 1500);
            using var slowWorker = new WorkerRun(true, (rpc, d) => d.LdapPort = slow.Port,
                new Dictionary<string, string> { { "LDAP_DEFAULT_USER", Services.Get("AD_ADMIN_UPN") }, { "LDAP_DEFAULT_PASSWORD", Services.Get("AD_ADMIN_PW") } });
            var reply = (JObject)slowWorker.Send("getUserInfoByEmail", new { email = "alice.anders@" + Domain }, "v1");
            Assert.True(200 == (int)reply["status"], reply.ToString());
            Assert.Equal(AliceDn, (string)reply["response"][0]["distinguishedname"]);
        }
    }
}
