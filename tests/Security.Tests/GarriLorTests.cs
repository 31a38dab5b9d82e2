/*
 * Runs the RPC path end to end against a live TLS broker. Each test serves RPCAction delegates
 * through an RPCHandler on a queue named with a fresh GUID, then sends requests with RpcClient and
 * checks the replies the actions wrote through their Sender. Serve and Call hold the shared setup,
 * and every test stops its handler in a finally block. The tests cover a single reply and a 404
 * for an unknown action, and a chunked reply gathered in order. They also cover requests already
 * queued before the handler starts, and a handler that pins the broker certificate under a host
 * name the certificate does not hold.
 */
using GarriLor;
using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// RpcClient → TLS broker → RPCHandler → action → Sender → reply, with the per-request encryption.
    /// </summary>
    public class GarriLorTests
    {
        /// <summary>
        /// Maps the empty exchange name to the one queue and keys the actions by their Key (for
        /// example "echo-v2"), so a duplicate Key makes ToDictionary throw; the handler is
        /// connected before it is returned, and the caller must stop it.
        /// </summary>
        static RPCHandler Serve(string queue, params RPCAction[] actions)
        {
            var handler = new RPCHandler(new Dictionary<string, List<string>> { { "", new List<string> { queue } } },
                actions.ToDictionary(a => a.Key), Services.Keys, Services.Amqp(queue));
            handler.Connect();
            return handler;
        }

        /// <summary>
        /// Opens a client for one call and disposes it after the reply; the call always goes out
        /// with method "m1" and version "v2", which is how "echo" reaches the action registered as
        /// "echo-v2" and "ping" the one registered as "ping-v2".
        /// </summary>
        static object Call(string queue, ResponseType type, string action, JObject args)
        {
            using var client = new RpcClient(Services.Amqp(queue), Services.Keys, type);
            var task = client.RpcAnyAsync(action, args, "m1", "v2");
            // Wait returns false after 20 seconds instead of throwing, so a missing reply fails
            // with the "no reply" message rather than hanging the run.
            Assert.True(task.Wait(TimeSpan.FromSeconds(20)), "no reply");
            return task.Result;
        }

        [Fact]
        public void EncryptedRequestReachesTheActionAndTheReplyComesBack()
        {
            // A fresh queue name per test keeps tests and repeated runs from consuming each
            // other's messages.
            string queue = "test-" + Guid.NewGuid();
            string seenMethod = null;
            // The action's text and times come from the request's JSON arguments, and its method
            // parameter receives the caller's "m1"; the delegate writes its reply through the
            // Sender it is handed.
            var handler = Serve(queue, new RPCAction("echo-v2", new Action<string, int, string, Sender>((text, times, method, sender) =>
            {
                seenMethod = method;
                sender.Send("response", 200, string.Concat(Enumerable.Repeat(text, times)));
            })));
            // Set after the handler has connected but before any request, so the echo call below
            // is a job this cache records.
            handler.PerformanceCache = new PerformanceTrackCache("test", 1, 10, 5);
            try
            {
                // Worked example: text "ab" with times 3 gives "ababab", returned under the
                // "response" key with status 200.
                var reply = (JObject)Call(queue, ResponseType.SingleResponse, "echo", new JObject { { "text", "ab" }, { "times", 3 } });
                Assert.Equal(200, (int)reply["status"]);
                Assert.Equal("ababab", (string)reply["response"]);
                Assert.Equal("m1", seenMethod);
                // The dispatch records the finished job for the performance data (just after the reply goes out).
                Assert.True(SpinWait.SpinUntil(() => handler.PerformanceCache.GetActionCache().Any(kv => kv.Key.Contains("|echo|200|v2|") && kv.Key.EndsWith("count") && kv.Value == 1), 5000));

                // An unknown action gets the 404 reply.
                reply = (JObject)Call(queue, ResponseType.SingleResponse, "nothing", null);
                Assert.Equal(404, (int)reply["status"]);
            }
            finally { handler.Stop(); }
        }

        [Fact]
        public void ChunkedReplyArrivesInOrderWithItsFinalDone()
        {
            string queue = "test-" + Guid.NewGuid();
            // Registered with name and version given apart; the reply arrives as a series of chunk
            // messages followed by one done message.
            var handler = Serve(queue, new RPCAction("count", "v2", new Action<int, Sender>((upTo, sender) =>
            {
                // For upTo 95 the loop sends ten chunks: nine of ten items (0–9 through 80–89),
                // then 90–94, where Math.Min(10, 95 - 90) = 5 keeps the last chunk from
                // overrunning.
                for (int i = 0; i < upTo; i += 10)
                    sender.Send("chunk", 200, Enumerable.Range(i, Math.Min(10, upTo - i)).ToArray());
                // The done message follows the last chunk; with upTo 0 it would be the only
                // message sent.
                sender.Send("done", 200, "Done");
            }), true));
            try
            {
                // ResponseType.JObjectChunk gathers the items of every chunk into one JArray, so
                // the check below catches any of the 95 that is missing, doubled or out of order.
                var all = (JArray)Call(queue, ResponseType.JObjectChunk, "count", new JObject { { "upTo", 95 } });
                Assert.Equal(Enumerable.Range(0, 95), all.Select(t => (int)t));
                // Calls one after another on one client: each result holds its own items, and stays as it was.
                using var client = new RpcClient(Services.Amqp(queue), Services.Keys, ResponseType.JObjectChunk);
                JArray Count(int upTo)
                {
                    var task = client.RpcAnyAsync("count", new JObject { { "upTo", upTo } }, "m1", "v2");
                    Assert.True(task.Wait(TimeSpan.FromSeconds(20)), "no reply");
                    return (JArray)task.Result;
                }
                // The tuple's items are evaluated left to right and each Count waits for its
                // reply, so the calls do not overlap; counts 5 and 3 show the second result did
                // not pick up the first one's items.
                var (first, second) = (Count(5), Count(3));
                Assert.Equal((5, 3), (first.Count, second.Count));
            }
            finally { handler.Stop(); }
        }

        [Fact]
        public void ARequestWaitingInTheQueueIsTakenWhenTheHandlerStarts()
        {
            // The queue as the handler declares it, holding a request before anyone consumes it (a worker that
            // restarts; the wizard's diagnostic server): plain JSON with its correlation id, as TestRmq sends it.
            string queue = "test-" + Guid.NewGuid(), host = Services.Get("RMQ_HOST");
            var factory = new ConnectionFactory { HostName = host, Port = 5671, UserName = Services.Get("RMQ_USER"), Password = Services.Get("RMQ_PASS"),
                VirtualHost = Services.Get("RMQ_VHOST"), Ssl = new SslOption { Enabled = true, ServerName = host, Version = System.Security.Authentication.SslProtocols.Tls12 } };
            using var connection = factory.CreateConnection();
            using var channel = connection.CreateModel();
            // The broker refuses to redeclare an existing queue with different flags, so
            // non-durable, non-exclusive and auto-delete must match what the handler asks for, or
            // Serve would fail before consuming anything.
            channel.QueueDeclare(queue, false, false, true, null);
            for (int i = 0; i < 50; i++)
            {
                var properties = channel.CreateBasicProperties();
                // Each request carries its own correlation id, the only property set on it.
                properties.CorrelationId = Guid.NewGuid().ToString();
                channel.BasicPublish("", queue, properties, System.Text.Encoding.UTF8.GetBytes("{\"action\":\"ping\",\"version\":\"v1\",\"actionParams\":{}}"));
            }
            // Publishing is asynchronous; waiting until the broker counts all 50 makes sure every
            // request is already queued when the handler starts consuming.
            Assert.True(SpinWait.SpinUntil(() => channel.MessageCount(queue) == 50, 5000));

            int ran = 0;
            // On a busy machine the consume's first deliveries can overtake the lines that follow it.
            using var busy = new CancellationTokenSource();
            RPCHandler handler;
            try
            {
                // Starts 8 spinning threads per processor to crowd the CPU while the handler
                // connects; the finally block cancels the token, which ends every spinner, even if
                // Serve throws.
                for (int i = 0; i < 8 * Environment.ProcessorCount; i++) new Thread(() => { while (!busy.IsCancellationRequested) { } }).Start();
                // Interlocked keeps the count exact if deliveries run on more than one thread.
                handler = Serve(queue, new RPCAction("ping-v1", new Action<Sender>(sender => Interlocked.Increment(ref ran))));
            }
            finally { busy.Cancel(); }
            // Any request dropped during startup leaves ran below 50, and the failure message says
            // how many were lost.
            try { Assert.True(SpinWait.SpinUntil(() => ran == 50, 20000), $"{50 - ran} of the 50 waiting requests were lost"); }
            finally { handler.Stop(); }
        }

        [Fact]
        public void ExchangeCleanupConnectsWithTheHandlersPin()
        {
            // An exchange left without auto_delete fails the handler's declaration (406). The cleanup deletes it over a
            // connection of its own, made as the handler's: a host name the certificate does not hold, with its pin.
            string queue = "test-" + Guid.NewGuid(), exchange = "x-" + Guid.NewGuid(), host = Services.Get("RMQ_HOST");
            var factory = new ConnectionFactory { HostName = host, Port = 5671, UserName = Services.Get("RMQ_USER"), Password = Services.Get("RMQ_PASS"),
                VirtualHost = Services.Get("RMQ_VHOST"), Ssl = new SslOption { Enabled = true, ServerName = host, Version = System.Security.Authentication.SslProtocols.Tls12 } };
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
                channel.ExchangeDeclare(exchange, ExchangeType.Fanout, false, false, null);
            // Loads the broker's own certificate, stored beside the CA file, to take its
            // thumbprint and expiry date for the pin.
            var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificateFromFile(Path.Combine(Path.GetDirectoryName(Services.Get("RMQ_CA_PEM")), "rmq.pem"));
            // The host name is one the certificate does not hold, so only the thumbprint and
            // expiry given here can let the connection through; the consumer group name is the
            // queue.
            var pinned = new GarriLor.Configs.AMQPConfig(Services.Get("RMQ_MISMATCH_HOST"), Services.Get("RMQ_USER"), Services.Get("RMQ_PASS"), Services.Get("RMQ_VHOST"),
                expectedCertificateThumbprint: cert.GetCertHashString(), expectedCertificateExpirationDate: cert.GetExpirationDateString(), consumerGroupName: queue);
            // Binds the queue to the leftover exchange, so the handler has to get past that
            // exchange's declaration before its queue exists.
            var handler = new RPCHandler(new Dictionary<string, List<string>> { { exchange, new List<string> { queue } } },
                new Dictionary<string, RPCAction> { { "ping-v2", new RPCAction("ping-v2", new Action<Sender>(sender => sender.Send("response", 200, "pong"))) } }, Services.Keys, pinned);
            handler.Connect();
            // Sleeps 200 ms before each probe to space out the retries; QueueDeclarePassive throws
            // when the queue is absent, which counts as not yet declared, and the probe connects
            // through the plain factory rather than the handler's pinned config.
            bool Declared() { Thread.Sleep(200); try { using var c = factory.CreateConnection(); using var ch = c.CreateModel(); ch.QueueDeclarePassive(queue); return true; } catch (Exception) { return false; } }
            // The ping is sent only once the queue exists, so a pong shows the handler consumes
            // over its pinned connection after the cleanup.
            try { Assert.True(SpinWait.SpinUntil(Declared, 20000), "the handler never declared its queue"); Assert.Equal("pong", (string)((JObject)Call(queue, ResponseType.SingleResponse, "ping", null))["response"]); }
            finally { handler.Stop(); }
        }
    }
}
