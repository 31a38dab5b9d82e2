/*
 * Builds LDAP connections to Active Directory domain controllers, checks that each one binds, runs
 * searches on them, turns the results into strings, and probes every configured controller on a
 * timer. Most entry builders first pick a DC and replace the shared static dCStatus, then bind
 * through IsValidDe, which starts that DC's stopwatch. The search helpers later call JobDone,
 * which records the elapsed time in DCManager's performance cache, so the order is build, bind,
 * search. A bind failure of "server is not operational" marks the tracked DC broken. Failures
 * surface as exceptions whose message starts with a numeric code such as "404:" or "412:", and the
 * heartbeat turns per-DC test results into a verdict for the rollback handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using ADBusinessLogic.Searchers;
using Newtonsoft.Json.Linq;
using Timer = System.Timers.Timer;

namespace RPCServer.Library
{
    public static class ADSearcher
    {
        /// <summary>
        /// Computed on every read, so a change to LdapSsl takes effect on the next connection.
        /// ServerBind is always included, and SSL is added only when LdapSsl is set.
        /// </summary>
        public static AuthenticationTypes authType => Configs.dorrivioConfig.LdapSsl
            ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.ServerBind
            : AuthenticationTypes.Secure | AuthenticationTypes.ServerBind;

        public static Dictionary<string, DirectoryEntry> deDict = new Dictionary<string, DirectoryEntry>();
        public static System.Timers.Timer heartbeat;
        /// <summary>
        /// Shared by all callers and threads. Each builder that picks a DC overwrites it, and
        /// IsValidDe, the search helpers and JobDone then act on whichever DCStatus was set last.
        /// </summary>
        private static DCStatus dCStatus = null;
        /// <summary>
        /// Set after a connection or credential failure has been logged at Error, so repeats log
        /// only at Debug. IsValidDe clears it on the next successful bind.
        /// </summary>
        static bool _reported = false;

        public enum DCTestResult { Success, Failed, TimedOut, Rejected }

        /// <summary>
        /// Sets up a one-shot timer that re-arms itself after each run, so two heartbeat checks
        /// never overlap. It has to run once at startup for the heartbeat to exist.
        /// </summary>
        public static void SetupHeartbeat()
        {
            // Returns early if the timer already exists, so repeated setup calls do not attach a
            // second Elapsed handler.
            if (heartbeat != null) { return; }

            // When the heartbeat is switched off, no timer is created and the rollback handler is
            // told to forget its pending state.
            if (!Configs.dorrivioConfig.CheckldapHeartBeat)
            {
                Configs.heartbeatRollback.Forget("LDAP heartbeat is off");
                return;
            }

            // With NTLM off the timer is still created and DCs are still probed. The rollback
            // handler is only told to forget, and heartbeatActive below evaluates to false.
            if (!Configs.dorrivioConfig.NTLM)
            {
                Configs.heartbeatRollback.Forget("NTLM is off, so the heartbeat does not check the LDAP account");
            }

            heartbeat = new Timer();
            Configs.logger.Info("Setting up LDAP Heartbeat.");
            heartbeat.Interval = Configs.dorrivioConfig.LdapHeartBeat;
            // AutoReset is false, so the timer fires once; the finally block below re-enables it
            // only after the whole check has finished.
            heartbeat.AutoReset = false;
            heartbeat.Elapsed += (sender, args) =>
            {
                try
                {
                    var failedServersCount = 0;
                    var rejectedServersCount = 0;
                    var timedOutServersCount = 0;
                    var heartBeatTimeout = Configs.openConfig.HeartbeatTimeoutMs;
                    var failedDCs = new List<string>();
                    var timedOutDCs = new List<string>();

                    // The config view is captured before any DC is tested, so the rollback handler
                    // receives the configuration that was actually exercised, even if the config
                    // changes mid-check.
                    var testedConfig = Configs.heartbeatRollback.Snapshot(() => Configs.RollbackView(Configs.dorrivioConfig));

                    Configs.logger.Info($"LDAP Heartbeat check starting (timeout: {heartBeatTimeout}ms).");

                    foreach (var domains in Configs.dorrivioConfig.Domains)
                    {
                        foreach (var item in domains.Value)
                        {
                            var dcName = item;
                            var domainName = domains.Key;

                            // Each DC is tested on its own task and waited on in turn. A task that
                            // misses the timeout is not cancelled; it keeps running in the
                            // background while the loop moves to the next DC.
                            var testTask = Task.Run(() => TestDomainControllerResult(domainName, dcName));
                            DCTestResult result;

                            if (testTask.Wait(heartBeatTimeout))
                            {
                                result = testTask.Result;
                            }
                            else
                            {
                                result = DCTestResult.TimedOut;
                                Configs.logger.Warn($"TestDomainController: DC {dcName} on domain {domainName} timed out (timeout: {heartBeatTimeout}ms).");
                            }

                            // A rejected result counts both as rejected and as failed. For
                            // example, with 3 DCs where one rejects credentials, one times out and
                            // one succeeds, failed=1, rejected=1, timedOut=1, unhealthy=2 and
                            // total=3.
                            if (result == DCTestResult.Rejected)
                                rejectedServersCount++;
                            if (result == DCTestResult.Failed || result == DCTestResult.Rejected)
                            {
                                failedServersCount++;
                                failedDCs.Add($"{dcName}.{domainName}");
                                Configs.logger.Warn($"TestDomainController: DC {dcName} on domain {domainName} failed.");
                            }
                            else if (result == DCTestResult.TimedOut)
                            {
                                timedOutServersCount++;
                                timedOutDCs.Add($"{dcName}.{domainName}");
                            }
                        }
                    }

                    // Count timed-out servers as failures for the heartbeat decision
                    var unhealthyServersCount = failedServersCount + timedOutServersCount;
                    // The total is taken from the current Domains config after the loop, not from
                    // the number of DCs the loop tested.
                    var totalServersCount = Configs.dorrivioConfig.Domains.Sum(d => d.Value.Count);

                    if (unhealthyServersCount > 0)
                    {
                        Configs.logger.Warn($"Heartbeat results: {failedServersCount} failed, {timedOutServersCount} timed out (timeout: {heartBeatTimeout}ms), out of {totalServersCount} total DCs.");
                        if (failedDCs.Count > 0)
                            Configs.logger.Warn("Failed DCs: " + string.Join(", ", failedDCs));
                        if (timedOutDCs.Count > 0)
                            Configs.logger.Warn("Timed out DCs: " + string.Join(", ", timedOutDCs));
                    }
                    else if (totalServersCount == 0)
                    {
                        Configs.logger.Info("LDAP Heartbeat check completed. No domain controllers are configured; nothing to check.");
                    }
                    else
                    {
                        Configs.logger.Info($"LDAP Heartbeat check completed. All {totalServersCount} DCs healthy.");
                    }

                    // ConfigRollback.Judge receives the total, unhealthy and rejected counts and
                    // returns the verdict; the warning below is logged only for the Failed and
                    // Rejected verdicts.
                    var verdict = ConfigRollback.Judge(totalServersCount, unhealthyServersCount, rejectedServersCount);

                    if (verdict == ConfigRollback.HeartbeatVerdict.Failed || verdict == ConfigRollback.HeartbeatVerdict.Rejected)
                    {
                        Configs.logger.Warn($"Heartbeat failed on ALL {totalServersCount} DCs (failed: {failedServersCount}, of which rejected credentials: {rejectedServersCount}, timed out: {timedOutServersCount}), restarting DORRIVIO.");
                    }

                    var heartbeatActive = Configs.dorrivioConfig.NTLM && Configs.dorrivioConfig.CheckldapHeartBeat;
                    // heartbeatActive is true only when both NTLM and the heartbeat check are on.
                    // The rollback handler gets the snapshot taken before testing and
                    // ElsaRix.Restart as the action it may invoke.
                    Configs.heartbeatRollback.AfterHeartbeat(verdict, heartbeatActive, () => testedConfig, ElsaRix.Restart);
                }
                catch (Exception ex)
                {
                    // Any exception thrown while checking is logged here so the finally block can
                    // still re-arm the timer.
                    Configs.logger.Error($"LDAP Heartbeat encountered an unexpected error: {ex}");
                }
                finally
                {
                    // Stop followed by Enabled = true restarts the interval countdown from zero,
                    // so the next check starts a full interval after this one ends.
                    heartbeat.Stop();
                    heartbeat.Enabled = true;
                }
            };
            // Starts the first countdown; every later run is started from the handler's finally
            // block.
            heartbeat.Enabled = true;
        }

        [NewRelic.Api.Agent.Transaction]
        public static DirectoryEntry GetMainEntry(string protocol)
        {
            // The path names only the domain, with no DC, port or container. The credentialed form
            // uses the DirectoryEntry default authentication rather than authType.
            var path = protocol + "://" + Configs.dorrivioConfig.LdapDomain;
            var de = Configs.dorrivioConfig.NTLM ? new DirectoryEntry(path, Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass)
                : new DirectoryEntry(path);
            IsValidDe(de);
            return de;
        }

        // This is based on the assumption that Subdomains only exist in LDAP and not in Cyvotro
        [NewRelic.Api.Agent.Transaction]
        public static DirectoryEntry GetMainEntryWithPath(string protocol, string path)
        {
            // Delegates to the subdomain builder with the configured main domain, so a DC is
            // picked and dCStatus is replaced just as for a subdomain.
            return GetSubdomainEntryWithPath(protocol, Configs.dorrivioConfig.LdapDomain, path);
        }

        public static DirectoryEntry GetMainEntryWithDefaultPath(string protocol)
        {
            // Uses DCManager.GetDC rather than the performance-optimised pick, and does not update
            // dCStatus.
            string dc = DCManager.GetDC(Configs.dorrivioConfig.LdapDomain);

            DirectoryEntry de = new DirectoryEntry(string.Format("{0}://{1}.{2}:{3}/{4}", new object[] { protocol, dc, Configs.dorrivioConfig.LdapDomain, Configs.dorrivioConfig.LdapPort, Configs.dorrivioConfig.LdapPath }), Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, authType);

            IsValidDe(de);

            return de;
        }

        [NewRelic.Api.Agent.Transaction]
        public static DirectoryEntry GetSubdomainEntry(string protocol, string domain, string dc=null)
        {
            // A null or empty dc lets DCManager choose the DC for the domain.
            if (string.IsNullOrEmpty(dc))
            {
                dc = DCManager.GetPerformanceOptimisedDC(domain);
            }
            // Replaces the shared status before binding, so the stopwatch that IsValidDe starts
            // and the broken flag it may set belong to this DC.
            dCStatus = new DCStatus(domain, dc);
            var path = $"{protocol}://{dc}.{domain}:{Configs.dorrivioConfig.LdapPort}";
            var de = Configs.dorrivioConfig.NTLM ? new DirectoryEntry(path, Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, authType)
                : new DirectoryEntry(path);
            IsValidDe(de);
            return de;
        }

        [NewRelic.Api.Agent.Transaction]
        public static DirectoryEntry GetSubdomainConnection(string protocol, string domain)
        {
            // Binds to the domain name itself with no DC prefix, and does not touch dCStatus. The
            // auth flags here leave out ServerBind, unlike authType.
            var de = Configs.dorrivioConfig.NTLM ? new DirectoryEntry($"{protocol}://{domain}:{Configs.dorrivioConfig.LdapPort}", Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass,
                AuthenticationTypes.Secure | (Configs.dorrivioConfig.LdapSsl ? AuthenticationTypes.SecureSocketsLayer : 0))
                : new DirectoryEntry($"{protocol}://{domain}:{Configs.dorrivioConfig.LdapPort}");
            IsValidDe(de);
            return de;
        }

        [NewRelic.Api.Agent.Transaction]
        public static DirectoryEntry GetSubdomainEntryWithPath(string protocol, string domain, string path, string dc = null)
        {
            if (string.IsNullOrEmpty(dc))
            {
                dc = DCManager.GetPerformanceOptimisedDC(domain);
            }
            dCStatus = new DCStatus(domain, dc);
            // Forward slashes in the DN are escaped because ADsPath uses '/' as its separator; for
            // example "OU=A/B,DC=x" becomes "OU=A\/B,DC=x".
            var de = Configs.dorrivioConfig.NTLM ? new DirectoryEntry($"{protocol}://{dc}.{domain}:{Configs.dorrivioConfig.LdapPort}/{path.Replace("/", "\\/")}", Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, authType)
                : new DirectoryEntry($"{protocol}://{dc}.{domain}:{Configs.dorrivioConfig.LdapPort}/{path.Replace("/", "\\/")}");
            IsValidDe(de);
            return de;
        }

        [NewRelic.Api.Agent.Transaction]
        public static DirectoryEntry GetSubdomainEntryWithPathNoDC(string protocol, string domain, string path)
        {
            // Same path form as the DC-specific builder, but addressed at the domain name, so no
            // DC is picked and dCStatus is left as it was.
            var de = Configs.dorrivioConfig.NTLM ? new DirectoryEntry($"{protocol}://{domain}:{Configs.dorrivioConfig.LdapPort}/{path.Replace("/", "\\/")}", Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, authType)
                : new DirectoryEntry($"{protocol}://{domain}:{Configs.dorrivioConfig.LdapPort}/{path.Replace("/", "\\/")}");
            IsValidDe(de);
            return de;
        }

        [NewRelic.Api.Agent.Transaction]
        public static DirectoryEntry GetEntryGuid(string protocol, string ldapGuid)
        {
            return GetEntryGuidWithDomain(protocol, ldapGuid, Configs.dorrivioConfig.LdapDomain);
        }

        [NewRelic.Api.Agent.Transaction]
        public static DirectoryEntry GetEntryGuidMultiDomain(string protocol, string ldapGuid)
        {
            // Tries each known domain in order and returns the first one that binds. A GUID that
            // does not exist in a domain makes IsValidDe throw, and the loop then moves on.
            foreach (var domain in DCManager.domains)
            {
                try
                {
                    return GetEntryGuidWithDomain(protocol, ldapGuid, domain);
                }
                catch (Exception)
                {
                    continue;
                }
            }

            // Reached only when every domain threw, including for connection or credential errors,
            // so callers get null rather than an exception.
            return null!;
        }

        [NewRelic.Api.Agent.Transaction]
        public static DirectoryEntry GetEntryGuidWithDomain(string protocol, string ldapGuid, string domain, string dc = null)
        {
            if (string.IsNullOrEmpty(dc))
            {
                dc = DCManager.GetPerformanceOptimisedDC(domain);
            }
            dCStatus = new DCStatus(domain, dc);
            // The <GUID=...> form asks the server to resolve the object by its GUID, so the bind
            // itself fails with a 404 when the object does not exist in that domain.
            var de = Configs.dorrivioConfig.NTLM ? new DirectoryEntry($"{protocol}://{dc}.{domain}:{Configs.dorrivioConfig.LdapPort}/<GUID={ldapGuid}>", Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, authType)
                : new DirectoryEntry($"{protocol}://{dc}.{domain}:{Configs.dorrivioConfig.LdapPort}/<GUID={ldapGuid}>");
            IsValidDe(de);
            // JobDone is called right after the bind, so the time recorded for this DC covers only
            // the bind.
            dCStatus.JobDone(de);
            return de;
        }

        [NewRelic.Api.Agent.Transaction]
        public static SearchResult GetSrWithDN(DirectoryEntry de, string dn)
        {
            // The DN is escaped before it goes into the filter, so characters such as parentheses
            // in a name do not change the filter's structure.
            var filter = $"(distinguishedname={EscapeFilterValue(dn)})";
            var sr = SearchDeForOne(de, filter, new string[] { });

            // SearchDeForOne throws its own 404 before returning null, so this branch is reached
            // only if a match comes back as null.
            if (sr == null)
                throw new Exception($"404:Could not find the requested dn {dn}.");

            return sr;
        }

        /// <summary>
        /// Applies LDAP filter escaping (RFC 4515) to backslash, asterisk, both parentheses and
        /// NUL, and copies every other character unchanged. For example "a(b)*" becomes
        /// "a\28b\29\2a".
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        [NewRelic.Api.Agent.Transaction]
        public static SearchResult GetSrWithGuid(DirectoryEntry de, string ldapGuid, string[] props)
        {
            // Throws FormatException when ldapGuid is not a valid GUID string; that error is not
            // wrapped here.
            var guid = new Guid(ldapGuid);
            // ToByteArray puts the first three GUID fields in little-endian order, which matches
            // how objectGUID is stored. For example "01020304-..." starts with bytes 04 03 02 01.
            byte[] byteGuid = guid.ToByteArray();
            var queryGuid = new StringBuilder();
            // Each byte is written as a backslash plus two uppercase hex digits, the escaped
            // binary form the filter matches against objectGUID.
            foreach (byte b in byteGuid) { queryGuid.Append(string.Format("\\{0}", b.ToString("X2"))); }

            var filter = $"(objectguid={queryGuid})";
            var sr = SearchDeForOne(de, filter, props);

            if (sr == null)
                throw new Exception($"404:Could not find the requested guid {ldapGuid}.");

            return sr;
        }

        /// <summary>
        /// Returns the first subtree match. A timeout of 0 keeps the searcher's default client
        /// timeout, and an empty property list loads the default attribute set.
        /// </summary>
        [NewRelic.Api.Agent.Transaction]
        public static SearchResult SearchDeForOne(DirectoryEntry de, string filter, string[] propertyList, int timeout = 0)
        {
            SearchResult sr = null;
            try
            {
                using (var ds = new DirectorySearcher(de))
                {
                    ds.Filter = filter;
                    ds.SearchScope = SearchScope.Subtree;
                    if (timeout != 0) { ds.ClientTimeout = TimeSpan.FromMilliseconds(timeout); }
                    if (propertyList.Length != 0) { ds.PropertiesToLoad.AddRange(propertyList); }
                    // FindAll is used rather than FindOne and the collection is disposed here. The
                    // SearchResult copied out keeps its loaded properties after the collection is
                    // disposed.
                    using (var searchResults = ds.FindAll())
                    {
                        if (searchResults.Count == 0)
                            throw new Exception("404:Could not find the requested item.");

                        sr = searchResults[0];
                    }
                }
            }
            catch (Exception ex) when (!ex.Message.StartsWith("404:"))
            {
                Configs.logger.Error(ex.Message);
                throw new Exception("412:Unable to make LDAP connection.");
            }

            // Reached only on success, so the DC's timing sample is recorded only when a result
            // was found.
            dCStatus?.JobDone(de);
            return sr;
        }

        [NewRelic.Api.Agent.Transaction]
        public static ResultPropertyValueCollection SearchDeGroups(DirectoryEntry de)
        {
            // SearchScope: Base and ExtendedDN is essential here to make sure that results return as pair, one for group name and another for group's DN.
            SearchResult sr = null;
            try
            {
                using (var oSearcher = new DirectorySearcher(de))
                {
                    // A Base-scope search reads only the bound object itself, so the single result
                    // carries that object's memberOf values.
                    oSearcher.SearchScope = SearchScope.Base;
                    oSearcher.ExtendedDN = ExtendedDN.Standard;
                    oSearcher.PropertiesToLoad.Clear();
                    oSearcher.PropertiesToLoad.Add("memberOf");
                    using (var searchResults = oSearcher.FindAll())
                    {
                        if (searchResults.Count == 0)
                            throw new Exception("404:Could not find the requested item.");
                        sr = searchResults[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike SearchDeForOne, this catch has no filter, so the "404:" thrown above also
                // comes out as "412:".
                Configs.logger.Error(ex.Message);
                throw new Exception("412:Unable to make LDAP connection.");
            }

            dCStatus?.JobDone(de);
            // Returns only the memberOf values; with ExtendedDN set, each value includes the
            // group's extended identifiers as well as its DN.
            return sr?.Properties["memberOf"];
        }

        [NewRelic.Api.Agent.Transaction]
        public static SearchResultCollection SearchDeForAll(DirectoryEntry de, string filter, string[] propertyList)
        {
            try
            {
                using (var oSearcher = new DirectorySearcher(de))
                {
                    // Paging at 100 lets the server return more than its single-response size
                    // limit. ServerPageTimeLimit is read from GsTimeLimit in seconds.
                    oSearcher.PageSize = 100;
                    oSearcher.Filter = filter;
                    oSearcher.Asynchronous = true;
                    oSearcher.SearchScope = SearchScope.Subtree;
                    oSearcher.ServerPageTimeLimit = new TimeSpan(0, 0, Configs.dorrivioConfig.GsTimeLimit);
                    if (propertyList.Length != 0)
                    {
                        oSearcher.PropertiesToLoad.AddRange(propertyList);
                    }
                    // The returned collection is owned by the caller, who must dispose it;
                    // disposing the searcher here does not dispose it.
                    return oSearcher.FindAll();
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Error(ex.Message);
                throw new Exception("412:Unable to make LDAP connection.");
            }
            finally
            {
                // If no results, then the DC is working fine
                dCStatus?.JobDone(de);
            }
        }

        // Unlike above function, this function will return result in asc order
        [NewRelic.Api.Agent.Transaction]
        public static SearchResultCollection SearchDeForAllSorted(DirectoryEntry de, string filter, string[] propertyList)
        {
            try
            {
                using (var oSearcher = new DirectorySearcher(de))
                {
                    oSearcher.PageSize = 100;
                    oSearcher.Filter = filter;
                    // Server-side sort on cn gives ascending order. Unlike SearchDeForAll, no
                    // scope or page time limit is set and JobDone is never called.
                    oSearcher.Sort = new SortOption("cn", SortDirection.Ascending);
                    oSearcher.Asynchronous = true;
                    if (propertyList.Length != 0)
                    {
                        oSearcher.PropertiesToLoad.AddRange(propertyList);
                    }
                    return oSearcher.FindAll();
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Error(ex.Message);
                throw new Exception("412:Unable to make LDAP connection.");
            }
        }

        [NewRelic.Api.Agent.Transaction]
        public static SearchResultCollection SearchDePaged(DirectoryEntry de, string filter, string[] propertyList, int limit, int offset)
        {
            try
            {
                using (var oSearcher = new DirectorySearcher(de))
                {
                    oSearcher.SearchScope = SearchScope.Subtree;
                    oSearcher.Sort = new SortOption("cn", SortDirection.Ascending);
                    // Virtual list view offsets start at 1, so the target is offset+1 with no
                    // entries before it and limit-1 after it. For example limit 10 and offset 20
                    // return entries 21 to 30 of the cn-sorted list. The Sort above is needed for
                    // a virtual list view.
                    oSearcher.VirtualListView = new DirectoryVirtualListView(0, limit - 1, 1 + offset);
                    oSearcher.Filter = filter;
                    if (propertyList.Length != 0)
                    {
                        oSearcher.PropertiesToLoad.AddRange(propertyList);
                    }
                    return oSearcher.FindAll();
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Error(ex.Message);
                throw new Exception("412:Unable to make LDAP connection.");
            }
        }

        [NewRelic.Api.Agent.Transaction]
        public static string GetPropertyFromDe(DirectoryEntry de, string propName)
        {
            // Stays empty when the property is missing or cannot be converted, because the outer
            // catch swallows the index or cast error.
            string propValue = string.Empty;
            var ppn = propName.ToLower();

            try
            {
                switch (ppn)
                {
                    case "objectguid":
                        // Binary objectGUID bytes become the standard dashed GUID string.
                        propValue = new Guid((byte[])de.Properties[propName][0]).ToString();
                        break;
                    case "objectsid":
                        // The binary SID is parsed from offset 0 and written in its string form,
                        // for example "S-1-5-21-...".
                        var securityIdentifier = new SecurityIdentifier((byte[])de.Properties[propName][0], 0);
                        propValue = securityIdentifier.ToString();
                        break;
                    case "whenchanged":
                        try
                        {
                            // Converts the stored value with Convert.ToDateTime, which uses the
                            // current culture, and reformats it as "yyyy-MM-dd HH:mm:ss". If
                            // parsing fails, the value stays empty.
                            var ldap_whenc = Convert.ToDateTime(de.Properties[propName][0].ToString());
                            propValue = ldap_whenc.ToString("yyyy-MM-dd HH:mm:ss");

                        }
                        catch (Exception)
                        {
                            Configs.logger.Debug($"Failed to change date time");
                        }
                        break;
                    default:
                        // Only the first value is returned, so a multi-valued property loses its
                        // other values.
                        propValue = de.Properties[propName][0].ToString();
                        break;
                }
            }
            catch
            {
                //Property wouldn't be added
            }
            return propValue;
        }

        [NewRelic.Api.Agent.Transaction]
        public static Dictionary<string, string> GetAllPropertiesFromDe(DirectoryEntry de)
        {
            var dictPropValue = new Dictionary<string, string>();
            foreach (string propName in de.Properties.PropertyNames)
            {
                // Keys are lowercased, but the original name is used for the lookup.
                dictPropValue.Add(propName.ToLower(), GetPropertyFromDe(de, propName));
            }
            return dictPropValue;
        }

        [NewRelic.Api.Agent.Transaction]
        public static Dictionary<string, string> GetSelectedPropertiesFromDe(DirectoryEntry de, string[] propertyList)
        {
            var dictPropValue = new Dictionary<string, string>();
            foreach (string propName in de.Properties.PropertyNames)
            {
                // The list is compared against the lowercased property name, so entries in
                // propertyList must be lowercase to match. Only properties that exist on the entry
                // get a key.
                if (propertyList.Contains(propName.ToLower()))
                {
                    dictPropValue.Add(propName.ToLower(), GetPropertyFromDe(de, propName));
                }
            }
            return dictPropValue;
        }

        [NewRelic.Api.Agent.Transaction]
        public static string GetPropertyFromSr(SearchResult? sr, string propName)
        {
            string propValue = string.Empty;
            var ppn = propName.ToLower();
            try
            {
                switch (ppn)
                {
                    case "objectguid":
                        propValue = new Guid((byte[])sr.Properties[propName][0]).ToString();
                        break;
                    case "objectsid":
                        // The SID is formatted by SidString, which is built from the raw bytes,
                        // rather than by SecurityIdentifier as in GetPropertyFromDe.
                        propValue = SidString((byte[])sr.Properties[propName][0]);
                        break;
                    case "whenchanged":
                        try
                        {
                            var ldap_whenc = Convert.ToDateTime(sr.Properties[propName][0].ToString());
                            propValue = ldap_whenc.ToString("yyyy-MM-dd HH:mm:ss");

                        }
                        catch (Exception)
                        {
                            Configs.logger.Debug($"Failed to change date time");
                        }
                        break;
                    default:
                        // A null sr also lands in the silent catch, so the result is an empty
                        // string rather than an exception.
                        propValue = sr.Properties[propName][0].ToString();
                        break;
                }

            }
            catch (Exception) { }
            return propValue;
        }


        /// <summary>A binary SID in its "S-1-5-21-..." form, as SecurityIdentifier writes it (which throws off Windows).</summary>
        internal static string SidString(byte[] sid) => $"S-{sid[0]}-{sid.Skip(2).Take(6).Aggregate(0L, (a, b) => a << 8 | b)}"
            + string.Concat(Enumerable.Range(0, sid[1]).Select(i => "-" + BitConverter.ToUInt32(sid, 8 + 4 * i)));

        [NewRelic.Api.Agent.Transaction]
        public static Dictionary<string, string> GetAllPropertiesFromSr(SearchResult? sr)
        {
            var dictPropValue = new Dictionary<string, string>();
            // The null-forgiving operator does not guard anything; a null sr throws
            // NullReferenceException here.
            foreach (string propName in sr!.Properties.PropertyNames)
            {
                dictPropValue.Add(propName.ToLower(), GetPropertyFromSr(sr, propName));
            }
            return dictPropValue;
        }

        [NewRelic.Api.Agent.Transaction]
        public static Dictionary<string, string> GetSelectedPropertiesFromSr(SearchResult? sr, string[] propertyList)
        {
            var dictPropValue = new Dictionary<string, string>();
            // Iterates the requested names rather than the result's own, so every requested name
            // gets a key, empty when the result lacks it. Two requested names that are equal when
            // lowercased make Add throw ArgumentException.
            foreach (string propName in propertyList)
            {
                dictPropValue.Add(propName.ToLower(), GetPropertyFromSr(sr, propName));
            }
            return dictPropValue;
        }

        [NewRelic.Api.Agent.Transaction]
        public static void IsValidDe(DirectoryEntry de)
        {
            try
            {
                // Reading NativeObject forces the bind; the constructor alone does not contact the
                // server. The timer starts only after a successful bind, and _reported is cleared
                // so the next failure is logged at Error again. Only an entry for the tracked DC
                // clears its broken flag.
                var existenceTest = de.NativeObject;
                dCStatus?.StartTimer(de);
                _reported = false;
            }
            catch (Exception ex)
            {
                // Not-found and bad-DN errors become "404:" without logging and without touching
                // _reported or the DC status.
                if (ex.Message.Contains("There is no such object on the server.") || ex.Message.Contains("An invalid dn syntax has been specified."))
                {
                    throw new Exception("404:Could not find AD object.");
                }
                else if (ex.Message.Contains("The server is not operational.") || ex.Message.Contains("The user name or password is incorrect."))
                {
                    // Every occurrence is logged at Debug, but Error is logged only for the first
                    // failure after a successful bind.
                    Configs.logger.Debug("IsValidDe Error: " + ex.Message);
                    if (!_reported)
                    {
                        Configs.logger.Error(ex.Message);
                    }
                    // Only an unreachable server marks the tracked DC broken; a wrong password
                    // leaves the flag alone.
                    if (ex.Message.Contains("The server is not operational."))
                    { dCStatus?.ReportDCStatus(de, true); }
                    _reported = true;
                    // The exception type comes from ConfigRollback, which lets
                    // IsCredentialRejection later tell a rejected credential apart from other
                    // failures.
                    throw ConfigRollback.LdapConnectionFailure(ex);
                }
                else if (ex.Message.Contains("Guid should contain 32 digits with 4 dashes"))
                {
                    throw new Exception("400:Invalid ldapGuid.");
                }
                else
                {
                    // Any other bind error keeps its message behind a "500:" prefix.
                    throw new Exception("500:" + ex.Message);
                }

            }
        }

        [NewRelic.Api.Agent.Transaction]
        public static bool TestLdapConfig(string ldapDomain, int ldapPort, string ldapPath, string ldapUser, string ldapPass, bool ldapSsl)
        {
            DirectoryEntry de = null!;
            PrincipalContext pc = null;
            try
            {
                // Built from the ldapSsl argument rather than the stored config, and without
                // ServerBind.
                var auth = ldapSsl ? AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.Secure : AuthenticationTypes.Secure;
                // The supplied password goes through Decrypt2 with the domain before use, so
                // callers pass it in the encrypted form Decrypt2 accepts.
                ldapPass = ADBusinessLogic.Library.Crypto.Decrypt2(ldapDomain, ldapPass);
                // Whether credentials are used depends on the current NTLM setting, not on a
                // parameter, so with NTLM off the bind is anonymous.
                de = Configs.dorrivioConfig.NTLM ? new DirectoryEntry($"LDAP://{ldapDomain}:{ldapPort}", ldapUser, ldapPass, auth) : new DirectoryEntry($"LDAP://{ldapDomain}:{ldapPort}");
                IsValidDe(de);
                // After the bind check, the credentials are also validated through the principal
                // context. Any exception, including a failed bind or decrypt, yields false.
                pc = new UserPrincipalCL(ldapDomain, false).oUserPrincipal!.Context;
                return pc.ValidateCredentials(ldapUser, ldapPass);
            }
            catch
            {
                return false;
            }
            finally
            {
                de?.Dispose();
                pc?.Dispose();
            }
        }

        [NewRelic.Api.Agent.Transaction]
        public static bool TestDomainController(string domain, string dc)
        {
            // Collapses the detailed result, so Rejected, Failed and TimedOut all become false.
            return TestDomainControllerResult(domain, dc) == DCTestResult.Success;
        }

        // Distinguishes credential rejection from generic failure.
        [NewRelic.Api.Agent.Transaction]
        public static DCTestResult TestDomainControllerResult(string domain, string dc)
        {
            SearchResultCollection allResults = null;
            DirectoryEntry de = null!;
            try
            {
                // The path has no port, so the default LDAP port is used even when LdapPort is
                // set.
                de = Configs.dorrivioConfig.NTLM ? new DirectoryEntry("LDAP://" + dc + "." + domain, Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, authType)
                : new DirectoryEntry("LDAP://" + dc + "." + domain);
                IsValidDe(de);
                // A search for the Domain Admins group serves as a working-query probe. Success
                // means the search did not throw, even if it found no results.
                var filter = "(&(objectCategory=group)(samaccountname=Domain Admins))";
                // Goes through SearchDeForAll, which also calls JobDone on the shared dCStatus
                // with this entry.
                allResults = SearchDeForAll(de, filter, new string[0]);
                return DCTestResult.Success;
            }
            catch (Exception ex)
            {
                Configs.logger.Warn("TestDomainController Err :" + ex.ToString());
                Configs.logger.Info($"Domain Controller {dc} on domain {domain} failed a connection test.");
                // ConfigRollback decides whether the exception is a credential rejection. Anything
                // else counts as a generic failure, and the heartbeat counts both as failed.
                return ConfigRollback.IsCredentialRejection(ex) ? DCTestResult.Rejected : DCTestResult.Failed;
            }
            finally
            {
                // The result collection from SearchDeForAll is disposed here, since that method
                // leaves disposal to its caller.
                allResults?.Dispose();
                de?.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds the DC that the last entry builder picked, plus a stopwatch for the work done on it.
    /// Names are lowercased so they can be matched against lowercased ADsPath strings.
    /// </summary>
    class DCStatus
    {
        public string DCName;
        public string DomainName;
        Stopwatch timer;

        public DCStatus(string domainName, string dcName)
        {
            DomainName = domainName.ToLower();
            DCName = dcName.ToLower();
        }

        public void StartTimer(DirectoryEntry directoryEntry)
        {
            // A successful bind clears the broken flag before timing starts, but only when the
            // entry's path names this DC.
            ReportDCStatus(directoryEntry, false);
            timer = new Stopwatch();
            timer.Start();
        }

        public void ReportDCStatus(DirectoryEntry directoryEntry, bool isBroken)
        {
            if (directoryEntry.Path.ToLower().Contains(DCName + "." + DomainName))
            {
                DCManager.Domains[DomainName].domainControllers[DCName].isDCBroken = isBroken;
            }
            // The warning is written whenever isBroken is true, even when the path did not match
            // and no flag was changed.
            if (isBroken) { Configs.logger.Warn(DCName + " : DC Failed to response(ADSearcher)"); }
        }

        public void JobDone(DirectoryEntry directoryEntry)
        {
            if (directoryEntry.Path.ToLower().Contains(DCName + "." + DomainName))
            {
                // JobDone before StartTimer, or twice after a single StartTimer, finds a null or
                // reset timer; in the reset case it records 1 ms.
                if (timer != null)
                {
                    timer.Stop();
                    // Readings below 1 ms are raised to 1, so the cache never stores zero.
                    long execution = timer.ElapsedMilliseconds < 1 ? 1 : timer.ElapsedMilliseconds;
                    if (!string.IsNullOrEmpty(DCName))
                    {
                        // The cache key joins domain and DC with '^'; for example
                        // "corp.local^dc1".
                        DCManager.DCperformanceCache.AddDCToCache(DomainName + "^" + DCName, execution);
                    }
                    // Reset zeroes and stops the stopwatch, so the next sample needs a new
                    // StartTimer.
                    timer.Reset();
                }
            }
        }
    }
}
