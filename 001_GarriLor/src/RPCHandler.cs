/*
 * Serves RPC requests over AMQPConnection by declaring the configured fanout exchanges and
 * auto-deleting queues and consuming from them. Each message runs the matching RPCAction, and the
 * reply is published to the request's ReplyTo queue under the same CorrelationId. Connect must be
 * called after construction: it starts the connection, sets prefetch and publisher confirms, then
 * declares the exchanges and queues, and RecreateQueues repeats these steps after a recovery. Each
 * reply's publish sequence number is mapped to its correlation id until the broker acks or nacks
 * it, which releases AcknowledgementHandler for that id. Replies are encrypted exactly when their
 * request was.
 */
using System;
using System.Text;
using System.Collections.Generic;
using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Newtonsoft.Json;
using GarriLor.Configs;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace GarriLor
{
    public class RPCHandler
    {
        private readonly AMQPConnection _amqpConnection;
        /// <summary>
        /// Keys have the form action-version as CallFunction builds them, for example "ping-v1".
        /// </summary>
        private readonly Dictionary<string, RPCAction> _functions;
        internal IModel _channel;
        /// <summary>
        /// Maps a queue name to its current consumer, while _consumerTags maps a consumer tag back
        /// to its queue. Consumer_Shutdown uses both maps to tell a current consumer from one that
        /// was already replaced.
        /// </summary>
        private Dictionary<string, EventingBasicConsumer> _consumers;
        private Dictionary<string, string> _consumerTags;
        /// <summary>
        /// Maps each exchange name to its queues; an empty key means the queues are declared
        /// without an exchange or binding.
        /// </summary>
        private readonly Dictionary<string, List<string>> _exchangeWithQueues;
        private ILog _logger;
        private readonly Crypto _crypto;
        public event EventHandler<EventArgs> OnConnect;
        public event EventHandler<DisconnectEventArgs> OnDisconnect;
        /// <summary>
        /// When set, each action's status and time are recorded in it when its job is done.
        /// </summary>
        public PerformanceTrackCache PerformanceCache { get; set; }
        /// <summary>
        /// Null until RecordTraffic is called, after which each request is written before its
        /// function runs.
        /// </summary>
        private TrafficPlaybackWriter _playbackWriter;
        /// <summary>
        /// From then on each request is recorded (TrafficPlaybackWriter) in the service's traffic playback folder.
        /// </summary>
        public void RecordTraffic(string serviceName)
        {
            var writer = new TrafficPlaybackWriter(_logger);
            writer.Init(serviceName);
            _playbackWriter = writer;
        }
        /// <summary>
        /// Serializes publishing, because replies come from many pool threads and each publish must
        /// read and use its own sequence number.
        /// </summary>
        private object _channelLock = new object();
        /// <summary>
        /// 0 leaves the channel's QoS untouched.
        /// </summary>
        private readonly ushort _maxPrefetchCount;

        // ack/nack tracking
        private System.Collections.Concurrent.ConcurrentDictionary<ulong, string> outstandingConfirms = new System.Collections.Concurrent.ConcurrentDictionary<ulong, string>();
        /// <summary>
        /// Starts true, so nothing is reported before the first successful setup. Setup sets it
        /// false after OnConnect, so each connect cycle reports at most one disconnect.
        /// </summary>
        private bool DisconnectEventReported = true;

        // the rpc handler's constructor is responsible for instantiating the underlying connection but not actually 
        // creating the connection
        public RPCHandler(Dictionary<string, List<string>> exchangeWithQueues, Dictionary<string, RPCAction> functionMap, Dictionary<string, string> decryptionKeys, AMQPConfig amqpconfig,  ILog log = null, ushort? heartBeatSec = null, ushort maxPrefetchCount = 0)
        {
            _logger = log;
            _maxPrefetchCount = maxPrefetchCount;
            // Overrides the heartbeat on the caller's config object itself.
            if (heartBeatSec.HasValue) amqpconfig.Heartbeat = heartBeatSec;
            _amqpConnection = new AMQPConnection(amqpconfig, _logger);
            // Subscribed once here, so every recovery redeclares the exchanges and queues on the
            // new channel.
            _amqpConnection.ConnectionRecovered += RecreateQueues;
            _crypto = new Crypto(decryptionKeys);
            _functions = functionMap;
            _exchangeWithQueues = exchangeWithQueues;
            _consumers = new Dictionary<string, EventingBasicConsumer>();
            _consumerTags = new Dictionary<string, string>();
        }

        /// <summary>
        /// A client-side handler: no queues to consume, only the connection and channel.
        /// </summary>
        internal RPCHandler(AMQPConfig amqpconfig, Dictionary<string, string> decryptionKeys, ILog log)
            : this(new Dictionary<string, List<string>>(), new Dictionary<string, RPCAction>(), decryptionKeys, amqpconfig, log)
        {
        }

        public void Connect(bool attemptCleanup = true)
        {
            _amqpConnection.OnDisconnect += AMQPDisconnectHandler;
            // Blocks until connected, or until Reconnect reaches its limit.
            _amqpConnection.Start(attemptCleanup);
            _channel = _amqpConnection.Channel;
            // Prefetch size 0 means no byte limit; the count applies per consumer, because global
            // is false.
            if (_maxPrefetchCount > 0) _channel.BasicQos(0, _maxPrefetchCount, false);
            // Confirm mode makes NextPublishSeqNo meaningful and makes the broker send the acks
            // and nacks handled in SetAcknowledgements.
            _channel.ConfirmSelect();
            CreateExchangeWithQueues();
            SetAcknowledgements();
        }

        public void Stop()
        {
            _amqpConnection.Stop();
        }

        private void RecreateQueues(object sender, EventArgs e)
        {
            _logger?.LogDebug("Recreating exchanges and queues and channels.");
            _channel = _amqpConnection.Channel;
            _channel.ConfirmSelect();
            if (_maxPrefetchCount > 0) _channel.BasicQos(0, _maxPrefetchCount, false);
            // Confirms of the old channel never come: release the replies waiting on them.
            foreach (ulong tag in outstandingConfirms.Keys) ReleaseConfirm(tag);
            // The new channel needs its own ack and nack handlers.
            SetAcknowledgements();
            // Cleared so the declaring step below creates fresh consumers on the new channel
            // instead of skipping known queue names.
            _consumers.Clear();
            _consumerTags.Clear();
            CreateExchangeWithQueues();
        }

        /// <summary>
        /// Releases the reply waiting on this delivery tag, or on every tag up to it when the broker
        /// confirms several messages at once.
        /// </summary>
        private void ReleaseConfirm(ulong deliveryTag, bool multiple = false)
        {
            // Copied with ToList so entries can be removed while looping. Example: with 3, 4 and 7
            // outstanding and a multiple ack for 5, tags 3 and 4 are released and 7 stays.
            foreach (ulong tag in multiple ? outstandingConfirms.Keys.Where(k => k <= deliveryTag).ToList() : new List<ulong> { deliveryTag })
            {
                outstandingConfirms.TryRemove(tag, out string correlationId);
                // A tag that is no longer present yields a null id and releases nothing.
                if (correlationId != null) AcknowledgementHandler.Release(correlationId);
            }
        }

        private void AMQPDisconnectHandler(object sender, DisconnectEventArgs e)
        {
            // Forwards only the first disconnect after a successful setup, because the connection
            // and channel shutdowns both arrive here.
            if (!DisconnectEventReported)
                OnDisconnect?.Invoke(this, e);
            DisconnectEventReported = true;
        }

        private void CreateExchangeWithQueues()
        {
            bool setupFailed = false;
            _logger?.LogDebug($"Creating all exchanges and queues.");
            try
            {
                foreach (KeyValuePair<string, List<string>> kvp in _exchangeWithQueues)
                {
                    string exchangeName = kvp.Key;
                    List<string> queuesName = kvp.Value;
                    // An empty name means the default exchange, so queues are only declared and
                    // not bound.
                    bool createExchange = !string.IsNullOrEmpty(exchangeName);
                    _logger?.LogDebug($"Creating Exchange: {exchangeName}.");
                    if (createExchange)
                        _channel.ExchangeDeclare(exchangeName, ExchangeType.Fanout, false, true, default(IDictionary<string, object>));
                    foreach (string queueName in queuesName)
                    {
                        _logger?.LogDebug($"Creating and binding queue: {queueName}.");
                        // Not durable, not exclusive, and deleted automatically when its last
                        // consumer goes.
                        _channel.QueueDeclare(queueName, false, false, true, default(IDictionary<string, object>));
                        if (createExchange)
                            _channel.QueueBind(queueName, exchangeName, string.Empty, default(IDictionary<string, object>));
                        // A queue listed under several exchanges still gets only one consumer.
                        if (!_consumers.ContainsKey(queueName))
                        {
                            EventingBasicConsumer consumer = new EventingBasicConsumer(_channel);
                            // Handlers first: a request already waiting in the queue is delivered as soon as the consume starts.
                            consumer.Received += Consumer_Received;
                            consumer.Shutdown += Consumer_Shutdown;
                            // autoAck is true, so a delivery counts as handled at once and is not
                            // redelivered if its action fails.
                            string tag = _channel.BasicConsume(queueName, true, consumer);
                            _logger?.LogDebug($"Added consumer with tag: {tag}.");
                            _consumers.Add(queueName, consumer);
                            _consumerTags.Add(tag, queueName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger?.LogError($"Error creating exchanges and queues: {e.Message}");
                // Declarations made before the failure stay in place, and OnConnect is not raised,
                // so DisconnectEventReported keeps its value.
                setupFailed = true;
                // Do NOT rethrow
            }
            // Only call OnConnect after setup is fully finished.
            if (!setupFailed)
            {
                OnConnect?.Invoke(this, new EventArgs());
                DisconnectEventReported = false;
            }
        }
        private void SetAcknowledgements() {
            _logger?.LogDebug("Setting Acknowledgements");
            // Attached to the current channel only; each new channel gets fresh handlers through
            // RecreateQueues.
            _channel.BasicAcks += (object sender, BasicAckEventArgs ea) => {
                // code when message is confirmed
                _logger?.LogDebug($"Received ack for delivery tag: {ea.DeliveryTag}");
                ReleaseConfirm(ea.DeliveryTag, ea.Multiple);
            };
            _channel.BasicNacks += (object sender, BasicNackEventArgs ea) => {
                // code when message is nack-ed
                _logger?.LogError($"Failed to send message with delivery tag: {ea.DeliveryTag}");
                // Released before the throw, so the waiting reply is not held by a failed publish.
                ReleaseConfirm(ea.DeliveryTag, ea.Multiple);
                throw new Exception($"Failed to send message with delivery tag: {ea.DeliveryTag}");
            };
        }

        private void Consumer_Received(object sender, BasicDeliverEventArgs e)
        {
            EventingBasicConsumer consumer = sender as EventingBasicConsumer;
            _logger?.LogDebug($"Consumer with tag: {consumer.ConsumerTag} received a message");
            // The action runs on a pool thread so the consumer's delivery thread is free for the
            // next message.
            System.Threading.Tasks.Task.Run(() => PerformAction(e.Body, e.BasicProperties, e.DeliveryTag)).ConfigureAwait(false);
        }

        /// <summary>
        /// Restarts consuming on the same queue only when the stored consumer for that queue is
        /// this one. The shut-down consumer's tag is removed in every case, including for stale
        /// consumers. Nothing happens if the channel itself is closed, since recovery rebuilds the
        /// consumers.
        /// </summary>
        private void Consumer_Shutdown(object sender, ShutdownEventArgs e)
        {
            EventingBasicConsumer consumer = sender as EventingBasicConsumer;
            _logger?.LogDebug($"Consumer closed with tag: {consumer.ConsumerTag}");
            if (_channel.IsOpen) {
                try {
                    if (_consumerTags.TryGetValue(consumer.ConsumerTag, out string original) &&
                        _consumers.TryGetValue(original, out EventingBasicConsumer record) &&
                        record.ConsumerTag.Equals(consumer.ConsumerTag)) {
                        var newConsumer = new EventingBasicConsumer(_channel);
                        newConsumer.Received += Consumer_Received;
                        newConsumer.Shutdown += Consumer_Shutdown;
                        var newTag = _channel.BasicConsume(original, true, newConsumer);
                        _consumers[original] = newConsumer;
                        // The new tag is added before the old one is removed, so the queue stays
                        // reachable through the tag map.
                        _consumerTags.Add(newTag, original);
                    }
                    _consumerTags.Remove(consumer.ConsumerTag);
                }
                catch (Exception ex) {
                    _logger?.LogError($"Error shutting down consumer: {ex.GetBaseException().Message}");
                    throw new Exception("Error in DLL. Please check error logs.");
                }
            }
        }

        // Parses the message, gets the action and parameters, and calls the function
        private void PerformAction(byte[] body, IBasicProperties basicProperties, ulong deliveryTag)
        {
            // Message reception
            bool isEncrypted = true;
            // Stays null if parsing fails, so the error reply then names no action.
            string action = null;

            // in progress methods
            AcknowledgementHandler.NewHandle(basicProperties.CorrelationId);

            // Call requested function
            try
            {
                // isEncrypted starts true and becomes false if decryption fails, so the reply,
                // including an error reply, is sent in the same form as the request.
                JObject parsedMessage = ParseMessage(body, basicProperties.CorrelationId, ref isEncrypted);
                MessageReader.GetActionAndParams(parsedMessage, out action, out JObject actionParams,
                    out string method, out string version);
                _logger?.LogDebug($"{action} command received.");
                _playbackWriter?.WritePlaybackData(action, actionParams, method, version, basicProperties);
                // The action replies through its Sender; this call may return before that reply is
                // sent.
                CallFunction(action, actionParams, method, version, basicProperties, isEncrypted);
                _logger?.LogDebug($"CallFunction {action}: executed successfully.");
            }
            catch (Exception ex)
            {
                _logger?.LogError($"Error performing function: {action}. Reason: {ex.GetBaseException().Message}.");
                var response = HelperFunctions.Error(new Exception($"Error performing function: {action}. Reason: {ex.GetBaseException().Message}."));
                Reply(basicProperties, response, isEncrypted);
            }
            finally
            {
                // Runs after both success and failure and ends the handle opened for this
                // correlation id.
                AcknowledgementHandler.DisposeHandle(basicProperties.CorrelationId);
            }
        }

        /// <summary>
        /// Tries Decrypt2 first. Any exception, from decryption or from parsing the decrypted text,
        /// falls back to parsing the raw text, and if that fails too the exception goes to
        /// PerformAction. Example: a plain JSON body makes Decrypt2 throw, isEncrypted becomes
        /// false, and the raw JSON is returned.
        /// </summary>
        internal JObject ParseMessage(byte[] body, string correlationId, ref bool isEncrypted)
        {
            var parsedMessage = Encoding.UTF8.GetString(body);
            try
            {
                parsedMessage = _crypto.Decrypt2(correlationId, parsedMessage);
                _logger?.LogDebug("Parsed message is encrypted.");
                _logger?.LogTrace($"Message: {parsedMessage}");
                return JObject.Parse(parsedMessage);
            }
            catch
            {
                _logger?.LogDebug("Parsed message is not encrypted.");
                _logger?.LogTrace($"Message: {parsedMessage}");
                isEncrypted = false;
                return JObject.Parse(parsedMessage);
            }
        }

        // Calls the requested function
        private void CallFunction(string action, JObject actionParams, string method, string version, IBasicProperties basicProperties
            , bool isEncrypted)
        {
            _logger?.LogDebug($"Parsing action parameters and executing function {action}.");
            RPCAction function;
            // Example: action "ping" with no version, or with "v1p0", looks up "ping-v1", and
            // version "v2" looks up "ping-v2".
            var lookupKey = (string.IsNullOrEmpty(version) || version == "v1p0") ? $"{action}-v1" : $"{action}-{version}";

            if (_functions.TryGetValue(lookupKey, out function))
            {
                // A new sender per request carries the request properties and encryption flag, so
                // Sender_SendData can reply without looking anything up.
                Sender sender = new RMQSender(basicProperties, isEncrypted);
                sender.SendData += Sender_SendData;
                // Recorded only when PerformanceCache is set at the moment the job finishes.
                sender.JobDone += (s, e) => PerformanceCache?.AddToCache(function, e);
                function.Invoke(actionParams, method, sender);
            }
            else
            {
                // Unknown actions are answered with an error whose message starts with 404, not
                // dropped.
                Reply(basicProperties, HelperFunctions.Error(new Exception($"404:Action '{action}' not found.")), isEncrypted);
            }
        }

        // There is data ready to be sent because the function in the FP called Sender.Invoke
        private void Sender_SendData(object obj, EventArgs e)
        {
            _logger?.LogDebug("Data ready to be sent. SendData event triggered.");
            Sender sender  = obj as Sender;
            try
            {
                Reply(sender.BasicProperties, sender.Data, sender.IsEncrypted);
                _logger?.LogDebug($"Data was sent successfully.");
            }
            catch(Exception ex)
            {
                // Send failures are only logged; the action is not told.
                _logger?.LogError($"Error sending data: {ex.GetBaseException().Message}.");
            }
        }

        // Makes the reply and transmits it to the consumer who made the original request
        private void Reply(IBasicProperties basicProperties, JObject response, bool isEncrypted)
        {
            _logger?.LogDebug($"Replying...");
            var responseText = JsonConvert.SerializeObject(response);
            _logger?.LogTrace($"Data: {responseText}.");
            byte[] body;
            if (isEncrypted)
            {
                _logger?.LogDebug($"Encrypting data.");
                // Encrypted with the correlation id, the same value Decrypt2 receives for the
                // request.
                body = Encoding.UTF8.GetBytes(_crypto.Encrypt2(basicProperties.CorrelationId, responseText));
            }
            else
            {
                body = Encoding.UTF8.GetBytes(responseText);
            }

            // Basic Publish back to reply queue + reply channel
            lock (_channelLock)
            {
                // Reading the sequence number, recording it and publishing happen under one lock,
                // so two replies can never record the same number.
                _logger?.LogDebug($"Publishing data. Routing Key: {basicProperties.ReplyTo}. CorrelationID: {basicProperties.CorrelationId}. ThreadId: {System.Threading.Thread.CurrentThread.ManagedThreadId}");
                var props = _channel.CreateBasicProperties();
                // Only the CorrelationId is copied from the request; no other request properties
                // are carried over.
                props.CorrelationId = basicProperties.CorrelationId;
                ulong seqNo = _channel.NextPublishSeqNo;
                // Recorded before publishing, so a fast confirm finds its entry.
                outstandingConfirms.TryAdd(seqNo, props.CorrelationId);
                // The default exchange routes by queue name, so ReplyTo must name the caller's
                // reply queue.
                _channel.BasicPublish("", basicProperties.ReplyTo, props, body);
            }
        }
    }
}
