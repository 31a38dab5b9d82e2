using System.DirectoryServices.Protocols;
using System.Net;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The directory worker of AuthAndLookupTests (the admin as LdapUser and as the process identity, verifyPassword
    /// "ad"), and users of its own made with samba-tool as services.sh makes the seeded ones: the tests change, lock
    /// and disable only these (alice, bob and carol stay as seeded); all are deleted at the end.
    /// </summary>
    public sealed class PasswordWorker : IDisposable
    {
        public readonly DirectoryWorker Directory = new DirectoryWorker();
        static readonly string Ad = Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR") ?? Path.Combine(Services.Root, ".services"), "ad");
        readonly List<string> users = new List<string>();

        internal static void SambaTool(params string[] args)
        {
            var info = new System.Diagnostics.ProcessStartInfo("samba-tool") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args.Concat(new[] { "-s", Path.Combine(Ad, "etc/smb.conf") })) info.ArgumentList.Add(arg);
            using var p = System.Diagnostics.Process.Start(info);
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, $"samba-tool {string.Join(" ", args)}: {output}");
        }

        /// <summary>A new enabled user with this password; returns its DN.</summary>
        public string NewUser(string password, out string name)
        {
            name = "pw" + Guid.NewGuid().ToString("N").Substring(0, 8);
            SambaTool("user", "create", name, password, "--given-name=Pat", "--surname=" + name);
            users.Add(name);
            return $"CN=Pat {name},CN=Users,{Services.Get("AD_BASE_DN")}";
        }

        public void Disable(string name) => SambaTool("user", "disable", name);

        /// <summary>"User cannot change password": Everyone denied the Change Password right on the user.</summary>
        public void DenyChange(string dn) => SambaTool("dsacl", "set", "-H", Path.Combine(Ad, "private/sam.ldb"), "--objectdn=" + dn,
            "--sddl=(OD;;CR;ab721a53-1e2f-11d0-9819-00aa0040529b;;WD)");

        public void Dispose()
        {
            Directory.Dispose();
            foreach (var name in users) try { SambaTool("user", "delete", name); } catch (Exception) { }
        }
    }

    /// <summary>
    /// resetPassword (v1, and v3 with each of its methods), setUserPassword and the stored user passwords, through the
    /// worker's dispatch against the Samba DC (complexity, history and lockout after three bad passwords as AD has them).
    /// </summary>
    public class PasswordTests : IClassFixture<PasswordWorker>
    {
        static readonly string Domain = Services.Get("AD_REALM").ToLower();
        const string Updated = "Successfully updated password";
        const string Policy = "The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.";
        readonly PasswordWorker fixture;
        readonly WorkerRun worker;

        public PasswordTests(PasswordWorker fixture) { this.fixture = fixture; worker = fixture.Directory.Worker; }

        JObject Call(string action, object args, string version = "v1", string method = "") => (JObject)worker.Send(action, args, version, method);

        /// <summary>A password as the cloud sends it: encrypted with the connector's keys under "tenantId_buildingId".</summary>
        string Encrypt(string password)
        {
            lock (typeof(Configs)) { Crypto.SetKeys(worker.Rpc.encKeys); return Crypto.Encrypt2($"{worker.Rpc.tenantId}_{worker.Rpc.buildingId}", password); }
        }

        (int, string) V1(string name, string dn, string old, string pw, bool mustChange) =>
            Reply(Call("resetPassword", new { username = name, userDN = dn, oldPass = Encrypt(old), newPass = Encrypt(pw), mustChangeAtLogin = mustChange }, "v1"));

        (int, string) V3(string name, string dn, string old, string pw, bool mustChange, string method) =>
            Reply(Call("resetPassword", new { domain = Domain, userName = name, oldPass = Encrypt(old), newPass = Encrypt(pw), mustChangeAtLogin = mustChange, userDN = dn }, "v3", method));

        static (int, string) Reply(JObject r) => ((int)r["status"], r["response"] is JObject o ? (string)o["message"] : (string)r["response"]);

        static string NewPassword() => "Pw#" + Guid.NewGuid().ToString("N").Substring(0, 10);

        static LdapConnection Connect(string user, string password)
        {
            var c = new LdapConnection(new LdapDirectoryIdentifier(Services.Get("AD_HOST"), int.Parse(Services.Get("AD_LDAP_PORT"))), new NetworkCredential(user, password), AuthType.Basic);
            c.SessionOptions.ProtocolVersion = 3;
            c.Bind();
            return c;
        }

        /// <summary>"ok" when a simple bind with this password works, else AD's data code ("52e" wrong, "773" must change, "775" locked).</summary>
        static string Bind(string name, string password)
        {
            try { using var c = Connect($"{name}@{Domain}", password); return "ok"; }
            catch (LdapException e) { var m = System.Text.RegularExpressions.Regex.Match(e.ServerErrorMessage ?? "", @"data (\w+)"); return m.Success ? m.Groups[1].Value : e.Message; }
        }

        /// <summary>An attribute of the user as the admin reads it.</summary>
        static long Attr(string dn, string name)
        {
            using var c = Connect(Services.Get("AD_ADMIN_UPN"), Services.Get("AD_ADMIN_PW"));
            var a = ((SearchResponse)c.SendRequest(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, name))).Entries[0].Attributes[name];
            return a == null ? 0 : long.Parse((string)a[0]);
        }

        /// <summary>Three wrong passwords within the minute lock the account.</summary>
        static void LockOut(string name, string password)
        {
            for (int i = 0; i < 3; i++) Bind(name, "Bad#Pass" + i);
            Assert.Equal("775", Bind(name, password));
        }

        [Fact]
        public void ResetPasswordV1()
        {
            string old = NewPassword(), pw = NewPassword();
            string dn = fixture.NewUser(old, out var name);
            // The user's own change: the old password checked against the directory, then changed with it.
            Assert.Equal((200, Updated), V1(name, dn, old, pw, false));
            Assert.Equal(("ok", "52e"), (Bind(name, pw), Bind(name, old)));
            // An admin reset (no old password), and a wrong old password, which v1 takes as an admin reset too.
            foreach (var given in new[] { "", "Wrong#Pass9" })
            {
                pw = NewPassword();
                Assert.Equal((200, Updated), V1(name, dn, given, pw, false));
                Assert.Equal("ok", Bind(name, pw));
            }
            // A name the directory does not hold is not found, not a lost connection.
            Assert.Equal((404, "Could not find the requested item."), V1("no" + name, dn, "", NewPassword(), false));
        }

        [Fact]
        public void ResetPasswordV3()
        {
            string old = NewPassword(), pw = NewPassword();
            string dn = fixture.NewUser(old, out var name);
            // An admin reset takes SetPassword whatever the method; a name that matches nothing falls back to the DN sent.
            Assert.Equal((200, Updated), V3(name, null, "", pw, false, "am"));
            Assert.Equal("ok", Bind(name, pw));
            old = pw; pw = NewPassword();
            Assert.Equal((200, Updated), V3("nobody", dn, "", pw, false, "ldap"));
            Assert.Equal("ok", Bind(name, pw));
            Assert.Equal((404, "User not found. (ChangePassword())"), V3("nobody", null, "", pw, false, "am"));
            // The user's own change checks the old password with advapi32's LogonUser first (the Windows logon, not on
            // Linux): each method answers the generic failure and the password stays. A wrong old password takes the same path.
            old = pw;
            foreach (var (given, method) in new[] { (old, "am"), (old, "ldap"), (old, "amset"), (old, "powershell"), ("Wrong#Pass9", "am") })
                Assert.Equal((417, "Failed to reset password."), V3(name, dn, given, NewPassword(), false, method));
            Assert.Equal("ok", Bind(name, old));
        }

        [Fact]
        public void MustChangeAtLogin()
        {
            string old = NewPassword(), pw = NewPassword();
            string dn = fixture.NewUser(old, out var name);
            // v1 sets pwdLastSet 0 after the change; the directory then asks for a new password at logon.
            Assert.Equal((200, Updated), V1(name, dn, old, pw, true));
            Assert.Equal((0L, "773"), (Attr(dn, "pwdLastSet"), Bind(name, pw)));
            // The user's own change from there: the old password is checked with the flag lifted (pwdLastSet -1) and put back.
            old = pw; pw = NewPassword();
            Assert.Equal((200, Updated), V1(name, dn, old, pw, false));
            Assert.Equal("ok", Bind(name, pw));
            Assert.NotEqual(0L, Attr(dn, "pwdLastSet"));
            // v3's admin reset writes the flag after the password (bound to the DC that took the password), or leaves it.
            Assert.Equal((200, Updated), V3(name, dn, "", pw = NewPassword(), true, "ldap"));
            Assert.Equal((0L, "773"), (Attr(dn, "pwdLastSet"), Bind(name, pw)));
            Assert.Equal((200, Updated), V3(name, dn, "", pw = NewPassword(), false, "am"));
            Assert.Equal("ok", Bind(name, pw));
        }

        [Fact]
        public void LockedOutUserIsUnlocked()
        {
            string old = NewPassword(), pw = NewPassword();
            string dn = fixture.NewUser(old, out var name);
            LockOut(name, old);
            Assert.Equal((200, Updated), V1(name, dn, old, pw, false));
            Assert.Equal((0L, "ok"), (Attr(dn, "lockoutTime"), Bind(name, pw)));
            LockOut(name, pw);
            Assert.Equal((200, Updated), V3(name, dn, "", pw = NewPassword(), false, "amset"));
            Assert.Equal((0L, "ok"), (Attr(dn, "lockoutTime"), Bind(name, pw)));
        }

        [Fact]
        public void RefusedPasswordAnswers406()
        {
            string old = NewPassword();
            string dn = fixture.NewUser(old, out var name);
            Assert.Equal((406, Policy), V1(name, dn, old, "short", false));   // too short
            Assert.Equal((406, Policy), V1(name, dn, old, old, false));       // in the history
            Assert.Equal((406, Policy), V3(name, dn, "", "short", false, "am"));
            Assert.Equal("ok", Bind(name, old));
        }

        [Fact]
        public void PermissionVerdicts()
        {
            string pw = NewPassword();
            string dn = fixture.NewUser(pw, out var name);
            fixture.DenyChange(dn);
            Assert.Equal((401, "User does not have permission to change password. (ResetPassword())"), V1(name, dn, pw, NewPassword(), false));
            string disabledDn = fixture.NewUser(pw, out var disabled);
            fixture.Disable(disabled);
            Assert.Equal((401, "User does not have permission to change password. (ChangePassword())"), V3(disabled, disabledDn, "", NewPassword(), false, "am"));
            Assert.Equal((401, "User does not have permission to change password. (SetUserPassword())"),
                Reply(Call("setUserPassword", new { domain = Domain, userName = disabled, newPass = Encrypt(NewPassword()) })));
            Assert.Equal("ok", Bind(name, pw));
        }

        [Fact]
        public void SetUserPassword()
        {
            string old = NewPassword(), pw = NewPassword();
            fixture.NewUser(old, out var name);
            // A random temporary password is set, then checked with advapi32's LogonUser (not on Linux) before the
            // change to the new one: the reply is the generic failure and the account keeps the temporary password.
            Assert.Equal((417, "Failed to reset password."), Reply(Call("setUserPassword", new { domain = Domain, userName = name, newPass = Encrypt(pw) })));
            Assert.Equal(("52e", "52e"), (Bind(name, old), Bind(name, pw)));
        }

        [Fact]
        public void StoredUserPasswords()
        {
            string old = NewPassword(), pw = NewPassword();
            string dn = fixture.NewUser(old, out var name);
            string guid = (string)Call("getUserInfoFromUsername", new { username = name, domain = (string)null })["response"]["userInfo"]["objectguid"];
            string Stored()
            {
                var (status, text) = Reply(Call("getUserPassword", new { ldap = guid }));
                if (status != 200) return $"{status} {text}";
                lock (typeof(Configs)) { Crypto.SetKeys(worker.Rpc.encKeys); return Crypto.Decrypt2($"{worker.Rpc.tenantId}_{worker.Rpc.buildingId}", text); }
            }
            Assert.Equal("401 User not found.", Stored());
            Assert.Equal((200, "Successfully updated password"), Reply(Call("addOrUpdateUserPassword", new { ldap = guid, domain = Domain, password = Encrypt(old) })));
            Assert.Equal(old, Stored());
            // In the user table the password is encrypted under the tenant id.
            lock (typeof(Configs))
            {
                ADBusinessLogic.Library.Crypto.SetKeys(worker.Rpc.encKeys);
                Assert.Equal(old, ADBusinessLogic.Library.Crypto.Decrypt2(worker.Rpc.tenantId.ToString(), Db($"SELECT Password FROM user WHERE LdapGUID = '{guid}'")));
            }
            // A reset stores the new password.
            Assert.Equal((200, Updated), V1(name, dn, old, pw, false));
            Assert.Equal(pw, Stored());
            Assert.Equal((200, "Successfully Deleted password"), Reply(Call("deleteUserPassword", new { ldap = guid, domain = Domain })));
            Assert.Equal("401 Password not set", Stored());
            Db($"DELETE FROM user WHERE LdapGUID = '{guid}'");
        }

        static string Db(string sql)
        {
            using var conn = new MySql.Data.MySqlClient.MySqlConnection($"server={Services.Get("DB_HOST")};port={Services.Get("DB_PORT")};user={Services.Get("DB_USER")};password={Services.Get("DB_PASS")};database={Services.Get("DB_NAME")}");
            conn.Open();
            using var cmd = new MySql.Data.MySqlClient.MySqlCommand(sql, conn);
            return Convert.ToString(cmd.ExecuteScalar());
        }
    }
}
