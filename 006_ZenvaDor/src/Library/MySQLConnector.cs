/*
 * Opens MySQL connections from the settings in ConfigWriter.currentConfig and uses them to create
 * the database, its four tables, the regular user and that user's grants. Connect logs in with the
 * regular database credentials and AdminConnect with the admin credentials. When an SSH host is
 * configured, both reach the server through an SSH local port forward; otherwise they connect to
 * the configured host directly. All tunnelling goes through the single static _ssh client, so each
 * new connect call first tears down the tunnel that the previous call left open. CreateUser and
 * GrantUserPermissions can select the database when they connect, so they depend on Initialize
 * having created it. TestConnection turns connection failures into short messages for display.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Renci.SshNet;
using Renci.SshNet.Common;
using static ZenvaDor.Library.ConfigWriter;

namespace ZenvaDor.Library
{
    /// <summary>
    /// All members are static, and the class keeps shared state only in _ssh.
    /// </summary>
    class MySQLConnector
    {
        /// <summary>
        /// Creates the configured database if it is absent, then the user, upload, drive and config
        /// tables. Returns true when every statement ran, and false after logging the first
        /// failure. With admin set, it logs in with the admin credentials against the configured
        /// host and, if that throws, retries against localhost; without admin it uses the regular
        /// user. Each connection is opened with init set, so no database is selected, because the
        /// database may not exist yet.
        /// </summary>
        public static bool Initialize(bool admin)
        {
            MySqlConnection connection = null;
            try
            {
                // attempt to open connection
                if (admin)
                {
                    try
                    {
                        connection = AdminConnect(true, false);
                    }
                    catch
                    {
                        if (connection != null)
                        {
                            connection.Close();
                        }
                        // The localhost retry only differs from the first try when there is no
                        // SSH, because AdminConnect ignores useLocalhost while tunnelling. An
                        // exception from this retry falls through to the outer catch.
                        connection = AdminConnect(true, true);
                    }
                }
                else
                {
                    connection = Connect(true);
                }

                // create database
                string query = "CREATE DATABASE IF NOT EXISTS `" + (ConfigWriter.currentConfig.dorrivioConfig.DbName ?? string.Empty).Replace("`", "``") + "`";
                // The database name is placed inside a backtick-quoted identifier with every
                // backtick doubled, which is how MySQL reads a literal backtick inside such a
                // quote. A null name becomes an empty string.
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.ExecuteNonQuery();

                    // create tables
                    query = @"USE `" + (ConfigWriter.currentConfig.dorrivioConfig.DbName ?? string.Empty).Replace("`", "``") + @"`;CREATE TABLE IF NOT EXISTS `user` (
                            `UserId` int(10) unsigned NOT NULL AUTO_INCREMENT,
                            `Domain` varchar(255) COLLATE utf8_unicode_ci DEFAULT '',
                            `UserDN` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL,
                            `LdapGUID` char(36) COLLATE utf8_unicode_ci DEFAULT NULL,
                            `DisplayName` varchar(100) COLLATE utf8_unicode_ci DEFAULT '',
                            `FirstName` varchar(100) COLLATE utf8_unicode_ci NOT NULL,
                            `LastName` varchar(100) COLLATE utf8_unicode_ci DEFAULT '',
                            `HomeDirectory` text COLLATE utf8_unicode_ci,
                            `Email` varchar(255) COLLATE utf8_unicode_ci DEFAULT '',
                            `Password` varchar(100) COLLATE utf8_unicode_ci DEFAULT '',
                            `SAMAccountName` varchar(100) COLLATE utf8_unicode_ci DEFAULT NULL,
                            `LastUsed` timestamp NOT NULL DEFAULT current_timestamp() ON UPDATE current_timestamp(),
                            PRIMARY KEY (`UserId`),
                            UNIQUE KEY `domain` (`SAMAccountName`,`Domain`),
                            UNIQUE KEY `guid` (`LdapGUID`)
                            ) ENGINE=InnoDB AUTO_INCREMENT=0 DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                    // The batch starts with USE, so the new database stays selected on this
                    // session and the later CREATE TABLE statements, which have no database
                    // prefix, land in it. In user, SAMAccountName plus Domain is unique, and so is
                    // LdapGUID.
                    command.CommandText = query;
                    command.ExecuteNonQuery();

                    // Each upload row is keyed by a 36-character id, and UploadPath is unique, so
                    // two uploads cannot share a path.
                    query = @"CREATE TABLE IF NOT EXISTS `upload` (
                            `UploadId` char(36) COLLATE utf8_unicode_ci NOT NULL,
                            `UploadPath` varchar(255) COLLATE utf8_unicode_ci DEFAULT '',
                            `LdapGuid` char(36) COLLATE utf8_unicode_ci DEFAULT NULL,
                            `ChunkCount` int DEFAULT 1,
                            `TempPath` varchar(255) COLLATE utf8_unicode_ci DEFAULT '', `LastUsed` timestamp NOT NULL DEFAULT current_timestamp() ON UPDATE current_timestamp(),
                            PRIMARY KEY (`UploadId`),
                            UNIQUE KEY `uploadPath` (`UploadPath`)) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                    command.CommandText = query;
                    command.ExecuteNonQuery();

                    // The index over DrivePath and DriveName is not unique, so duplicate drives
                    // are accepted.
                    query = @"CREATE TABLE IF NOT EXISTS `drive` (
                            `DriveId` int(10) unsigned NOT NULL AUTO_INCREMENT,
                            `DriveName` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL,
                            `DrivePath` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL,
                            PRIMARY KEY (`DriveId`),
                            KEY `drive` (`DrivePath`,`DriveName`)
                            ) ENGINE=InnoDB AUTO_INCREMENT=4 DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                    command.CommandText = query;
                    command.ExecuteNonQuery();

                    // Id has no AUTO_INCREMENT, so every insert must supply it. LdapUser and
                    // LdapPass are NOT NULL.
                    query = @"CREATE TABLE IF NOT EXISTS `config` (
                            `Id` int unsigned NOT NULL,
                            `LdapDomain` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL,
                            `LdapPort` int unsigned,
                            `LdapPath` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL,
                            `LdapUser` varchar(255) COLLATE utf8_unicode_ci NOT NULL,
                            `LdapPass` varchar(255) COLLATE utf8_unicode_ci NOT NULL,
                            PRIMARY KEY (`Id`),
                            KEY `ldap` (`LdapDomain`, `LdapPort`, `LdapPath`)
                            ) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                    command.CommandText = query;
                    command.ExecuteNonQuery();

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Tables created before a failure are kept, and IF NOT EXISTS lets a later rerun
                // pick up where this one stopped.
                Log.Write(ex.ToString());
                return false;
            }
            finally
            {
                // The connection is still null when both connect attempts threw, so there is
                // nothing to close.
                if (connection != null)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// The SSH client behind the most recent tunnelled connection. It stays connected, with its
        /// forwarded port, after the connect method returns, so the returned MySqlConnection can
        /// keep using the tunnel. Any later Connect or AdminConnect call disconnects it, which also
        /// cuts off a connection opened through it earlier.
        /// </summary>
        private static SshClient _ssh;

        /// <summary>
        /// Open a database connection
        /// </summary>
        /// <param name="init">- tell the connection to not specify a database</param>
        /// <returns>The database connetion to use</returns>
        public static MySqlConnection Connect(bool init)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();

            if (!string.IsNullOrEmpty(currentConfig.dorrivioConfig.SshHost))
            {
                // Drops the tunnel left by the previous call before building a new one.
                if (_ssh != null)
                {
                    _ssh.Disconnect();
                    _ssh.Dispose();
                    _ssh = null;
                }

                // establish SSH Connection
                builder.Server = "127.0.0.1";
                builder.UserID = currentConfig.dorrivioConfig.DbUser;
                builder.Password = currentConfig.dorrivioConfig.DbPass;

                if (!init)
                {
                    builder.Database = currentConfig.dorrivioConfig.DbName;
                }

                // The key comes from currentConfig itself, not from dorrivioConfig; an empty or
                // null key selects password login.
                string key = currentConfig.sshKey;

                ForwardedPortLocal F;

                if (!string.IsNullOrEmpty(key))
                {
                    // Removes any text from "Subject:" (in any case) to the end of its line,
                    // together with the line breaks that follow, before the key is parsed.
                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("Subject:.*[\r\n]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    key = regex.Replace(key, string.Empty);

                    // In this branch SshPass is the key's passphrase; in the password branch it is
                    // the login password.
                    PrivateKeyFile keyfile = new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(key)), currentConfig.dorrivioConfig.SshPass);
                    PrivateKeyAuthenticationMethod keyAuth = new PrivateKeyAuthenticationMethod(currentConfig.dorrivioConfig.SshUser, new PrivateKeyFile[] { keyfile });
                    _ssh = new SshClient(new ConnectionInfo(currentConfig.dorrivioConfig.SshHost, currentConfig.dorrivioConfig.SshUser, keyAuth));
                }
                else
                {
                    _ssh = new SshClient(new PasswordConnectionInfo(currentConfig.dorrivioConfig.SshHost, currentConfig.dorrivioConfig.SshUser, currentConfig.dorrivioConfig.SshPass));
                }
                // Local port 0 lets the operating system choose a free port on 127.0.0.1. The real
                // port is read back after Start.
                F = new ForwardedPortLocal(
                    "127.0.0.1",
                    0,
                    currentConfig.dorrivioConfig.DbHost,
                    (uint)currentConfig.dorrivioConfig.DbPort
                );

                // The SSH handshake is limited to 3 seconds. On failure the client is disposed and
                // cleared, so _ssh never holds a half-built client, and the original exception is
                // rethrown for TestConnection to classify.
                try
                {
                    //connect to SSH
                    _ssh.ConnectionInfo.Timeout = TimeSpan.FromSeconds(3);
                    _ssh.Connect();
                }
                catch (Exception ex)
                {
                    _ssh.Disconnect();
                    _ssh.Dispose();
                    _ssh = null;
                    throw;
                }

                // Covers a Connect call that returned without throwing but left the client
                // disconnected.
                if (!_ssh.IsConnected)
                {
                    _ssh.Dispose();
                    _ssh = null;
                    throw (new Exception("SSH connection failed."));
                }

                // The port is attached to the connected client first; Start then binds the local
                // listener.
                _ssh.AddForwardedPort(F);

                F.Start();

                System.Net.Sockets.Socket s = (System.Net.Sockets.Socket)F.GetType().GetField("_listener", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(F);

                builder.Port = (uint)((System.Net.IPEndPoint)s.LocalEndPoint).Port;
            }
            else
            {
                // Direct connection with no tunnel; _ssh stays null in this branch.
                builder.Server = currentConfig.dorrivioConfig.DbHost;
                builder.UserID = currentConfig.dorrivioConfig.DbUser;
                builder.Password = currentConfig.dorrivioConfig.DbPass;
                builder.Port = (uint)currentConfig.dorrivioConfig.DbPort;

                if (!init)
                {
                    builder.Database = currentConfig.dorrivioConfig.DbName;
                }
            }

            MySqlConnection connection = new MySqlConnection(builder.ToString());

            try
            {
                // If the open fails, any tunnel built above is torn down before the exception is
                // rethrown, so a failed call leaves no SSH session behind.
                connection.Open();
            }
            catch (Exception ex)
            {
                if (_ssh != null)
                {
                    _ssh.Disconnect();
                    _ssh.Dispose();
                    _ssh = null;
                }

                throw;
            }
            return connection;
        }

        /// <summary>
        /// Follows the same tunnel-or-direct flow as Connect but logs in with adminConfig's
        /// credentials. useLocalhost only matters without SSH, where it replaces DbHost with
        /// localhost and keeps DbPort. The far end of a tunnel is always DbHost. The tunnel branch
        /// never selects a database, whatever init is; only the direct branch honours init.
        /// </summary>
        public static MySqlConnection AdminConnect(bool init, bool useLocalhost)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();

            if (!string.IsNullOrEmpty(currentConfig.dorrivioConfig.SshHost))
            {
                if (_ssh != null)
                {
                    _ssh.Disconnect();
                    _ssh.Dispose();
                    _ssh = null;
                }

                // establish SSH Connection
                builder.Server = "127.0.0.1";
                builder.UserID = currentConfig.adminConfig.adminUser;
                builder.Password = currentConfig.adminConfig.adminPass;
                // The local bound port of the forward below is picked by the OS; builder.Port is
                // set from it once the forward has started.

                string key = currentConfig.sshKey;

                ForwardedPortLocal F;

                // Key parsing and SSH login use the same dorrivioConfig SSH settings as Connect;
                // only the MySQL credentials differ.
                if (!string.IsNullOrEmpty(key))
                {
                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("Subject:.*[\r\n]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    key = regex.Replace(key, string.Empty);

                    PrivateKeyFile keyfile = new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(key)), currentConfig.dorrivioConfig.SshPass);
                    PrivateKeyAuthenticationMethod keyAuth = new PrivateKeyAuthenticationMethod(currentConfig.dorrivioConfig.SshUser, new PrivateKeyFile[] { keyfile });
                    _ssh = new SshClient(new ConnectionInfo(currentConfig.dorrivioConfig.SshHost, currentConfig.dorrivioConfig.SshUser, keyAuth));
                }
                else
                {
                    _ssh = new SshClient(new PasswordConnectionInfo(currentConfig.dorrivioConfig.SshHost, currentConfig.dorrivioConfig.SshUser, currentConfig.dorrivioConfig.SshPass));
                }
                F = new ForwardedPortLocal(
                    "127.0.0.1",
                    0,
                    currentConfig.dorrivioConfig.DbHost,
                    (uint)currentConfig.dorrivioConfig.DbPort
                );

                try
                {
                    //connect to SSH
                    _ssh.ConnectionInfo.Timeout = TimeSpan.FromSeconds(3);
                    _ssh.Connect();
                }
                catch
                {
                    _ssh.Disconnect();
                    _ssh.Dispose();
                    _ssh = null;
                    throw;
                }

                if (!_ssh.IsConnected)
                {
                    _ssh.Dispose();
                    _ssh = null;
                    throw (new Exception("SSH connection failed."));
                }

                _ssh.AddForwardedPort(F);

                F.Start();

                System.Net.Sockets.Socket s = (System.Net.Sockets.Socket)F.GetType().GetField("_listener", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(F);

                builder.Port = (uint)((System.Net.IPEndPoint)s.LocalEndPoint).Port;
            }
            else
            {
                // localhost is the fallback that Initialize, CreateUser and GrantUserPermissions
                // try after the configured host throws.
                if (useLocalhost)
                {
                    builder.Server = "localhost";
                }
                else
                {
                    builder.Server = currentConfig.dorrivioConfig.DbHost;
                }
                builder.UserID = currentConfig.adminConfig.adminUser;
                builder.Password = currentConfig.adminConfig.adminPass;
                builder.Port = (uint)currentConfig.dorrivioConfig.DbPort;

                if (!init)
                {
                    builder.Database = currentConfig.dorrivioConfig.DbName;
                }
            }

            MySqlConnection connection = new MySqlConnection(builder.ToString());

            try
            {
                // Same cleanup as in Connect: an open failure clears any tunnel before the
                // exception is rethrown.
                connection.Open();
            }
            catch
            {
                if (_ssh != null)
                {
                    _ssh.Disconnect();
                    _ssh.Dispose();
                    _ssh = null;
                }

                throw;
            }

            return connection;
        }

        /// <summary>
        /// Opens the chosen login with init set and maps the outcome to a message. A MySqlException
        /// reporting access denied becomes a credentials message. An SSH timeout becomes an SSH
        /// failure. SSH authentication errors and InvalidOperationException become an SSH
        /// credentials message. Anything else is logged and reported as a generic MySQL failure.
        /// The connection is only opened and then closed, but a successful tunnel stays in _ssh.
        /// </summary>
        public static async Task<string> TestConnection(bool admin, bool useLocalhost)
        {
            MySqlConnection con = null;

            try
            {

                if (admin)
                {
                    con = AdminConnect(true, useLocalhost);
                }
                else
                {
                    con = Connect(true);
                }

                return "connection successful";
            }
            catch (MySqlException ex)
            {
                // Access denial is recognised from the server's message text, not from an error
                // code.
                if (ex.Message.Contains("Access denied for user"))
                {
                    return "Username or password incorrect";
                }
                else
                {
                    Log.Write(ex.ToString());
                    return "MySQL Connection failed";
                }
            }
            catch (SshOperationTimeoutException ex)
            {
                return "SSH Connection failed.";
            }
            catch (SshAuthenticationException ex)
            {
                return "SSH Username or password incorrect";
            }
            catch (InvalidOperationException ex)
            {
                return "SSH Username or password incorrect";
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return "MySQL Connection failed";
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Creates DbUser for any host ('%') with DbPass, if the account does not already exist. It
        /// connects as admin to the configured host first and falls back to localhost. Returns true
        /// on success, or false after logging a failed statement. Because of IF NOT EXISTS, an
        /// existing account keeps its current password.
        /// </summary>
        public static bool CreateUser()
        {
            bool result = false;

            MySqlConnection connection = null;

            try
            {
                connection = AdminConnect(false, false);
            }
            catch
            {
                // If this fallback also throws, the exception leaves the method; only failures of
                // the statement itself are caught below.
                connection = AdminConnect(false, true);
            }

            try
            {
                // EscapeString escapes the quote and backslash characters, so each value stays
                // inside its single-quoted literal. Null settings become empty strings.
                string query = @"CREATE USER IF NOT EXISTS '" + MySqlHelper.EscapeString(currentConfig.dorrivioConfig.DbUser ?? string.Empty) + @"'@'%' IDENTIFIED BY '" + MySqlHelper.EscapeString(currentConfig.dorrivioConfig.DbPass ?? string.Empty) + @"'";
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                }

                result = true;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Grants all privileges on every object in the configured database to the account that
        /// CreateUser creates. Uses the same connect fallback, return value and logging as
        /// CreateUser.
        /// </summary>
        public static bool GrantUserPermissions()
        {
            bool result = false;

            

            MySqlConnection connection = null;

            try
            {
                connection = AdminConnect(false, false);
            }
            catch
            {
                connection = AdminConnect(false, true);
            }

            try
            {
                // The database name doubles its backticks for the identifier quote, and the user
                // name is escaped for the string literal.
                string query = @"GRANT ALL PRIVILEGES ON `" + (currentConfig.dorrivioConfig.DbName ?? string.Empty).Replace("`", "``") + @"`.* TO '" + MySqlHelper.EscapeString(currentConfig.dorrivioConfig.DbUser ?? string.Empty) + @"'@'%'";
                using (MySqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                }

                result = true;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return result;
        }
    }
}
