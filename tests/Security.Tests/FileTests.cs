using System.Security.Cryptography;
using System.Text;
using ADBusinessLogic.Configurations;
using ADBusinessLogic.Library;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The drive and file actions through the worker. Those that act as the user (or the LDAP
    /// account) take a token from advapi32 LogonUser, which Linux does not have: they answer 417
    /// here, after everything that comes before the impersonation (drive mappings, path rules,
    /// upload rows) has run.
    /// </summary>
    public class FileTests
    {
        static List<Dictionary<string, object>> Drives(params (int id, string name, string path)[] drives) =>
            drives.Select(d => new Dictionary<string, object> { { "driveId", d.id }, { "driveName", d.name }, { "drivePath", d.path } }).ToList();

        // UNC paths in the "//server/share" form, whose separators both Windows and Linux read.
        static readonly List<Dictionary<string, object>> Mappings =
            Drives((1, "H", "//files/home/%username%"), (2, "S", "//files/staff"), (3, "E", ""), (4, "L", "/srv/local"));

        static int Status(object reply) => (int)((JObject)reply)["status"];
        static string Message(object reply) => (string)((JObject)reply)["response"]["message"];

        static DorrivioConfig ReadDorrivio(WorkerRun worker)
        {
            lock (typeof(Configs)) { worker.ReadRpc(); return Configs.dorrivioConfig; }
        }

        /// <summary>Runs code of the worker in this process against the worker's configs.</summary>
        static void InProcess(WorkerRun worker, Action run)
        {
            lock (typeof(Configs))
            {
                worker.ReadRpc();
                if (Configs.logger == null) { Configs.logger = new Log(); Configs.logger.Init(); }
                run();
            }
        }

        /// <summary>Stores a signed-in user as authenticate does; returns its GUID.</summary>
        static string SignIn(WorkerRun worker, string sam, string home)
        {
            var guid = Guid.NewGuid().ToString();
            InProcess(worker, () => DBConnector.AddUserInfo(new Dictionary<string, string> {
                { "distinguishedname", $"CN={sam},CN=Users,DC=corp,DC=example,DC=test" }, { "objectguid", guid },
                { "givenname", sam }, { "homedirectory", home }, { "samaccountname", sam } }, "Passw0rd!"));
            return guid;
        }

        static void SignOut(WorkerRun worker, string guid) => InProcess(worker, () =>
        {
            using var conn = DBConnector.Connect(false);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM `user` WHERE `LdapGUID` = @guid";
            cmd.Parameters.AddWithValue("@guid", guid);
            cmd.ExecuteNonQuery();
        });

        [Fact]
        public void DriveAdministrationThroughTheWorker()
        {
            using var worker = new WorkerRun(true, (rpc, d) => { d.Drives = Mappings; d.UseGroupMappings = false; });
            worker.WaitFor(() => worker.Printed("Failed to impersonate for caching drives"), "the drive cache at start");

            var all = (JObject)worker.Send("getAllDrives");
            Assert.Equal(200, (int)all["status"]);
            Assert.Equal(new[] { "H", "S", "E", "L" }, all["response"].Select(d => (string)d["driveName"]));
            Assert.Equal("//files/staff", (string)((JObject)worker.Send("getDrive", new { id = 2 }))["response"]["drivePath"]);
            Assert.Equal(404, Status(worker.Send("getDrive", new { id = 9 })));

            // New mappings lose the building and tenant ids before they are stored.
            var drives = new[] { new { driveId = 7, driveName = "T", drivePath = "//files/team", buildingId = 7, tenantId = 42 } };
            Assert.Equal(200, Status(worker.Send("updateDrives", new { drives })));
            var stored = ReadDorrivio(worker).Drives.Single();
            Assert.Equal("//files/team", stored["drivePath"].ToString());
            Assert.False(stored.ContainsKey("buildingId") || stored.ContainsKey("tenantId"));
            Assert.Equal(7, (int)((JObject)worker.Send("getAllDrives"))["response"].Single()["driveId"]);

            // The drive cache account arrives encrypted for this tenant and building, is stored and
            // the cache starts again with it.
            string password;
            lock (typeof(Configs)) password = RPCServer.Library.Crypto.Encrypt2("42_7", "Cache-pw1");
            Assert.Equal(200, Status(worker.Send("updateDriveCache", new { username = "cacher", password, domain = "corp.example.test" })));
            var config = ReadDorrivio(worker);
            Assert.Equal(("cacher", "Cache-pw1", "corp.example.test"), (config.DriveCacheUser, config.DriveCachePass, config.DriveCacheDomain));
            worker.WaitFor(() => { lock (worker.Output) return worker.Output.Count(l => l.Contains("Failed to impersonate for caching drives")) == 2; }, "the drive cache to start again");

            // Detection asks WMI as the LDAP account, whose logon fails here.
            var detected = worker.Send("detectDrives");
            Assert.Equal((417, "Re-verify user's password"), (Status(detected), Message(detected)));
        }

        [Fact]
        public void FileActionsAnswerTheLogonFailure()
        {
            using var worker = new WorkerRun(true, (rpc, d) => d.Drives = Mappings);
            var ldapGuid = Guid.NewGuid().ToString();
            var unknown = worker.Send("getDrives", new { ldapGuid });
            Assert.Equal((412, "User is not logged in."), (Status(unknown), Message(unknown)));

            ldapGuid = SignIn(worker, "u" + ldapGuid[..8], "//files/users/someone");
            try
            {
                var path = new { ldapGuid, drive = "S", path = "docs" };
                var moved = new { ldapGuid, sourceDrive = "S", destDrive = "H", source = "docs/a.txt", destination = "a.txt", replace = "replace", merge = false, recursive = false };
                foreach (var (action, args, version) in new (string, object, string)[] {
                    ("getDrives", new { ldapGuid }, "v1"), ("getDrives", new { ldapGuid }, "v2"), ("testGetDrives", new { ldapGuid }, "v1"),
                    ("getPathInfo", path, "v1"), ("getDirectoryInfo", path, "v1"), ("getDirectoryInfo", path, "v2"),
                    ("createDirectory", path, "v1"), ("readFile", path, "v1"), ("pathExists", path, "v1"),
                    ("removeFileOrDirectory", new { ldapGuid, drive = "S", path = "docs", recursive = true }, "v1"),
                    ("moveFileOrDirectory", moved, "v1"), ("copyFileOrDirectory", moved, "v1"),
                    ("beginWriteFile", new { ldapGuid, drive = "S", path = "docs/new.txt", replace = "do not replace" }, "v1"),
                    ("findFile", new { ldapGuid, drive = "S", searchString = "report", path = "docs" }, "v1"),
                    ("deleteUserProfiles", new { DeleteAfterDate = "2024-01-01" }, "v1") })
                {
                    var reply = worker.Send(action, args, version);
                    Assert.True(Status(reply) == 417 && Message(reply) == "Re-verify user's password", $"{action} {version}: {reply}");
                }
            }
            finally { SignOut(worker, ldapGuid); }
        }

        [Fact]
        public void PathsStayInsideTheirDrive()
        {
            using var worker = new WorkerRun(true, (rpc, d) => d.Drives = Mappings);
            var sam = "alice" + Guid.NewGuid().ToString("N")[..6];
            var ldapGuid = SignIn(worker, sam, $"//files/users/{sam}");
            try
            {
                int PathInfo(string drive, string path) => Status(worker.Send("getPathInfo", new { ldapGuid, drive, path }));

                // Inside the user's own folder (%username%, or the home directory for an empty
                // mapping) a path passes the rules and reaches the logon.
                Assert.Equal(417, PathInfo("H", "docs/a.txt"));
                Assert.Equal(417, PathInfo("E", "docs"));
                // Climbing out of it, or out of a share, is refused, leading separators or not.
                Assert.Equal(403, PathInfo("H", "../bob/a.txt"));
                Assert.Equal(403, PathInfo("E", "docs/../../bob"));
                Assert.Equal(403, PathInfo("S", "/../../etc/passwd"));
                var copy = worker.Send("copyFileOrDirectory", new { ldapGuid, sourceDrive = "S", destDrive = "H", source = "a.txt", destination = "../bob/a.txt", replace = "", merge = false, recursive = false });
                Assert.Equal((403, "Unable to access path."), (Status(copy), Message(copy)));
                // Only network shares are served; an unknown drive name is not found.
                Assert.Equal(403, PathInfo("L", "a.txt"));
                Assert.Equal(404, PathInfo("Q", "a.txt"));

                // A search term may not carry a path of its own.
                var search = worker.Send("findFile", new { ldapGuid, drive = "S", searchString = "../*", path = "docs" });
                Assert.Equal((400, "Invalid path"), (Status(search), Message(search)));
                // The log is written asynchronously: the line may follow the reply.
                worker.WaitFor(() => worker.Printed("FindFile: rejected, search term contains a path separator (drive=S)"), "the rejection in the log", 10);
            }
            finally { SignOut(worker, ldapGuid); }
        }

        [Fact]
        public void UploadedChunksAssembleAndAWrongChecksumKeepsThemOut()
        {
            using var worker = new WorkerRun(true);
            string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
            var uploader = new FileUploader();
            try
            {
                // beginWriteFile starts the upload row as the user; the chunks come through the worker.
                string Upload(string target)
                {
                    string uploadId = null;
                    InProcess(worker, () => { Directory.CreateDirectory(Configs.tempDirectory); uploadId = uploader.StartUpload(Guid.NewGuid().ToString(), target); });
                    foreach (var (chunk, text) in new[] { (1, "hello "), (2, "world") })
                        Assert.Equal(200, Status(worker.Send("writeChunkToFile", new { uploadId, chunk, data = new { data = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) } })));
                    return uploadId;
                }
                var target = Path.Combine(worker.Root, "report.txt");
                // A chunk for an upload that has no record is refused, not waited on.
                Assert.Equal(404, Status(worker.Send("writeChunkToFile", new { uploadId = Guid.NewGuid().ToString(), chunk = 1, data = new { data = "" } })));
                var wrong = Upload(target);
                // endWriteFile moves the file as the user who began the upload, who is not signed in.
                Assert.Equal(412, Status(worker.Send("endWriteFile", new { uploadId = wrong, checksum = Sha256("hello world") }, "v2")));

                // What endWriteFile runs under the user's identity, run here as the test's own.
                InProcess(worker, () =>
                {
                    var upload = DBConnector.FindUpload(wrong);
                    var temp = (string)upload["tempPath"];
                    Assert.Equal((3, "hello world"), ((int)upload["chunkCount"], File.ReadAllText(temp)));
                    var refused = Assert.Throws<Exception>(() => uploader.EndUpload(wrong, temp, target, Sha256("hello there"), "sha256"));
                    Assert.Equal("500:Checksums do not match", refused.Message);
                    Assert.False(File.Exists(target) || File.Exists(temp));
                    Assert.Empty(DBConnector.FindUpload(wrong));
                });
                var right = Upload(target);
                InProcess(worker, () => uploader.EndUpload(right, (string)DBConnector.FindUpload(right)["tempPath"], target, Sha256("hello world"), "sha256"));
                Assert.Equal("hello world", File.ReadAllText(target));
            }
            finally { uploader.timer.Dispose(); }
        }
    }
}
