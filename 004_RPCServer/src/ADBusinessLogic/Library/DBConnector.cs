using MySql.Data.MySqlClient;
using Renci.SshNet;
using RPCServer.Library;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using NewRelic.Api.Agent;
using System.Text.RegularExpressions;
using GarriLor.Library;
using Newtonsoft.Json;
using Microsoft.Win32;
using ADBusinessLogic.Library;
using System.Linq;
using Renci.SshNet.Common;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;

namespace ADBusinessLogic.Library
{
    /// <summary>
    /// Connects the logging system / DORRIVIO to the MySQL database to store users
    /// </summary>
    public static class DBConnector
    {
        /// <summary>
        /// Built once when the type initializes, from Configs.serviceName under the x86 Program
        /// Files folder.
        /// </summary>
        private static String _keyFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\CyvoTro ADConnector\services\" + Configs.serviceName + @"\key.txt";

        /// <summary>
        /// One tunnel for the whole process, shared by every Connect call and replaced by
        /// ConnectSsh.
        /// </summary>
        private static SshClient _ssh;
        private static Boolean _reported = false;

        // port used to connect to MySQL over SSH
        private static UInt32 _sshPort;

        /// <summary>
        /// Sets up a connect to the MySQL server, and returns an MySqlConnection object
        /// </summary>
        /// <param name="initial">when true, connect to the DB without using the database name. Used during initializion</param>
        /// <returns>A new MySqlConnection object</returns>
        [Transaction]
        public static MySqlConnection Connect(Boolean initial, uint connectionTimeout = 15)
        {
            //Set up the connection string based on configured MySQL credentials
            MySqlConnectionStringBuilder connBuilder = new MySqlConnectionStringBuilder();
            // With SshHost set, every connection goes through the one shared tunnel, which is
            // rebuilt only when it is missing or disconnected.
            if (!string.IsNullOrEmpty(Configs.dorrivioConfig.SshHost))
            {
                // if ssh info is there then just connect to db through the ssh tunnel
                if (_ssh == null || !_ssh.IsConnected)
                    ConnectSsh();

                // The tunnel's local end; _sshPort is whatever port ConnectSsh read back.
                connBuilder.Server = "127.0.0.1";
                connBuilder.Port = _sshPort;
            }
            else
            {
                // otherwise connect to db directly
                connBuilder.Server = Configs.dorrivioConfig.DbHost;
                connBuilder.Port = (UInt32)Configs.dorrivioConfig.DbPort;
            }
            
            connBuilder.UserID = Configs.dorrivioConfig.DbUser;
            connBuilder.Password = Configs.dorrivioConfig.DbPass;

            //The DB name is left off when creating the database initially
            if (!initial)
                connBuilder.Database = Configs.dorrivioConfig.DbName;

            //Other parameters
            connBuilder.OldGuids = true;

            //Shorter timeout so we don't have issues when trying to connect to a DB that doesn't exist
            connBuilder.ConnectionTimeout = connectionTimeout;

            //Create the connection object and open the communication
            var conn = new MySqlConnection(connBuilder.ToString());
            try
            {
                conn.Open();
                // Resets the flag so the next failure after a good connection is logged again.
                _reported = false;
            }
            catch (Exception)
            {
                // Logs only the first of a run of consecutive failures, so a database that stays
                // down does not flood the log. The exception is thrown every time.
                if (!_reported)
                {
                    ControllerLog.WriteLog("Unable to make database connection in DBConnector.", LogType.Error);
                }
                _reported = true;
                // Callers get this fixed message; the original exception is not attached.
                throw new Exception("412:Unable to make database connection in DBConnector.");
            }
            return conn;
        }

        /// <summary>
        /// Sets up a new SSH connection
        /// </summary>
        [Transaction]
        public static void ConnectSsh()
        {
            // disconnect if we are reconnecting
            _ssh?.Disconnect();
            // The previous client is closed before it is replaced, so its forwarded port stops
            // listening.
            _ssh?.Dispose();

            // setup ssh client
            string privateKey = null;
            // The key file is read only when RequiresSshKey is set; a missing file throws
            // FileNotFoundException. An empty file falls back to password authentication.
            if (Configs.dorrivioConfig.RequiresSshKey)
                privateKey = File.ReadAllText(_keyFilePath);

            if (!string.IsNullOrEmpty(privateKey))
            {
                // clean up private key based on RemoteAccess api
                Regex regex = new Regex("Subject:.*[\r\n]+", RegexOptions.IgnoreCase);
                privateKey = regex.Replace(privateKey, string.Empty);

                // With a key, SshPass is used as the key's passphrase, not as a login password.
                var keyFile = new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(privateKey)), Configs.dorrivioConfig.SshPass);
                var keyFiles = new[] { keyFile };
                var methods = new[] { new PrivateKeyAuthenticationMethod(Configs.dorrivioConfig.SshUser, keyFiles) };
                _ssh = new SshClient(new ConnectionInfo(Configs.dorrivioConfig.SshHost, Configs.dorrivioConfig.SshUser, methods));
            }
            else
            {
                _ssh = new SshClient(new PasswordConnectionInfo(Configs.dorrivioConfig.SshHost, Configs.dorrivioConfig.SshUser, Configs.dorrivioConfig.SshPass));
            }

            // bind to a random local port
            ForwardedPortLocal sshPort = new ForwardedPortLocal("127.0.0.1", 0, Configs.dorrivioConfig.DbHost, (uint)Configs.dorrivioConfig.DbPort);

            // connect & forward port
            _ssh.Connect();
            // The port is attached after Connect succeeds and started after it is attached. If
            // Connect throws, no listener is opened and _sshPort keeps its previous value.
            _ssh.AddForwardedPort(sshPort);
            // The listener is created here, not when the ForwardedPortLocal is constructed. The
            // forwarding is bound to local port 0, so the OS assigns a free loopback port, and the
            // real value is read below.
            sshPort.Start();

            _sshPort = LocalPort(sshPort);
        }

        /// <summary>
        /// The local port a started forward listens on, which the OS picked for port 0.
        /// </summary>
        private static uint LocalPort(ForwardedPortLocal forwardedPort)
        {
            // use reflection to get the port value (would have preferred to be able to get the property value, but it's private)
            return (uint)((IPEndPoint)((Socket)typeof(ForwardedPortLocal).GetField("_listener", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(forwardedPort)).LocalEndPoint).Port;
        }

        /// <summary>
        /// Tests connect to MySQL based on supplied parameters.
        /// </summary>
        /// <param name="mySqlHost">The address of the MySQL server</param>
        /// <param name="mySqlUser">The MySQL username</param>
        /// <param name="mySqlPass">The MySQL password</param>
        /// <param name="mySqlPort">The MySQL port</param>
        /// <param name="mySqlDb">The name of the MySQL database</param>
        /// <param name="sshHost">The SSH address</param>
        /// <param name="sshUser">The SSH username</param>
        /// <param name="sshPass">The SSH password</param>
        /// <returns>True if the connection tis successful, otherwise false</returns>
        [Transaction]
        public static bool TestMySql(string mySqlHost, string mySqlUser, string mySqlPass, int mySqlPort, string mySqlDb, string sshHost, string sshUser, string sshPass, bool requiresSshKey)
        {
            SshClient ssh = null;

            // setup mysql conn builder
            MySqlConnectionStringBuilder connBuilder = new MySqlConnectionStringBuilder();
            // Both passwords arrive encrypted and are decrypted with the host as the first
            // argument. The SSH password is handled the same way below.
            mySqlPass = Crypto.Decrypt2(mySqlHost, mySqlPass);

            if (!string.IsNullOrEmpty(sshHost))
            {
                // if ssh info is there then setup an ssh client and connect to db through the ssh tunnel
                sshPass = Crypto.Decrypt2(sshHost, sshPass);
                connBuilder.Server = "127.0.0.1";

                string privateKey = null;
                // read the key, connect & forward port
                try
                {
                    if (requiresSshKey)
                        privateKey = File.ReadAllText(_keyFilePath);

                    if (!string.IsNullOrEmpty(privateKey))
                    {
                        // clean up private key based on RemoteAccess api
                        Regex regex = new Regex("Subject:.*[\r\n]+", RegexOptions.IgnoreCase);
                        privateKey = regex.Replace(privateKey, string.Empty);

                        var keyFile = new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(privateKey)), sshPass);
                        var keyFiles = new[] { keyFile };
                        var methods = new[] { new PrivateKeyAuthenticationMethod(sshUser, keyFiles) };

                        ssh = new SshClient(new ConnectionInfo(sshHost, sshUser, methods));
                    }
                    else
                    {
                        ssh = new SshClient(new PasswordConnectionInfo(sshHost, sshUser, sshPass));
                    }

                    // bind to a random local port
                    ForwardedPortLocal mySqlPortBinding = new ForwardedPortLocal("127.0.0.1", 0, mySqlHost, (uint)mySqlPort);

                    // This client is local to the test and never replaces the shared _ssh used by
                    // Connect.
                    ssh.Connect();
                    ssh.AddForwardedPort(mySqlPortBinding);
                    mySqlPortBinding.Start();
                    connBuilder.Port = LocalPort(mySqlPortBinding);
                }
                catch
                {
                    // Any SSH failure, including authentication or bad key data, reports false
                    // without logging.
                    ssh?.Dispose();
                    return false;
                }
            }
            else
            {
                // otherwise connect to db directly
                connBuilder.Server = mySqlHost;
                connBuilder.Port = (UInt32)mySqlPort;
            }

            connBuilder.UserID = mySqlUser;
            connBuilder.Password = mySqlPass;

            //The DB name is left off when just testing the DB connection

            //Other parameters
            connBuilder.OldGuids = true;

            //Create the connection object and open the communication
            var conn = new MySqlConnection(connBuilder.ToString());
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
                return false;
            }
            finally
            {
                // Runs after both the success and the failure path, so the test leaves no open
                // connection, and its tunnel frees its local port.
                conn.Close();
                ssh?.Dispose();
            }

            //If we successfully connected and disconnected, return true
            return true;
        }


        /// <summary>
        /// Clear out the existing data tables on this database instance, and recreate them
        /// </summary>
        [Transaction]
        public static bool Initialize()
        {
            try
            {
                // The name goes inside backticks. The connection is opened with initial = true
                // because the database may not exist yet.
                var strCmdText = "CREATE DATABASE IF NOT EXISTS `" + Configs.dorrivioConfig.DbName + "`";

                //Create the database
                using (var conn = Connect(true))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = strCmdText;
                        cmd.ExecuteNonQuery();

                        //Create the user table
                        strCmdText = "USE `" + Configs.dorrivioConfig.DbName + "`;" + "CREATE TABLE IF NOT EXISTS `user` (" +
                                    "`UserId` int(10) unsigned NOT NULL AUTO_INCREMENT," +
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
                                    "`Token` int DEFAULT 0," +
                                    "PRIMARY KEY (`UserId`)," +
                                    @"UNIQUE KEY `domain` (`SAMAccountName`,`Domain`),
                            UNIQUE KEY `guid` (`LdapGUID`)
                            ) ENGINE=InnoDB AUTO_INCREMENT=0 DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                        // The text begins with USE, switching this connection to the database.
                        // Connect(true) opened it without one, and every later statement on this
                        // command depends on that switch.
                        cmd.CommandText = strCmdText;
                        cmd.ExecuteNonQuery();

                        //Create the file upload table
                        strCmdText = "CREATE TABLE IF NOT EXISTS `upload` (" +
                                    "`UploadId` char(36) COLLATE utf8_unicode_ci NOT NULL," +
                                    "`UploadPath` varchar(255) COLLATE utf8_unicode_ci DEFAULT ''," +
                                    "`LdapGuid` char(36) COLLATE utf8_unicode_ci DEFAULT NULL," +
                                    "`ChunkCount` int DEFAULT 1," +
                                    "`TempPath` varchar(255) COLLATE utf8_unicode_ci DEFAULT ''," +
                                    " `LastUsed` timestamp NOT NULL DEFAULT current_timestamp() ON UPDATE current_timestamp()," +
                                    "PRIMARY KEY (`UploadId`)," +
                                    " UNIQUE KEY `uploadPath` (`UploadPath`)" +
                                    ") ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                        cmd.CommandText = strCmdText;
                        cmd.ExecuteNonQuery();

                        //Create the drive table
                        strCmdText = "CREATE TABLE IF NOT EXISTS `drive` (" +
                                    "`DriveId` int(10) unsigned NOT NULL AUTO_INCREMENT," +
                                    "`DriveName` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL," +
                                    "`DrivePath` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL," +
                                    "PRIMARY KEY (`DriveId`)," +
                                    "KEY `drive` (`DrivePath`,`DriveName`)" +
                                    ") ENGINE=InnoDB AUTO_INCREMENT=4 DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                        cmd.CommandText = strCmdText;
                        cmd.ExecuteNonQuery();

                        //Create the config table
                        strCmdText = "CREATE TABLE IF NOT EXISTS `dorrivioConfig` (" +
                                "`Id` int unsigned NOT NULL," +
                                "`LdapDomain` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL," +
                                "`LdapPort` int unsigned," +
                                "`LdapPath` varchar(255) COLLATE utf8_unicode_ci DEFAULT NULL," +
                                "`LdapUser` varchar(255) COLLATE utf8_unicode_ci NOT NULL," +
                                "`LdapPass` varchar(255) COLLATE utf8_unicode_ci NOT NULL," +
                                "PRIMARY KEY (`Id`)," +
                                "KEY `ldap` (`LdapDomain`, `LdapPort`, `LdapPath`)" +
                                ") ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                        cmd.CommandText = strCmdText;
                        cmd.ExecuteNonQuery();

                        // Create lock factory table for upgrading from previous version
                        if (GetOldLockFactoryTableExist())
                        {
                            // A `dtclockfactory` table with a `Status` column has the older
                            // layout. It is dropped because CREATE TABLE IF NOT EXISTS below would
                            // keep an existing table unchanged, columns and all.
                            cmd.CommandText = "DROP TABLE `dtclockfactory`";
                            cmd.ExecuteNonQuery();
                        }

                        // Created after the possible DROP, so an upgraded install gets the current
                        // layout.
                        strCmdText = @"CREATE TABLE IF NOT EXISTS `dtclockfactory` (
                                `Resource` VARCHAR(50) NOT NULL COLLATE 'utf8mb3_unicode_ci',
                                `LockOwner` VARCHAR(50) NULL DEFAULT NULL COLLATE 'latin1_swedish_ci',
                                `LockExpiresOn` DATETIME NULL DEFAULT NULL,
                                PRIMARY KEY(`Resource`)
                            ) ENGINE =InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                        cmd.CommandText = strCmdText;
                        cmd.ExecuteNonQuery();

                        //Drop old domain index from user table if exists
                        strCmdText = "SHOW INDEX FROM `user` WHERE KEY_NAME = 'domain'";
                        cmd.CommandText = strCmdText;
                        // SHOW INDEX returns one row per indexed column. ExecuteScalar yields null
                        // only when the index is absent.
                        if (cmd.ExecuteScalar() != null)
                        {
                            // This runs on every call, including right after the `user` table was
                            // first created with this key. After Initialize, the pair
                            // (SAMAccountName, Domain) is therefore not unique; only LdapGUID is.
                            strCmdText = "DROP INDEX `domain` ON `user`";
                            cmd.CommandText = strCmdText;
                            cmd.ExecuteNonQuery();
                        }

                        //Create the groupCache table
                        strCmdText = @"CREATE TABLE IF NOT EXISTS `groupcache` (`groupName` VARCHAR(250) NOT NULL DEFAULT '' COLLATE 'utf8_unicode_ci',`groupGUID` VARCHAR(100) NOT NULL DEFAULT '' COLLATE 'utf8_unicode_ci',`domain` VARCHAR(50) NOT NULL DEFAULT '' COLLATE 'utf8_unicode_ci',`userGUID` VARCHAR(100) NOT NULL DEFAULT '' COLLATE 'utf8_unicode_ci',`whenChanged` VARCHAR(50) NULL DEFAULT NULL COLLATE 'utf8_unicode_ci',`accountEnabled` VARCHAR(50) NOT NULL DEFAULT '1' COLLATE 'utf8_unicode_ci',UNIQUE INDEX `UserGroups` (`groupGUID`, `userGUID`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                        cmd.CommandText = strCmdText;
                        cmd.ExecuteNonQuery();
                        strCmdText = @"CREATE TABLE IF NOT EXISTS `tempGroupCache` (`groupName` VARCHAR(250) NOT NULL DEFAULT '' COLLATE 'utf8_unicode_ci',`groupGUID` VARCHAR(100) NOT NULL DEFAULT '' COLLATE 'utf8_unicode_ci',`domain` VARCHAR(50) NOT NULL DEFAULT '' COLLATE 'utf8_unicode_ci',`userGUID` VARCHAR(100) NOT NULL DEFAULT '' COLLATE 'utf8_unicode_ci',`whenChanged` VARCHAR(50) NULL DEFAULT NULL COLLATE 'utf8_unicode_ci',`accountEnabled` VARCHAR(50) NOT NULL DEFAULT '1' COLLATE 'utf8_unicode_ci',UNIQUE INDEX `UserGroups` (`groupGUID`, `userGUID`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                        cmd.CommandText = strCmdText;
                        cmd.ExecuteNonQuery();
                        //Create the groupCacheInfo table
                        strCmdText = @"CREATE TABLE IF NOT EXISTS `groupcacheinfo` ( 
                                `groupGuid` VARCHAR(100) NOT NULL DEFAULT '' COLLATE 'utf8_unicode_ci',
                                `CacheStart` DATETIME NOT NULL,
                                `CacheEnd` DATETIME NULL,
                                `lastSynced` DATETIME NULL DEFAULT NULL,
                                PRIMARY KEY (`groupGuid`)
                             ) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                        cmd.CommandText = strCmdText;
                        cmd.ExecuteNonQuery();
                        //Create the configdtc table (ResourceCache reads and inserts its CollectResourceData flag)
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS `configdtc` (`PropName` VARCHAR(100) NOT NULL, `PropValue` VARCHAR(255) NULL DEFAULT NULL, PRIMARY KEY (`PropName`)) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_unicode_ci";
                        cmd.ExecuteNonQuery();

                        // Remove lock function if it exists from previous version
                        try
                        {
                            // A failure here is logged and does not make Initialize return false.
                            cmd.CommandText = @"DROP function IF EXISTS `GetLock`;";
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            ControllerLog.WriteLog("Try to Delete GetLock Funtion from DB : "+ex.ToString(), LogType.Debug);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Statements that ran before the failing one are not undone. Every statement uses
                // IF NOT EXISTS or a presence check, so calling Initialize again is intended to be
                // repeatable.
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
                return false;
            }
        }

        /// <summary>
        /// Checks to see if the lock function has already been created. This function will return a non 0 row count if there is
        /// an upgrade from a previous version
        /// </summary>
        /// <returns>Whether or not the function exists</returns>
        [Transaction]
        public static Boolean GetOldLockFactoryTableExist()
        {
            try
            {
                using (var conn = Connect(false))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // Only the `Status` column marks the older layout. A table already in the
                        // current layout returns no rows and is kept.
                        cmd.CommandText = "SELECT COLUMN_NAME " +
                            " FROM INFORMATION_SCHEMA.COLUMNS " +
                            " WHERE TABLE_SCHEMA = @dbName " +
                            " AND TABLE_NAME = 'dtclockfactory' " +
                            " AND COLUMN_NAME = 'Status';";
                        cmd.Parameters.AddWithValue("@dbName", Configs.dorrivioConfig.DbName);
                        var reader = cmd.ExecuteReader();
                        return reader.HasRows;
                    }
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }

            // Also returned when the check itself fails, for example when the connection cannot be
            // opened, so Initialize then keeps whatever table exists.
            return false;
        }

        /// <summary>
        /// Checks to see if a user exists in the database for a given LDAP user
        /// </summary>
        /// <param name="userInfo">Attributes of the LDAP user</param>
        /// <returns>True if a user exists</returns>
        [Transaction]
        public static Boolean UserExists(Dictionary<string, string> userInfo)
        {
            //Pull the guid
            var ldapGuid = MySqlHelper.EscapeString(userInfo["objectguid"]);
            // Connect runs outside the try, so connection failures propagate. A missing
            // "objectguid" key throws even earlier, before any connection.
            var conn = Connect(false);
            try
            {
                var cmdText = "SELECT * FROM `user` WHERE `LdapGUID` = '" + ldapGuid + "'";

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    // ExecuteScalar returns the first column of the first row, UserId, which is at
                    // least 1. No row gives null, which converts to 0.
                    var res = Convert.ToInt32(cmd.ExecuteScalar());
                    if (res > 0)
                        return true;
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }

            return false;
        }

        /// <summary>
        /// Sees if a user with the username exists on the MySql database
        /// </summary>
        /// <param name="userName">The req.UserName of the user</param>
        /// <returns>True if a user exists</returns>
        [Transaction]
        public static bool UserExists(string userName)
        {
            MySqlConnection conn = DBConnector.Connect(false);
            try
            {
                var cmdText = "SELECT * FROM `user` WHERE `user`.`SAMAccountName` = @userName";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Parameters.AddWithValue("@userName", userName);
                    // Same rule as above: UserId is greater than 0 only when a matching row
                    // exists.
                    int res = Convert.ToInt32(cmd.ExecuteScalar());
                    if (res > 0)
                        return true;
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }


        /// <summary>
        /// Creates a new user in the database based on the attributes supplied
        /// </summary>
        /// <param name="userInfo">The LdapGuid, FirstName, LastName, Email, HomeDirectory, UserName, DisplayName for the user</param>
        /// <param name="pw">The password for the user</param>
        [Transaction]
        public static void AddUserInfo(Dictionary<string, string> userInfo, string pw)
        {
            //Save the user info in the database
            var escDN = MySqlHelper.EscapeString(userInfo.GetValueFromDict("distinguishedname"));
            var escDomain = MySqlHelper.EscapeString(Helper.GetDomain(escDN));
            var escGuid = MySqlHelper.EscapeString(userInfo.GetValueFromDict("objectguid"));
            var escDisplay = MySqlHelper.EscapeString(userInfo.GetValueFromDict("displayname"));
            var escFirst = MySqlHelper.EscapeString(userInfo.GetValueFromDict("givenname"));
            var escLast = MySqlHelper.EscapeString(userInfo.GetValueFromDict("sn"));
            var escHome = MySqlHelper.EscapeString(userInfo.GetValueFromDict("homedirectory"));
            var escEmail = MySqlHelper.EscapeString(userInfo.GetValueFromDict("mail"));
            // The stored password is the Encrypt2 output keyed by tenantId, never the plain value.
            var escPass = MySqlHelper.EscapeString(Crypto.Encrypt2(Configs.rpcConfig.tenantId.ToString(), pw));
            var escSAMAccountName = MySqlHelper.EscapeString(userInfo.GetValueFromDict("samaccountname"));

            var conn = DBConnector.Connect(false);
            try
            {
                // UserId and Token take their column defaults. A second row with the same LdapGUID
                // violates the `guid` unique key and is logged, not thrown.
                var cmdText = "INSERT INTO `user` (`Domain`, `UserDN`, `LdapGuid`, `DisplayName`, `FirstName`, `LastName`, `HomeDirectory`, `Email`, `Password`, `SAMAccountName`) " +
                    $"VALUES ('{escDomain}', '{escDN}', '{escGuid}', '{escDisplay}', " +
                    $"'{escFirst}', '{escLast}', '{escHome}', '{escEmail}', '{escPass}', '{escSAMAccountName}')";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Updates an exisitng user in the database
        /// </summary>
        /// <param name="userInfo">The LdapGuid, FirstName, LastName, Email, HomeDirectory, UserName, DisplayName for the user</param>
        /// <param name="pw">The password for the user</param>
        [Transaction]
        public static void UpdateUserInfo(Dictionary<string, string> userInfo, string pw)
        {
            //Save the user info in the database
            var escDN = MySqlHelper.EscapeString(userInfo.GetValueFromDict("distinguishedname"));
            var escDomain = MySqlHelper.EscapeString(Helper.GetDomain(escDN));
            var escGuid = MySqlHelper.EscapeString(userInfo.GetValueFromDict("objectguid"));
            var escDisplay = MySqlHelper.EscapeString(userInfo.GetValueFromDict("displayname"));
            var escFirst = MySqlHelper.EscapeString(userInfo.GetValueFromDict("givenname"));
            var escLast = MySqlHelper.EscapeString(userInfo.GetValueFromDict("sn"));
            var escHome = MySqlHelper.EscapeString(userInfo.GetValueFromDict("homedirectory"));
            var escEmail = MySqlHelper.EscapeString(userInfo.GetValueFromDict("mail"));
            var escPass = MySqlHelper.EscapeString(Crypto.Encrypt2(Configs.rpcConfig.tenantId.ToString(), pw));
            var escSAMAccountName = MySqlHelper.EscapeString(userInfo.GetValueFromDict("samaccountname"));

            var conn = DBConnector.Connect(false);
            try
            {
                // Matches on LdapGUID, which is itself never changed. An unknown GUID updates
                // nothing and raises no error.
                var cmdText = $"UPDATE `user` SET `Domain` = '{escDomain}', `UserDN` = '{escDN}', " +
                    $"`DisplayName` = '{escDisplay}', `FirstName` = '{escFirst}', " +
                    $"`LastName` = '{escLast}', `HomeDirectory` = '{escHome}', `Email` = '{escEmail}', " +
                    $"`Password` = '{escPass}', `SAMAccountName` = '{escSAMAccountName}' " +
                    $"WHERE `LdapGUID` = '{escGuid}'";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Gets a user property from the database based on the user's LDAP guid.
        /// </summary>
        /// <param name="ldapGuid">The LDAP guid of the user</param>
        /// <param name="property">The property to pull from the MySQL user table</param>
        /// <returns>The value selected from the database</returns>
        [Transaction]
        public static string GetProperty(string ldapGuid, string property)
        {
            var UserValue = String.Empty;

            var conn = DBConnector.Connect(false);
            try
            {
                // The property is used as a column name inside backticks. An unknown column is
                // logged and yields an empty string.
                var cmdText = $"SELECT `{MySqlHelper.EscapeString(property)}` FROM `user`" +
                    $"WHERE LdapGuid = '{MySqlHelper.EscapeString(ldapGuid)}'";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // The last row wins; a NULL value throws, is logged, and leaves the result
                        // empty.
                        UserValue = reader.GetString(0);
                    }
                    reader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }

            //Return whatever was pulled, or an empty string if nothing was pulled
            return UserValue;
        }

        /// <summary>
        /// Sets the password for a user based on their LDAP Guid
        /// </summary>
        /// <param name="ldapGuid">The LDAP guid of the user</param>
        /// <param name="password">The password to set</param>
        [Transaction]
        public static void SetPassword(string ldapGuid, string password)
        {
            var finalPW = Crypto.Encrypt2(Configs.rpcConfig.tenantId.ToString(), password);

            MySqlConnection conn = DBConnector.Connect(false);
            try
            {
                var cmdText = $"UPDATE `user` " +
                    $"SET `Password` = '{MySqlHelper.EscapeString(finalPW)}' " +
                    $"WHERE `LdapGUID` = '{MySqlHelper.EscapeString(ldapGuid)}'";

                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    //Execute the update
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Checks if an upload id exists in the current uploads
        /// </summary>
        /// <param name="uploadId">The upload id to check</param>
        /// <returns>true is the upload id is found</returns>
        [Transaction]
        public static bool UploadIdExists(string uploadId)
        {
            MySqlConnection conn = DBConnector.Connect(false);
            try
            {
                var cmdText = "SELECT COUNT(*) FROM `upload` WHERE `UploadId` = '" +
                    MySqlHelper.EscapeString(uploadId) + "'";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    // COUNT(*) always returns one row, so the result is 0 or more, never null.
                    var res = Convert.ToInt32(cmd.ExecuteScalar());
                    if (res > 0)
                        return true;
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }

            return false;
        }


        /// <summary>
        /// Creates a new entry to track an upload
        /// </summary>
        /// <param name="uploadId">The unique upload id</param>
        /// <param name="ldapGuid">The guid of the user doing the upload</param>
        /// <param name="path">The path to upload the file to</param>
        /// <param name="temp">The path to the temp file</param>
        [Transaction]
        public static void StartUpload(string uploadId, string ldapGuid, string path, string temp)
        {
            var conn = DBConnector.Connect(false);
            try
            {
                //Put together the SQL
                var cmdText = $"INSERT INTO `upload` (`UploadId`, `UploadPath`, `LdapGuid`, `ChunkCount`, `TempPath`) " +
                    $"VALUES ('{MySqlHelper.EscapeString(uploadId)}', '{MySqlHelper.EscapeString(path)}', " +
                    $"'{MySqlHelper.EscapeString(ldapGuid)}', 1, '" +
                    $"{MySqlHelper.EscapeString(temp)}') ";

                // ChunkCount starts at 1 and LastUsed takes the current time. A repeated UploadId
                // or UploadPath violates a unique key and is only logged.
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    //Execute the update
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Checks if an upload with the given file path already exists
        /// </summary>
        /// <param name="path">The path to the file</param>
        /// <returns>true if an exists already exists at that path</returns>
        [Transaction]
        public static bool DuplicateUploadExists(string path)
        {
            MySqlConnection conn = DBConnector.Connect(false);
            try
            {
                var cmdText = $"SELECT COUNT(*) FROM `upload` WHERE `UploadPath` = '" +
                    MySqlHelper.EscapeString(path) + "'";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    var res = Convert.ToInt32(cmd.ExecuteScalar());
                    if (res > 0)
                        return true;
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }

            return false;
        }          

        /// <summary>
        /// Finds a particular upload by UploadId
        /// </summary>
        /// <param name="uploadId">The unique id for the upload</param>
        /// <returns>A dictionary containing the matched upload info row</returns>
        [Transaction]
        public static Dictionary<string, object> FindUpload(string uploadId)
        {
            // Callers get an empty dictionary both when the id is unknown and when the query
            // fails. UploadId is the primary key, so the keys are added at most once.
            Dictionary<string, object> UploadInfo = new Dictionary<string, object>();
            var conn = DBConnector.Connect(false);
            try
            {
                var cmdText = "SELECT UploadPath, LdapGuid, ChunkCount, TempPath FROM `upload` WHERE `UploadId` = '" +
                    MySqlHelper.EscapeString(uploadId) + "'";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var uploadPath = reader.GetString(0);
                        // Read as a string because Connect sets OldGuids, so char(36) columns are
                        // not returned as Guid. A NULL column throws before any Add, which leaves
                        // the dictionary empty.
                        var ldapGuid = reader.GetString(1);
                        var chunkCount = reader.GetInt32(2);
                        var tempPath = reader.GetString(3);

                        UploadInfo.Add("uploadPath", uploadPath);
                        UploadInfo.Add("ldapGuid", ldapGuid);
                        UploadInfo.Add("chunkCount", chunkCount);
                        UploadInfo.Add("tempPath", tempPath);
                    }
                    reader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }

            //Return the pulled info
            return UploadInfo;
        }


        /// <summary>
        /// Makes a call to MySQL to update the ChunkCount of the selected row
        /// </summary>
        /// <param name="uploadId">The id of the upload</param>
        /// <param name="chunk">The new number for that upload</param>
        [Transaction]
        public static void UpdateChunk(string uploadId, int chunk)
        {
            // The stored value is the next chunk number: passing 3 stores 4. LastUsed refreshes
            // only when the stored value actually changes, so writing the same count again does
            // not keep the upload alive for ClearOldUploads.
            chunk++;

            //Update the upload info
            var conn = DBConnector.Connect(false);
            try
            {
                var cmdText = $"UPDATE `upload` " +
                    $"SET `ChunkCount` = '{chunk}' " +
                    $"WHERE `UploadId` = '{MySqlHelper.EscapeString(uploadId)}'";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Removes the upload info from the MySQL database
        /// </summary>
        /// <param name="uploadId">The unique id of the upload</param>
        [Transaction]
        public static void EndUpload(string uploadId)
        {
            var conn = DBConnector.Connect(false);
            try
            {
                var cmdText = "DELETE FROM `upload` WHERE UploadId = '" + MySqlHelper.EscapeString(uploadId) + "'";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Deletes uploads that are older than 10 seconds
        /// </summary>
        [Transaction]
        public static void ClearOldUploads()
        {
            var conn = DBConnector.Connect(false);
            try
            {
                // LastUsed is set on insert and on any update that changes the row. An upload not
                // touched for 10 seconds of the database server's clock is deleted.
                var cmdText = "DELETE FROM `upload` WHERE LastUsed < (NOW() - INTERVAL 10 SECOND)";
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Clears the old group cache and updates it with new cache if exists
        /// </summary>
        /// <param name="GroupGuid">The Groupguid of the LDAP group</param>
        /// <returns>no of rows affected</returns>
        [Transaction]
        public static int ClearGroupCache(string GroupGuid)
        {
            var conn = DBConnector.Connect(false);
            int rowsAffected = 0;
            // Connect and BeginTransaction run outside the try, so connection failures reach the
            // caller instead of being logged.
            MySqlTransaction myTrans = conn.BeginTransaction();
            try
            {
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = myTrans;
                    // The parameter is added once and reused by all three statements on this
                    // command.
                    cmd.Parameters.AddWithValue("@groupGuid", GroupGuid);
                    cmd.CommandText = "DELETE FROM `groupcache` WHERE `groupGUID` = @groupGuid";
                    cmd.ExecuteNonQuery();

                    // SELECT * relies on `tempGroupCache` having exactly the same column order as
                    // `groupcache`. Both CREATE statements in Initialize must stay in step.
                    cmd.CommandText = "INSERT INTO `groupcache` SELECT * FROM `tempgroupcache` WHERE `groupGUID` = @groupGuid";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DELETE FROM `tempgroupcache` WHERE `groupGUID` = @groupGuid";
                    // The return value counts the temp rows removed, which equals the rows just
                    // copied in. On failure the rollback undoes all three statements and 0 is
                    // returned.
                    rowsAffected = cmd.ExecuteNonQuery();

                    //Commit the transaction once all the commands are done adding
                    myTrans.Commit();
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog(ex.ToString(), LogType.Debug);
                myTrans.Rollback();
            }
            finally
            {
                conn.Close();
            }
            return rowsAffected;

        }

        /// <summary>
        /// Gets a lock or at least an attempt to gets a lock based on the lock factory table
        /// </summary>
        /// <param name="resource">The name of the lock to be stored on MySql database</param>
        /// <param name="owner">The owner of the lock to be stored on MySql database</param>
        /// <param name="expireInSeconds">The number of seconds lock is to expire on</param>
        /// <returns>returns true if lock is acquired or updated else false</returns>
        [Transaction]
        public static bool GetSQLLock(string resource, string owner, int expireInSeconds = 600)
        {
            var conn = DBConnector.Connect(false);

            MySqlTransaction myTrans = conn.BeginTransaction();
            try
            {
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = myTrans;

                    // FOR UPDATE holds the row until commit or rollback. Concurrent callers for
                    // the same resource therefore block here instead of reading a lock state that
                    // is about to change.
                    cmd.CommandText = "SELECT LockOwner, LockExpiresOn FROM dtclockfactory WHERE resource = @lockResource FOR UPDATE;";
                    cmd.Parameters.AddWithValue("@lockResource", resource);
                    var reader = cmd.ExecuteReader();
                    string CurrentLockowner = string.Empty;
                    DateTime LockExpiry = DateTime.Now.AddSeconds(expireInSeconds);

                    var _resource = new MySqlParameter("@resource", resource);
                    var _owner = new MySqlParameter("@owner", owner);
                    // The parameters capture the new expiry now, before the stored row is read.
                    // Overwriting LockExpiry below only affects the comparison and the log line;
                    // INSERT and UPDATE still write now + expireInSeconds. For example, a call at
                    // 12:00:00 with the default 600 writes 12:10:00.
                    var _LockExpiresOn = new MySqlParameter("@LockExpiresOn", LockExpiry);
                    // `Resource` is the primary key, so there is at most one row. The reader is
                    // closed inside the loop because the connection cannot run the UPDATE while a
                    // reader is open. With no row, the reader stays open until the connection is
                    // closed.
                    while (reader.Read())
                    {
                        CurrentLockowner = reader.GetString(0);
                        LockExpiry = reader.GetDateTime(1);
                        //Close the reader first before other statements are executed
                        reader.Close();
                        break;
                    }

                    // Reached only when no row exists. The transaction and its FOR UPDATE are
                    // discarded by closing, and the INSERT runs on a fresh connection with no
                    // transaction. When two callers race, the second INSERT violates the
                    // `Resource` primary key, is caught below, and returns false.
                    if (string.IsNullOrEmpty(CurrentLockowner))
                    {
                        //close current connection
                        conn.Close();

                        // create new conn for SQL Lock factory
                        var conn2 = DBConnector.Connect(false);


                        // apply Lock before any rules are processed
                        using (MySqlCommand cmd2 = conn2.CreateCommand())
                        {
                            cmd2.CommandText = "INSERT INTO dtclockfactory (resource,LockOwner,LockExpiresOn) VALUES (@resource,@owner,@LockExpiresOn);";
                            cmd2.Parameters.Add(_resource);
                            cmd2.Parameters.Add(_owner);
                            cmd2.Parameters.Add(_LockExpiresOn);

                            cmd2.ExecuteNonQuery();
                        }

                        conn2.Close();

                        return true;
                    }
                    //if the Current owner is the same as our owner or the LockExpiry date is less than current time then acquire lock and update
                    else if (CurrentLockowner == owner || LockExpiry < DateTime.Now)
                    {
                        // update existing lock with our owner and expiry time
                        cmd.CommandText = "UPDATE dtclockfactory SET LockOwner=@owner, LockExpiresOn=@LockExpiresOn WHERE resource =@resource;";
                        // Reached when this owner already holds the lock (a renewal) or the stored
                        // expiry is before DateTime.Now. That comparison uses the local clock of
                        // this process, not the database server's.
                        cmd.Parameters.Add(_resource);
                        cmd.Parameters.Add(_owner);
                        cmd.Parameters.Add(_LockExpiresOn);

                        cmd.ExecuteNonQuery();
                        // Commit writes the change and releases the row lock taken by SELECT ...
                        // FOR UPDATE. The rollback in the refusal branch releases it without
                        // changing anything.
                        myTrans.Commit();
                        return true;
                    }
                    //Lock could not be acquired or not needed but cannot apply changes
                    else
                    {
                        ControllerLog.WriteLog($"Current Lock Owner: {CurrentLockowner} Lock expires on: {LockExpiry}", LogType.Debug);
                        myTrans.Rollback();
                        return false;
                    }

                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog("GetLock Exception :" + ex?.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }

            return false;
        }

        /// <summary>
        /// Resets a lock to hopefully give other conntections a chance to modify the returning rows if lock cannot be aquired...
        /// </summary>
        /// <param name="resource">The name of the lock to be stored on MySql database</param>
        /// <param name="owner">The owner of the lock to be stored on MySql database</param>
        /// <param name="expireInSeconds">The number of seconds lock is to expire on</param>
        /// <returns>returns true if lock is acquired or updated else false</returns>
        [Transaction]
        public static bool ResetSQLLock(string resource, string owner, int expireInSeconds = 5)
        {
            var conn = DBConnector.Connect(false);

            MySqlTransaction myTrans = conn.BeginTransaction();
            try
            {
                using (MySqlCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = myTrans;

                    cmd.CommandText = "SELECT LockOwner, LockExpiresOn FROM dtclockfactory WHERE resource = @lockResource FOR UPDATE;";
                    cmd.Parameters.AddWithValue("@lockResource", resource);
                    var reader = cmd.ExecuteReader();
                    string CurrentLockowner = string.Empty;
                    DateTime LockExpiry = DateTime.Now.AddSeconds(expireInSeconds);

                    var _resource = new MySqlParameter("@resource", resource);
                    var _owner = new MySqlParameter("@owner", owner);
                    var _LockExpiresOn = new MySqlParameter("@LockExpiresOn", LockExpiry);
                    while (reader.Read())
                    {
                        CurrentLockowner = reader.GetString(0);
                        LockExpiry = reader.GetDateTime(1);
                        //Close the reader first before other statements are executed
                        reader.Close();
                        break;
                    }

                    // Built before the branch so the else branch can write the current owner back
                    // unchanged.
                    MySqlParameter _prevOwner = new MySqlParameter("@prevOwner", CurrentLockowner);
                    if (string.IsNullOrEmpty(CurrentLockowner))
                    {
                        //close current connection
                        conn.Close();

                        // create new conn for SQL Lock factory
                        var conn2 = DBConnector.Connect(false);


                        // apply Lock before any rules are processed to the timeout
                        using (MySqlCommand cmd2 = conn2.CreateCommand())
                        {
                            cmd2.CommandText = "INSERT INTO dtclockfactory (resource,LockOwner,LockExpiresOn) VALUES (@resource,@owner,@LockExpiresOn);";
                            cmd2.Parameters.Add(_resource);
                            cmd2.Parameters.Add(_owner);
                            cmd2.Parameters.Add(_LockExpiresOn);

                            cmd2.ExecuteNonQuery();
                        }

                        conn2.Close();

                        return true;
                    }
                    //apply new expiry time for our lock and time out...
                    else if (CurrentLockowner == owner)
                    {
                        // update existing lock with our owner and expiry time
                        cmd.CommandText = "UPDATE dtclockfactory SET LockOwner=@owner, LockExpiresOn=@LockExpiresOn WHERE resource =@resource;";
                        // Our own lock is rewritten with now + expireInSeconds. With the default
                        // of 5, that shortens it rather than extending it.
                        cmd.Parameters.Add(_resource);
                        cmd.Parameters.Add(_owner);
                        cmd.Parameters.Add(_LockExpiresOn);

                        cmd.ExecuteNonQuery();
                        myTrans.Commit();
                        return true;
                    }
                    //another thread has acquired the lock so our active thread is updated to another thread's lock
                    else
                    {
                        // update existing lock with old lock owner and current LockExpiresOn Time
                        cmd.CommandText = "UPDATE dtclockfactory SET LockOwner=@prevOwner, LockExpiresOn=@LockExpiresOn WHERE resource =@resource;";
                        // A different owner keeps the lock, but its expiry is replaced with now +
                        // expireInSeconds. With the default of 5, another owner's 600-second lock
                        // ends 5 seconds after this call. The method still returns false.
                        cmd.Parameters.Add(_resource);
                        cmd.Parameters.Add(_prevOwner);
                        cmd.Parameters.Add(_LockExpiresOn);

                        cmd.ExecuteNonQuery();
                        myTrans.Commit();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog("GetLock Exception :" + ex?.ToString(), LogType.Debug);
            }
            finally
            {
                conn.Close();
            }

            return false;
        }

        /// <summary>
        ///  Retrieve groups from the groupCache table using filters.
        /// </summary>
        /// <param name="filter"> Fields to filter. </param>
        /// <returns></returns>
        [Transaction]
        public static MySqlCommand GetGroups(Dictionary<string, string> filter)
        {
            // A 2-second connect timeout instead of the default 15. A connection failure is thrown
            // from here, outside the try, without this method's log line.
            var conn = DBConnector.Connect(false, 2);
            MySqlCommand cmd;
            try
            {
                string sql = "SELECT `userGUID`,`whenChanged`,`accountEnabled`, `groupGUID` FROM `groupcache` ";
                // An empty filter selects every row of `groupcache`.
                if (filter.Count > 0)
                {
                    sql += "WHERE ";
                    bool first = true;
                    foreach (var f in filter)
                    {
                        if (first)
                            first = false;
                        else
                            sql += " AND ";
                        // Keys become column names inside backticks; values are escaped. For
                        // example, {domain: "x", accountEnabled: "1"} gives WHERE `domain` = 'x'
                        // AND `accountEnabled` = '1'.
                        sql += $"`{f.Key}` = '{MySqlHelper.EscapeString(f.Value)}'";
                    }
                }
                // The returned command carries an open connection. The caller owns it and must
                // close cmd.Connection after reading.
                cmd = conn.CreateCommand();
                cmd.CommandText = sql;
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog("Error occured DBConnector.GetGroups :" + ex.ToString(), LogType.Debug);
                throw;
            }
            return cmd;
        }

        /// <summary>
        /// Gets the startup command from the MySQL database service
        /// </summary>
        /// <param name="serviceName">the name of the service</param>
        /// <returns>command line used to execute</returns>
        [Trace]
        private static String GetMySqlServiceCommand(string serviceName = "MariaDB")
        {
            // Reads the Windows service registration; ImagePath holds the command line the service
            // starts with. A missing key or value yields null.
            var regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
            if (regKey == null)
                return null;

            var mySqlService = regKey.GetValue("ImagePath");
            regKey.Close();

            if (mySqlService == null)
                return null;

            return mySqlService.ToString();
        }

        /// <summary>
        /// Gets the path of the folder of where MySQL data is stored
        /// </summary>
        /// <param name="serviceName">the name of the service</param>
        /// <returns>the path of MySQL data</returns>
        [Transaction]
        public static String GetMySqlDataPath(string serviceName = "MariaDB")
        {
            // Looks up the named service first and falls back to the "MySQL" service. Returns null
            // when neither registry key has an ImagePath, and the whole command line when no
            // argument ends in my.ini.
            var mySqlService = GetMySqlServiceCommand(serviceName);
            if (mySqlService == null)
                mySqlService = GetMySqlServiceCommand("MySQL");

            if (mySqlService != null)
            {
                // parse path to get the location of our MySQL data stored at
                var cmdLine = mySqlService.SplitQuotedString();
                foreach (var arg in cmdLine)
                {
                    // For an ImagePath of "C:\Program Files\MariaDB\bin\mysqld.exe"
                    // "--defaults-file=C:\Program Files\MariaDB\data\my.ini" MariaDB, the second
                    // argument matches. Only the first match is used.
                    if (arg.EndsWith("my.ini"))
                    {
                        // Replace removes every occurrence of "my.ini", so the result is the
                        // folder with a trailing backslash.
                        var path = arg.Replace("my.ini", "");
                        // Strips an option prefix such as --defaults-file= by cutting at the first
                        // C:\. A path on any other drive is returned with the prefix still
                        // attached.
                        if (!path.StartsWith(@"C:\") && path.Contains(@"C:\"))
                            return path.Substring(path.IndexOf(@"C:\"));
                        return path;
                    }
                }
            }

            // default to return servie command
            return mySqlService;
        }

        /// <summary>
        /// Splits a string that is quote delimited
        /// </summary>
        /// <param name="original">the original string</param>
        /// <returns>an array of string words split by the quotes</returns>
        [Trace]
        public static String[] SplitQuotedString(this string original)
        {
            // Null or whitespace input returns null, not an empty array.
            if (string.IsNullOrWhiteSpace(original)) return null;

            var keepSpace = false;   //Whether to go into word reading mode.
            var skipSpace = true;    //Whether to skip past whitespace
            var param = string.Empty;

            var words = new List<string>();

            // For example, a "b c"  d splits into a, b c and d. Runs of whitespace between words
            // produce no empty entries.
            foreach (var c in original)
            {
                if (skipSpace) //Making sure the string is not empty
                {
                    if (char.IsWhiteSpace(c)) //Find all the whitespaces before there is
                        continue; //something to record.
                    // A quote counts as an opening quote only at the start of a word. A quote in
                    // the middle of a word, as in a"b, is kept as an ordinary character.
                    if (c == '"')
                    {
                        keepSpace = true;
                        skipSpace = false;
                        continue;
                    }
                    else
                        skipSpace = false; //Found something worthy of saving.
                }

                // A closing quote ends the word even when it is empty, so "" adds an empty string.
                // Spaces inside quotes are kept.
                if (keepSpace && c == '"') //whitespace enabled, keeping the original string length.
                {
                    // If in Keep Space mode, and char is a " mean we have come to the end of the word
                    // retain any other char
                    keepSpace = false;
                    skipSpace = true;
                    words.Add(param);
                    param = string.Empty;
                }
                else if (!keepSpace && char.IsWhiteSpace(c)) //we are not keeping the original string length, but deliminate at the ending " 
                {
                    // String seprator found
                    skipSpace = true;
                    words.Add(param);
                    param = string.Empty;
                }
                else
                {
                    // continue
                    param += c;
                }
            }

            // Also keeps the text after an unterminated opening quote, spaces included.
            if (!string.IsNullOrWhiteSpace(param))
                words.Add(param);

            // Callers get a new array each call.
            return words.ToArray();
        }
    }
}
