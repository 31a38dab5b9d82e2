// Stand-in for the cloud's HTTP side: the tenant management service paths the connector's code
// posts to at rpc.conf tmsUrl:tmsPort (002 uninstaller and 006 ConfigWriter), and the download
// site that ElsaRix and the update code fetch latest.txt and the version zips from, served out of
// a folder. Plain HTTP on 127.0.0.1.
using System.Net;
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

        internal HttpEndpoints(StateFile state, string downloads, int port)
        {
            _state = state;
            _downloads = downloads == null ? null : Path.GetFullPath(downloads);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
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

        internal void Stop() => _listener.Stop();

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
                    string file = _downloads == null ? null : Path.GetFullPath(Path.Combine(_downloads, Uri.UnescapeDataString(path).TrimStart('/')));
                    bool found = file != null && file.StartsWith(_downloads + Path.DirectorySeparatorChar) && File.Exists(file);
                    _state.Update(s => s.Record("http", path, null)["status"] = found ? 200 : 404);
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
