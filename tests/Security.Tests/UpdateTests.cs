using System.Diagnostics;
using System.IO.Compression;
using ADBusinessLogic.Configurations;
using ADBusinessLogic.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Version updates sent to the running worker: now (from the cloud's download site), scheduled,
    /// and from an upload; each ends in the updater (stubs/Updater) started beside the connector.
    /// </summary>
    public class UpdateTests
    {
        // The test's output folder relative to its project, e.g. bin/Debug/net10.0.
        static readonly string UpdaterBuild = Path.Combine(Services.Root, "stubs/Updater", CloudRun.Output);

        [Fact]
        public void UpdateDorrivioFetchesTheLatestOfItsChannelAndStartsTheUpdater()
        {
            var downloads = Directory.CreateTempSubdirectory("downloads").FullName;
            // ElsaRix's two sites (services.sh maps their names here): Preview at downloads.example, Stable at stable-downloads.example.
            Directory.CreateDirectory(Path.Combine(downloads, "downloads.example/dorrivio"));
            File.WriteAllText(Path.Combine(downloads, "downloads.example/dorrivio/latest.txt"), "1.2.3\n");
            BuildZip(Path.Combine(downloads, "downloads.example/dorrivio/dorrivio-1-2-3.zip"));
            using var cloud = new CloudRun(new JObject(), downloads);
            using var worker = new WorkerRun(true);
            InstallUpdater(worker);
            File.WriteAllText(Path.Combine(worker.Connector, "CyvoTro ADConnector/channel.conf"), "Preview");

            var reply = (JObject)worker.Send("updateDorrivio", new { dorrivioVersion = "" });
            Assert.Equal(200, (int)reply["status"]);
            Assert.Equal("Update started", (string)reply["response"]);
            Assert.Equal(new[] { "1.2.3" }, Started(worker));
            Assert.True(File.Exists(Path.Combine(worker.Root, "old/ElsaRix.exe")));
            Assert.False(File.Exists(Path.Combine(worker.Root, "build.zip")));
            Assert.Equal(new[] { "downloads.example/dorrivio/latest.txt", "downloads.example/dorrivio/dorrivio-1-2-3.zip" }, Requested(cloud));

            // A version the site does not have: the reply says so and the worker goes on.
            reply = (JObject)worker.Send("updateDorrivio", new { dorrivioVersion = "9.9.9" });
            Assert.Equal((500, "Failed to start update."), ((int)reply["status"], (string)reply["response"]));
            Assert.Equal("downloads.example/dorrivio/dorrivio-9-9-9.zip", Requested(cloud).Last());
            Assert.Equal(200, (int)((JObject)worker.Send("getStatus"))["status"]);

            // updateShard hands the updater "restart" (ElsaRix.Restart) after its reply.
            Assert.Equal(200, (int)((JObject)worker.Send("updateShard"))["status"]);
            Assert.Equal(new[] { "1.2.3", "restart" }, Started(worker, 2));
        }

        [Fact]
        public void AutoUpdateDorrivioSchedulesTheUpdaterTask()
        {
            var state = Directory.CreateTempSubdirectory("svcstate").FullName;
            using var worker = new WorkerRun(true, environment: new Dictionary<string, string> { { "SERVICE_STATE_DIR", state } });

            var reply = (JObject)worker.Send("autoUpdateDorrivio", new { dayOfTheWeek = 3, hour = 14 });
            Assert.Equal(200, (int)reply["status"]);
            lock (typeof(Configs))
            {
                Configs.configDirectory = worker.Root;
                Configs.ReadConfigs();
                Assert.Equal("3:14", Configs.dorrivioConfig.AutoUpdateTime);
            }
            // The Task Scheduler stand-in's record of "<service> Updater": weekly, Wednesday 14:00, the updater without a version.
            var task = JObject.Parse(File.ReadAllText(Path.Combine(state, "tasks", Path.GetFileName(worker.Root) + " Updater.json")));
            Assert.Equal((int)Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Wednesday, (int)task["Trigger"]["DaysOfWeek"]);
            Assert.Equal(14, ((DateTime)task["Trigger"]["StartBoundary"]).Hour);
            Assert.Equal(Path.Combine(worker.Root, "updater/ElsaRix.exe"), (string)task["Action"]["Path"]);
        }

        [Fact]
        public void UpdateDorrivioFromUploadStartsTheUpdaterWithTheUploadedBuild()
        {
            using var worker = new WorkerRun(true);
            InstallUpdater(worker);
            var zip = File.ReadAllBytes(BuildZip(Path.Combine(worker.Root, "upload.zip")));

            var begin = (JObject)worker.Send("beginLocalTempWriteFile");
            Assert.Equal(200, (int)begin["status"]);
            string uploadId = (string)begin["response"]["uploadId"];
            for (int chunk = 1, half = zip.Length / 2; chunk <= 2; chunk++)
            {
                var data = chunk == 1 ? zip[..half] : zip[half..];
                var written = (JObject)worker.Send("writeChunkToFile", new { uploadId, chunk, data = new { data = Convert.ToBase64String(data) } });
                Assert.Equal(200, (int)written["status"]);
            }
            var reply = (JObject)worker.Send("updateDorrivioFromUpload", new { uploadId, version = "2.0.0" });
            Assert.Equal(200, (int)reply["status"]);
            Assert.Equal(new[] { "2.0.0rc" }, Started(worker));
        }

        [Fact]
        public void ChannelFileChoosesTheDownloadSite()
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory("channel").FullName, "channel.conf");
            File.WriteAllText(file, " preview\n");
            Assert.Equal("preview-site", GatewayChannel.ResolveUrl(GatewayChannel.Read(file), "stable-site", "preview-site"));
            File.WriteAllText(file, "nightly");
            Assert.Equal("stable-site", GatewayChannel.ResolveUrl(GatewayChannel.Read(file), "stable-site", "preview-site"));
            Assert.Equal(GatewayChannel.Stable, File.ReadAllText(file));
        }

        /// <summary>A build zip as the download site holds it: the updater folder with the stand-in.</summary>
        static string BuildZip(string zip)
        {
            var build = Directory.CreateTempSubdirectory("build").FullName;
            CopyUpdater(Path.Combine(build, "updater"));
            ZipFile.CreateFromDirectory(build, zip);
            return zip;
        }

        /// <summary>The installed updater beside the connector folder, and the install folder the update checks it may write.</summary>
        static void InstallUpdater(WorkerRun worker)
        {
            CopyUpdater(Path.Combine(worker.Root, "updater"));
            Directory.CreateDirectory(Path.Combine(worker.Connector, "\\CyvoTro ADConnector"));
            Directory.CreateDirectory(Path.Combine(worker.Connector, "CyvoTro ADConnector"));
        }

        static void CopyUpdater(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(UpdaterBuild)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            File.Copy(Path.Combine(UpdaterBuild, "Updater"), Path.Combine(folder, "ElsaRix.exe"));
        }

        /// <summary>The host and path of each GET the cloud stand-in was asked for, in order.</summary>
        static string[] Requested(CloudRun cloud) =>
            cloud.State()["log"].Where(e => (string)e["via"] == "http").Select(e => (string)e["name"]).ToArray();

        /// <summary>The argument lines the updater beside the connector was started with.</summary>
        static string[] Started(WorkerRun worker, int times = 1)
        {
            var file = Path.Combine(worker.Root, "updater/started.txt");
            worker.WaitFor(() => File.Exists(file) && File.ReadAllLines(file).Length >= times, "the updater to start");
            return File.ReadAllLines(file);
        }

    }
}
