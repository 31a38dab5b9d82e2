// Stand-in for the cloud: the management server that commands the connector (not rebuilt).
// "send" puts one action request to a worker's queue through GarriLor's RpcClient and prints the
// reply; "serve" answers the connector's RPC requests to the cloud (RpcActions) and its HTTP calls
// (HttpEndpoints), computing every answer from the request and the state file (State).
using System.Globalization;
using System.Runtime.InteropServices;
using GarriLor;
using GarriLor.Configs;
using GarriLor.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "send" && args[0] != "serve"))
            {
                Console.Error.WriteLine("usage: Cloud send --queue Q --action A [--version v] [--method m] [--params JSON] [--encrypt name=salt[,name=salt...]] --keys JSON [--vhost V] [--response-type SingleResponse|JObjectChunk|FileChunk] [--rmq-host H --rmq-user U --rmq-pass P] [--timeout S]");
                Console.Error.WriteLine("       Cloud serve --state F --http-port P --keys JSON [--downloads DIR] [--https-port P [--tls-cert F --tls-key F]] [--rmq-host H --rmq-user U --rmq-pass P] [--vhost-default V]");
                return 64;
            }
            var options = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i += 2)
            {
                if (!args[i].StartsWith("--") || i + 1 >= args.Length)
                {
                    Console.Error.WriteLine("options come as --name value pairs: " + args[i]);
                    return 64;
                }
                options[args[i].Substring(2)] = args[i + 1];
            }
            return args[0] == "send" ? Send(options) : Serve(options);
        }

        // Option, else the services env file's variable, else the fallback.
        static string Opt(Dictionary<string, string> options, string name, string env = null, string fallback = null)
        {
            if (options.TryGetValue(name, out string value))
                return value;
            return (env == null ? null : Environment.GetEnvironmentVariable(env)) ?? fallback;
        }

        static Dictionary<string, string> Keys(Dictionary<string, string> options)
        {
            string keys = Opt(options, "keys");
            return keys == null ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(keys);
        }

        static int Send(Dictionary<string, string> options)
        {
            // RpcClient encrypts every request with these; the worker reads them from rpc.conf encKeys.
            var keys = Keys(options);
            if (keys == null || Opt(options, "queue") == null || Opt(options, "action") == null)
            {
                Console.Error.WriteLine("send needs --queue, --action and --keys (the worker's rpc.conf encKeys)");
                return 64;
            }
            var config = new AMQPConfig(Opt(options, "rmq-host", "RMQ_HOST"), Opt(options, "rmq-user", "RMQ_USER"), Opt(options, "rmq-pass", "RMQ_PASS"),
                Opt(options, "vhost", "RMQ_VHOST", "/"), reconnectLimit: 2, connectionName: "cloud send", consumerGroupName: Opt(options, "queue"));
            var responseType = Enum.Parse<ResponseType>(Opt(options, "response-type", null, nameof(ResponseType.SingleResponse)));
            var actionParams = JObject.Parse(Opt(options, "params", null, "{}"));
            var timeout = TimeSpan.FromSeconds(double.Parse(Opt(options, "timeout", null, "60"), CultureInfo.InvariantCulture));
            // The secrets the cloud sends encrypted (Crypto.Encrypt2 with the salt the action decrypts them with);
            // a dotted name such as dbConfig.dbPass is a nested parameter.
            RPCServer.Library.Crypto.SetKeys(keys);
            foreach (string pair in Opt(options, "encrypt", null, "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int at = pair.IndexOf('=');
                var value = at > 0 ? actionParams.SelectToken(pair.Substring(0, at)) : null;
                if (value == null)
                {
                    Console.Error.WriteLine("--encrypt takes name=salt for parameters that --params holds: " + pair);
                    return 64;
                }
                value.Replace(RPCServer.Library.Crypto.Encrypt2(pair.Substring(at + 1), (string)value));
            }

            // RpcClient prints what it receives to the console itself; that goes to stderr, so
            // stdout carries only the reply as one JSON line.
            var stdout = Console.Out;
            Console.SetOut(Console.Error);
            RpcClient client = null;
            try
            {
                client = new RpcClient(config, keys, responseType);
                var reply = client.RpcAnyAsync(Opt(options, "action"), actionParams, Opt(options, "method", null, ""), Opt(options, "version", null, ""));
                if (!reply.Wait(timeout))
                {
                    Console.Error.WriteLine($"no final reply within {timeout.TotalSeconds} s");
                    return 2;
                }
                stdout.WriteLine(JsonConvert.SerializeObject(reply.Result, Formatting.None));
                stdout.Flush();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.GetBaseException().Message);
                return 1;
            }
            finally
            {
                client?.Dispose();
            }
        }

        static int Serve(Dictionary<string, string> options)
        {
            if (Opt(options, "state") == null || Opt(options, "http-port") == null)
            {
                Console.Error.WriteLine("serve needs --state and --http-port");
                return 64;
            }
            var state = new StateFile(Opt(options, "state"));
            // The connector encrypts its requests and credentials with its rpc.conf encKeys.
            var keys = Keys(options) ?? new Dictionary<string, string>();
            RPCServer.Library.Crypto.SetKeys(keys);

            int port = int.Parse(Opt(options, "http-port"));
            var http = new HttpEndpoints(state, Opt(options, "downloads"), port);
            http.Start();
            if (Opt(options, "https-port") != null)
                http.StartTls(int.Parse(Opt(options, "https-port")), Opt(options, "tls-cert", "CLOUD_TLS_CERT"), Opt(options, "tls-key", "CLOUD_TLS_KEY"));

            // GetSecuredAMQPConfig sends to "auth-receiver" on "/", GetDefaultAMQPConfig to
            // "open-auth-receiver" on the default vhost: one handler and connection each.
            string defaultVhost = Opt(options, "vhost-default", null, "unsecured_vhost");
            var handlers = new List<RPCHandler>();
            foreach (var (queue, vhost) in new[] { ("auth-receiver", "/"), ("open-auth-receiver", defaultVhost) })
            {
                var config = new AMQPConfig(Opt(options, "rmq-host", "RMQ_HOST"), Opt(options, "rmq-user", "RMQ_USER"), Opt(options, "rmq-pass", "RMQ_PASS"), vhost, connectionName: "cloud " + queue);
                var handler = new RPCHandler(new Dictionary<string, List<string>> { { string.Empty, new List<string> { queue } } },
                    new RpcActions(state).Map(), keys, config, new ConsoleLog());
                handler.Connect();
                handlers.Add(handler);
            }
            Console.WriteLine($"serving: auth-receiver on \"/\", open-auth-receiver on \"{defaultVhost}\", http://127.0.0.1:{port}/" + (Opt(options, "https-port") == null ? "" : $", https on 127.0.0.1:{Opt(options, "https-port")}"));

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            stop.Wait();
            http.Stop();
            foreach (var handler in handlers)
                handler.Stop();
            return 0;
        }
    }

    /// <summary>
    /// GarriLor's log sink: information and errors to stderr.
    /// </summary>
    internal class ConsoleLog : ILog
    {
        public void LogInformation(string s, params object[] args) => Console.Error.WriteLine(s);
        public void LogError(string s, params object[] args) => Console.Error.WriteLine("error: " + s);
        public void LogDebug(string s, params object[] args) { }
        public void LogTrace(string s, params object[] args) { }
    }
}
