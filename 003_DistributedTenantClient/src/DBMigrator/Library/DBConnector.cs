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
            MySqlConnectionStringBuilder strbld = new MySqlConnectionStringBuilder();
            if (!string.IsNullOrEmpty(Config.dorrivioConfig.SshHost))
            {
                // The tunnel is rebuilt only when missing or dropped; otherwise the existing local
                // port is reused.
                if (_ssh == null || !_ssh.IsConnected)
                {
                    ConnectSsh();
                }
                // Through SSH, MySQL is reached at the local end of the forwarded port.
                strbld.Server = "127.0.0.1";
                strbld.Port = _sshPort;
            }
            else
            {
                strbld.Server = Config.dorrivioConfig.DbHost;
                strbld.Port = (uint)Config.dorrivioConfig.DbPort;
            }
            strbld.UserID = Config.dorrivioConfig.DbUser;
            strbld.Password = Config.dorrivioConfig.DbPass;
            if (!initial)
            {
                strbld.Database = Config.dorrivioConfig.DbName;
            }
            // Makes the driver treat BINARY(16) columns as Guid values.
            strbld.OldGuids = true;
            MySqlConnection mConnection = new MySqlConnection(strbld.ToString());
            mConnection.Open();
            return mConnection;
        }

        public static void ConnectSsh()
        {
            // Any previous client is torn down before a new one replaces it.
            _ssh?.Disconnect();
            _ssh?.Dispose();

            string _key = null;
            if (Config.dorrivioConfig.RequiresSshKey)
            {
                // Read relative to the working directory; a missing file throws here.
                _key = File.ReadAllText(_keyFilePath);
            }

            // An empty key file falls back to password login, as if no key were required.
            if (!string.IsNullOrEmpty(_key))
            {
                // Removes each "Subject:" header up to the end of its line before the key text is
                // parsed.
                Regex r = new Regex("Subject:.*[\r\n]+", RegexOptions.IgnoreCase);
                _key = r.Replace(_key, string.Empty);
                var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(_key));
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
            var portFwld = new ForwardedPortLocal("127.0.0.1", 0, Config.dorrivioConfig.DbHost, (uint)Config.dorrivioConfig.DbPort);
            // The forward can be added and started only after the client is connected.
            _ssh.Connect();
            _ssh.AddForwardedPort(portFwld);
            portFwld.Start();

            Type type = typeof(ForwardedPortLocal);
            // The chosen port is read from the listener socket's private field, so this depends on
            // SSH.NET naming it _listener.
            FieldInfo fieldInfo = type.GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance);
            Socket listener = (Socket)fieldInfo.GetValue(portFwld);
            _sshPort = (uint)((IPEndPoint)listener.LocalEndPoint).Port;
        }

        /// <summary>
        /// Opens and closes a one-off connection with the given settings. Returns false rather than
        /// throwing on SSH or MySQL failure.
        /// </summary>
        public static bool TestMySql(string mySqlHost, string mySqlUser, string mySqlPass, int mySqlPort, string mySqlDb, string sshHost, string sshUser, string sshPass, bool requiresSshKey)
        {
            SshClient ssh = null;
            MySqlConnectionStringBuilder strbld = new MySqlConnectionStringBuilder();
            // Both passwords arrive encrypted, and each is decrypted with its host as the first
            // argument.
            mySqlPass = ADBusinessLogic.Library.Crypto.Decrypt2(mySqlHost, mySqlPass);
            sshPass = ADBusinessLogic.Library.Crypto.Decrypt2(sshHost, sshPass);
            if (!string.IsNullOrEmpty(sshHost))
            {
                strbld.Server = "127.0.0.1";
                strbld.Port = 22;

                string _key = null;
                try
                {
                    if (requiresSshKey)
                    {
                        _key = File.ReadAllText(_keyFilePath);
                    }

                    if (!string.IsNullOrEmpty(_key))
                    {
                        Regex r = new Regex("Subject:.*[\r\n]+", RegexOptions.IgnoreCase);
                        _key = r.Replace(_key, string.Empty);
                        var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(_key));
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

                    var portFwld = new ForwardedPortLocal("127.0.0.1", 0, mySqlHost, (uint)mySqlPort);
                    ssh.Connect();
                    ssh.AddForwardedPort(portFwld);
                    portFwld.Start();
                    FieldInfo fieldInfo = typeof(ForwardedPortLocal).GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance);
                    Socket listener = (Socket)fieldInfo.GetValue(portFwld);
                    strbld.Port = (uint)((IPEndPoint)listener.LocalEndPoint).Port;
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
                strbld.Server = mySqlHost;
                strbld.Port = (uint)mySqlPort;
            }
            strbld.UserID = mySqlUser;
            strbld.Password = mySqlPass;
            strbld.OldGuids = true;

            MySqlConnection mConnection = new MySqlConnection(strbld.ToString());
            try
            {
                mConnection.Open();
            }
            catch (Exception ex)
            {
                Logs.Debug(ex.ToString());
                return false;
            }
            finally
            {
                // Runs on both outcomes, so the test connection is always closed.
                mConnection.Close();
                ssh?.Dispose();
            }

            return true;
        }
    }
}
