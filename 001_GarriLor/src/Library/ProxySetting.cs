/*
 * Adapts a Starksoft HTTP proxy client to RabbitMQ's ITcpClient, so the AMQP connection can be
 * tunnelled through a proxy. ConnectAsync opens the tunnelled TcpClient, and the other members
 * forward to it. A failed connect, a failed GetStream, Close and Dispose all clear the client.
 * After that, Connected reports false and ReceiveTimeout throws InvalidOperationException. The two
 * constructors differ only in whether proxy credentials are passed.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using RabbitMQ.Client;
using Starksoft.Aspen.Proxy;


namespace GarriLor.Library
{
    public class ProxySetting : ITcpClient
    {
        TcpClient tcp = null;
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
        /// Runs synchronously and returns an already completed task. A second call while connected
        /// does nothing.
        /// </summary>
        public virtual async Task ConnectAsync(string host, int port)
        {
            if (tcp != null && tcp.Connected) return;

            try
            {
                tcp = proxyClient.CreateConnection(host, port);
            }
            catch
            {
                // Clearing the field on failure makes Connected report false before the exception
                // is rethrown.
                tcp = null;
                throw;
            }
        }

        public virtual void Close()
        {
            Dispose();
        }

        public virtual void Dispose()
        {
            if(tcp != null) tcp.Dispose();
            tcp = null;
        }

        public virtual NetworkStream GetStream()
        {
            try
            {
                System.Net.Sockets.NetworkStream s = tcp.GetStream();
                return s;
            }
            catch
            {
                // The reference is dropped so that Connected reports false after a failed stream
                // request.
                this.tcp = null;
                throw;
            }

        }
        public virtual Socket Client
        {
            get
            {
                // Unlike ReceiveTimeout, this getter does not call AssertSocket, so it needs a
                // live client.
                return this.tcp.Client;
            }
        }

        public virtual bool Connected
        {
            get
            {
                if (tcp == null) return false;
                return tcp.Connected;
            }
        }

        public virtual int ReceiveTimeout
        {
            get
            {
                this.AssertSocket();
                return this.tcp.ReceiveTimeout;
            }
            set
            {
                this.AssertSocket();
                this.tcp.ReceiveTimeout = value;
            }
        }

        private void AssertSocket()
        {
            if (tcp == null)
                throw new InvalidOperationException("Cannot perform operation as socket is null");
        }
    }
}
