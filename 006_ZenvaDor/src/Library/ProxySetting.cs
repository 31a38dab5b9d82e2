/*
 * Implements RabbitMQ's ITcpClient so the RabbitMQ client can reach its broker through an HTTP
 * proxy, with or without proxy credentials. ConnectAsync asks the proxy client for a TcpClient
 * already tunnelled to the target host and port, and the other members forward to that TcpClient.
 * The wrapper holds at most one TcpClient. Close, Dispose and a failing GetStream each drop it,
 * after which Connected reports false and ReceiveTimeout throws.
 */
using Starksoft.Aspen.Proxy;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Policy;
using System.Threading.Tasks;

namespace ZenvaDor.Library
{
    public class ProxySetting : RabbitMQ.Client.ITcpClient
    {
        TcpClient tcp;
        HttpProxyClient proxyClient;
        internal ProxySetting(string proxyHost, int proxyPort)
        {
            proxyClient = new HttpProxyClient(proxyHost, proxyPort);
        }
        internal ProxySetting(string proxyHost, int proxyPort, string proxyUser, string proxyPass)
        {
            proxyClient = new HttpProxyClient(proxyHost, proxyPort, proxyUser, proxyPass);
        }

        /// <summary>
        /// Returns at once while a connection is up. CreateConnection blocks until the proxy tunnel
        /// is open, and a failed attempt leaves tcp null so that Connected reports false.
        /// </summary>
        public virtual async Task ConnectAsync(string host, int port)
        {
            if (tcp != null && tcp.Connected)
            {
                return;
            }
            try
            {
                tcp = proxyClient.CreateConnection(host, port);
            }
            catch
            {
                tcp = null;
                throw;
            }
        }

        public virtual void Close()
        {
            Dispose();
        }

        /// <inheritdoc/>
        public virtual void Dispose()
        {
            if (tcp != null)
            {
                tcp.Dispose();
            }
            // Clearing the field lets a later ConnectAsync open a fresh tunnel.
            tcp = null;
        }

        /// <inheritdoc/>
        public virtual NetworkStream GetStream()
        {
            try
            {
                return tcp.GetStream();
            }
            catch
            {
                tcp = null;
                throw;
            }
        }

        /// <inheritdoc/>
        public virtual Socket Client
        {
            get
            {
                return tcp.Client;
            }
        }

        /// <inheritdoc/>
        public virtual bool Connected
        {
            get
            {
                if (tcp == null)
                {
                    return false;
                }
                return tcp.Connected;
            }
        }

        /// <inheritdoc/>
        public virtual int ReceiveTimeout
        {
            get
            {
                AssertSocket();
                return tcp.ReceiveTimeout;
            }
            set
            {
                AssertSocket();
                tcp.ReceiveTimeout = value;
            }
        }

        /// <summary>
        /// Gives the timeout property an InvalidOperationException when there is no connection.
        /// </summary>
        private void AssertSocket()
        {
            if (tcp == null)
            {
                throw new InvalidOperationException("Cannot perform operation as socket is null");
            }
        }
    }
}
