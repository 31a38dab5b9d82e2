/*
 * Runs network checks and reports them as DiagnosticResult entries whose keys carry the port and,
 * for RMQ, the host. TestRmq tries each comma-separated broker host from the RPC config. It opens
 * a TLS AMQP connection with a five-second limit and, once connected, publishes a testConnection
 * request to a fresh queue. Meanwhile a diagnostic server, started on another task, polls that
 * queue, and the server's log is attached as info. TestHTTPS checks outbound reachability with an
 * HTTP GET and inbound availability by binding a listener on the port. Failed checks add the
 * firewall note, and log writes are best-effort.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ADBusinessLogic.Configurations;
using ADBusinessLogic.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;

namespace ZenvaDor.Library
{
    public static class NetworkDiagnostics
    {
        /// <summary>
        /// Time allowed for the RMQ connection attempt.
        /// </summary>
        public const int RmqProbeTimeoutSeconds = 5;

        /// <summary>
        /// Writes to the controller log.
        /// Silently skipped if the log file cannot be written.
        /// </summary>
        private static void TryLog(string message, LogType type)
        {
            try
            {
                // Only I/O and access errors are swallowed; any other exception from the logger
                // still reaches the caller.
                ControllerLog.WriteLog(message, type);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Each host gets its own connection attempt and its own keys, so one failing host does not
        /// stop the others. An exception for a host is recorded as failures under that host and the
        /// loop goes on.
        /// </summary>
        public static DiagnosticResult TestRmq(int port)
        {
            DiagnosticResult res = new DiagnosticResult();
            // The whole string is trimmed, then each entry is trimmed again below, so a, b yields
            // the hosts a and b.
            var urls = ConfigWriter.currentConfig.rpcConfig.url.Trim().Split(',');

            for (int i = 0; i < urls.Length; i++)
            {
                var RMQUrl = urls[i];
                IConnection conn = null;
                IModel channel = null;

                TryLog($"Attempting connection to RMQ on {RMQUrl} port {port}", LogType.Info);
                var host = RMQUrl.Trim();
                // The certificate callback sets this when it rejects the server certificate. The
                // catch block reads it to add a specific failure next to the generic one.
                string certRejection = null;

                try
                {
                    // Settings handed to the diagnostic server so it can open its own connection
                    // to the same host, port and vhost.
                    var testRmqConfig = new TestRmqConfig(
                        host,
                        port.ToString(),
                        ConfigWriter.currentConfig.rpcConfig.defaultUser,
                        ConfigWriter.currentConfig.rpcConfig.defaultPass,
                        "unsecured_vhost");

                    // Starts with no proxy and is replaced by the configured proxy when a proxy
                    // host is set.
                    var testProxyConfig = new TestProxyConfig(false, "", -1, "", "");
                    if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.proxyHost))
                    {
                        var proxyConfig = ConfigWriter.currentConfig.rpcConfig;
                        testProxyConfig = new TestProxyConfig(
                            true,
                            proxyConfig.proxyHost,
                            proxyConfig.proxyPort,
                            proxyConfig.proxyUser,
                            proxyConfig.proxyPass);
                    }

                    // RequestedConnectionTimeout allows the client a full minute, but the Wait
                    // below stops waiting after RmqProbeTimeoutSeconds. The certificate validator
                    // is built from the configured certificate hash and expiry date.
                    ConnectionFactory connect = new ConnectionFactory
                    {
                        HostName = RMQUrl.Trim(),
                        UserName = ConfigWriter.currentConfig.rpcConfig.defaultUser,
                        Password = ConfigWriter.currentConfig.rpcConfig.defaultPass,
                        Port = port,
                        VirtualHost = "unsecured_vhost",
                        RequestedConnectionTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds,
                        Ssl = new SslOption
                        {
                            CertificateValidationCallback = RmqCertificatePolicy.Validator(
                                ConfigWriter.currentConfig.rpcConfig.certHash,
                                ConfigWriter.currentConfig.rpcConfig.certExpireDate,
                                rejection =>
                                {
                                    certRejection = rejection;
                                    TryLog($"RMQ certificate rejected on {RMQUrl} port {port}: {rejection}", LogType.Warn);
                                }),
                            ServerName = RMQUrl.Trim(),
                            Version = SslProtocols.Tls12,
                            Enabled = true
                        }
                    };

                    // Proxy sockets are used only when a proxy host is set, and proxy credentials
                    // are passed only when a proxy user is set.
                    if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.proxyHost))
                    {
                        if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.proxyUser))
                        {
                            connect.SocketFactory = (sf) => new ProxySetting(
                                ConfigWriter.currentConfig.rpcConfig.proxyHost,
                                ConfigWriter.currentConfig.rpcConfig.proxyPort,
                                ConfigWriter.currentConfig.rpcConfig.proxyUser,
                                ConfigWriter.currentConfig.rpcConfig.proxyPass);
                        }
                        else
                        {
                            connect.SocketFactory = (sf) => new ProxySetting(
                                ConfigWriter.currentConfig.rpcConfig.proxyHost,
                                ConfigWriter.currentConfig.rpcConfig.proxyPort);
                        }
                    }

                    // CreateConnection runs on a pool thread so the check can stop waiting after
                    // the timeout. If CreateConnection throws, Wait rethrows it as an
                    // AggregateException, and the catch below handles it.
                    var connectTask = Task.Run(() => connect.CreateConnection());
                    if (connectTask.Wait(TimeSpan.FromSeconds(RmqProbeTimeoutSeconds)))
                    {
                        conn = connectTask.Result;
                        // A missing connection, or one that is closed with a close reason, counts
                        // as an outbound failure.
                        if (conn == null || (!conn.IsOpen && conn.CloseReason != null))
                        {
                            res.Add(
                                "failure",
                                $"outboundConnectionFailed_{port}_{host}",
                                $"Port {port} (amqp) outbound not connected on {host}");
                            FirewallHelp.Add(res);
                        }
                        else
                        {
                            res.Add(
                                "success",
                                $"outboundConnectionSuccess_{port}_{host}",
                                $"Port {port} (amqp) outbound connected on {host}");

                            // Client publishes on a queue for a unique guid; a test server reads it back.
                            string queueGuid = Guid.NewGuid().ToString();
                            // The last five characters of the GUID tag this run's log lines. A
                            // GUID ending in 3f9a1 gives the server prefix 3f9a1 and the client
                            // prefix 3f9a1 client.
                            string slogPrefix = queueGuid.Substring(queueGuid.Length - 5, 5);
                            string logPrefix = slogPrefix + " client";

                            string queue = "diagnosticCode_" + queueGuid;

                            TryLog(logPrefix + " - creating channel", LogType.Info);
                            channel = conn.CreateModel();

                            string exchange = string.Empty;
                            // Empty exchange = AMQP default: publish to routing key = queue name.
                            string routingKey = queue;
                            TryLog(logPrefix + " - declaring queue " + queue, LogType.Info);
                            // The queue is non-durable, non-exclusive and auto-delete, and named
                            // after the GUID, so each host and run use a distinct queue.
                            channel.QueueDeclare(queue, false, false, true, null);

                            TryLog(logPrefix + " - Starting up a connection to RMQ as a server", LogType.Info);

                            // Poll with sleep until a message arrives or 100 tries.
                            var consumerTask = Task.Run(() =>
                            {
                                // This task writes into res from a second thread while the outer
                                // code also adds entries; the DiagnosticResult lock keeps those
                                // writes consistent.
                                var diagnosticServer = new DiagnosticRabbitMqServer(slogPrefix);
                                if (!diagnosticServer.StartConnection(queueGuid, testRmqConfig, testProxyConfig, true))
                                {
                                    res.Add(
                                        "failure",
                                        $"TestRMQStartupFailed_{port}_{host}",
                                        "Failed to connect to test RMQ server on " + host);
                                    FirewallHelp.Add(res);
                                    return new StringBuilder();
                                }

                                // Up to 100 polls with attempts 0 to 99 and a 500 ms sleep after
                                // each, about 50 seconds of sleep at most. The sleep also runs
                                // after the message is found.
                                int attempt = 0;
                                const int maxAttempts = 100;
                                bool gotMessage = false;
                                do
                                {
                                    gotMessage = diagnosticServer.GotMessage(logPrefix, attempt);
                                    Thread.Sleep(500);
                                    if (gotMessage)
                                    {
                                        res.Add(
                                            "success",
                                            $"TestRMQMessageReceived_{port}_{host}",
                                            "Successfully received and processed inbound message");
                                        res.Add(
                                            "success",
                                            $"TestRMQMessageInbound_{port}_{host}",
                                            $"Port {port} (amqp) inbound connected on {host}");
                                    }
                                } while (!gotMessage && ++attempt < maxAttempts);

                                // ShutDown runs whether or not a message arrived. The returned
                                // ResultLog becomes this host's info entry.
                                diagnosticServer.ShutDown();
                                return diagnosticServer.ResultLog;
                            });

                            IBasicProperties properties = channel.CreateBasicProperties();
                            // Expiration is given in milliseconds as a string, so the broker drops
                            // the message if it is still unread after 30 seconds.
                            properties.Expiration = "30000";
                            // GarriLor's RPCHandler takes no request without a correlation id.
                            properties.CorrelationId = queueGuid;

                            // The body is
                            // {"action":"testConnection","version":"v1","actionParams":{}},
                            // serialised without whitespace and sent as UTF-8 bytes.
                            JObject req = new JObject();
                            req.Add("action", "testConnection");
                            req.Add("version", "v1");
                            req.Add("actionParams", new JObject());

                            string messageBody = req.ToString(Formatting.None);
                            byte[] messageBodyBytes = Encoding.UTF8.GetBytes(messageBody);

                            TryLog(logPrefix + " - basic publish: " + messageBody, LogType.Info);
                            // The default exchange, with a routing key equal to the queue name,
                            // delivers straight to the queue declared above.
                            channel.BasicPublish(exchange, routingKey, properties, messageBodyBytes);
                            

                            if (channel == null || !channel.IsOpen)
                            {
                                if (channel.CloseReason != null)
                                {
                                    TryLog(logPrefix + " - channel error (see network json)", LogType.Info);
                                    res.Add(
                                        "failure",
                                        $"channelCloseReason_{port}_{host}",
                                        channel.CloseReason.ToString());
                                }
                            }

                            TryLog(logPrefix + " - basic publish finished", LogType.Info);
                            res.Add(
                                "success",
                                $"channelOutboundSuccess_{port}_{host}",
                                "Successfully published outbound message to channel");

                            // Blocks until the server task finishes, up to about the polling
                            // window. A failure inside that task surfaces here as an
                            // AggregateException and is reported by the catch block.
                            string roundRobinResult = consumerTask.Result.ToString();
                            res.Add("info", $"RMQClientServer_{port}_{host}", $"Results from RMQ Client-Server Round Robin Test on port {port} ({host}):");
                            res.Add("info", $"RMQClientServerResult_{port}_{host}", roundRobinResult);
                        }
                    }
                    else
                    {
                        // On the timeout branch no connection object is kept, so nothing is
                        // disposed for this host.
                        res.Add(
                            "failure",
                            $"outboundConnectionTimeout_{port}_{host}",
                            $"Port {port} (amqp) outbound timed out after {RmqProbeTimeoutSeconds} seconds on {host}");
                        FirewallHelp.Add(res);
                        TryLog(
                            $"RMQ connection to {host} port {port} timed out after {RmqProbeTimeoutSeconds} seconds",
                            LogType.Warn);
                    }
                }
                catch (Exception ex)
                {
                    // When the validator rejected the certificate, its reason is recorded as its
                    // own failure in addition to the generic error entry.
                    if (certRejection != null)
                    {
                        res.Add(
                            "failure",
                            $"certificateRejected_{port}_{host}",
                            "RMQ certificate rejected on " + host + ": " + certRejection);
                    }

                    // RootCause supplies the reported message, and the stack trace is stored as a
                    // separate failure entry.
                    res.Add(
                        "failure",
                        $"unhandledError_{port}_{host}",
                        $"Port {port} (amqp) failed on {host}: {RmqStatusText.RootCause(ex)}");
                    res.Add(
                        "failure",
                        $"errorStack_{port}_{host}",
                        ex.StackTrace);
                }
                finally
                {
                    // Runs after every host, whether it succeeded or threw. Disposing the
                    // connection also closes the channel opened on it.
                    conn?.Dispose();
                }
            }

            return res;
        }

        /// <summary>
        /// Outbound and inbound are checked independently, and each ends in exactly one success or
        /// failure entry keyed by port. The result therefore holds two port entries plus at most
        /// one firewall note.
        /// </summary>
        public static DiagnosticResult TestHTTPS(string url, string protocol, int port)
        {
            DiagnosticResult res = new DiagnosticResult();
            bool outbound = false;
            bool inbound = false;
            try
            {
                using (var client = new HttpClient())
                {
                    string uri = $"{protocol}://{url}:{port}";
                    // Any 2xx status counts as connected, while a non-2xx response, a network
                    // error or HttpClient's default timeout all count as not connected. .Result
                    // blocks this thread until the request completes.
                    outbound = client.GetAsync(uri).Result.IsSuccessStatusCode;

                }
            }
            catch (Exception e)
            {
                TryLog("Test" + protocol + "() Outbound Error: " + e.Message, LogType.Info);
                outbound = false;
            }
            try
            {
                // Inbound only means the port could be bound on all local addresses. It fails when
                // another process already listens on the port, and no remote connection is
                // attempted.
                using (TcpListener l = new TcpListener(IPAddress.Any, port))
                {
                    l.Start();
                    inbound = true;
                    l.Stop();
                }

            }
            catch (Exception e)
            {
                TryLog("Test" + protocol + "() Inbound Error: " + e.Message, LogType.Info);
                inbound = false;
            }
            if (outbound)
                res.Add(
                    "success",
                    $"outbound_port_{port}",
                    $"Port {port} ({protocol}) outbound connected");
            else
            {
                res.Add(
                    "failure",
                    $"outbound_port_{port}",
                    $"Port {port} ({protocol}) outbound not connected");
                FirewallHelp.Add(res);
            }

            if (inbound)
                res.Add(
                    "success",
                    $"inbound_port_{port}",
                    $"Port {port} ({protocol}) inbound connected");
            else
            {
                res.Add(
                    "failure",
                    $"inbound_port_{port}",
                    $"Port {port} ({protocol}) inbound not connected");
                FirewallHelp.Add(res);
            }

            return res;
        }
    }
}
