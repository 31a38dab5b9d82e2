/*
 * Reports, for each Active Directory domain and each of its domain controllers, how long a test
 * query takes and whether that controller is listed in the configuration. GetDomainDCs first
 * copies the configured domains into a lowercased lookup, then gets the domain and controller
 * lists through GetDomainsAndDcs and GetDomainControllers, passes them through
 * DcLabel.PreferConfigured, and tests every controller on its own task. Each task goes through
 * GetDCObject and TestDC, which time two group and member searches. The results are gathered into
 * a nested JSON object of domain, then controller, then response and selection flag, and sent back
 * with status 200.
 */
using System.DirectoryServices;
using ADBusinessLogic.Library;
using ADBusinessLogic.Searchers;
using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RPCServer.Library;

namespace ADBusinessLogic.Controllers
{
    class ADControllerV2
    {
        /// <summary>
        /// Maps lowercased domain names to lowercased controller names from the configuration. It
        /// is shared by all calls and read from worker tasks, so GetDomainDCs must fill it before
        /// any test task starts.
        /// </summary>
        static Dictionary<string, List<string>> domainsToCompare = new Dictionary<string, List<string>>();
        /// <summary>
        /// Set once when the type is initialized: with LdapSsl on, binds ask for both Secure and
        /// SecureSocketsLayer, otherwise Secure only.
        /// </summary>
        static AuthenticationTypes authType = Configs.dorrivioConfig.LdapSsl ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure; 

        public static void GetDomainDCs(Sender sender)
        {
            try
            {
                JObject jsr = new();
                List<Task<DomainDC>> domainTasks = new List<Task<DomainDC>>();

                if (Configs.dorrivioConfig.Domains != null)
                {
                    foreach (var domainAndDC in Configs.dorrivioConfig.Domains)
                    {
                        List<string> dcs = new List<string>();
                        foreach (string dc in domainAndDC.Value)
                        {
                            dcs.Add(dc.ToLower()); 
                        }
                        // Indexer assignment, not Add, so a key seen on an earlier call is
                        // overwritten instead of throwing.
                        domainsToCompare[domainAndDC.Key.ToLower()] = dcs; 
                    }
                }

                // allDomains is enumerated twice: once to start the tests and once to build the
                // reply in the same domain and controller order.
                var allDomains = DcLabel.PreferConfigured(GetDomainsAndDcs(), Configs.dorrivioConfig.Domains);

                foreach (var domain in allDomains)
                {
                    foreach (var dc in domain.Value)
                    {
                        // Each foreach iteration has its own domain and dc variables, so every
                        // task captures its own pair.
                        domainTasks.Add(Task.Run(() => GetDCObject(domain.Key, dc)));
                    }
                }

                // Blocks until every test ends; a task that throws ends up as an exception handled
                // by the catch below.
                var domains = Task.WhenAll(domainTasks).Result;

                foreach (var domain in allDomains)
                {
                    JObject dcsOfDomain = new JObject();

                    foreach (var dc in domain.Value)
                    {
                        JObject dcInfo = new JObject();
                        // Results are matched back by exact domain and controller name. If nothing
                        // matches, tmp2 is null and both JSON values become null.
                        var tmp = domains.Where(d => d.Domain == domain.Key && d.DC == dc);


                        var tmp2 = tmp == null ? null : tmp.FirstOrDefault();

                        dcInfo.Add("response", tmp2?.Response);
                        dcInfo.Add("IsSelected", tmp2?.IsSelected);
                        // JObject.Add throws on a repeated property name, so a controller listed
                        // twice under one domain fails the whole reply.
                        dcsOfDomain.Add(dc, dcInfo);
                    }

                    jsr.Add(domain.Key, dcsOfDomain);
                }

                sender.Send("response", 200, jsr);

            }
            catch (Exception ex)
            {
                // This also handles failures from GetDomainsAndDcs, which has no catch of its own.
                Helper.SendException(ex, sender);
            }
        }

        private static Dictionary<string,List<string>> GetDomainsAndDcs()
        {
            Dictionary<string, List<string>> domains = new Dictionary<string, List<string>>();
            DirectoryEntry? entry = null;
            SearchResultCollection? deList = null;

            try
            {
                // Binds to RootDSE only to read configurationNamingContext, then rebinds at that
                // path to search the partition objects.
                entry = Configs.dorrivioConfig.NTLM ? new DirectoryEntry($"LDAP://{Configs.dorrivioConfig.LdapDomain}:{Configs.dorrivioConfig.LdapPort}/RootDSE", Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, authType) : new DirectoryEntry($"LDAP://{Configs.dorrivioConfig.LdapDomain}:{Configs.dorrivioConfig.LdapPort}/RootDSE");

                var ou = entry.Properties["configurationNamingContext"][0].ToString();

                entry.Dispose();

                entry = Configs.dorrivioConfig.NTLM ? new DirectoryEntry($"LDAP://{Configs.dorrivioConfig.LdapDomain}:{Configs.dorrivioConfig.LdapPort}/{ou}", Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, authType) : new DirectoryEntry($"LDAP://{Configs.dorrivioConfig.LdapDomain}:{Configs.dorrivioConfig.LdapPort}/{ou}");

                // crossRef objects that carry a NetBIOS name are the domain partitions, and their
                // dnsRoot is the domain's DNS name.
                string Filter = "(&(objectClass=crossRef)(nETBIOSName=*))";

                var PropertiesToLoad = new string[] { "dnsRoot" };

                using (DirectorySearcher deSearch = new DirectorySearcher(entry))
                {
                    deSearch.PageSize = 100;
                    deSearch.Filter = Filter;
                    deSearch.Asynchronous = true;
                    deSearch.SearchScope = System.DirectoryServices.SearchScope.Subtree;

                    if (PropertiesToLoad.Length != 0)
                    {
                        deSearch.PropertiesToLoad.AddRange(PropertiesToLoad);
                    }

                    deList = deSearch.FindAll();
                }

                var ldapSearcher = new DirectorySearchCL("", false, "", "", "");

                foreach (SearchResult des in deList)
                {
                    string domain = des.Properties["dnsroot"][0].ToString();
                    // Dictionary.Add throws if two partitions report the same dnsRoot.
                    domains.Add(domain, GetDomainControllers(domain));
                }
            }
            finally
            {
                entry?.Dispose();
                deList?.Dispose();
            }

            return domains;

        }

        private static List<string> GetDomainControllers(string domain)
        {
            List<string> dcs = new List<string>();
            DirectoryEntry? entry = null;
            SearchResultCollection? deList = null;

            // Keeps computer objects whose userAccountControl has bit 8192 set, using the
            // bitwise-AND matching rule.
            string Filter = "(&(objectCategory=computer)(objectClass=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))";

            var PropertiesToLoad = new string[] { "name", "dNSHostName" };

            try
            {
                // Binds directly to the domain's DNS name on the configured port, using the same
                // credential choice as GetDomainsAndDcs.
                entry = Configs.dorrivioConfig.NTLM ? new DirectoryEntry($"LDAP://{domain}:{Configs.dorrivioConfig.LdapPort}", Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, authType) : new DirectoryEntry($"LDAP://{domain}:{Configs.dorrivioConfig.LdapPort}");

                using (DirectorySearcher deSearch = new DirectorySearcher(entry))
                {
                    deSearch.PageSize = 100;
                    deSearch.Filter = Filter;
                    deSearch.Asynchronous = true;
                    deSearch.SearchScope = System.DirectoryServices.SearchScope.Subtree;

                    if (PropertiesToLoad.Length != 0)
                    {
                        deSearch.PropertiesToLoad.AddRange(PropertiesToLoad);
                    }
                    deList = deSearch.FindAll();
                }

                foreach (SearchResult des in deList)
                {
                    // dNSHostName may be absent, in which case null goes to DcLabel.Resolve along
                    // with the name attribute, which is read without a check.
                    string? hostname = des.Properties.Contains("dNSHostName") && des.Properties["dNSHostName"].Count > 0 ? des.Properties["dNSHostName"][0]?.ToString() : null;

                    string dc = DcLabel.Resolve(hostname, des.Properties["name"][0].ToString());
                    dcs.Add(dc);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so one unreachable domain gives an empty or partial list
                // instead of stopping the rest.
                ControllerLog.WriteLog(ex.ToString(), LogType.Warn);
            }
            finally
            {
                entry?.Dispose();
                deList?.Dispose();
            }

            return dcs;

        }

        private static DomainDC GetDCObject(string domain, string dc)
        {
            ControllerLog.WriteLog("Testing " + dc + " on " + domain, LogType.Debug);
            // The host tested is controller and domain joined by a dot; for example dc1 and
            // corp.local give dc1.corp.local.
            string response = TestDC(dc + "." + domain);
            // Case-insensitive because both sides are lowercased: configured CORP.LOCAL with DC1
            // marks Corp.Local and Dc1 as selected.
            bool IsSelected = domainsToCompare != null && domainsToCompare.ContainsKey(domain.ToLower()) && domainsToCompare[domain.ToLower()].Contains(dc.ToLower());

            return new DomainDC { Domain = domain, DC = dc, Response = response, IsSelected = IsSelected };
        }

        private static string TestDC(string domainDC)
        {

            try
            {
                // The timing covers both searches below, so the result is their combined time.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                string filterGrp = "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(!(groupType:1.2.840.113556.1.4.803:=1)))";

                var searchLdap = new DirectorySearchCL(domainDC, false, "", "", "");

                var grps = searchLdap.SearchDeForAll(filterGrp, null, 0, ReferralChasingOption.None, System.DirectoryServices.SearchScope.Subtree, 0, 500, unchecked((ExtendedDN)(-1)), true, 5);

                // A controller that returns no groups counts as failed, and the second search is
                // never run.
                if (grps.Count == 0)
                {
                    ControllerLog.WriteLog("Testing " + domainDC + ", no groups found", LogType.Debug);
                    return "Failed";
                }

                var grp = grps[0];
                string grpDN = grp.Properties["distinguishedName"][0].ToString();
                // The group DN is escaped so that parentheses or asterisks in it cannot change the
                // filter's structure.
                filterGrp = "(&(objectCategory=user)(memberOf=" + EscapeFilterValue(grpDN) + "))";

                Configs.logger.Debug("Testing " + domainDC + ", filter = " + filterGrp);

                // Its result is discarded, because only the elapsed time is reported.
                searchLdap.SearchDeForAll(filterGrp, null, 0, ReferralChasingOption.None, System.DirectoryServices.SearchScope.Subtree, 0, 500, unchecked((ExtendedDN)(-1)), true, 5);

                stopwatch.Stop();

                // The success form is the whole milliseconds followed by " ms", such as "42 ms".
                // Every failure path returns "Failed" instead.
                return stopwatch.ElapsedMilliseconds.ToString() + " ms";

            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog($"Testing {domainDC}, err : {ex}", LogType.Debug);
                return "Failed";
            }
        }

        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // Backslash is replaced first so the backslashes added by the later replacements are
            // not escaped again; "A(1)" becomes "A\281\29". Null or empty input is returned
            // unchanged.
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }

    /// <summary>
    /// Holds one controller's test outcome: its domain and name, the timing or "Failed" text from
    /// TestDC, and whether the configuration lists it.
    /// </summary>
    class DomainDC
    {
        public string Domain { get; set; }

        public string DC { get; set; }

        public string Response { get; set; }

        public bool IsSelected { get; set; }
    }
}
