/*
 * Provides MySQL access for the RPC server: opening connections (directly or through an SSH local
 * port forward), checking candidate connection settings, creating the schema, and reading and
 * writing user and upload rows. Every data method follows one pattern. It calls Connect(false),
 * builds SQL by concatenating values passed through MySqlHelper.EscapeString, runs it, logs any
 * exception at Debug level and closes the connection in finally. Connect itself sits outside those
 * try blocks, so a failed connection reaches the caller as the "412:" exception and is not
 * swallowed. The SSH client and its forwarded local port are shared static state, reused by later
 * Connect calls while the session stays connected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using Renci.SshNet;

namespace RPCServer.Library
{
    /// <summary>
    /// Holds no per-call state apart from the shared SSH tunnel fields below; every public method
    /// opens its own MySqlConnection and closes it before returning.
    /// </summary>
    public static class DBConnector
    {
        /// <summary>
        /// Key file read when an SSH key is required, resolved once per process from the Program
        /// Files (x86) folder and Configs.serviceName; both ConnectSsh and TestMySql read this same
        /// file.
        /// </summary>
        private static readonly string _keyFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) +
            "\\CyvoTro ADConnector\\services\\" + Configs.serviceName + "\\key.txt";
        /// <summary>
        /// Long-lived tunnel used by Connect; rebuilt by ConnectSsh whenever it is null or no
        /// longer connected.
        /// </summary>
        private static SshClient _ssh;
        /// <summary>
        /// Local port chosen by the OS for the current tunnel; only meaningful after ConnectSsh has
        /// run.
        /// </summary>
        private static uint _sshPort;
        /// <summary>
        /// Set after a failed open and cleared after a successful one, so a run of consecutive
        /// failures is logged only once.
        /// </summary>
        private static bool _reported = false;

        /// <summary>
        /// Pass initial = true only when the database may not exist yet (Initialize): the builder
        /// then leaves Database unset and the login succeeds against the bare server.
        /// </summary>
        public static MySqlConnection Connect(bool initial)
        {
            MySqlConnectionStringBuilder mySqlString = new MySqlConnectionStringBuilder();

            // A non-empty SSH host switches to tunnel mode: MySQL is reached at the loopback end
            // of the forwarded port rather than at dbHost directly.
            if (!string.IsNullOrEmpty(Configs.dorrivioConfig.sshHost))
            {
                // A dropped session is rebuilt here, and the rebuild picks a new local port, so
                // _sshPort has to be read after this call.
                if (_ssh == null || !_ssh.IsConnected)
                {
                    ConnectSsh();
                }
                mySqlString.Server = "127.0.0.1";
                mySqlString.Port = _sshPort;
            }
            else
            {
                mySqlString.Server = Configs.dorrivioConfig.dbHost;
                mySqlString.Port = (uint)Configs.dorrivioConfig.dbPort;
            }

            mySqlString.UserID = Configs.dorrivioConfig.dbUser;
            mySqlString.Password = Configs.dorrivioConfig.dbPass;
            if (!initial) mySqlString.Database = Configs.dorrivioConfig.dbName;
            // OldGuids makes Connector/NET leave CHAR(36) columns such as LdapGUID as plain
            // strings, which the GetString calls further down depend on.
            mySqlString.OldGuids = true;

            MySqlConnection conn = new MySqlConnection(mySqlString.ToString());

            try
            {
                conn.Open();
                _reported = false;
            }
            catch (Exception)
            {
                // Only the first failure after a success is logged; each failure still throws, so
                // callers always see it.
                if (!_reported)
                {
                    string log = "Unable to make MySQL connection.";
                    Configs.logger.Error(log);
                }
                _reported = true;
                // The "412:" prefix is part of the message that propagates to callers of every
                // data method, because their Connect call is outside their try.
                throw new Exception("412:Unable to make MySQL connection.");
            }

            return conn;
        }

        /// <summary>
        /// Tears down any previous session before building a new one, so calling it while a tunnel
        /// is live replaces that tunnel.
        /// </summary>
        public static void ConnectSsh()
        {
            _ssh?.Disconnect();
            _ssh?.Dispose();
            string sshKey = null;

            // When no key is required sshKey stays null and the password branch below is taken; an
            // empty key file also falls through to password authentication.
            if (Configs.dorrivioConfig.requiresSshKey)
            {
                sshKey = File.ReadAllText(_keyFilePath);
            }

            if (!string.IsNullOrEmpty(sshKey))
            {
                // remove Subject in PPK (if any)
                Regex rx = new Regex("Subject:.*[\r\n]+", RegexOptions.IgnoreCase);
                // Every "Subject:" line is removed before parsing; the remaining text is handed to
                // SSH.NET, with sshPass used as the key passphrase.
                sshKey = rx.Replace(sshKey, string.Empty);
                PrivateKeyFile key = new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(sshKey)), Configs.dorrivioConfig.sshPass);
                PrivateKeyAuthenticationMethod keyAuth = new PrivateKeyAuthenticationMethod(Configs.dorrivioConfig.sshUser, key);
                _ssh = new SshClient(new Renci.SshNet.ConnectionInfo(Configs.dorrivioConfig.sshHost, Configs.dorrivioConfig.sshUser, keyAuth));
            }
            else
            {
                _ssh = new SshClient(new PasswordConnectionInfo(Configs.dorrivioConfig.sshHost, Configs.dorrivioConfig.sshUser,  Configs.dorrivioConfig.sshPass));
            }

            // Bound port 0 lets the OS pick a free local port, which forwards to dbHost:dbPort on
            // the far side of the SSH session.
            ForwardedPortLocal port = new ForwardedPortLocal("127.0.0.1", 0, Configs.dorrivioConfig.dbHost, (uint)Configs.dorrivioConfig.dbPort);
            // The session must be connected before the port is added and started; starting a
            // forward on an unconnected client fails.
            _ssh.Connect();
            _ssh.AddForwardedPort(port);
            port.Start();
            // The OS-assigned port is read from the forwarder's private "_listener" socket by
            // reflection. If SSH.NET renames that field, GetField returns null and this line
            // throws a NullReferenceException.
            var socket = (System.Net.Sockets.Socket)typeof(ForwardedPortLocal).GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(port);
            _sshPort = (uint)((System.Net.IPEndPoint)(socket.LocalEndPoint)).Port;
        }

        /// <summary>
        /// Checks candidate settings without touching the shared tunnel. It builds its own SSH
        /// client and forward, tries one MySQL login with no database selected, and returns false
        /// on any failure.
        /// </summary>
        public static bool TestMySql(string mySqlHost, string mySqlUser, string mySqlPass, int mySqlPort, string mySqlDb, string sshHost, string sshUser, string sshPass, bool requiresSshKey)
        {
            MySqlConnectionStringBuilder mySqlString = new MySqlConnectionStringBuilder();
            SshClient ssh = null;
            ForwardedPortLocal port = null;
            // Both passwords arrive encrypted and are decrypted with their host string passed as
            // the first argument, so the host supplied here must match the one used when the value
            // was encrypted.
            mySqlPass = Crypto.Decrypt2(mySqlHost, mySqlPass);
            sshPass = Crypto.Decrypt2(sshHost, sshPass);

            if (!string.IsNullOrEmpty(sshHost))
            {
                mySqlString.Server = "127.0.0.1";
                string sshKey = null;

                // Any SSH failure (key file, key parsing, authentication, forwarding) is caught
                // here and reported as false without logging, unlike the MySQL failure below.
                try
                {
                    if (requiresSshKey)
                    {
                        sshKey = File.ReadAllText(_keyFilePath);
                    }

                    if (!string.IsNullOrEmpty(sshKey))
                    {
                        // remove Subject in PPK (if any)
                        Regex rx = new Regex("Subject:.*[\r\n]+", RegexOptions.IgnoreCase);
                        sshKey = rx.Replace(sshKey, string.Empty);
                        PrivateKeyFile key = new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(sshKey)), sshPass);
                        PrivateKeyAuthenticationMethod keyAuth = new PrivateKeyAuthenticationMethod(sshUser, key);
                        ssh = new SshClient(new Renci.SshNet.ConnectionInfo(sshHost, sshUser, keyAuth));
                    }
                    else
                    {
                        ssh = new SshClient(new PasswordConnectionInfo(sshHost, sshUser, sshPass));
                    }

                    // Same port-0 forward as ConnectSsh, but local to this call and disposed
                    // before returning.
                    port = new ForwardedPortLocal("127.0.0.1", 0, mySqlHost, (uint)mySqlPort);
                    ssh.Connect();
                    ssh.AddForwardedPort(port);
                    port.Start();
                    var socket = (System.Net.Sockets.Socket)typeof(ForwardedPortLocal).GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(port);
                    mySqlString.Port = (uint)((System.Net.IPEndPoint)(socket.LocalEndPoint)).Port;
                }
                catch
                {
                    ssh?.Dispose();
                    port?.Dispose();
                    return false;
                }
            }
            else
            {
                mySqlString.Server = mySqlHost;
                mySqlString.Port = (uint)mySqlPort;
            }

            mySqlString.UserID = mySqlUser;
            mySqlString.Password = mySqlPass;
            mySqlString.OldGuids = true;
            MySqlConnection conn = new MySqlConnection(mySqlString.ToString());

            // The finally runs on both outcomes, so the test connection and the temporary tunnel
            // are released even when true is returned.
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                return false;
            }
            finally
            {
                conn.Close();
                ssh?.Dispose();
                port?.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Creates the database and its four tables idempotently with IF NOT EXISTS. Any failure,
        /// including the "412:" exception from Connect, is logged and returned as false.
        /// </summary>
        public static bool Initialize()
        {
            try
            {
                // Connects without a database because the database is created by the first
                // statement below.
                MySqlConnection conn = Connect(true);
                // dbName goes into backticks without escaping, so a name containing a backtick
                // would break the statement.
                string sql = $"CREATE DATABASE IF NOT EXISTS `{Configs.dorrivioConfig.dbName}`";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    // USE and CREATE TABLE run as one multi-statement command; USE switches this
                    // connection's default database, which the later unqualified table names rely
                    // on.
                    sql = $"USE `{Configs.dorrivioConfig.dbName}`;" +
                        "CREATE TABLE IF NOT EXISTS `user` (`UserId` int(10) unsigned NOT NULL AUTO_INCREMENT," +
                        "`Domain` varchar(255) COLLATE utf8_unicode_ci DEFAULT ''," +
                        "`UserDN` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL," +
                        "`LdapGUID` char(36) COLLATE utf8_unicode_ci DEFAULT NULL," +
                        "`DisplayName` varchar(100) COLLATE utf8_unicode_ci DEFAULT ''," +
                        "`FirstName` varchar(100) COLLATE utf8_unicode_ci NOT NULL," +
                        "`LastName` varchar(100) COLLATE utf8_unicode_ci DEFAULT ''," +
                        "`HomeDirectory` text COLLATE utf8_unicode_ci," +
                        "`Email` varchar(255) COLLATE utf8_unicode_ci DEFAULT ''," +
                        "`Password` varchar(100) COLLATE utf8_unicode_ci DEFAULT ''," +
                        "`SAMAccountName` varchar(100) COLLATE utf8_unicode_ci DEFAULT NULL," +
                        @"`Token` int DEFAULT 0,PRIMARY KEY (`UserId`),
                            UNIQUE KEY `domain` (`SAMAccountName`,`Domain`),
                            UNIQUE KEY `guid` (`LdapGUID`)
                            ) ENGINE=InnoDB AUTO_INCREMENT=0 DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";

                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    // ChunkCount starts at 1, matching StartUpload, and LastUsed is refreshed by
                    // MySQL on every update that changes the row; ClearOldUploads depends on that
                    // timestamp.
                    sql = "CREATE TABLE IF NOT EXISTS `upload` (`UploadId` char(36) COLLATE utf8_unicode_ci NOT NULL," +
                        "`UploadPath` varchar(255) COLLATE utf8_unicode_ci DEFAULT ''," +
                        "`LdapGuid` char(36) COLLATE utf8_unicode_ci DEFAULT NULL," +
                        "`ChunkCount` int DEFAULT 1," +
                        "`TempPath` varchar(255) COLLATE utf8_unicode_ci DEFAULT '', " +
                        "`LastUsed` timestamp NOT NULL DEFAULT current_timestamp() ON UPDATE current_timestamp()," +
                        "PRIMARY KEY (`UploadId`), " +
                        "UNIQUE KEY `uploadPath` (`UploadPath`)) " +
                        "ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";

                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    sql = "CREATE TABLE IF NOT EXISTS `drive` (`DriveId` int(10) unsigned NOT NULL AUTO_INCREMENT," +
                        "`DriveName` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL," +
                        "`DrivePath` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL," +
                        "PRIMARY KEY (`DriveId`)," +
                        "KEY `drive` (`DrivePath`,`DriveName`)) " +
                        "ENGINE=InnoDB AUTO_INCREMENT=4 DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";

                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    sql = "CREATE TABLE IF NOT EXISTS `dorrivioConfig` (" +
                        "`Id` int unsigned NOT NULL," +
                        "`LdapDomain` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL," +
                        "`LdapPort` int unsigned," +
                        "`LdapPath` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL," +
                        "`LdapUser` varchar(255) COLLATE utf8_unicode_ci NOT NULL," +
                        "`LdapPass` varchar(255) COLLATE utf8_unicode_ci NOT NULL," +
                        "PRIMARY KEY (`Id`)," +
                        "KEY `ldap` (`LdapDomain`, `LdapPort`, `LdapPath`)) " +
                        "ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";

                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    // ExecuteScalar returns null when SHOW INDEX yields no rows, so the DROP runs
                    // only when the index is present and repeated runs do not fail.
                    sql = "SHOW INDEX FROM `user` WHERE KEY_NAME = 'domain'";
                    cmd.CommandText = sql;
                    if (cmd.ExecuteScalar() != null)
                    {
                        // Removes the unique (SAMAccountName, Domain) key declared in the CREATE
                        // TABLE above. After Initialize the user table keeps only the unique key
                        // on LdapGUID, so duplicate account names across rows are accepted.
                        sql = "DROP INDEX `domain` ON `user`";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }

                }
                return true;
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// userInfo["objectguid"] is read before the try, so a missing key throws
        /// KeyNotFoundException to the caller instead of returning false.
        /// </summary>
        public static bool UserExists(Dictionary<string, string> userInfo)
        {
            string ldapGuid = MySqlHelper.EscapeString(userInfo["objectguid"]);

            MySqlConnection conn = Connect(false);

            try
            {
                string sql = "SELECT * FROM `user` WHERE `LdapGUID` = '" + ldapGuid + "'";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // SELECT * makes ExecuteScalar return the first column of the first row, which
                    // is UserId. No row gives null, and Convert.ToInt32(null) is 0, so an absent
                    // user yields false. An existing user has an auto-increment id of at least 1,
                    // which yields true.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0) return true;
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }

            return false;
        }

        /// <summary>
        /// Matches on SAMAccountName alone; a null name is turned into an empty string, which
        /// matches rows whose SAMAccountName is empty.
        /// </summary>
        public static bool UserExists(string userName)
        {
            MySqlConnection conn = Connect(false);

            try
            {
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM `user` WHERE `user`.`SAMAccountName` = '" + MySqlHelper.EscapeString(userName ?? string.Empty) + "'";
                    // Same first-column trick as the GUID variant: any matching row returns its
                    // UserId, and that id is greater than zero.
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }

            return false;
        }

        /// <summary>
        /// Inserts a new user row; UserId and Token take their column defaults. A duplicate
        /// LdapGUID violates the unique guid key, and that error is only logged, so callers cannot
        /// tell the insert failed.
        /// </summary>
        public static void AddUserInfo(Dictionary<string, string> userInfo, string pw)
        {
            string userDN = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "distinguishedname"));
            // The domain is derived from the DN after escaping, so Helper.GetDomain sees the
            // escaped text.
            string domain = MySqlHelper.EscapeString(Helper.GetDomain(userDN));
            string ldapGuid = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "objectguid"));
            string displayName = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "displayname"));
            string firstName = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "givenname"));
            string lastName = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "sn"));
            string homeDirectory = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "homedirectory"));
            string email = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "mail"));
            // The password is stored encrypted, keyed by the tenant id; SetPassword and
            // UpdateUserInfo use the same call, so all three produce values readable the same way.
            string password = MySqlHelper.EscapeString(Crypto.Encrypt2(Configs.rpcConfig.tenantId.ToString(), pw));
            string samAccountName = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "samaccountname"));
            MySqlConnection conn = Connect(false);

            try
            {
                string sql = "INSERT INTO `user` (`Domain`, `UserDN`, `LdapGuid`, `DisplayName`, `FirstName`, `LastName`, `HomeDirectory`, `Email`, `Password`, `SAMAccountName`) VALUES " +
                    "('" + domain + "', '" + userDN + "', '" + ldapGuid + "', '" + displayName + "', '" + firstName + "', '" + lastName +
                    "', '" + homeDirectory + "', '" + email + "', '" + password + "', '" + samAccountName + "')";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Overwrites every stored field except LdapGUID, which is the match key. If no row has
        /// that GUID, nothing changes and no error is raised.
        /// </summary>
        public static void UpdateUserInfo(Dictionary<string, string> userInfo, string pw)
        {
            string userDN = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "distinguishedname"));
            string domain = MySqlHelper.EscapeString(Helper.GetDomain(userDN));
            string ldapGuid = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "objectguid"));
            string displayName = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "displayname"));
            string firstName = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "givenname"));
            string lastName = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "sn"));
            string homeDirectory = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "homedirectory"));
            string email = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "mail"));
            string password = MySqlHelper.EscapeString(Crypto.Encrypt2(Configs.rpcConfig.tenantId.ToString(), pw));
            string samAccountName = MySqlHelper.EscapeString(Helper.GetValueFromDict(userInfo, "samaccountname"));
            MySqlConnection conn = Connect(false);

            try
            {
                string sql = "UPDATE `user` SET `Domain` = '" + domain + "', `UserDN` = '" + userDN + "', `DisplayName` = '" + displayName +
                    "', `FirstName` = '" + firstName + "', `LastName` = '" + lastName + "', `HomeDirectory` = '" + homeDirectory +
                    "', `Email` = '" + email + "', `Password` = '" + password + "', `SAMAccountName` = '" + samAccountName + "' WHERE `LdapGUID` = '" + ldapGuid + "'";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Returns one column of the user row as a string. It returns an empty string when there is
        /// no matching row, when the column name is unknown, or when the value is NULL, because the
        /// GetString exception is caught with prop still empty.
        /// </summary>
        public static string GetProperty(string ldapGuid, string property)
        {
            string prop = string.Empty;
            MySqlConnection conn = Connect(false);

            try
            {
                // The column name is escaped and its backticks are doubled, so it stays a single
                // quoted identifier, e.g. Email becomes `Email`.
                string sql = "SELECT `" + MySqlHelper.EscapeString(property).Replace("`", "``") + "` FROM `user`" +
                    "WHERE LdapGuid = '" + MySqlHelper.EscapeString(ldapGuid) + "'";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;

                    MySqlDataReader reader = cmd.ExecuteReader();

                    // If several rows matched, the value from the last one read would be returned.
                    while (reader.Read())
                    {
                        prop = reader.GetString(0);
                    }

                    reader.Dispose();
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }

            return prop;
        }

        /// <summary>
        /// Encrypts with the tenant id the same way AddUserInfo does, then updates only the
        /// Password column; an unknown GUID updates nothing.
        /// </summary>
        public static void SetPassword(string ldapGuid, string password)
        {
            string encPass = Crypto.Encrypt2(Configs.rpcConfig.tenantId.ToString(), password);

            MySqlConnection conn = Connect(false);

            try
            {
                string sql = "UPDATE `user` SET `Password` = '" + MySqlHelper.EscapeString(encPass) + "' WHERE `LdapGUID` = '" + MySqlHelper.EscapeString(ldapGuid) + "'";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }
        }

        public static bool UploadIdExists(string uploadId)
        {
            MySqlConnection conn = Connect(false);

            try
            {
                // COUNT(*) always returns one row, so ExecuteScalar is never null here; 0 means
                // absent.
                string sql = "SELECT COUNT(*) FROM `upload` WHERE `UploadId` = '" + MySqlHelper.EscapeString(uploadId) + "'";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0) return true;
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }

            return false;
        }

        /// <summary>
        /// Registers an upload whose first chunk is being handled, with ChunkCount set to 1. A
        /// repeated UploadId (primary key) or UploadPath (unique key) makes the insert fail, and
        /// that failure is only logged.
        /// </summary>
        public static void StartUpload(string uploadId, string ldapGuid, string path, string temp)
        {
            MySqlConnection conn = Connect(false);

            try
            {
                string sql = "INSERT INTO `upload` (`UploadId`, `UploadPath`, `LdapGuid`, `ChunkCount`, `TempPath`) " +
                    "VALUES ('" + MySqlHelper.EscapeString(uploadId) + "', '" + MySqlHelper.EscapeString(path) + "', '" + MySqlHelper.EscapeString(ldapGuid) + "', 1, '" + MySqlHelper.EscapeString(temp) + "') ";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Checks the unique UploadPath column, letting callers detect a path that is already being
        /// uploaded before StartUpload would fail on it.
        /// </summary>
        public static bool DuplicateUploadExists(string path)
        {
            MySqlConnection conn = Connect(false);

            try
            {
                string sql = "SELECT COUNT(*) FROM `upload` WHERE `UploadPath` = '" + MySqlHelper.EscapeString(path) + "'";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0) return true;
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }

            return false;
        }

        /// <summary>
        /// Returns an empty dictionary when the id is unknown or the query fails. UploadId is the
        /// primary key, so at most one row fills the four keys.
        /// </summary>
        public static Dictionary<string, object> FindUpload(string uploadId)
        {
            Dictionary<string, object> upload = new Dictionary<string, object>();
            MySqlConnection conn = Connect(false);

            try
            {
                string sql = "SELECT UploadPath, LdapGuid, ChunkCount, TempPath FROM `upload` WHERE `UploadId` = '" + MySqlHelper.EscapeString(uploadId) + "'";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;

                    MySqlDataReader reader = cmd.ExecuteReader();

                    // A NULL column makes its Get call throw part-way through, which is caught
                    // below. The caller then receives only the keys added before that column, e.g.
                    // just "uploadPath" when LdapGuid is NULL.
                    while (reader.Read())
                    {
                        upload.Add("uploadPath", reader.GetString(0));
                        upload.Add("ldapGuid", reader.GetString(1));
                        upload.Add("chunkCount", reader.GetInt32(2));
                        upload.Add("tempPath", reader.GetString(3));
                    }

                    reader.Dispose();
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }

            return upload;
        }

        /// <summary>
        /// Stores the next expected chunk: a chunk argument of 3 saves ChunkCount 4.
        /// </summary>
        public static void UpdateChunk(string uploadId, int chunk)
        {
            chunk += 1;

            MySqlConnection conn = Connect(false);

            try
            {
                // The number is written as a quoted string ('4'), which MySQL converts to the int
                // column. The change also refreshes LastUsed, holding off ClearOldUploads.
                string sql = "UPDATE `upload` " +
                             string.Format("SET `ChunkCount` = '{0}' ", chunk) +
                             "WHERE `UploadId` = '" + MySqlHelper.EscapeString(uploadId) + "'";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Removes the upload's row; an unknown id deletes nothing and raises no error.
        /// </summary>
        public static void EndUpload(string uploadId)
        {
            MySqlConnection conn = Connect(false);

            try
            {
                string sql = "DELETE FROM `upload` WHERE UploadId = '" + MySqlHelper.EscapeString(uploadId) + "'";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Deletes every upload whose LastUsed is more than 10 seconds older than the MySQL
        /// server's NOW(). An upload with no row update in that window is dropped, and later
        /// FindUpload calls for it return an empty dictionary.
        /// </summary>
        public static void ClearOldUploads()
        {
            MySqlConnection conn = Connect(false);

            try
            {
                string sql = "DELETE FROM `upload` WHERE LastUsed < (NOW() - INTERVAL 10 SECOND)";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }

            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            finally
            {
                conn.Close();
            }
        }
    }
}
