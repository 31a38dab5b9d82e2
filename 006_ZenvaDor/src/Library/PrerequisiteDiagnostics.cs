/*
 * Runs setup prerequisite checks and returns each as a DiagnosticResult. Each entry carries a type
 * (success, warning, failure or info), a string key and a message. The checks cover the database
 * version, folder write access, the LDAP bind, domain controller discovery, password-reset
 * delegation and the service logon account. GetDatabaseVersion, TestWritePermissions,
 * LdapDiagnostic, CanServiceAccountChangePassword and CheckServiceLogonAccount turn caught
 * exceptions into entries and log through ControllerLog; FindAndTestDCs has no try. The password
 * check is the longest path: CollectOneUserPerContainer and a subtree search gather candidate
 * users, PasswordResetPermission samples and judges them, and AddPasswordResetLogScan appends any
 * log findings.
 */
using ADBusinessLogic.Library;
using ZenvaDor.Pages;
using RabbitMQ.Client.Exceptions;
using System;
using System.DirectoryServices;
using System.Text;
using System.Web;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using System.Security.Principal;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Runtime.Intrinsics.Arm;
using System.Management;
using System.Net.Security;
using System.ServiceProcess;



namespace ZenvaDor.Library
{
    /// <summary>
    /// The class holds no instance state; the shared state is the public PortAndProtocolPairs array
    /// and the constants, and configuration is read from ConfigWriter on each call.
    /// </summary>
    public static class PrerequisiteDiagnostics

    {      
        /// <summary>
        /// The two protocol-port pairings treated as standard; when the bind fails, LdapDiagnostic
        /// compares the configured pair against these to choose which help entry, if any, to add.
        /// </summary>
        public static string[] PortAndProtocolPairs = new string[] { "LDAPS-636", "LDAP-389" };
        /// <summary>
        /// At most this many sampled users are probed for pwdLastSet access, and
        /// CollectOneUserPerContainer also uses it as the size limit of its OU search.
        /// </summary>
        private const int PasswordPermissionProbeCount = 5;
        /// <summary>
        /// Caps the subtree user search in CanServiceAccountChangePassword, which bounds how many
        /// candidates the sampler chooses from.
        /// </summary>
        private const int PasswordPermissionCandidateLimit = 200;
        /// <summary>
        /// Property names requested from searches and from RefreshCache; every candidate list
        /// stores users by distinguished name.
        /// </summary>
        private const string DistinguishedNameProperty = "distinguishedName";
        private const string AllowedAttributesProperty = "allowedAttributes";
        // Enabled person accounts, excluding protected accounts (adminCount=1).
        private const string ProbeUserFilter = "(&(objectCategory=person)(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2))(!(adminCount=1)))";

        /// <summary>
        /// Compares the server's reported version against target, the tested version in dotted
        /// form. Each row the query returns adds one dbVersion entry. A non-MariaDB server gives a
        /// warning, an older version a warning to update, a newer one a warning that it is
        /// untested, and an equal one a success. Any exception, including a target or version
        /// string that System.Version cannot parse, becomes a single failure entry.
        /// </summary>
        public static DiagnosticResult GetDatabaseVersion(string target)
        {
            DiagnosticResult diagnosticResult = new DiagnosticResult();
            // The query returns rows of variable name and value, which is why the reader takes
            // column 1.
            string statement = "SHOW VARIABLES WHERE variable_name = 'version';";

            try
            {
                MySqlConnection connection = MySQLConnector.Connect(false);
                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    ControllerLog.WriteLog("Attempting to retrieve database version", LogType.Info);

                    cmd.CommandText = statement;

                    // Each returned row yields one entry; if no row comes back, the result stays
                    // empty and no dbVersion entry is added at all.
                    MySqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        string targetVersion = rdr.GetString(1);
                        ControllerLog.WriteLog("Version information received from DB " + targetVersion, LogType.Info);

                        // A case-insensitive test for MariaDB; any other server string, such as a
                        // MySQL one, gives a warning and skips the numeric comparison.
                        if (!targetVersion.ToLower().Contains("maria"))
                        {
                            diagnosticResult.Add("warning", "dbVersion", "mariaDB " + target + " is not installed, mySQL version installed, " + targetVersion);
                        }
                        else
                        {
                            // Keeps the text before the first hyphen, e.g. "10.6.12-MariaDB-log"
                            // gives "10.6.12".
                            string actualVersion = targetVersion.Split("-")[0];
                            System.Version oldVersion = new System.Version(target);
                            System.Version newVersion = new System.Version(actualVersion);
                            // CompareTo is positive when target is higher. With target "11.4.5"
                            // and actual "10.6.12" it is positive, so the outdated warning is
                            // added; actual "11.8.2" gives a negative value and the untested
                            // warning. The count of components matters: Version "11.4" is less
                            // than "11.4.0", so the two only match when written with the same
                            // number of parts.
                            int versionStatus = oldVersion.CompareTo(newVersion);

                            if (versionStatus != 0)
                            {
                                if (versionStatus > 0)
                                {
                                    diagnosticResult.Add("warning", "dbVersion", "Your MariaDB version (" + actualVersion + ") is outdated. We recommend updating to " + target + ". Check out the release notes and update here: https://mariadb.org/download/?t=mariadb&p=mariadb&r=11.4.5&os=windows&cpu=x86_64&pkg=msi");
                                }
                                else
                                {
                                    diagnosticResult.Add("warning", "dbVersion", "Heads up! You're using a newer MariaDB version (" + actualVersion + ") than our tested one (" + target + "). It should work fine, but we haven't verified it yet.");
                                }
                            }
                            else
                            {
                                diagnosticResult.Add("success", "dbVersion", "mariaDB is installed and on the recommended version: " + actualVersion);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog("Error checking database version: " + ex.Message, LogType.Info);

                diagnosticResult.Add("failure", "dbVersion", "Unable to retrieve database version - make sure that mariaDb is configured properly");
            }

            return diagnosticResult;
        }

        /// <summary>
        /// Asks Advapi32.TestWritePermissions whether the given domain account can write to path. A
        /// denial adds a second entry, keyed with a -help suffix, that gives the steps to grant
        /// full control.
        /// </summary>
        public static DiagnosticResult TestWritePermissions(string path, string domain, string username, string password)
        {
            DiagnosticResult result = new DiagnosticResult();
            // The key uses the second backslash-separated segment, e.g. "C:\Data\Logs" gives
            // "Data". For a null or empty path, or one without a backslash, the key is built
            // from the path as it is.
            string directory = string.IsNullOrEmpty(path) || !path.Contains("\\") ? path : path.Split("\\")[1];
            // directory is computed before the try so that the catch can still use it in its key
            // and message.
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    result.Add("failure", "writePermissions-" + path, "No path provided to check for permissions");
                }
                else
                {
                    ControllerLog.WriteLog("Testing write permissions for " + username + " in " + path, LogType.Info);

                    // Only a true result counts as configured; false adds the denial and the help
                    // entry, and an exception from the call goes to the catch below.
                    bool permissions = Advapi32.TestWritePermissions(path, domain, username, password);
                    if (permissions)
                    {
                        result.Add("success", "writePermissions-" + directory, "Permissions properly configured for " + directory);
                    }
                    else
                    {
                        result.Add("failure", "writePermissions-" + directory, "Permissions denied for " + directory + " to user " + username);
                        result.Add("failure", "writePermissions-" + directory + "-help", $"Navigate to {directory} in file explorer → right click {directory} → security tab → edit the permissions for {username} to grant “full control” permission.");
                    }
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog("Error in diagnostics TestWritePermissions: " + ex.Message, LogType.Info);
                result.Add("failure", "writePermissions-" + directory, "Unable to test permissions for " + directory + " to user " + username);
            }

            return result;
        }

        /// <summary>
        /// Tests the configured LDAP bind through LdapConnector.TestLdap and reports the service
        /// account and the connection as separate entries. On failure it adds a help entry chosen
        /// from the protocol-port pair: a nonstandard pair gets port advice, LDAPS-636 gets
        /// certificate advice, and LDAP-389 gets none. The config reads above the try are outside
        /// it, so an exception there reaches the caller.
        /// </summary>
        public static DiagnosticResult LdapDiagnostic()
        {
            string ldapDomain = ConfigWriter.currentConfig.dorrivioConfig.LdapDomain;
            string ldapUser = ConfigWriter.currentConfig.dorrivioConfig.LdapUser;
            string ldapProtocol = ConfigWriter.currentConfig.dorrivioConfig.LdapSsl ? "LDAPS" : "LDAP";
            int ldapPort = ConfigWriter.currentConfig.dorrivioConfig.LdapPort;
            // Yields e.g. "LDAPS-636", which is matched against PortAndProtocolPairs.
            string pair = $"{ldapProtocol}-{ldapPort}";

            DiagnosticResult result = new DiagnosticResult();

            //test AD connection 
            try
            {
                string adResult = LdapConnector.TestLdap();
                // Success is judged only from the returned text, by a case-sensitive search for
                // that word.
                if (adResult.Contains("successful"))
                {
                    result.Add("success", "testLDAPAcc", "AD Connection Status: Domain Service Account verification successful for user: [" + ldapUser + "] in Domain: " + ldapDomain);
                    result.Add("success", "testLDAP", "AD Connection Status: Domain Connection successful with current protocol and port: " + pair);
                }
                else
                {
                    result.Add("failure", "testLDAPAcc", "AD Connection Status: Domain Service Account verification unsuccessful for user: " + ldapUser + " in Domain: " + ldapDomain);
                    result.Add("failure", "testLDAP", "AD Connection Status: Domain Connection unsuccessful with current protocol and port: " + pair + ", Message: " + adResult);

                    // Example: LDAPS on port 389 gives "LDAPS-389", which is not in the list, so
                    // the port advice is added.
                    if (!PortAndProtocolPairs.Contains(pair))
                    {
                        result.Add("failure", "testLDAPAcc-port-help", $"Ensure the proper port is being used for LDAP vs LDAPS: LDAP -> 389 || LDAPS -> 636. Current setup has protocol: {ldapProtocol} and port: {ldapPort}");
                    }
                    else if (pair == "LDAPS-636")
                    {
                        result.Add("failure", "testLDAPAcc-port-help", "Check on your Certificate Authority (CA) and ensure the certificates are receiving updates. The certificates may be expired and need to be resigned by the CA, or improperly set up to propagate to the domain controllers.");
                    }
                }
            }
            catch (Exception ex)
            {
                // A thrown exception reports both its message and the pair that was tried.
                result.Add("failure", "testLDAP", "AD Connection Status: Connection Error: " + ex.Message);
                result.Add("failure", "testLDAP", "AD Connection Status: Domain Connection unsuccessful with current protocol and port: " + pair);
            }


            return result;
        }

        /// <summary>
        /// Run AD / LDAP connection diagnostics<br/>
        /// Find and test all domains and domain controllers configured (and not configured)
        /// </summary>

        public static DiagnosticResult FindAndTestDCs()
        {
            // Compares the domains and DCs found by LdapConnector.GetDomainsAndDcs with those in
            // the configuration, and times each DC that was found using TestDC.
            DiagnosticResult result = new DiagnosticResult();

            // Configured domains and DCs are copied in lowercase so that the in-use test below
            // ignores case, e.g. {"Corp.Local": ["DC1"]} becomes {"corp.local": ["dc1"]}.
            Dictionary<string, List<string>> configured = new Dictionary<string, List<string>>();
            if (ConfigWriter.currentConfig.dorrivioConfig.Domains != null)
            {
                foreach (var pair in ConfigWriter.currentConfig.dorrivioConfig.Domains)
                {
                    List<string> lower = new List<string>();
                    foreach (var dc in pair.Value)
                    {
                        lower.Add(dc.ToLower());
                    }
                    configured[pair.Key.ToLower()] = lower;
                }
            }

            // Only domains returned by discovery are reported; a configured domain or DC that
            // discovery does not return gets no entry.
            Dictionary<string, List<string>> available = LdapConnector.GetDomainsAndDcs();

            // An empty discovery result is the only case that adds the NoDomainsConfigured
            // failure.
            if (available.Keys.Count == 0)
            {
                result.Add("failure", "NoDomainsConfigured", "No domains configured");
            }

            //for each domain found analyze the dcs in use and not in use
            foreach (var domain in available.Keys)
            {
                if (available[domain].Count == 0)
                {
                    result.Add("failure", domain + "noDomainControllers", "No domain controllers found for " + domain);
                }
                else
                {
                    List<string> dcList = new List<string>();
                    Domain test = new Domain();
                    foreach (var dc in available[domain])
                    {
                        // Example: with the map above, domain "CORP.LOCAL" with DC "DC1" is marked
                        // in use, while a discovered "DC2" is not.
                        bool used = configured != null && configured.ContainsKey(domain.ToLower()) && configured[domain.ToLower()].Contains(dc.ToLower());

                        // Every discovered DC is contacted, in use or not; only the ResponseTime
                        // from the returned Domain is kept, one line per DC.
                        test = LdapConnector.TestDC(new Domain { Parent = domain, Name = dc });

                        dcList.Add(dc.ToLower() + (used ? ", in use. " : ", not in use. ") + "Response time: " + test.ResponseTime);
                    }

                    // Entries are keyed by domain name, so each domain gets its own success and
                    // list entries.
                    result.Add("success", domain + "DcSuccess", "Domain: " + domain + " has domain controller(s) configured");
                    result.Add("success", domain + "DcList", "Domain Controllers: " + "\n" +  $"[{string.Join("\n", dcList)}]");
                }
            }
            return result;
        }

        /// <summary>
        /// Samples enabled user objects under the configured path and checks whether the service account can write pwdLastSet on them,
        /// then scans recent logs for password reset errors.<br/>
        /// Returns a success, warning, or failure depending on whether the expected values are found.
        /// </summary>
        public static DiagnosticResult CanServiceAccountChangePassword(string domain, string ldapPath, int ldapPort, bool ldapSsl, string username, string password)
        {
            // Each readable sampled user's allowedAttributesEffective values become one list in
            // principals, in step with probedUsers. PasswordResetPermission.EvaluateAll turns
            // those lists into a single verdict. Entries use the key username + PasswordPerms,
            // with a _help suffix for advice and log findings.
            DiagnosticResult result = new DiagnosticResult();

            try
            {
                // With SSL the bind uses Secure plus SecureSocketsLayer; without it, Secure alone.
                AuthenticationTypes authType = ldapSsl ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure;
                // Forward slashes in the configured DN are escaped because ADSI paths use "/" as a
                // separator, e.g. OU=A/B becomes OU=A\/B.
                string rootLdapPath = string.IsNullOrWhiteSpace(ldapPath)
                    ? $"LDAP://{domain}:{ldapPort}"
                    : $"LDAP://{domain}:{ldapPort}/{ldapPath.Replace("/", "\\/")}";
                // scope only names the searched area in messages and logs.
                string scope = string.IsNullOrWhiteSpace(ldapPath) ? domain : ldapPath;

                var principals = new List<List<string>>();
                var probedUsers = new List<string>();
                var candidateUsers = new List<string>();
                // Counts sampled users that could not be read, whether attributes were missing or
                // an exception was thrown; it decides whether a Granted verdict is a success or a
                // warning.
                int unreadable = 0;

                //One candidate per OU first, so the sample reaches every OU it can rather than the first OU's.
                candidateUsers.AddRange(CollectOneUserPerContainer(domain, ldapPort, ldapPath, username, password, authType));

                //Then more candidates from a subtree search, to be spread across OUs when sampling.
                using (DirectoryEntry root = new DirectoryEntry(rootLdapPath, username, password, authType))
                using (DirectorySearcher ds = new DirectorySearcher(root))
                {
                    // Uses the same filter as the per-container search, so both sources yield the
                    // same kind of account. A DN found by both searches appears twice in
                    // candidateUsers.
                    ds.Filter = ProbeUserFilter;
                    ds.SearchScope = SearchScope.Subtree;
                    ds.SizeLimit = PasswordPermissionCandidateLimit;
                    ds.PropertiesToLoad.Add(DistinguishedNameProperty);

                    using (SearchResultCollection results = ds.FindAll())
                    {
                        foreach (SearchResult result1 in results)
                        {
                            if (result1.Properties.Contains(DistinguishedNameProperty))
                            {
                                candidateUsers.Add(result1.Properties[DistinguishedNameProperty][0]?.ToString());
                            }
                        }
                    }
                }

                // The sampler receives the whole candidate list, with the per-container users
                // first, and the probe count of 5 as its limit.
                var sampled = PasswordResetPermission.SelectSpreadByParent(candidateUsers, PasswordPermissionProbeCount);

                ControllerLog.WriteLog($"CanServiceAccountChangePassword: sampling {sampled.Count} user(s) from {candidateUsers.Count} candidate(s) under {scope}", LogType.Info);

                foreach (var user in sampled)
                {
                    try
                    {
                        // The user's DN is escaped the same way as the root path before its ADSI
                        // path is built.
                        string userPath = user.Replace("/", "\\/");

                        using (DirectoryEntry userEntry = new DirectoryEntry($"LDAP://{domain}:{ldapPort}/{userPath}", username, password, authType))
                        {
                            // Constructed attributes are only computed when named, so RefreshCache
                            // must request them before Properties can contain them.
                            userEntry.RefreshCache(new[] { "allowedAttributesEffective", AllowedAttributesProperty });

                            //allowedAttributesEffective is what is actually allowed; allowedAttributes alone can hide a deny.
                            if (!userEntry.Properties.Contains("allowedAttributesEffective") && !userEntry.Properties.Contains(AllowedAttributesProperty))
                            {
                                unreadable++;
                                ControllerLog.WriteLog($"CanServiceAccountChangePassword: {user} returned no constructed attributes; cannot determine", LogType.Info);
                                continue;
                            }

                            // When only allowedAttributes came back, effective stays empty, yet
                            // the user still counts as probed and EvaluateAll receives the empty
                            // list.
                            var effective = new List<string>();
                            if (userEntry.Properties.Contains("allowedAttributesEffective"))
                            {
                                foreach (var value in userEntry.Properties["allowedAttributesEffective"])
                                {
                                    effective.Add(value?.ToString());
                                }
                            }

                            principals.Add(effective);
                            probedUsers.Add(user);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception on one user counts that user as unreadable and moves on, so
                        // one bad entry does not end the check.
                        unreadable++;
                        ControllerLog.WriteLog($"CanServiceAccountChangePassword: could not read {user} - {ex}", LogType.Info);
                    }
                }

                // With zero probed users nothing can be judged. The result is a warning, not a
                // failure, the log scan still runs, and the method returns before EvaluateAll.
                if (probedUsers.Count == 0)
                {
                    ControllerLog.WriteLog($"CanServiceAccountChangePassword: no readable enabled user found under {scope}", LogType.Info);
                    result.Add("warning", username + "PasswordPerms", $"Could not verify whether service account: {username} can reset passwords - no enabled user account under {scope} could be read to test against. This is not a report that permissions are wrong. For more details, see: https://help.cyvotro.com/s/article/Enabling-Password-Reset");
                    AddPasswordResetLogScan(result, username);
                    return result;
                }

                // probedCsv and unreadableNote are shared by the verdict messages. unreadableNote
                // starts with a space so it can follow a sentence directly, and it is empty when
                // every sampled user was read.
                var probedCsv = $"{probedUsers.Count} sampled user(s): {string.Join(", ", probedUsers)}";
                var unreadableNote = unreadable > 0
                    ? $" {unreadable} further sampled user(s) could not be read, so this covers only part of {scope}."
                    : string.Empty;

                var verdict = PasswordResetPermission.EvaluateAll(principals);

                ControllerLog.WriteLog($"CanServiceAccountChangePassword: verdict {verdict} for {username} against {probedCsv} ({unreadable} unreadable)", LogType.Info);

                switch (verdict)
                {
                    case PasswordResetPermissionVerdict.Granted:
                        // Granted is a success only when every sampled user was read; if any user
                        // was unreadable, it is reported as a warning that carries unreadableNote.
                        if (unreadable == 0)
                        {
                            result.Add("success", username + "PasswordPerms",
                                $"Service account: {username} can write pwdLastSet on user objects under {scope} (verified against {probedCsv}).\r\n"
                                + $"This is the attribute the change-password-at-next-login step needs; it does not by itself confirm the Reset Password extended right, and it is a sample rather than every OU.\r\n"
                                + $"If password reset issues persist, verify the following:\r\n"
                                + $"- Group policies are not blocking password changes.\r\n"
                                + $"- The user account is not locked, disabled, or restricted by password policies.\r\n"
                                + $"- Password complexity, minimum password age, and history requirements are met.\r\n"
                                + $"- Active Directory replication and domain controller connectivity are functioning properly.\r\n"
                                + $"For more details, see: https://help.cyvotro.com/s/article/Enabling-Password-Reset");
                        }
                        else
                        {
                            result.Add("warning", username + "PasswordPerms",
                                $"Service account: {username} can write pwdLastSet on every user object that could be checked under {scope} ({probedCsv}), and no permissions problem was found.{unreadableNote}\r\n"
                                + $"This is not a report that permissions are wrong. For more details, see: https://help.cyvotro.com/s/article/Enabling-Password-Reset");
                        }
                        break;

                    case PasswordResetPermissionVerdict.Denied:
                        // Denied adds a failure plus a separate _help entry describing the
                        // delegation step.
                        result.Add("failure", username + "PasswordPerms", $"Service account: {username} cannot write pwdLastSet on any of the user objects sampled under {scope} ({probedCsv}), so password resets will not prompt those users for a new password.{unreadableNote}");
                        result.Add("failure", username + "PasswordPerms_help", $"Ensure delegated password reset permissions are set for {username} on the user OUs under {scope} - see https://help.cyvotro.com/s/article/Enabling-Password-Reset for more information");
                        break;

                    case PasswordResetPermissionVerdict.Mixed:
                        result.Add("warning", username + "PasswordPerms", $"Service account: {username} can write pwdLastSet on some but not all of the user objects sampled under {scope} ({probedCsv}), so password resets will prompt for a new password in some OUs and not others.{unreadableNote}\r\n"
                            + $"Check that the delegation is applied to every OU containing users that CyvoTro resets. For more details, see: https://help.cyvotro.com/s/article/Enabling-Password-Reset");
                        break;

                    default:
                        //A sample that returned no allowedAttributes is not a report of what it could have returned.
                        result.Add("warning", username + "PasswordPerms", $"Could not verify whether service account: {username} can reset passwords - no sampled user under {scope} could be read ({probedCsv}). This is not a report that permissions are wrong. For more details, see: https://help.cyvotro.com/s/article/Enabling-Password-Reset");
                        break;
                }

                // The log scan runs after every verdict and on the early return above, but not
                // when the try fails before reaching it.
                AddPasswordResetLogScan(result, username);
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog($"CanServiceAccountChangePassword: check failed - {ex}", LogType.Info);

                var warningKey = username + "PasswordPerms";
                // All three collections are checked for the key, so an entry already added before
                // the exception is not joined by a second warning under the same key.
                bool alreadyReported = result.Warning[warningKey] != null || result.Failure[warningKey] != null || result.Success[warningKey] != null;

                if (!alreadyReported)
                {
                    result.Add("warning", warningKey, "Unable to check whether service account: " + username + " has permissions to change passwords. This is not a report that permissions are wrong. Error: " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Picks one enabled user directly inside the configured path and inside each of the first few OUs found below it, asking each container
        /// directly rather than relying on a single subtree search to span every OU.
        /// </summary>
        private static List<string> CollectOneUserPerContainer(string domain, int ldapPort, string ldapPath, string username, string password, AuthenticationTypes authType)
        {
            // Returns at most one DN per container: the configured path, when one is given, plus
            // up to five OUs found below it.
            var founds = new List<string>();
            var containers = new List<string>();

            //The configured path is always checked itself.
            if (!string.IsNullOrWhiteSpace(ldapPath))
            {
                containers.Add(ldapPath);
            }

            // A failure while listing OUs is only logged, so the configured path, if any, is still
            // searched.
            try
            {
                using (DirectoryEntry root = new DirectoryEntry(string.IsNullOrWhiteSpace(ldapPath) ? $"LDAP://{domain}:{ldapPort}" : $"LDAP://{domain}:{ldapPort}/{ldapPath.Replace("/", "\\/")}", username, password, authType))
                using (DirectorySearcher ds = new DirectorySearcher(root))
                {
                    ds.Filter = "(objectCategory=organizationalUnit)";
                    ds.SearchScope = SearchScope.Subtree;
                    // The OU search reuses the probe count as its size limit, which keeps the
                    // number of per-container searches small.
                    ds.SizeLimit = PasswordPermissionProbeCount;
                    ds.PropertiesToLoad.Add(DistinguishedNameProperty);

                    using (SearchResultCollection results = ds.FindAll())
                    {
                        foreach (SearchResult result1 in results)
                        {
                            if (result1.Properties.Contains(DistinguishedNameProperty))
                            {
                                string dn = result1.Properties[DistinguishedNameProperty][0]?.ToString();

                                if (!string.IsNullOrWhiteSpace(dn))
                                {
                                    containers.Add(dn);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog($"CollectOneUserPerContainer: could not enumerate containers - {ex}", LogType.Info);
            }

            //Each container is searched one level deep, so only its own children are returned.
            foreach (var container in containers)
            {
                try
                {
                    using (DirectoryEntry containerEntry = new DirectoryEntry($"LDAP://{domain}:{ldapPort}/{container.Replace("/", "\\/")}", username, password, authType))
                    using (DirectorySearcher ds = new DirectorySearcher(containerEntry))
                    {
                        ds.Filter = ProbeUserFilter;
                        ds.SearchScope = SearchScope.OneLevel;
                        ds.PropertiesToLoad.Add(DistinguishedNameProperty);

                        // FindOne takes only the first match; a container with no direct user adds
                        // nothing.
                        SearchResult result1 = ds.FindOne();

                        if (result1 == null || !result1.Properties.Contains(DistinguishedNameProperty))
                        {
                            continue;
                        }

                        string dn = result1.Properties[DistinguishedNameProperty][0]?.ToString();

                        if (!string.IsNullOrWhiteSpace(dn))
                        {
                            founds.Add(dn);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing container is logged and skipped, and the remaining containers are
                    // still searched.
                    ControllerLog.WriteLog($"CollectOneUserPerContainer: could not sample {container} - {ex}", LogType.Info);
                }
            }

            return founds;
        }

        /// <summary>
        /// Scans recent logs for password reset errors, warning if any are found.
        /// </summary>
        private static void AddPasswordResetLogScan(DiagnosticResult result, string username)
        {
            try
            {
                // Any text other than exactly "No errors found" is taken as a description of where
                // errors were found and is inserted into the warning.
                string logErrors = ConnectorDiagnostics.ScanForPasswordResetErrors();

                if (logErrors != "No errors found")
                {
                    result.Add("warning", username + "PasswordPerms_help", "Detected errors in log files (past 24 hours):\r\n Password reset errors were detected in the log files at " + logErrors + ". Please review and resolve these errors to ensure proper password reset functionality.");
                }
            }
            catch (Exception ex)
            {
                // Scan failures are only logged, so they never change the permission entry already
                // recorded.
                ControllerLog.WriteLog($"AddPasswordResetLogScan: log scan failed - {ex}", LogType.Info);
            }
        }

        /// <summary>
        /// Checks the logon account of a service against the service account configured in setup.
        /// The service name defaults to the current service name (ServiceControl.serviceName).
        /// "info" signals that the service logon account cannot be read.
        /// </summary>
        public static DiagnosticResult CheckServiceLogonAccount(string serviceName = null, string helpCenterUrl = null)
        {
            DiagnosticResult result = new DiagnosticResult();

            try
            {
                // A blank serviceName falls back to ServiceControl.serviceName.
                string svc = !string.IsNullOrWhiteSpace(serviceName) ? serviceName : ServiceControl.serviceName;
                var version = ConfigWriter.GetConfigInfo();
                // Example: domain "CORP" and user "svc" give "CORP\svc". No user gives null, which
                // ends the check with a configuration warning before WMI is queried.
                string expectedAccount = ServiceLogonAccountRule.ExpectedAccount(version.dorrivioConfig?.LdapDomain, version.dorrivioConfig?.LdapUser);

                if (string.IsNullOrWhiteSpace(expectedAccount))
                {
                    result.Add("warning", "serviceLogonAccountConfig", svc + " configuration warning: No service account configured.");
                    return result;
                }

                // The WMI object path for the service, with the name placed between single quotes
                // as given.
                string path = string.Format("Win32_Service.Name='{0}'", svc);
                using (ManagementObject service = new ManagementObject(new ManagementPath(path)))
                {
                    // StartName may come back padded, trim it before comparing.
                    string startName = (service["StartName"] as string)?.Trim();
                    // Check recomputes the expected account from the configuration and maps the
                    // verdict to an entry type and message; Unknown, from a blank StartName,
                    // becomes info.
                    var (verdict, type, logon) = ServiceLogonAccountRule.Check(version.dorrivioConfig, svc, startName, helpCenterUrl);
                    if (verdict == ServiceLogonVerdict.Unknown)
                    {
                        ControllerLog.WriteLog("Service logon account check: no StartName for " + svc, LogType.Info);
                    }
                    // Adds one serviceLogonAccount entry, whose type comes from Describe as
                    // success, warning or info.
                    result.Add(type, "serviceLogonAccount", logon);
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog("Service logon account check failed: " + ex.Message, LogType.Info);
                // Any exception while reading the service, including from WMI, is reported as info
                // rather than as a failure.
                result.Add("info", "serviceLogonAccount", "Could not verify the service logon account.");
            }

            return result;
        }
    }
}
