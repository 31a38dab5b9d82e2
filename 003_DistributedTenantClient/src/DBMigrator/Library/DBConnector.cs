using System;
using System.IO;
using DistributedTenantClient.Library;
using MySql.Data.MySqlClient;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Sftp.Responses;

namespace DBMigrator.Library
{
    /// <summary>
    /// Keeps one shared SSH client and its tunnel port across Connect calls.
    /// </summary>
    public static class DBConnector
    {
        static string _keyFilePath = "..\\key.txt";
        private static SshClient _ssh;
        private static uint _sshPort;

        /// <summary>
        /// Gets a mysqlconnection
        /// </summary>
        /// <param name="initial">whether the connection should specify a db</param>
        public static MySqlConnection Connect(bool initial)
        {
            // With initial set, no database is named, so the server can be reached before the
            // database exists. The returned connection is open and the caller must dispose it.
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            if (!string.IsNullOrEmpty(Config.dorrivioConfig.SshHost))
            {
                // The tunnel is rebuilt only when missing or dropped; otherwise the existing local
                // port is reused.
                if (_ssh == null || !_ssh.IsConnected)
                {
                    ConnectSsh();
                }
                // Through SSH, MySQL is reached at the local end of the forwarded port.
                builder.Server = "127.0.0.1";
                builder.Port = _sshPort;
            }
            else
            {
                builder.Server = Config.dorrivioConfig.DbHost;
                builder.Port = (uint)Config.dorrivioConfig.DbPort;
            }
            builder.UserID = Config.dorrivioConfig.DbUser;
            builder.Password = Config.dorrivioConfig.DbPass;
            if (!initial)
            {
                builder.Database = Config.dorrivioConfig.DbName;
            }
            // Makes the driver treat BINARY(16) columns as Guid values.
            builder.OldGuids = true;
            MySqlConnection connection = new MySqlConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        public static void ConnectSsh()
        {
            // Any previous client is torn down before a new one replaces it.
            _ssh?.Disconnect();
            _ssh?.Dispose();

            string key = null;
            if (Config.dorrivioConfig.RequiresSshKey)
            {
                // Read relative to the working directory; a missing file throws here.
                key = File.ReadAllText(_keyFilePath);
            }

            // An empty key file falls back to password login, as if no key were required.
            if (!string.IsNullOrEmpty(key))
            {
                // Removes each "Subject:" header up to the end of its line before the key text is
                // parsed.
                Regex r = new Regex("Subject:.*[\r\n]+", RegexOptions.IgnoreCase);
                key = r.Replace(key, string.Empty);
                var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(key));
                // SshPass serves as the key passphrase here, not as a login password.
                var keyFile = new PrivateKeyFile(
                    memoryStream,
                    Config.dorrivioConfig.SshPass);
                var keyAuth = new PrivateKeyAuthenticationMethod(Config.dorrivioConfig.SshUser, new PrivateKeyFile[] { keyFile });
                _ssh = new SshClient(new ConnectionInfo(Config.dorrivioConfig.SshHost, Config.dorrivioConfig.SshUser, keyAuth));
            }
            else
            {
                //Create using password
                _ssh = new SshClient(new Renci.SshNet.PasswordConnectionInfo(Config.dorrivioConfig.SshHost, Config.dorrivioConfig.SshUser, Config.dorrivioConfig.SshPass));
            }

            // Port 0 lets the OS pick a free local port.
            var forwardedPort = new ForwardedPortLocal("127.0.0.1", 0, Config.dorrivioConfig.DbHost, (uint)Config.dorrivioConfig.DbPort);
            // The forward can be added and started only after the client is connected.
            _ssh.Connect();
            _ssh.AddForwardedPort(forwardedPort);
            forwardedPort.Start();

            Type type = typeof(ForwardedPortLocal);
            // The chosen port is read from the listener socket's private field, so this depends on
            // SSH.NET naming it _listener.
            FieldInfo fieldInfo = type.GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance);
            Socket listener = (Socket)fieldInfo.GetValue(forwardedPort);
            _sshPort = (uint)((IPEndPoint)listener.LocalEndPoint).Port;
        }

        /// <summary>
        /// Opens and closes a one-off connection with the given settings. Returns false rather than
        /// throwing on SSH or MySQL failure.
        /// </summary>
        public static bool TestMySql(string mySqlHost, string mySqlUser, string mySqlPass, int mySqlPort, string mySqlDb, string sshHost, string sshUser, string sshPass, bool requiresSshKey)
        {
            SshClient ssh = null;
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            // Both passwords arrive encrypted, and each is decrypted with its host as the first
            // argument.
            mySqlPass = ADBusinessLogic.Library.Crypto.Decrypt2(mySqlHost, mySqlPass);
            sshPass = ADBusinessLogic.Library.Crypto.Decrypt2(sshHost, sshPass);
            if (!string.IsNullOrEmpty(sshHost))
            {
                builder.Server = "127.0.0.1";
                builder.Port = 22;

                string key = null;
                try
                {
                    if (requiresSshKey)
                    {
                        key = File.ReadAllText(_keyFilePath);
                    }

                    if (!string.IsNullOrEmpty(key))
                    {
                        Regex r = new Regex("Subject:.*[\r\n]+", RegexOptions.IgnoreCase);
                        key = r.Replace(key, string.Empty);
                        var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(key));
                        var keyFile = new PrivateKeyFile(
                            memoryStream,
                            sshPass);
                        var keyAuth = new PrivateKeyAuthenticationMethod(sshUser, new PrivateKeyFile[] { keyFile });
                        ssh = new SshClient(new ConnectionInfo(sshHost, sshUser, keyAuth));
                    }
                    else
                    {
                        //Create using password
                        ssh = new SshClient(new Renci.SshNet.PasswordConnectionInfo(sshHost, sshUser, sshPass));
                    }

                    var forwardedPort = new ForwardedPortLocal("127.0.0.1", 0, mySqlHost, (uint)mySqlPort);
                    ssh.Connect();
                    ssh.AddForwardedPort(forwardedPort);
                    forwardedPort.Start();
                    FieldInfo fieldInfo = typeof(ForwardedPortLocal).GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance);
                    Socket listener = (Socket)fieldInfo.GetValue(forwardedPort);
                    builder.Port = (uint)((IPEndPoint)listener.LocalEndPoint).Port;
                }
                catch
                {
                    // Any SSH failure ends the test with false and is not logged.
                    ssh?.Dispose();
                    return false;
                }
            }
            else
            {
                builder.Server = mySqlHost;
                builder.Port = (uint)mySqlPort;
            }
            builder.UserID = mySqlUser;
            builder.Password = mySqlPass;
            builder.OldGuids = true;

            MySqlConnection connection = new MySqlConnection(builder.ToString());
            try
            {
                connection.Open();
            }
            catch (Exception ex)
            {
                Logs.Debug(ex.ToString());
                return false;
            }
            finally
            {
                // Runs on both outcomes, so the test connection is always closed.
                connection.Close();
                ssh?.Dispose();
            }

            return true;
        }
    }
}
