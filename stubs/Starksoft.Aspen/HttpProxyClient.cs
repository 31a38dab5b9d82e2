// Stand-in for Starksoft.Aspen.Proxy.HttpProxyClient (the package is not served): opens a TCP
// connection to a host through an HTTP proxy with the CONNECT verb, optionally with Basic
// proxy authentication. Only the members the project calls.
using System.Net.Sockets;
using System.Text;

namespace Starksoft.Aspen.Proxy
{
    public class HttpProxyClient
    {
        private readonly string _proxyHost, _proxyUser, _proxyPass;
        private readonly int _proxyPort;
        private TcpClient _pending;

        public HttpProxyClient(string proxyHost, int proxyPort) : this(proxyHost, proxyPort, null, null) { }

        public HttpProxyClient(string proxyHost, int proxyPort, string proxyUserName, string proxyPassword)
        {
            _proxyHost = proxyHost;
            _proxyPort = proxyPort;
            _proxyUser = proxyUserName;
            _proxyPass = proxyPassword;
        }

        /// <summary>Connects to the proxy and asks it to tunnel to host:port; throws unless it answers 2xx.</summary>
        public TcpClient CreateConnection(string destinationHost, int destinationPort)
        {
            var tcp = new TcpClient(_proxyHost, _proxyPort);
            _pending = tcp;
            try
            {
                var stream = tcp.GetStream();
                var request = new StringBuilder($"CONNECT {destinationHost}:{destinationPort} HTTP/1.0\r\nHost: {destinationHost}:{destinationPort}\r\n");
                if (!string.IsNullOrEmpty(_proxyUser))
                    request.Append("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_proxyUser + ":" + _proxyPass)) + "\r\n");
                request.Append("\r\n");
                var bytes = Encoding.ASCII.GetBytes(request.ToString());
                stream.Write(bytes, 0, bytes.Length);

                // Read the reply headers byte by byte so nothing past them is consumed.
                var header = new StringBuilder();
                while (!header.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0) throw new ProxyException("Proxy closed the connection.");
                    header.Append((char)b);
                }
                var status = header.ToString().Split(' ');
                if (status.Length < 2 || !status[1].StartsWith("2"))
                    throw new ProxyException("Proxy refused the connection: " + header.ToString().Split('\r')[0]);
                return tcp;
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
            finally
            {
                _pending = null;
            }
        }

        /// <summary>Abandons a connection attempt still in progress.</summary>
        public void CancelAsync()
        {
            _pending?.Dispose();
        }
    }

    public class ProxyException : Exception
    {
        public ProxyException(string message) : base(message) { }
    }
}
