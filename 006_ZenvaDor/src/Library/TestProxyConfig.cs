/*
 * Holds proxy settings in public fields set by the constructor; the defaults describe no proxy:
 * UseProxy false, empty host, user and password, and port -1.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;


namespace ZenvaDor.Library
{
    public class TestProxyConfig
    {
        public bool UseProxy;
        public string ProxyHost;
        /// <summary>
        /// ProxyPort is nullable, but the constructor always stores an int, -1 by default.
        /// </summary>
        public int? ProxyPort;
        public string ProxyUser;
        public string ProxyPass;

        private readonly string fileName = "ProxyConfig.json";

        public TestProxyConfig(bool useProxy = false, string proxyHost = "", int proxyPort = -1, string proxyUser = "", string proxyPass = "")
        {
            UseProxy = useProxy;
            ProxyHost = proxyHost;
            ProxyPort = proxyPort;
            ProxyUser = proxyUser;
            ProxyPass = proxyPass;
        }
    }
}
