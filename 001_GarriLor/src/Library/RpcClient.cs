/*
 * Client side of a request-reply exchange over RabbitMQ. It declares its own reply queue and
 * publishes encrypted action requests to the handler queue, each under a new correlation id. It
 * returns a Task that completes when the matching reply arrives. Pending calls live in a
 * concurrent map keyed by correlation id, and replies for unknown ids are ignored. A reply is
 * either a single response message or a series of chunks ending in done. Chunk contents are
 * gathered into a JArray or written to a file, depending on the response type fixed at
 * construction.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using GarriLor.Configs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace GarriLor.Library
{
    public enum ResponseType
    {
        SingleResponse,
        FileChunk,
        JObjectChunk
    }
    public class RpcClient : IDisposable
    {
        private RPCHandler _rpcHandler;
        private readonly AMQPConfig amqpConfig;
        /// <summary>
        /// Holds each pending call's completion source until its final reply is handled. It is
        /// concurrent because replies arrive on the consumer's dispatch thread while callers add
        /// entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<object>> callbackMapper = new();
        private readonly string replyQueueName;
        private readonly ResponseType responseType;
        /// <summary>
        /// ResultArray, TempFilePath and ChunkCount are shared by every call on this client and
        /// reset only after a done message. Overlapping chunked calls on one instance would
        /// therefore write into the same array or file.
        /// </summary>
        private JArray ResultArray;
        private string TempFilePath;
        private long ChunkCount;
        private readonly string RPCHandlerQueueName;
        private readonly Crypto _crypto;
        public RpcClient(AMQPConfig amqpConfig, Dictionary<string, string> decryptionKeys, ResponseType responseType = ResponseType.SingleResponse)
        {

            try
            {
                ChunkCount = 0;
                this.amqpConfig = amqpConfig;
                this.responseType = responseType;
                RPCHandlerQueueName = amqpConfig.QueueName;
                ResultArray = new JArray();
                _crypto = new Crypto(decryptionKeys);
                _rpcHandler = new RPCHandler(amqpConfig, decryptionKeys, null);
                _rpcHandler.Connect(true);
                // A parameterless QueueDeclare creates a server-named queue, which is exclusive
                // and auto-deleted by default. It serves as this client's reply queue.
                replyQueueName = _rpcHandler._channel.QueueDeclare().QueueName;
                var consumer = new EventingBasicConsumer(_rpcHandler._channel);
                consumer.Received += Consumer_Received;
                if (responseType == ResponseType.FileChunk)
                {
                    // A temp file receives chunked file replies; the constructor that takes a path
                    // then points TempFilePath at the caller's file instead.
                    TempFilePath = Path.GetTempFileName();
                }


                // Deliveries are acknowledged automatically, so a reply whose handling throws is
                // not redelivered.
                _rpcHandler._channel.BasicConsume(
                    consumer: consumer,
                    queue: replyQueueName,
                    autoAck: true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                throw ex;
            }
        }

        public RpcClient(AMQPConfig amqpConfig, Dictionary<string, string> decryptionKeys, string filePath) : this(amqpConfig, decryptionKeys, ResponseType.FileChunk)
        {
            TempFilePath = filePath;
        }

        private void Consumer_Received(object? sender, BasicDeliverEventArgs e)
        {
            try
            {

                // A reply whose correlation id has no pending entry is dropped before parsing, for
                // example a late reply to a call that already completed.
                if (!callbackMapper.ContainsKey(e.BasicProperties.CorrelationId))
                    return;
                var body = e.Body.ToArray();
                bool isEncrypted = true;
                var obj = _rpcHandler.ParseMessage(body, e.BasicProperties.CorrelationId, ref isEncrypted);
                
                switch (obj["action"].ToString())
                {
                    case "response":
                        if (!callbackMapper.TryRemove(e.BasicProperties.CorrelationId, out var tcs))
                            return;

                        tcs.TrySetResult(obj);
                        break;
                    case "chunk":

                        if (responseType == ResponseType.JObjectChunk)
                        {

                            // A chunk that is one object (a map such as getFQNs' or getMembers') is kept as one item.
                            JArray arr = obj["response"] as JArray ?? new JArray(obj["response"]);
                            ResultArray.Merge(arr);
                        }
                        else
                        {
                            // The first chunk, with ChunkCount 0, creates or truncates the file
                            // and later chunks append. Each chunked call therefore overwrites the
                            // previous call's file.
                            using (var stream = new FileStream(TempFilePath, ChunkCount == 0 ? FileMode.Create : FileMode.Append))
                            {
                                // Each chunk carries its bytes at response.data. Json.NET turns a
                                // base64 string into byte[] here.
                                var bytes = obj.SelectToken("response.data").ToObject<byte[]>();
                                stream.Write(bytes, 0, bytes.Length);
                            }
                        }
                        ChunkCount++;
                        break;
                    case "done":
                        Console.WriteLine(obj);
                        if (!callbackMapper.TryRemove(e.BasicProperties.CorrelationId, out tcs))
                            return;
                        if (responseType == ResponseType.JObjectChunk)
                            tcs.TrySetResult(ResultArray);
                        else if (responseType == ResponseType.FileChunk)
                        {
                            // The status is compared as text. A 200 completes the call with the
                            // file path; any other status completes it with the response object
                            // serialized as JSON.
                            if ((obj["status"]).ToString() == "200")
                                tcs.TrySetResult(TempFilePath);
                            else
                                tcs.TrySetResult(((JObject)obj["response"]).ToString());
                        }
                        else
                            tcs.TrySetResult(obj); // a single response: the "done" reply itself

                        // Resetting the shared state here prepares it for the next chunked call.
                        ChunkCount = 0;
                        ResultArray = new JArray();
                        break;
                }



            }
            catch (Exception ex)
            {
                // Exceptions are written to the console and are not passed on to the waiting task.
                Console.WriteLine(ex);
            }
        }
        public Task<object> RpcAnyAsync(string action, object actionParams=null, string method="", string version="")
        {

            try
            {
                // Passive declarations confirm that both the handler queue and the reply queue
                // exist and have a consumer before anything is published. A missing queue raises
                // the broker error that the catch below rewrites.
                var queueInfo = _rpcHandler._channel.QueueDeclarePassive(RPCHandlerQueueName);
                if (queueInfo != null && queueInfo.ConsumerCount < 1)
                {
                    throw new Exception("No consumer found");
                }
                queueInfo = _rpcHandler._channel.QueueDeclarePassive(replyQueueName);
                if (queueInfo != null && queueInfo.ConsumerCount < 1)
                {
                    throw new Exception("No consumer found");
                }


                var props = _rpcHandler._channel.CreateBasicProperties();
                var correlationId = Guid.NewGuid().ToString();
                props.CorrelationId = correlationId;
                props.ReplyTo = replyQueueName;

                actionParams = actionParams ?? new JObject();
                JToken arguments = JToken.FromObject(actionParams);
                JObject actionRequestData = new JObject {
                                            {"action", action },
                                            {"server", amqpConfig.UserName },
                                            {"actionParams", arguments },
                                            {"method",method },
                                            {"version",version }
                                        };

                String actionRequest = JsonConvert.SerializeObject(actionRequestData);
                // Encrypt2 receives the correlation id along with the serialized request, and the
                // same id travels in the message properties.
                actionRequest =  _crypto.Encrypt2(props.CorrelationId,actionRequest);
                var messageBytes = Encoding.UTF8.GetBytes(actionRequest);

                var tcs = new TaskCompletionSource<object>();
                // The completion source is registered before publishing, so a fast reply cannot
                // arrive before its entry exists.
                callbackMapper.TryAdd(correlationId, tcs);
                _rpcHandler._channel.BasicPublish(
                    exchange: string.Empty,
                    routingKey: RPCHandlerQueueName,
                    basicProperties: props,
                    body: messageBytes);
                return tcs.Task;
            }

            catch (Exception ex)
            {
                // Turns the broker's NOT_FOUND error for the handler queue into a short message.
                // Any other error is rethrown unchanged.
                if (ex.Message.Contains("'NOT_FOUND - no queue '" + RPCHandlerQueueName + "'"))
                    throw new Exception(RPCHandlerQueueName + " queue not found");
                else
                    throw;
            }
        }
        public void Dispose()
        {
            _rpcHandler.Stop();
        }
    }
}
