using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The cloud stand-in (stubs/Cloud, built beside the tests) as a process, answering the connector's
    /// requests ("auth-receiver" on the broker, HTTP on <see cref="Port"/>) from a state file the test
    /// writes first; with a downloads folder it also serves https on 443.
    /// </summary>
    public sealed class CloudRun : IDisposable
    {
        /// <summary>The build folder of this run, e.g. bin/Debug/net10.0, which the other projects share.</summary>
        public static readonly string Output = Path.GetRelativePath(Path.Combine(Services.Root, "tests/Security.Tests"), AppContext.BaseDirectory);
        readonly string state = Path.Combine(Directory.CreateTempSubdirectory("cloud").FullName, "state.json");
        readonly Process process;
        public readonly int Port = FreePort();

        public CloudRun(JObject initial, string downloads = null)
        {
            File.WriteAllText(state, initial.ToString());
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(Services.Root, "stubs/Cloud", Output, "Cloud.dll"), "serve", "--state", state, "--http-port", Port.ToString(),
                "--keys", JsonConvert.SerializeObject(Services.Keys), "--rmq-host", Services.Get("RMQ_HOST"), "--rmq-user", Services.Get("RMQ_USER"), "--rmq-pass", Services.Get("RMQ_PASS") })
                info.ArgumentList.Add(arg);
            if (downloads != null)
                foreach (var arg in new[] { "--https-port", "443", "--tls-cert", Services.Get("CLOUD_TLS_CERT"), "--tls-key", Services.Get("CLOUD_TLS_KEY"), "--downloads", downloads })
                    info.ArgumentList.Add(arg);
            process = Process.Start(info);
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            var line = process.StandardOutput.ReadLine();
            Assert.True(line != null && line.StartsWith("serving"), "the cloud stand-in did not start: " + line);
        }

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public JObject State() => JObject.Parse(File.ReadAllText(state));

        /// <summary>Changes the state file (the stand-in reads it on each request).</summary>
        public void Edit(Action<JObject> change)
        {
            var current = State();
            change(current);
            File.WriteAllText(state, current.ToString());
        }

        /// <summary>The requests logged under this action name or HTTP path, in order.</summary>
        public JObject[] Requests(string name) => State()["log"].Where(e => (string)e["name"] == name).Select(e => (JObject)e["request"]).ToArray();

        public void Dispose()
        {
            if (!process.HasExited) { process.Kill(true); process.WaitForExit(); }
            Directory.Delete(Path.GetDirectoryName(state), true);
        }
    }
}
