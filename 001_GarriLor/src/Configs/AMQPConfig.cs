/*
 * Holds the connection settings for the AMQP client. The constructor sets every value once. All
 * setters are private except Heartbeat, which code in the same assembly can still change. Only the
 * host, user, password and virtual host are required; any optional argument left out stays null.
 */
namespace GarriLor.Configs
{
    public class AMQPConfig
    {
        public string HostName { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }
        public string Vhost { get; private set; }
        public uint? FrameMax { get; private set; }
        /// <summary>
        /// The internal setter lets code in this assembly adjust the heartbeat after construction,
        /// unlike every other property here.
        /// </summary>
        public ushort? Heartbeat { get; internal set; }
        public int? ReconnectLimit { get; private set; }
        public string ConnectionName { get; private set; }
        public string ProxyHost { get; private set; }
        public int? ProxyPort { get; private set; }
        public string ProxyUser { get; private set; }
        public string ProxyPass { get; private set; }
        public string CertHash { get; private set; }
        public string CertExpireDate { get; private set; }
        public int? GlobalChannelCacheSize { get; private set; }
        /// <summary>
        /// The consumer group's queue: where an RpcClient built on this config sends its requests.
        /// </summary>
        public string QueueName { get; private set; }

        /// <summary>
        /// The parameter names differ from the property names: url fills HostName,
        /// expectedCertificateThumbprint fills CertHash, expectedCertificateExpirationDate fills
        /// CertExpireDate, and consumerGroupName fills QueueName. Keep them paired when adding or
        /// reordering arguments.
        /// </summary>
        public AMQPConfig(string url, string userName, string password, string virtualHost, uint? frameMax = null, ushort? heartbeat = null, int? reconnectLimit = null, string connectionName = null, string proxyHost = null, int? proxyPort = null, string proxyUserName = null, string proxyPassword = null, string expectedCertificateThumbprint = null, string expectedCertificateExpirationDate = null, int? globalChannelCacheSize = null, string consumerGroupName = null)
        {
            this.HostName = url;
            this.UserName = userName;
            this.Password = password;
            this.Vhost = virtualHost;
            this.FrameMax = frameMax;
            this.Heartbeat = heartbeat;
            this.ReconnectLimit = reconnectLimit;
            this.ConnectionName = connectionName;
            this.ProxyHost = proxyHost;
            this.ProxyPort = proxyPort;
            this.ProxyUser = proxyUserName;
            this.ProxyPass = proxyPassword;
            this.CertHash = expectedCertificateThumbprint;
            this.CertExpireDate = expectedCertificateExpirationDate;
            this.GlobalChannelCacheSize = globalChannelCacheSize;
            this.QueueName = consumerGroupName;
        }
    }
}
