/*
 * Starts a temporary RPC listener on a queue named from a GUID, to check that a request can reach
 * this machine through the message broker. StartConnection builds the AMQP settings, adding proxy
 * settings when enabled, registers a single testConnection action and connects. Every step is
 * appended to ResultLog. The caller then polls GotMessage until TestConnection, run when a request
 * arrives, shuts the listener down and sets the flag. ShutDown needs the handler created by a
 * successful StartConnection.
 */
using GarriLor;
using GarriLor.Configs;
using GarriLor.Library;
using System;
using System.Collections.Generic;
using System.Text;

namespace ZenvaDor.Library
{
    public class DiagnosticRabbitMqServer
    {
        /// <summary>
        /// class for running the rabbitMq RPC server listener in diagnostic test.
        /// When a test connection request arrives, the listener shuts down and GotMessage reports true.
        /// </summary>
        private string _serverName = Environment.MachineName;
        private readonly string _logPrefix;
        private TestRmqConfig _config;
        private TestProxyConfig _proxyConfig;
        /// <summary>
        /// Public and never cleared, so it accumulates entries across all calls on this instance.
        /// </summary>
        public StringBuilder ResultLog = new StringBuilder();
        private string _connectionName = "";
        private string _rndGuid = "";
        private bool _gotMessage = false;
        private GarriLor.RPCHandler _rpcHandler;

        public DiagnosticRabbitMqServer(string logPrefix)
        {
            // For example, "Test" produces "Test RmqServer" in every entry.
            _logPrefix = logPrefix + " RmqServer";
        }

        public bool StartConnection(string queueGuid = null, TestRmqConfig rmqConfig = null, TestProxyConfig proxyConfigParam = null, bool initial = true)
        {
            try
            {


            
            ResultLog.AppendLine($"{getTimestamp()} {_logPrefix} - Starting RMQServer...");

            // Configs are only replaced when passed in. With none passed and none stored earlier,
            // reading _config or _proxyConfig throws, and the catch returns false.
            if (rmqConfig != null)
            {
                ResultLog.AppendLine($"{getTimestamp()} {_logPrefix} - using rmqConfig passed in");
                _config = rmqConfig;
            }
            
            // A caller-supplied GUID lets the sender know the queue name in advance. For example,
            // "abc" gives queue "diagnosticCode_abc" and connection "ADConn-<machine name>-abc".
            _rndGuid = queueGuid != null ? queueGuid : Guid.NewGuid().ToString();
            _connectionName = "ADConn-" + _serverName + "-" + _rndGuid;

            if (proxyConfigParam != null)
            {
                ResultLog.AppendLine($"{getTimestamp()} {_logPrefix} - using proxyConfig passed in");
                _proxyConfig = proxyConfigParam;
            }
            
            

            ResultLog.AppendLine($"{getTimestamp()} {_logPrefix} - finished loading config...");
            ResultLog.AppendLine($"{getTimestamp()} {_logPrefix}  - url: {_config.Url}");
            ResultLog.AppendLine($"{getTimestamp()} {_logPrefix}  - user: {_config.DefaultUser}");
            ResultLog.AppendLine($"{getTimestamp()} {_logPrefix}  - vhost: {_config.DefaultVhost}");
            ResultLog.AppendLine($"{getTimestamp()} {_logPrefix}  - Connection name: {_connectionName}");

            // Initialization
            // Queue
            string vhostQueueName = $"diagnosticCode_{_rndGuid}";
            
            Dictionary<string, List<string>> binary_vhostQueues = new Dictionary<string, List<string>>
            {
                { "", new List<string> {vhostQueueName } }
            };

            AMQPConfig amqpConfig = new AMQPConfig(
                url: _config.Url,
                userName: _config.DefaultUser,
                password: _config.DefaultPass,
                virtualHost: _config.DefaultVhost,
                connectionName: _connectionName,
                heartbeat: 2000
                );
                

            // With the proxy enabled, the settings are rebuilt with the same broker values plus
            // the proxy host, port and credentials.
            if (_proxyConfig.UseProxy)
            {
                amqpConfig = new AMQPConfig(
                url: _config.Url,
                userName: _config.DefaultUser,
                password: _config.DefaultPass,
                virtualHost: _config.DefaultVhost,
                connectionName: _connectionName,
                proxyHost: _proxyConfig.ProxyHost,
                proxyPort: _proxyConfig.ProxyPort,
                proxyUserName:_proxyConfig.ProxyUser,
                proxyPassword: _proxyConfig.ProxyPass,
                heartbeat: 2000
                );
            }

            // The key "testConnection-v1" pairs the action name with the version passed to
            // RPCAction.
            Dictionary<string, RPCAction> actions = new Dictionary<string, RPCAction>
            {
                {"testConnection-v1", new RPCAction("testConnection", $"v1", TestConnection) }
            };

            _rpcHandler = new RPCHandler(binary_vhostQueues, actions, new Dictionary<string, string>(), amqpConfig, heartBeatSec:15, maxPrefetchCount:30000);

                ResultLog.AppendLine($"{getTimestamp()} {_logPrefix} - Starting the rmq server connection...");
                ResultLog.AppendLine($"{getTimestamp()} {_logPrefix}  - connect to: {_config.Url}");

                _rpcHandler.Connect();
			    ResultLog.AppendLine($"{getTimestamp()} {_logPrefix} - Finished connecting the rmq server connection");
            }
            catch(Exception e)
            {
                // On failure the "Exception:" line with the exception details is logged and false
                // returned, so ResultLog is all the caller has to go on.
                ResultLog.AppendLine($"{getTimestamp()} {_logPrefix}  - Exception: {e}");
                return false;
            }

            ResultLog.AppendLine($"{getTimestamp()} {_logPrefix} - success!");
            return true;
        }

        public void ShutDown()
        {
            ResultLog.AppendLine($"{getTimestamp()} {_logPrefix} - Shutting down");
            _rpcHandler.Stop();
        }

        public bool GotMessage(string logPrefix, int loopNumber)
        {
            // Each poll is logged with the caller's prefix and loop number, giving ResultLog a
            // trace of the wait.
            ResultLog.AppendLine($"{getTimestamp()} {logPrefix} - on loop {loopNumber} gotMessage: {_gotMessage}");
            return _gotMessage;
        }


        public void TestConnection(Sender sender)
        {
            ResultLog.AppendLine($"{getTimestamp()} {_logPrefix} - testConnection called - message received!");
            
            // kill this connection so we're not racking up unnecessary RMQ connections
            this.ShutDown();
            // Set after ShutDown, so a true result means the listener has already been told to
            // stop.
            this._gotMessage = true;
        }

        private string getTimestamp()
        {
            // "hh" is a 12-hour clock with no AM/PM marker, so 1 AM and 1 PM both print as 01.
            return DateTime.Now.ToString("hh:mm:ss:fff");
        }
    }
}
