/*
 * Accepts TCP clients on a local port and opens a new connection to the target for each one. Bytes
 * are copied both ways in the background. The client-to-target direction is copied directly, while
 * the target-to-client direction goes through Copy and its delay. Connections counts how many
 * clients were accepted.
 */
using System.Net;
using System.Net.Sockets;

namespace Security.Tests
{
    /// <summary>
    /// Relays TCP connections from host:port to a service; with a delay each chunk the service sends waits that
    /// long first, as a slow server's answers would.
    /// </summary>
    sealed class Relay : IDisposable
    {
        readonly TcpListener listener;
        int connections;
        public int Connections => connections;
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public Relay(string host, int port, string targetHost, int targetPort, int delayMs = 0)
        {
            listener = new TcpListener(IPAddress.Parse(host), port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    // Incremented atomically because Connections may be read on other threads
                    // while this accept loop keeps running.
                    Interlocked.Increment(ref connections);
                    var server = new TcpClient(targetHost, targetPort);
                    // When either direction finishes, both clients are disposed, which closes the
                    // relayed pair.
                    _ = Task.WhenAny(client.GetStream().CopyToAsync(server.GetStream()), Copy(server.GetStream(), client.GetStream(), delayMs))
                        .ContinueWith(t => { client.Dispose(); server.Dispose(); });
                }
            });
        }

        static async Task Copy(Stream from, Stream to, int delayMs)
        {
            var buffer = new byte[81920];
            for (int read; (read = await from.ReadAsync(buffer)) > 0;)
            {
                // The delay applies once per chunk read, not per byte. With delayMs 500, a reply
                // that arrives in three reads reaches the client at least 1.5 seconds later.
                await Task.Delay(delayMs);
                await to.WriteAsync(buffer.AsMemory(0, read));
            }
        }

        public void Dispose() => listener.Stop();
    }
}
