using GarriLor;
using GarriLor.Library;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// RpcClient → TLS broker → RPCHandler → action → Sender → reply, with the per-request encryption.
    /// </summary>
    public class GarriLorTests
    {
        static RPCHandler Serve(string queue, params RPCAction[] actions)
        {
            var handler = new RPCHandler(new Dictionary<string, List<string>> { { "", new List<string> { queue } } },
                actions.ToDictionary(a => a.Key), Services.Keys, Services.Amqp(queue));
            handler.Connect();
            return handler;
        }

        static object Call(string queue, ResponseType type, string action, JObject args)
        {
            using var client = new RpcClient(Services.Amqp(queue), Services.Keys, type);
            var task = client.RpcAnyAsync(action, args, "m1", "v2");
            Assert.True(task.Wait(TimeSpan.FromSeconds(20)), "no reply");
            return task.Result;
        }

        [Fact]
        public void EncryptedRequestReachesTheActionAndTheReplyComesBack()
        {
            string queue = "test-" + Guid.NewGuid();
            string seenMethod = null;
            var handler = Serve(queue, new RPCAction("echo-v2", new Action<string, int, string, Sender>((text, times, method, sender) =>
            {
                seenMethod = method;
                sender.Send("response", 200, string.Concat(Enumerable.Repeat(text, times)));
            })));
            handler.PerformanceCache = new PerformanceTrackCache("test", 1, 10, 5);
            try
            {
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
            var handler = Serve(queue, new RPCAction("count", "v2", new Action<int, Sender>((upTo, sender) =>
            {
                for (int i = 0; i < upTo; i += 10)
                    sender.Send("chunk", 200, Enumerable.Range(i, Math.Min(10, upTo - i)).ToArray());
                sender.Send("done", 200, "Done");
            }), true));
            try
            {
                var all = (JArray)Call(queue, ResponseType.JObjectChunk, "count", new JObject { { "upTo", 95 } });
                Assert.Equal(Enumerable.Range(0, 95), all.Select(t => (int)t));
            }
            finally { handler.Stop(); }
        }
    }
}
