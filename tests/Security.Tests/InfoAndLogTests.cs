using System.Diagnostics;
using System.IO.Compression;
using GarriLor.Library;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Connector info, status, actions, logs, resource data and traffic playback, sent to the running
    /// worker. Its Windows-style folders (CommonApplicationData + "\CyvoTro ADConnector\…") become odd
    /// names under /usr here; each test removes those that carry its service name.
    /// </summary>
    public class InfoAndLogTests : IDisposable
    {
        static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        WorkerRun worker;
        string Service => Path.GetFileName(worker.Root);

        public void Dispose()
        {
            if (worker == null) return;
            worker.Dispose();
            foreach (var entry in Directory.GetFileSystemEntries(Path.GetDirectoryName(AppData), "*" + Service + "*"))
                if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
        }

        JObject Send(string action, object args = null) => (JObject)worker.Send(action, args);
        string Fetch(string action, object args = null) => (string)worker.Send(action, args, type: ResponseType.FileChunk);
        static string Entries(string zipPath) { using var zip = ZipFile.OpenRead(zipPath); return string.Join(",", zip.Entries.Select(e => e.Name).OrderBy(n => n)); }

        [Fact]
        public void InfoStatusActionsSleepAndReconnect()
        {
            worker = new WorkerRun(true, (rpc, dorrivio) => dorrivio.Methods = new Dictionary<string, string> { { "getMembers", "adv" } });
            var info = (JObject)Send("getInfo")["response"]["info"];
            Assert.Equal(worker.Rpc.userGuid, (string)info["serverId"]);
            Assert.False(string.IsNullOrEmpty((string)info["dbVersion"]));
            Assert.Equal(Service, (string)Send("getStatus")["response"]["info"]["serviceName"]);

            // updateMethods stores bare names; the listing shows that default on each version of the name.
            var actions = (JArray)Send("getActions")["response"];
            Assert.Equal(new[] { "adv", "adv", "adv" }, actions.Where(a => (string)a["name"] == "getMembers").Select(a => (string)a["default"]));
            Assert.Equal("", (string)actions.Single(a => (string)a["action"] == "getInfo-v1")["default"]);

            var watch = Stopwatch.StartNew();
            Assert.Equal("Done", (string)Send("sleepMS", new { ms = 500 })["response"]);
            Assert.True(watch.ElapsedMilliseconds >= 500);

            // DistributedTenantClient acts on this line: the seconds are in its third '|' field.
            Assert.Equal(200, (int)Send("reconnectWithin", new { seconds = 5 })["status"]);
            worker.WaitFor(() => worker.Printed("Restart all processes within:"), "the restart line");
            lock (worker.Output) Assert.Equal("5", worker.Output.First(l => l.Contains("Restart all processes within:")).Split('|')[2].Split(':')[1]);
            Assert.Equal(200, (int)Send("getStatus")["status"]);
        }

        [Fact]
        public void LogsAreListedReadClearedCapturedAndLeveled()
        {
            worker = new WorkerRun(true);
            // DistributedTenantClient writes the worker's lines to log.txt and error.txt in this folder. The
            // code joins folder and name by concatenation (getLog, clearLog) and as a path (listLog,
            // getLogByName, getFullLog): one file on Windows, two here.
            string folder = AppData + @"\CyvoTro ADConnector\logs\" + Service + @"\";
            Directory.CreateDirectory(folder);
            foreach (var (name, text) in new[] { ("log.txt", "a line\n"), ("error.txt", "an error\n") })
            {
                File.WriteAllText(folder + name, text);
                File.WriteAllText(Path.Combine(folder, name), text);
            }

            Assert.Equal("error.txt,log.txt", string.Join(",", Send("listLog")["response"].Select(n => (string)n).OrderBy(n => n)));
            Assert.Equal("a line\n", File.ReadAllText(Fetch("getLog")));
            Assert.Equal("an error\n", File.ReadAllText(Fetch("getErrorLog")));
            Assert.Equal("an error\n", File.ReadAllText(Fetch("getLogByName", new { logName = "error.txt" })));
            // A name that climbs out of the log folder is refused.
            var refused = Send("getLogByName", new { logName = "../../rpc.conf" });
            Assert.Equal(400, (int)refused["status"]);
            Assert.Equal("Invalid log name.", (string)refused["response"]["message"]);

            Assert.Equal("error.txt,log.txt", Entries(Fetch("getFullLog")));
            string install = AppData + @"\CyvoTro ADConnector\logs\";
            Directory.CreateDirectory(install);
            File.WriteAllText(Path.Combine(install, "install_log.txt"), "installed\n");
            try { Assert.Contains("install_log.txt", Entries(Fetch("getFullLog", new { IncludeInstallLog = true }))); }
            finally { File.Delete(Path.Combine(install, "install_log.txt")); }

            Assert.Equal(200, (int)Send("clearLog")["status"]);
            Assert.Equal(200, (int)Send("clearErrorLog")["status"]);
            Assert.Equal("", File.ReadAllText(folder + "log.txt") + File.ReadAllText(folder + "error.txt"));

            // startLog streams the log lines until stopLog, then ends with "done".
            var capture = Task.Run(() => worker.Send("startLog", new { timeout = 20 }, type: ResponseType.JObjectChunk));
            Thread.Sleep(1500);
            Send("getStatus");
            Assert.Equal("Stopping logs.", (string)Send("stopLog")["response"]);
            Assert.Contains(Assert.IsType<JArray>(capture.Result), l => ((string)l).Contains("getStatus command received."));

            // The level lands in logLevel.txt, takes effect at once and at the next start.
            Assert.False(worker.Printed("|Debug|"));
            Assert.Equal(200, (int)Send("changeLogLevel", new { level = 2 })["status"]);
            Assert.Equal("2", File.ReadAllText(Path.Combine(worker.Root, "logLevel.txt")));
            Send("getStatus");
            worker.WaitFor(() => worker.Printed("|Debug|getStatus command received."), "a debug line");
            worker.Restart();
            Send("getStatus");
            worker.WaitFor(() => worker.Printed("|Debug|getStatus command received."), "a debug line after the restart");
        }

        [Fact]
        public void ResourcePerformanceDataIsZippedAndSent()
        {
            worker = new WorkerRun(true, (rpc, dorrivio) => dorrivio.ResourceDataWriteFrequency = 1);
            // ResourceDataWriter appends its samples to a dated file each second. The samples come from
            // Windows performance counters, which throw here, so the file stays empty.
            string file = $"{DateTime.Now:yyyy-MM-dd}.txt";
            string folder = AppData + @"\CyvoTro ADConnector\Resource Performance Data\" + Service;
            worker.WaitFor(() => File.Exists(Path.Combine(folder, file)), "the resource data file");
            // A sample as Windows writes it: the zip that comes back holds the dated file with its lines.
            File.AppendAllText(Path.Combine(folder, file), "12/15/2026 10:00:00|CPU usage: 3%\n");
            using (var zip = ZipFile.OpenRead(Fetch("getResourcePerformanceData")))
            {
                var entry = Assert.Single(zip.Entries);
                Assert.Equal(file, entry.Name);
                using var text = new StreamReader(entry.Open());
                Assert.Equal("12/15/2026 10:00:00|CPU usage: 3%\n", text.ReadToEnd());
            }

            // ResourceCache reads (and fills) its CollectResourceData flag in configdtc: the start creates the table.
            using var db = new MySqlConnection($"Server={Services.Get("DB_HOST")};Port={Services.Get("DB_PORT")};User ID={Services.Get("DB_USER")};Password={Services.Get("DB_PASS")};Database={Services.Get("DB_NAME")}");
            db.Open();
            Assert.Equal("PropName,PropValue", (string)new MySqlCommand("SELECT GROUP_CONCAT(COLUMN_NAME ORDER BY ORDINAL_POSITION) FROM information_schema.COLUMNS " +
                "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'configdtc'", db).ExecuteScalar());
        }

        [Fact]
        public void RecordedTrafficIsReplayed()
        {
            worker = new WorkerRun(true);
            Assert.Equal(200, (int)Send("updateOpenConfigs", new { configParams = new { RunTrafficPlayback = true } })["status"]);
            worker.WaitFor(() => worker.Printed("Configs updated: openConfig"), "the signal in the log", 10);
            worker.Restart(); // as DistributedTenantClient does on "Configs updated:"
            Assert.Equal(200, (int)Send("getStatus")["status"]);

            // The worker records what it gets; an operator puts a recording in runPlaybackLog.txt, and
            // the next start replays it and writes the replies to ResponseLogFile.txt.
            string folder = AppData + @"\CyvoTro ADConnector\Resource Performance Data\" + Service + @"\";
            string recorded = File.ReadAllLines(folder + @"TrafficPlaybackData\" + $"{DateTime.Now:yyyy-MM-dd}.txt").Single(l => l.Contains("|getStatus|"));
            File.WriteAllText(folder + "runPlaybackLog.txt", recorded + "\n");
            worker.Restart();
            string id = new PlaybackRecord(recorded).CorrelationId, replies = folder + "ResponseLogFile.txt";
            worker.WaitFor(() => File.Exists(replies) && File.ReadAllText(replies).Contains(id + "|"), "the replayed reply");
            Assert.Equal(200, (int)JObject.Parse(File.ReadAllLines(replies).Single(l => l.StartsWith(id + "|")).Substring(id.Length + 1))["status"]);
            Assert.False(File.Exists(folder + "runPlaybackLog.txt"));
        }
    }
}
