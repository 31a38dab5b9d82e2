namespace GarriLor.Configs
{
    /// <summary>
    /// Connection settings for the broker, fixed after construction.
    /// </summary>
    public class AMQPConfig
    {
        public string HostName { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }
        public string Vhost { get; private set; }
        public uint? FrameMax { get; private set; }
        public ushort? Heartbeat { get; private set; }
        public int? ReconnectLimit { get; private set; }
        public string ConnectionName { get; private set; }
        /// <summary>
        /// Proxy fields are used together; ProxySetting takes host and port, with user and password
        /// as an optional pair.
        /// </summary>
        public string ProxyHost { get; private set; }
        public int? ProxyPort { get; private set; }
        public string ProxyUser { get; private set; }
        public string ProxyPass { get; private set; }
        public string CertHash { get; private set; }
        public string CertExpireDate { get; private set; }

        /// <summary>
        /// Everything after vhost is optional; null leaves the client's own default for that
        /// setting.
        /// </summary>
        public AMQPConfig(string hostname, string username, string password, string vhost, uint? frameMax = null, ushort? heartbeat = null, int? reconnectLimit = null, string connectionName = null, string proxyHost = null, int? proxyPort = null, string proxyUser = null, string proxyPass = null, string certHash = null, string certExpireDate = null)
        {
            this.HostName = hostname;
            this.UserName = username;
            this.Password = password;
            this.Vhost = vhost;
            this.FrameMax = frameMax;
            this.Heartbeat = heartbeat;
            this.ReconnectLimit = reconnectLimit;
            this.ConnectionName = connectionName;
            this.ProxyHost = proxyHost;
            this.ProxyPort = proxyPort;
            this.ProxyUser = proxyUser;
            this.ProxyPass = proxyPass;
            this.CertHash = certHash;
            this.CertExpireDate = certExpireDate;
        }
    }
}
