// Stand-in for the cloud's HTTP side: the tenant management service paths the connector's code
// posts to at rpc.conf tmsUrl:tmsPort (002 uninstaller and 006 ConfigWriter), and the download
// sites that ElsaRix and the update code fetch latest.txt and the version zips from, served out of
// a folder with one subfolder per site's host name. Plain HTTP on 127.0.0.1, and the same over TLS
// (StartTls) for the https sites whose names services.sh maps to this machine.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPCServer.Library;

namespace Cloud
{
    internal class HttpEndpoints
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly StateFile _state;
        private readonly string _downloads;
        private readonly int _port;
        private TcpListener _tls;

        internal HttpEndpoints(StateFile state, string downloads, int port)
        {
            _state = state;
            _downloads = downloads == null ? null : Path.GetFullPath(downloads);
            _port = port;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            // Requests come with the site's name as Host: the listener answers each site of the downloads folder.
            foreach (var site in _downloads == null ? [] : Directory.GetDirectories(_downloads).Select(Path.GetFileName).Where(h => h != "127.0.0.1"))
                _listener.Prefixes.Add($"http://{site}:{port}/");
        }

        internal void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        /// <summary>
        /// The same endpoints over TLS (HttpListener has none on Linux): each connection to
        /// 127.0.0.1:httpsPort is decrypted with the certificate and piped both ways to the plain listener.
        /// </summary>
        internal void StartTls(int httpsPort, string certFile, string keyFile)
        {
            var certificate = X509Certificate2.CreateFromPemFile(certFile, keyFile);
            _tls = new TcpListener(IPAddress.Loopback, httpsPort);
            _tls.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _tls.AcceptTcpClientAsync(); }
                    catch { return; }
                    _ = Task.Run(async () =>
                    {
                        using var tls = new SslStream(client.GetStream());
                        using var plain = new TcpClient();
                        try
                        {
                            await tls.AuthenticateAsServerAsync(certificate);
                            await plain.ConnectAsync(IPAddress.Loopback, _port);
                            await Task.WhenAny(tls.CopyToAsync(plain.GetStream()), plain.GetStream().CopyToAsync(tls));
                        }
                        catch { }
                        client.Dispose();
                    });
                }
            });
        }

        internal void Stop()
        {
            _tls?.Stop();
            _listener.Stop();
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            try
            {
                if (context.Request.HttpMethod == "POST")
                {
                    var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                    string authorization = context.Request.Headers["Authorization"];
                    var (status, message) = _state.Update(s =>
                    {
                        var entry = s.Record("http", path, body);
                        (int, string) result;
                        try
                        {
                            result = path switch
                            {
                                "/open/deactivateMe" => DeactivateMe(s, body, entry),
                                "/open/registrationConfig" => RegistrationConfig(s, body, entry),
                                "/tmsSelfServe/v1p0/register" => Register(s, body, authorization, entry),
                                _ => (404, $"no endpoint {path}")
                            };
                        }
                        catch (Exception ex)
                        {
                            result = (400, ex.Message);
                        }
                        entry["status"] = result.Item1;
                        entry["message"] = result.Item2;
                        return result;
                    });
                    // Both callers read the "message" of the JSON reply, on success and on error.
                    Write(context, status, "application/json", JsonConvert.SerializeObject(new JObject { { "message", message } }));
                }
                else
                {
                    // A GET is the file <downloads>/<host>/<path>: the sites differ by host name only.
                    string site = context.Request.Url.Host + path;
                    string file = _downloads == null ? null : Path.GetFullPath(Path.Combine(_downloads, Uri.UnescapeDataString(site)));
                    bool found = file != null && file.StartsWith(_downloads + Path.DirectorySeparatorChar) && File.Exists(file);
                    _state.Update(s => s.Record("http", site, null)["status"] = found ? 200 : 404);
                    if (found)
                        Write(context, 200, file.EndsWith(".zip") ? "application/zip" : "text/plain", File.ReadAllBytes(file));
                    else
                        Write(context, 404, "text/plain", $"no file {path}");
                }
            }
            catch (Exception ex)
            {
                Write(context, 500, "text/plain", ex.Message);
            }
        }

        /// <summary>
        /// 002 Deactivate and 006 ConfigWriter.Deactivate send the userGuid encrypted with an empty
        /// row key and the passGuid encrypted with the userGuid they sent; success is the message
        /// "server deactivated".
        /// </summary>
        private (int, string) DeactivateMe(State s, JObject body, JObject entry)
        {
            string username = Crypto.Decrypt2(string.Empty, (string)body["username"]);
            string password = Crypto.Decrypt2(username, (string)body["password"]);
            entry["decrypted"] = new JObject { { "username", username }, { "password", password } };
            var tenant = s.tenants.Values.FirstOrDefault(t => t.userGuid == username);
            if (tenant == null)
                return (404, $"no server registered as {username}");
            if (tenant.refuseDeactivation)
                return (403, "deactivation refused");
            tenant.deactivated = true;
            return (200, "server deactivated");
        }

        /// <summary>
        /// 006 ConfigWriter.SendConfigsToTms: userGuid and passGuid encrypted with an empty row key,
        /// the config with the tenantId; success is the message "Success".
        /// </summary>
        private (int, string) RegistrationConfig(State s, JObject body, JObject entry)
        {
            string username = Crypto.Decrypt2(string.Empty, (string)body["username"]);
            string password = Crypto.Decrypt2(string.Empty, (string)body["password"]);
            entry["decrypted"] = new JObject { { "username", username }, { "password", password } };
            var tenant = s.tenants.FirstOrDefault(t => t.Value.userGuid == username);
            if (tenant.Value == null)
                return (404, $"no server registered as {username}");
            var config = JObject.Parse(Crypto.Decrypt2(tenant.Key, (string)body["config"]));
            entry["decrypted"]["config"] = config;
            tenant.Value.registrationConfig = config;
            return (200, "Success");
        }

        /// <summary>
        /// 006 ConfigWriter.Register pairs the connector's pairing code with a building.
        /// </summary>
        private (int, string) Register(State s, JObject body, string authorization, JObject entry)
        {
            entry["authorization"] = authorization;
            string buildingId = body["buildingId"].ToString();
            if (!s.buildings.TryGetValue(buildingId, out var building))
                s.buildings[buildingId] = building = new Building();
            building.pairingCode = (string)body["code"];
            return (200, $"pairing code {building.pairingCode} registered to building {buildingId}");
        }

        private static void Write(HttpListenerContext context, int status, string contentType, string text) =>
            Write(context, status, contentType, Encoding.UTF8.GetBytes(text));

        private static void Write(HttpListenerContext context, int status, string contentType, byte[] bytes)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
