/*
 * Owns one RabbitMQ connection and its single channel, built from an AMQPConfig over TLS with
 * optional proxy sockets, and does its own recovery instead of the client library's. The
 * constructor only prepares the ConnectionFactory. Start must then be called to connect, and it
 * falls back to Reconnect, which retries with growing delays and alternates the port after each
 * failed attempt. When the channel shuts down, the handler may first delete a clashing auto_delete
 * exchange through a second, short-lived AMQPConnection. It then closes the channel and connection
 * and, unless Stop has cleared _reconnect, reconnects and raises ConnectionRecovered.
 */
using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using GarriLor.Configs;
using GarriLor.Library;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace GarriLor
{
    internal class AMQPConnection
    {
        /// <summary>
        /// Milliseconds. One value serves as the factory's connection timeout, as the wait on the
        /// connect task in Connect, and as the timeout for every Close call.
        /// </summary>
        private readonly int _timeoutLimit = 2000;
        /// <summary>
        /// Counts attempts within one Reconnect run; a successful attempt resets it to 0, so the
        /// limit and the backoff start fresh for the next outage.
        /// </summary>
        private int _connectionAttempts = 0;
        private ConnectionFactory _factory;
        private string _connectionName;
        /// <summary>
        /// Null lets Reconnect retry without end; a value caps the attempts in one Reconnect run.
        /// </summary>
        private int? _reconnectLimit;
        /// <summary>
        /// Cleared only by Stop, and checked after a channel shutdown to decide whether to
        /// reconnect.
        /// </summary>
        private bool _reconnect = true;
        private ILog _logger;
        /// <summary>
        /// Kept so ExchangeCleanup can copy the proxy and certificate settings into the recovery
        /// connection's config.
        /// </summary>
        private AMQPConfig _config;
        private IConnection _connection;
        /// <summary>
        /// Replaced on each successful Connect, so a holder of the old channel must read it again
        /// after ConnectionRecovered.
        /// </summary>
        internal IModel Channel { get; private set; }
        internal event EventHandler<EventArgs> ConnectionRecovered;
        internal event EventHandler<DisconnectEventArgs> OnDisconnect;

        internal AMQPConnection(AMQPConfig config, ILog logger)
        {
            _logger = logger;
            _config = config;

            _logger?.LogDebug($"Setting up RabbitMQ ConnectionFactory.");
            try
            {
                _factory = new ConnectionFactory();
                // A null or empty config value keeps the factory's own default; the same pattern
                // is used for the other settings below.
                _factory.HostName = string.IsNullOrEmpty(config.HostName) ? _factory.HostName : config.HostName;
                _factory.Ssl = new SslOption
                {
                    ServerName = _factory.HostName,
                    Version = SslProtocols.Tls12,
                    Enabled = true,
                    CertificateValidationCallback = (sender, certificate, chain, errors) =>
                    {
                        // Passes when validation finds nothing, or when the only problem is a host
                        // name mismatch and the certificate's hash and expiration string both
                        // equal the configured values. Any other flag value, such as a mismatch
                        // combined with a chain error, equals neither case and is rejected.
                        if (errors == SslPolicyErrors.None) // if no errors, then it's valid
                            return true;
                        else if (errors == SslPolicyErrors.RemoteCertificateNameMismatch)
                        {
                            // if it's an exact match to the configured certificate, it's still valid
                            string actualHash = certificate.GetCertHashString();
                            string actualExpiration = certificate.GetExpirationDateString();
                            // Both checks are exact string comparisons, so the configured values
                            // must be in the same format the certificate methods return.
                            if (config.CertHash.Equals(actualHash) && config.CertExpireDate.Equals(actualExpiration))
                            {
                                return true;
                            }
                        }

                        return false;
                    }
                };
                // Proxy sockets are used only when ProxyHost is set, and credentials are passed
                // only when ProxyUser is set. ProxyPort must have a value here, because .Value is
                // read each time a socket is created.
                if (!string.IsNullOrEmpty(config.ProxyHost))
                {
                    if (!string.IsNullOrEmpty(config.ProxyUser))
                    {
                        // The lambda runs whenever the factory opens a socket, so each connection
                        // attempt gets a new ProxySetting.
                        _factory.SocketFactory = (sf) =>
                        {
                            return new ProxySetting(config.ProxyHost, config.ProxyPort.Value, config.ProxyUser, config.ProxyPass);
                        };
                    }
                    else
                    {
                        _factory.SocketFactory = (sf) =>
                        {
                            return new ProxySetting(config.ProxyHost, config.ProxyPort.Value);
                        };
                    }
                }
                // Starting port only; Connect flips between 5671 and 443 after every failure.
                _factory.Port = 5671;
                _factory.UserName = string.IsNullOrEmpty(config.UserName) ? _factory.UserName : config.UserName;
                _factory.Password = string.IsNullOrEmpty(config.Password) ? _factory.Password : config.Password;
                _factory.VirtualHost = string.IsNullOrEmpty(config.Vhost) ? _factory.VirtualHost : config.Vhost;
                _factory.RequestedConnectionTimeout = _timeoutLimit; // Timeout: The duration in milliseconds the client should wait for a connection attempt to succeed before timing out
                _factory.AutomaticRecoveryEnabled = false; // This DLL does the network recovery process itself
                _factory.TopologyRecoveryEnabled = false; // This DLL does the topology recovery process itself
                _factory.RequestedHeartbeat = !config.Heartbeat.HasValue ? _factory.RequestedHeartbeat : config.Heartbeat.Value; // Heartbeat: to detect when a connection has failed, since it might not close gracefully 
                _factory.RequestedFrameMax = !config.FrameMax.HasValue ? _factory.RequestedFrameMax : config.FrameMax.Value; // FrameMax: for the size of the buffer
                _reconnectLimit = config.ReconnectLimit;
                _connection = null;
                // A null name becomes an empty string, which is then passed to CreateConnection.
                _connectionName = config.ConnectionName == null ? "" : config.ConnectionName;
                _logger?.LogDebug("Finished setting up RabbitMQ ConnectionFactory.");
            }
            catch (Exception ex)
            {
                _logger?.LogError($"Error setting up RabbitMQ ConnectionFactory. {ex.GetBaseException().Message}.");
                // The real cause is only in the log; callers get a generic exception.
                throw new Exception("Error in DLL. Please check logs.");
            }
        }

        /// <summary>
        /// Opens one connection and its channel, with attemptCleanup choosing which channel
        /// shutdown handler is attached. On any failure it logs, switches the port for the next try
        /// and rethrows, so Start and Reconnect decide about retrying.
        /// </summary>
        private void Connect(bool attemptCleanup = true)
        {
            _logger?.LogInformation($"Starting RabbitMQ connection on port {_factory.Port}.");
            try
            {
                // Runs on a pool thread so the wait below can give up even if CreateConnection
                // keeps blocking.
                var connectionTask = System.Threading.Tasks.Task.Run(() => _factory.CreateConnection(_connectionName));
                if (connectionTask.Wait(_timeoutLimit))
                {
                    _connection = connectionTask.Result;
                    // CloseConnection detaches these handlers before a deliberate close, so that
                    // close is not reported as a disconnect.
                    _connection.ConnectionShutdown += HandleConnectionShutdown;
                    _connection.ConnectionBlocked += HandleConnectionBlocked;
                    _logger?.LogDebug("Creating channel.");
                    Channel = _connection.CreateModel();
                    // Recovery connections pass false, so their own shutdown never starts another
                    // exchange cleanup.
                    if (attemptCleanup)
                        Channel.ModelShutdown += ChannelModelShutdown;
                    else
                        Channel.ModelShutdown += ChannelModelShutdownWithoutCleanup;
                }
                else
                {
                    _connection = null;
                    // Still needs to close this to avoid creating a connection behind the scenes.
                    connectionTask.ContinueWith(conn => conn.Result.Close(_timeoutLimit));
                    throw new Exception("RabbitMQ Connection Timeout.");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError($"Error starting RabbitMQ connection. Base Exception: {ex.GetBaseException().Message}.");
                // Example: a failure on 5671 makes the next attempt use 443, and a failure there
                // switches back to 5671.
                _factory.Port = _factory.Port == 5671 ? 443 : 5671; // switch the port for next connect
                throw ex;
            }
            _logger?.LogInformation($"Connection was successful.");
        }

        /// <summary>
        /// Reports the disconnect and, when allowed, deletes the exchange named in the error. It
        /// then closes whatever is still open and reconnects with the same attemptCleanup choice.
        /// Subscribers are told of the recovery afterwards, so they can redeclare on the new
        /// channel.
        /// </summary>
        private void ChannelModelShutdownGeneric(object sender, ShutdownEventArgs e, bool attemptCleanup) {
            OnDisconnect?.Invoke(this, new DisconnectEventArgs(e.ReplyCode, e.ReplyText, e.Cause?.ToString(), e.Initiator.ToString()));
            _logger?.LogInformation($"Channel shutdown event triggered. Code: {e.ReplyCode} Reason: {e.ReplyText}.");
            IModel thisChannel = sender as IModel;

            // unreachable exchange means it is marked auto_delete yet the channel is still alive for reconnect
            if (attemptCleanup && e.ReplyCode == 406 && e.ReplyText.Contains("exchange") && e.ReplyText.Contains("auto_delete"))
            {
                try
                {
                    _logger?.LogDebug("attempting exchange cleanup...");
                    // Returns null when the text does not have the expected shape, and the cleanup
                    // is then skipped.
                    string exchangeName = GetExchangeNameFromErrorMessage(e.ReplyText);
                    if (exchangeName != null)
                        ExchangeCleanup(exchangeName);
                }
                catch (Exception ex)
                {
                    // A cleanup failure is only logged; the shutdown continues so the reconnect
                    // still happens.
                    _logger?.LogError($"error while trying to cleanup an exchange: {ex.Message}");
                }
            }

            // The channel is closed and disposed before its connection.
            if (thisChannel.IsOpen)
            {
                thisChannel.Close();
            }
            thisChannel.Dispose();
            if (_connection.IsOpen)
            {
                _connection.Close(_timeoutLimit);
            }

            // Reconnect blocks this handler's thread through all of its retry delays.
            if (_reconnect)
            {
                Reconnect(attemptCleanup);
                ConnectionRecovered?.Invoke(this, new EventArgs());
            }
        }



        private void ChannelModelShutdownWithoutCleanup(object sender, ShutdownEventArgs e) {
            _logger?.LogDebug("shutting down without cleanup");
            ChannelModelShutdownGeneric(sender, e, false);
        }

        private void ChannelModelShutdown(object sender, ShutdownEventArgs e) {
            _logger?.LogDebug("shutting down with cleanup");
            ChannelModelShutdownGeneric(sender, e, true);
        }

        /// <summary>
        /// Deletes the exchange through a separate connection. That connection is built from the
        /// current factory values plus the stored proxy and certificate settings, with "_recovery"
        /// appended to its name. It is started without cleanup and closed right after the delete.
        /// </summary>
        private void ExchangeCleanup(string exchangeName) {
            _logger?.LogInformation($"Received request to cleanup exchange [{exchangeName}]");
            string hostName = _factory.HostName;
            string userName = _factory.UserName;
            string password = _factory.Password;
            string vHost = _factory.VirtualHost;
            ushort heartbeat = _factory.RequestedHeartbeat;
            AMQPConfig recoveryConfig = new AMQPConfig(hostName, userName, password,
                                                vHost, _factory.RequestedFrameMax, heartbeat, _reconnectLimit,
                                                $"{_connectionName}_recovery", _config.ProxyHost, _config.ProxyPort,
                                                _config.ProxyUser, _config.ProxyPass, _config.CertHash, _config.CertExpireDate);
            _logger?.LogDebug("creating a new amqpconnection...");
            var recoveryConnection = new AMQPConnection(recoveryConfig, _logger);
            _logger?.LogDebug("starting the new connection...");
            recoveryConnection.Start(false);
            IModel recoveryModel = recoveryConnection.Channel;
            _logger?.LogDebug("deleting the exchange...");
            recoveryModel.ExchangeDelete(exchangeName);
            _logger?.LogDebug("done deleting the exchange.");
            // CloseConnection detaches its handlers first, so closing this connection never starts
            // a reconnect.
            recoveryConnection.CloseConnection();
        }

        /// <summary>
        /// Matches case-insensitively and takes the first quoted, whitespace-free name after
        /// "exchange". Example: "PRECONDITION_FAILED - inequivalent arg 'auto_delete' for exchange
        /// 'orders' in vhost '/': received 'true' but current is 'false'" yields orders.
        /// </summary>
        private string GetExchangeNameFromErrorMessage(string errorMessage) {
            string pattern = @"^PRECONDITION_FAILED.*auto_delete.*exchange\s*'([^\s]+)'.*received 'true' but current is 'false'";
            Match match = Regex.Match(errorMessage, pattern, RegexOptions.IgnoreCase);
            if (match.Success) {
                return match.Groups[1].Value;
            }
            else {
                _logger?.LogDebug("unexpected number of matches found when parsing error message");
                return null;
            }
        }

        /// <summary>
        /// Raises OnDisconnect with only the blocking reason; this handler itself does not close
        /// anything.
        /// </summary>
        private void HandleConnectionBlocked(object sender, ConnectionBlockedEventArgs e) {
            OnDisconnect?.Invoke(this, new DisconnectEventArgs(e?.Reason));
            _logger?.LogInformation($"Connection is blocked. Reason: {e?.Reason}. Shutting down connection.");
        }

        /// <summary>
        /// Only reports; reconnecting is driven by the channel shutdown handler, not by this one.
        /// </summary>
        private void HandleConnectionShutdown(object sender, ShutdownEventArgs e)
        {
            OnDisconnect?.Invoke(this, new DisconnectEventArgs(e.ReplyCode, e.ReplyText, e.Cause?.ToString(), e.Initiator.ToString()));
            _logger?.LogInformation($"Connection disconnected. Code: {e.ReplyCode} Reason: {e.ReplyText}.");
        }

        /// <summary>
        /// Retries Connect until it succeeds or the attempt limit is hit. On success the counter is
        /// reset; at the limit, Stop is called, which also disables later reconnects.
        /// </summary>
        private void Reconnect(bool attemptCleanup = true)
        {
            double delaySeconds = 0;
            // With a null limit this loops until a connection succeeds.
            while (_reconnectLimit == null || _connectionAttempts < _reconnectLimit)
            {
                _connectionAttempts += 1;
                _logger?.LogInformation($"Reconnect: Attempt {_connectionAttempts}");

                try
                {
                    Connect();
                    _logger?.LogInformation($"Reconnect: Successful connection recovery after {_connectionAttempts} attempts");
                    _connectionAttempts = 0;
                    return;
                }
                catch (Exception ex)
                {
                    /* 2 ^ _connectionAttempts( in seconds ) */
                    if (delaySeconds < 15)
                    {
                        // Example: after attempts 1, 2, 3 and 4 the delays are 2, 4, 8 and 16
                        // seconds. Once the delay reaches 16 it is no longer below 15, so it stays
                        // at 16.
                        delaySeconds = Math.Pow(2, _connectionAttempts);
                    }
                    _logger?.LogDebug($"Reconnect: Delaying {delaySeconds} seconds before retrying.");
                    // Whole seconds, and the calling thread sleeps for the full delay.
                    System.Threading.Thread.Sleep((int)delaySeconds * 1000);
                    _logger?.LogDebug($"Reconnect: Finished Delay.");
                }
            }
            _logger?.LogInformation($"Reconnect: Max number of {_reconnectLimit} reached. Exiting application.");
            Stop();
        }

        /// <summary>
        /// Detaches all four handlers before closing, so the close raises no OnDisconnect and no
        /// reconnect. A failure while closing is only logged, and _connection is cleared either
        /// way.
        /// </summary>
        private void CloseConnection()
        {
            if (_connection != null)
            {
                _connection.ConnectionShutdown -= HandleConnectionShutdown;
                _connection.ConnectionBlocked -= HandleConnectionBlocked;
            }

            if (Channel != null)
            {
                Channel.ModelShutdown -= ChannelModelShutdown;
                Channel.ModelShutdown -= ChannelModelShutdownWithoutCleanup;
            }

            _logger?.LogInformation($"Closing the connection...");
            try
            {
                _connection?.Close(_timeoutLimit);
                _logger?.LogDebug($"CloseConnection: Connection closed.");
            }
            catch (Exception ex)
            {
                _logger?.LogError($"Error closing the connection. {ex.GetBaseException().Message}");
            }
            finally
            {
                _connection = null;
            }
        }

        /// <summary>
        /// Tries one connection first; if that fails, Reconnect keeps trying, and Start returns
        /// only when a connection succeeds or the limit is reached.
        /// </summary>
        internal void Start(bool attemptCleanup = true)
        {
            try
            {
                _logger?.LogInformation($"Creating initial AMQP connection.");
                Connect(attemptCleanup);
            }
            catch (Exception)
            {
                _logger?.LogInformation($"Initial connection failed. Reconnecting.");
                Reconnect(attemptCleanup);
            }
        }

        internal void Stop()
        {
            // Cleared before closing, so any shutdown event raised during the close finds
            // reconnecting disabled.
            _reconnect = false;
            CloseConnection();
            _logger?.LogInformation($"Exiting application.");
        }
    }
}
