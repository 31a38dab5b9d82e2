/*
 * Keeps per-domain lists of domain controllers taken from the configured domain map and hands out
 * a controller name for a domain. It does this either round-robin (GetDC, GetSpecificDC) or by
 * weighted random choice (GetPerformanceOptimisedDC). Init must run first: it lowercases the
 * configured domain keys, sets each round-robin index to 0, builds a Domain object per domain and
 * starts a five-minute timer. On each tick UpdateDomainPerformance copies timing totals from
 * DCperformanceCache into the controller data and recomputes the weights, so controllers that have
 * turned slow drop out of weighted selection. GetAliases and DetectDomainControllers read domain
 * names from the Active Directory configuration partition.
 */
using ADBusinessLogic.Searchers;
using System.DirectoryServices;
using System.Linq;
using GarriLor.Library;

namespace RPCServer.Library
{
    public static class DCManager
    {
        /// <summary>
        /// Lowercased configured domain names, filled by Init.
        /// </summary>
        public static List<string> domains;
        /// <summary>
        /// Maps each lowercased NetBIOS alias to its DNS domain root; GetAliases replaces the whole
        /// map on each call.
        /// </summary>
        public static Dictionary<string, string> aliases;
        /// <summary>
        /// Next round-robin position per domain for GetDC; every entry starts at 0 in Init.
        /// </summary>
        public static Dictionary<string, int> currentIdx;
        /// <summary>
        /// Source of the timing totals that UpdateDomainPerformance copies and parses on each timer
        /// tick.
        /// </summary>
        public static PerformanceTrackCache DCperformanceCache = new PerformanceTrackCache("DCperformanceCache", 1, 10, 5, null);
        /// <summary>
        /// Per-domain controller data and weights, keyed like the lowercased config map;
        /// GetPerformanceOptimisedDC looks domains up here.
        /// </summary>
        public static Dictionary<string, Domain> Domains = new Dictionary<string, Domain>();


        /// <summary>
        /// Local DORRIVIO files can be inconsistence with actual deployment 
        /// and for a new domain which haven't been setup
        /// so keys are taken from RPC.conf
        /// </summary>
        public static void Init()
        {
            try
            {
                // Rewrites the config map with lowercased keys so that later lookups, which
                // lowercase the caller's domain, match. Two keys differing only in case make
                // ToDictionary throw, and the catch below turns that into the generic connection
                // error.
                Configs.dorrivioConfig.Domains = Configs.dorrivioConfig.Domains.ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);
                domains = Configs.dorrivioConfig.Domains.Keys.ToList().ConvertAll(k => k.ToLower());

                // One index per configured domain, so GetDC finds an entry for every key in the
                // rewritten map.
                currentIdx = new Dictionary<string, int>();
                foreach (var item in Configs.dorrivioConfig.Domains)
                {
                    currentIdx.Add(item.Key, 0);
                }
                // Weights must exist before any weighted pick. GetAliases then contacts the
                // directory, so a directory failure here aborts Init.
                InitDomainPerformance();
                GetAliases();

                // Tracking and controlling of performance weighting - to automatically remove slow domain controllers and balance performance
                System.Timers.Timer _aTimer = new System.Timers.Timer();             // give input in milliseconds
                // 5 × 60 × 1000 = 300000 ms, one update every five minutes; the first update
                // happens only after a full interval.
                _aTimer.Interval = 5*60*1000;
                _aTimer.Elapsed += (sender, args) => {
                    UpdateDomainPerformance();
                };

                _aTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                // Any failure, including a config problem unrelated to LDAP, surfaces with this
                // same message; the details go only to the debug log.
                throw new Exception($"Unable to connect to AD using given LDAP configs.");
            }
        }
        
        
        /// <summary>
        /// Rebuilds Domains from the config. Controller names are lowercased and a repeated name is
        /// kept once. The ix values are overwritten by CalculatePerformanceWeight: with every
        /// controller at sum 1 and count 1, each Average is 1, so three controllers give
        /// TotalAverage 3 and cumulative weights 3, 6, 9, an even pick.
        /// </summary>
        private static void InitDomainPerformance()
        	    	    {
        	    	        Domains.Clear();
        	    	        foreach (var itemDomain in Configs.dorrivioConfig.Domains)
        	    	        {
        	    	            
        	    	            Domain domain = new Domain()
        	    	            {
        	    	                DomainName = itemDomain.Key
        	    	            };
        	    	            int ix = 1;
        	    	            foreach (string item in itemDomain.Value.ConvertAll((dc)=>{return dc.ToLower();}))
        	    	            {
        	    	                if (!domain.domainControllers.ContainsKey(item))
        	    	                {
        	    	                    domain.domainControllers.Add(item, new DomainControllerData(item, ix++));
        	    	                    
        	    	                }
        	    	            }
        	    	            domain.CalculatePerformanceWeight();
        	    	            Domains.Add(itemDomain.Key,domain);
        	    	        }
        	    	    }

        	
        	        /// <summary>
        	        /// Runs on the timer thread. Any exception is logged and swallowed, so the
        	        /// timer keeps firing and the previous weights stay in place.
        	        /// </summary>
        	        private static void UpdateDomainPerformance()
        	        {
        	            try
        	            {
        	            // copy the cache so it is not modified while being enumerated
        	            SortedDictionary<string, Int64> cacheDCperformance = new SortedDictionary<string, Int64>(DCperformanceCache.GetActionCache());

        	            // Nothing recorded yet, so weights and broken flags stay as they are.
        	            if (  cacheDCperformance.Count < 1) return; 
        	            foreach (var DomainItem in Domains)
        	            {
        	                foreach (var DCitem in DomainItem.Value.domainControllers)
        	                {
        	                    bool hasDCPerformanceValue = false;

        	                    foreach (var cacheDCitem in cacheDCperformance) 
        	                    {
        	                        // Cache keys are read as prefix|domain^controller^metric. Both
        	                        // parts are compared with the lowercased keys of Domains, so a
        	                        // key in another case never matches. A key lacking '|' or with
        	                        // fewer than three '^' parts throws and ends the whole update.
        	                        string[] domainControllerKeys = cacheDCitem.Key.Split('|')[1].Split('^');
        	                        if (DomainItem.Key == domainControllerKeys[0] && DCitem.Key == domainControllerKeys[1])
        	                        {
        	                            // A metric containing sumTime sets the elapsed total (at
        	                            // least 1) and ends the scan for this controller. Any
        	                            // other metric is taken as the call count, so only count
        	                            // entries met before the sumTime entry in sorted key order
        	                            // are applied.
        	                            if (domainControllerKeys[2].Contains("sumTime"))
        	                            {
        	                               hasDCPerformanceValue = true;
        	                               DCitem.Value.SumElapsedTime =  cacheDCitem.Value < 1 ? 1 : cacheDCitem.Value; 
        	                               break;
        	                            }
        	                            else
        	                            {
        	                                DCitem.Value.Count =  cacheDCitem.Value ;
        	                            }
        	                        }
        	                    }
        	                    
        	                    // Only a broken controller with no timing data in this round is
        	                    // re-tested; TestDC itself only logs a failure.
        	                    if (!hasDCPerformanceValue && DCitem.Value.isDCBroken) //when a node is broken but don't have performance values
        	                    {
        	                        DCitem.Value.TestDC(DomainItem.Key); // re-test the broken node
        	                    }
        	                    
        	                }
        	                // Recomputed per domain after all its controllers are updated, since
        	                // weights are cumulative across them.
        	                DomainItem.Value.CalculatePerformanceWeight();
        	            }
        	            }
        	            catch (Exception ex)
        	            {
        	                Configs.logger.Debug("UpdateDomainPerformance....Exception :" + ex.ToString());
        	            }
        	        }
        	        
        	        /// <summary>
        	        /// Picks a controller by weighted random choice. A single configured controller
        	        /// is returned without checking isDCBroken. For averages 100, 200 and 400 ms
        	        /// the cumulative weights are 7, 10, 11 (see Domain), and Next(1, 11) yields 1
        	        /// to 10: values 1 to 6 pick the first controller, 7 to 9 the second, 10 the
        	        /// third. When TotalWeight is below 2 or no draw hits, the first non-broken
        	        /// controller is returned.
        	        /// </summary>
        	        public static string GetPerformanceOptimisedDC(string domain)
        	            {
        	                domain = domain.ToLower();
        	                // The numeric part before the colon is carried in the exception
        	                // message text.
        	                if (!Domains.ContainsKey(domain)) throw new Exception("401:Invalid domain");
        	                if (Domains[domain].domainControllers.Count == 1)
        	                    return Domains[domain].domainControllers.First().Key;
                    if (Domains[domain].domainControllers.Where(kvp => kvp.Value.isDCBroken == false).Count() < 1)
                        throw new Exception("404:No domain controller(s) found OR all Domain Controllers are slow.");
        	                for (int i = 0; i < 25; i++) // 25 is much much bigger than we need
        	                {
        	                    if (Domains[domain].TotalWeight < 2) break;
        	            // A new Random is made for each draw; Next's upper bound is exclusive, so
        	            // the value is at most TotalWeight - 1.
        	            var randomNumber = (new Random()).Next(1, Domains[domain].TotalWeight);
        	                    foreach (var dcItem in Domains[domain].domainControllers.Where(kvp => kvp.Value.isDCBroken == false))
                        {
                            if (randomNumber < dcItem.Value.performanceWeight)
                            {
                                return dcItem.Key;
                            }
                        }


                    }

                    return Domains[domain].domainControllers.Where(kvp => kvp.Value.isDCBroken == false).First().Key;

                }
        /// <summary>
        /// Reads crossRef objects that have a NetBIOS name from the configuration naming context
        /// found through RootDSE, and maps each lowercased NetBIOS name to that domain's dnsRoot.
        /// Dictionary.Add throws if two entries share an alias.
        /// </summary>
        public static void GetAliases()
        {
            aliases = new Dictionary<string, string>();
            using var root = ADSearcher.GetMainEntryWithPath("LDAP", "RootDSE");
            string ConfigRoot = ADSearcher.GetPropertyFromDe(root, "configurationNamingContext");
            using var de = ADSearcher.GetMainEntryWithPath("LDAP", ConfigRoot);
            string filter = "(&(objectClass=crossRef)(nETBIOSName=*))";
            string[] properties = new string[] { "dnsRoot", "netbiosname" };
            using SearchResultCollection src = ADSearcher.SearchDeForAll(de, filter, properties);
            foreach (SearchResult item in src)
            {
                var fullDomain = ADSearcher.GetPropertyFromSr(item, "dnsRoot");
                foreach (var alias in item.Properties["netbiosname"])
                {
                    aliases.Add(alias.ToString().ToLower(), fullDomain);
                    Configs.logger.Debug($"Alias {alias} for domain {fullDomain}");
                }
            }
        }
        /// <summary>
        /// Lists the DNS root of every domain in the configuration partition, then queries each
        /// domain for computer objects matching dcFilter. It builds one label per result from its
        /// dNSHostName (null when absent) and name. The map goes with the configured domains to
        /// DcLabel.PreferConfigured, whose result is returned. The local domains list hides the
        /// static field of the same name.
        /// </summary>
        public static Dictionary<string, List<string>> DetectDomainControllers()
        {
            List<string> domains = new List<string>();
            using (var de = ADSearcher.GetMainEntryWithPath("LDAP", "RootDSE"))
            {

                string ConfigRoot = ADSearcher.GetPropertyFromDe(de, "configurationNamingContext");
                using var de1 = ADSearcher.GetMainEntryWithPath("LDAP", ConfigRoot);
                string filter = "(&(objectClass=crossRef)(nETBIOSName=*))";
                string[] properties = new string[] { "dnsRoot" };
                using SearchResultCollection src = ADSearcher.SearchDeForAll(de1, filter, properties);
                foreach (var item in src)
                {
                    string domain = ADSearcher.GetPropertyFromSr((SearchResult)item, "dnsroot");
                    domains.Add(domain); 
                }
            }
            Dictionary<string, List<string>> domainControllers = new Dictionary<string, List<string>>();
            string dcFilter = "(&(objectCategory=computer)(objectClass=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))";
            string[] dcProperties = new string[] { "name", "dNSHostName" };
            foreach (var domain in domains)
            {
                List<string> dcs = new List<string>();
                using var de = ADSearcher.GetSubdomainConnection("LDAP", domain);
                using SearchResultCollection src = ADSearcher.SearchDeForAll(de, dcFilter, dcProperties);
                foreach (SearchResult result in src)
                {
                    string? host = result.Properties.Contains("dNSHostName") && result.Properties["dNSHostName"].Count > 0 ? result.Properties["dNSHostName"][0]?.ToString() : null;
                    // A result without a name value throws here and ends the whole detection.
                    dcs.Add(ADBusinessLogic.Library.DcLabel.Resolve(host, result.Properties["name"][0].ToString()!));
                }
                domainControllers.Add(domain, dcs);
            }
            return ADBusinessLogic.Library.DcLabel.PreferConfigured(domainControllers, Configs.dorrivioConfig.Domains);
        }
        
                /// <summary>
                /// Round-robin over the configured list, independent of the performance weights:
                /// with three controllers, successive calls return entries 0, 1, 2, 0. A domain
                /// present in the config but missing from currentIdx, or any other failure, is
                /// logged and reported as domain not found.
                /// </summary>
                public static string GetDC(string domain)
                {
                    domain = domain.ToLower();
                    if (!Configs.dorrivioConfig.Domains.ContainsKey(domain) || Configs.dorrivioConfig.Domains[domain].Count == 0)
                    {
                        throw new Exception("404:Domain not found.");
                    }
                    string dCString;
                    try
                    {
                        dCString = Configs.dorrivioConfig.Domains[domain][currentIdx[domain]];
                        IncrementIdx(domain);
                        return dCString;
                    }
                    catch (Exception ex)
                    {
                        ADBusinessLogic.Library.ControllerLog.WriteLog(ex.ToString(), ADBusinessLogic.Library.LogType.Debug);

                        throw new Exception("404:Domain not found.");
                    }

                }
        
                /// <summary>
                /// Returns entry idx modulo the list length, without lowercasing domain, so the
                /// caller must pass the lowercased key. idx 4 with three controllers gives entry 1;
                /// a negative idx gives a negative remainder and throws.
                /// </summary>
                public static string GetSpecificDC(string domain, int idx)
                {
                    return Configs.dorrivioConfig.Domains[domain][idx % Configs.dorrivioConfig.Domains[domain].Count]; ;
                }
                public static void IncrementIdx(string domain)
                {
                    // Wraps to 0 after the last entry, so with three controllers the index runs 0,
                    // 1, 2, 0.
                    int limit = Configs.dorrivioConfig.Domains[domain].Count - 1;
                    var c = currentIdx[domain] + 1;
                    if (c > limit)  currentIdx[domain] = 0;
                    else            currentIdx[domain] = c;
                }
        
    }
}
