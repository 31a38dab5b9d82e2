using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Diagnostics;
using ADBusinessLogic.Library;
using RPCServer.Library;

namespace ADBusinessLogic.Searchers
{
    /// <summary>
    /// Wraps a DirectorySearcher bound to one domain and, optionally, one DC. It times the first
    /// operation to feed DC performance stats. Dispose it to release the search root.
    /// </summary>
    public class DirectorySearchCL : IDisposable
    {
        internal DirectorySearcher oDirectorySearcher;
        public string DC { get { return dc; } }

        private string domain;
        private string dc;
        private Stopwatch timer;

        public static DirectoryEntry CreateDirectoryEntry(string path)
        {
            // SSL and explicit credentials apply only when NTLM is set. Otherwise the entry binds
            // as the process identity with default options.
            AuthenticationTypes authenticationTypes = Configs.dorrivioConfig.LdapSsl ? AuthenticationTypes.Secure | AuthenticationTypes.ServerBind | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.ServerBind;

            if (Configs.dorrivioConfig.NTLM)
            {
                return new DirectoryEntry(path, Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, authenticationTypes);
            }
            else
            {
                return new DirectoryEntry(path);
            }
        }

        private DirectoryEntry GetDirectoryEntry(string path, bool testRequired)
        {
            try
            {
                DirectoryEntry directoryEntry = CreateDirectoryEntry(path);
                
                //Test to see if object exists
                if (testRequired)
                {
                    // Reading NativeObject forces a bind, so a missing object or unreachable
                    // server fails here rather than at the first search.
                    object test = directoryEntry.NativeObject;
                }
                return directoryEntry;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private DirectoryEntry GetDirectoryEntryLdap(string path, bool needDc)
        {
            // DC selection is skipped while DCManager has no domain list. In that case a DC given
            // to the constructor, if any, is used as is.
            needDc = needDc && DCManager.domains != null;
            int maxTrials = 50;
            StringBuilder trialResults = null;
            DirectoryEntry candidate;
            int trial;
            // Up to 50 attempts, each with a freshly picked DC when needDc is set. Without it, any
            // failure ends the loop after the first attempt.
            for (trial = 1; trial <= maxTrials; trial++)
            {
                trialResults = new StringBuilder("LDAP://");
                if (needDc)
                {
                    // Overwrites dc, so the timing and cache key use the DC actually picked.
                    dc = DCManager.GetPerformanceOptimisedDC(domain);
                }
                if (!string.IsNullOrEmpty(dc))
                {
                    trialResults.Append($"{dc}.");
                }
                trialResults.Append($"{domain}:{Configs.dorrivioConfig.LdapPort} ");

                if (!string.IsNullOrEmpty(path))
                {
                    trialResults?.Append("/" + path);
                }

                try
                {
                    candidate = GetDirectoryEntry(trialResults.ToString(), true);
                    if (!string.IsNullOrEmpty(dc))
                    {
                        // Status is updated only for domains DCManager tracks, and dc must then be
                        // a key of that domain's controllers.
                        if (DCManager.Domains.ContainsKey(domain))
                        {
                            DCManager.Domains[domain].domainControllers[dc].isDCBroken = false;
                        }
                    }
                    return candidate;
                }
                catch (Exception ex)
                {
                    // Only "server is not operational" counts as a DC outage worth retrying. Any
                    // other error aborts at once.
                    if (!ex.Message.Contains("The server is not operational."))
                    {
                        throw ex;
                    }
                    ControllerLog.WriteLog($"Failed attempt {trial} on DC : {dc}", LogType.Warn);
                    if (!string.IsNullOrEmpty(dc) && ex.Message.Contains("The server is not operational."))
                    {
                        if (DCManager.Domains.ContainsKey(domain))
                        {
                            DCManager.Domains[domain].domainControllers[dc].isDCBroken = true;
                        }
                        ControllerLog.WriteLog(dc + " : DC Failed to response(DirectorySearcherCL)", LogType.Warn);
                    }
                    // With a fixed DC or no selection there is nothing else to try.
                    if (!needDc)
                    {
                        throw ex;
                    }
                }
            }

            // Reached only when every attempt hit an unreachable DC.
            throw new Exception($"404:No valid DCs found after {trial} trials");
        }
        /// <summary>
        /// GetDirectoryEntryGC
        /// </summary>
        private DirectoryEntry GetDirectoryEntryGC()
        {
            DirectoryEntry directoryEntry = null;
            // Returns the first global catalog child, or null when none is listed. A failing bind
            // throws instead of moving on to the next.
            foreach (DirectoryEntry child in GetDirectoryEntry("GC:", false).Children)
            {
                directoryEntry = (DirectoryEntry)child;
                object test = directoryEntry.NativeObject;
                return directoryEntry;
            }
            return directoryEntry;
        } 
        /// <summary>
		/// The DirectoryEntry
		/// </summary>
		/// <param name="Domain">The Domain</param>
        /// <param name="needDc">if GetPerformanceOptimisedDC needed</param>
        public DirectorySearchCL(string domain = "", bool needDc = false, string path = "", string protocol = "", string dc = "")
        {
            try
            {
                // e.g. "OU=A/B" becomes "OU=A\/B".
                path = path.Replace("/", "\\/"); // Escape any / that would otherwise be treated as a separator
                // Lower-cased so DCManager lookups and the cache key match regardless of input
                // case.
                this.dc = dc.ToLower();

                this.domain = (string.IsNullOrEmpty(domain) ? Configs.dorrivioConfig.LdapDomain : domain).ToLower();

                DirectoryEntry directoryEntry;
                // Global catalog lookups ignore path, dc and needDc.
                if (protocol.ToUpper().Contains("GC"))
                {
                    directoryEntry = GetDirectoryEntryGC();
                }
                else
                {
                    // An explicit DC disables DC selection and retries.
                    if (!string.IsNullOrEmpty(this.dc.Trim()))
                    {
                        directoryEntry = GetDirectoryEntryLdap(path, false);
                    }
                    else
                    {
                        directoryEntry = GetDirectoryEntryLdap(path, needDc);
                    }
                }

                this.oDirectorySearcher = new DirectorySearcher(directoryEntry);

                //Start timer to gather statistics on DC response time, if one is specified.
                if (!string.IsNullOrEmpty(this.dc.Trim()))
                {
                    this.timer = new Stopwatch();
                    timer.Start();
                }
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog($"{ex}", LogType.Error);
                // Known ADSI messages become "code:text" exceptions that callers read by prefix.
                if (ex.Message.Contains("There is no such object on the server.") || ex.Message.Contains("An invalid dn syntax has been specified."))
                {
                    throw new Exception("404:Could not find AD object.");
                }
                if (ex.Message.Contains("The server is not operational.") || ex.Message.Contains("The user name or password is incorrect."))
                {
                    ControllerLog.WriteLog($"IsValidDe Error: {ex.Message}", LogType.Debug);
                    ControllerLog.WriteLog($"{ex.Message}", LogType.Error);
                    throw new Exception($"412:Unable to make LDAP connection.");
                }
                if (ex.Message.Contains("Guid should contain 32 digits with 4 dashes"))
                {
                    throw new Exception($"400:Invalid ldapGuid.");
                }
                //Just rethrow 40x errors as is
                if (ex.Message.Split(':')[0].Contains("4"))
                {
                    throw ex;
                }

                // e.g. a message "x" becomes "500:x".
                throw new Exception($"500:{ex.Message}");
            }
        }

        private void logCacheTime()
        {
            // Records at most once per instance, because later calls find timer null.
            if (timer != null)
            {
                timer.Stop();
                // Floors at 5 ms, e.g. 2 ms is stored as 5.
                long recTime = timer.ElapsedMilliseconds < 5 ? 5 : timer.ElapsedMilliseconds;
                if (!string.IsNullOrEmpty(dc))
                {
                    // Key is domain^dc, e.g. "corp.local^dc1".
                    DCManager.DCperformanceCache.AddDCToCache(domain + "^" + dc, recTime);
                }
                timer.Reset();
                timer = null;
            }
        }

        public SearchResultCollection SearchDeForAll(
            string filter,
            string[] propertyList = null,
            int timeout = 0,
            ReferralChasingOption ReferralChasing = ReferralChasingOption.None,
            SearchScope searchScope = SearchScope.Subtree,
            int pageSize = 1000,
            int sizeLimit = 0,
            ExtendedDN extendedDN = ExtendedDN.None,
            bool Asynchronous = false,
            int ServerTimeLimit = 0
            )
        {
            try
            {
                // An empty filter keeps the filter already on the searcher.
                oDirectorySearcher.Filter = (!string.IsNullOrEmpty(filter) ? filter : oDirectorySearcher.Filter);
                oDirectorySearcher.ReferralChasing = ReferralChasing;
                oDirectorySearcher.SearchScope = searchScope;
                oDirectorySearcher.ExtendedDN = extendedDN;
                oDirectorySearcher.PageSize = pageSize; //1000 is normal page size
                oDirectorySearcher.SizeLimit = sizeLimit;  //0 is unlimited, note that if a sizelimit is set then paged searches are not possible
                oDirectorySearcher.Asynchronous = Asynchronous;

                // Given in seconds, while timeout below is in milliseconds. Zero leaves each limit
                // as it was.
                if (ServerTimeLimit > 0)
                {
                    oDirectorySearcher.ServerTimeLimit = TimeSpan.FromSeconds(ServerTimeLimit);
                }

                if (timeout != 0)
                {
                    oDirectorySearcher.ClientTimeout = TimeSpan.FromMilliseconds(timeout);
                }

                // A null or empty list keeps the properties already requested.
                if (propertyList != null && propertyList.Length > 0)
                {
                    oDirectorySearcher.PropertiesToLoad.Clear();
                    oDirectorySearcher.PropertiesToLoad.AddRange(propertyList);
                }
                // The caller owns the returned collection and must dispose it.
                return oDirectorySearcher.FindAll();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Timing is recorded even when the search throws.
                logCacheTime();
            }
        }

        public SearchResult SearchDeForOne(
            string filter,
            string[] propertyList = null,
            int timeout = 0,
            ReferralChasingOption ReferralChasing = ReferralChasingOption.None,
            SearchScope searchScope = SearchScope.Subtree,
            int pageSize = 1000,
            ExtendedDN extendedDN = ExtendedDN.None
            )
        {
            try
            {
                using SearchResultCollection collection = SearchDeForAll(filter, propertyList, timeout, ReferralChasing, searchScope, pageSize, 1, extendedDN);
                // No match is reported as a coded 404 instead of null.
                if (collection.Count == 0)
                {
                    throw new Exception("404:Could not find the requested item.");
                }
                return collection[0];
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Dictionary<string, string> GetOneObject(
            string filter,
            string[] propertyList = null,
            int timeout = 0,
            ReferralChasingOption ReferralChasing = ReferralChasingOption.None,
            SearchScope searchScope = SearchScope.Subtree,
            int pageSize = 1000,
            ExtendedDN extendedDN = ExtendedDN.None
            )
        {
            try
            {
                return GetSelectedProperties(SearchDeForOne(filter, propertyList, timeout, ReferralChasing, searchScope, pageSize, extendedDN), propertyList);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public List<Dictionary<string, string>> GetObjectList(
            string filter,
            string[] propertyList = null,
            int timeout = 0,
            ReferralChasingOption ReferralChasing = ReferralChasingOption.None,
            SearchScope searchScope = SearchScope.Subtree,
            int pageSize = 1000,
            int sizeLimit = 0,
            ExtendedDN extendedDN = ExtendedDN.None,
            bool Asynchronous = false
            )
        {
            // Each result becomes a lower-cased property map, as built by GetSelectedProperties.
            var Objects = new List<Dictionary<string, string>>();
            try
            {
                using (SearchResultCollection results = SearchDeForAll(filter, propertyList, timeout, ReferralChasing, searchScope, pageSize, sizeLimit, extendedDN, Asynchronous))
                {
                    foreach (SearchResult searchResult in results)
                    {
                        Objects.Add(GetSelectedProperties(searchResult, propertyList));
                    }
                }
                return Objects;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads from the search root itself without searching, and still counts toward DC timing.
        /// </summary>
        public Dictionary<string, string> GetSelectedProperties(string[] propertyList)
        {
            try
            {
                return GetSelectedProperties(oDirectorySearcher.SearchRoot, propertyList);
            }
            finally
            {
                logCacheTime();
            }
        }

        public static Dictionary<string, string> GetSelectedProperties(SearchResult searchResult, string[] propertyList)
        {
            // Values are re-read from a fresh entry for the result, not taken from the properties
            // loaded by the search.
            using (DirectoryEntry de = searchResult.GetDirectoryEntry())
            {
                return GetSelectedProperties(de, propertyList);
            }
        }

        /// <summary>
        /// A null propertyList reads every property. Each name maps under its lower-cased form. A property
        /// that cannot be read maps to an empty string instead of failing the whole object.
        /// </summary>
        private static Dictionary<string, string> GetSelectedProperties(DirectoryEntry de, string[] propertyList)
        {
            var AttributesByProperty = new Dictionary<string, string>();
            try
            {
                foreach (var propName in propertyList ?? de.Properties.PropertyNames.Cast<string>())
                {
                    var newPropName = propName.ToLower();
                    try
                    {
                        AttributesByProperty.Add(newPropName, GetProperty(de, newPropName));

                        // e.g. "CN=u,OU=x,DC=corp,DC=local" also adds "domain" = "corp.local".
                        // With no DC= parts the value is empty.
                        if (newPropName == "distinguishedname")
                        {
                            string DomainConv = string.Empty;
                            bool first = true;
                            foreach (var distName in AttributesByProperty[newPropName].Split(',').Where(o => o.ToUpper().StartsWith("DC=")))
                            {
                                if (first)
                                {
                                    DomainConv = distName.Split('=')[1];
                                    first = false;
                                }
                                else
                                {
                                    DomainConv = DomainConv + "." + distName.Split('=')[1];
                                }
                            }

                            AttributesByProperty.Add("domain", DomainConv);

                        }
                    }
                    catch (Exception ex2)
                    {
                        AttributesByProperty.Add(propName.ToLower(), string.Empty);
                    }
                }
                return AttributesByProperty;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static string GetProperty(SearchResult searchResult, string propName)
        {
            // Only the first value of a multi-valued attribute is returned. A missing or
            // unconvertible value yields an empty string.
            DateTime temp;
            String returnValue = string.Empty;
            var newPropName = propName.ToLower();
            try
            {
                switch (newPropName)
                {
                    case "objectguid":
                        // objectGUID bytes become a Guid string, objectSid an S-1-... SID string,
                        // and whenChanged yyyy-MM-dd HH:mm:ss.
                        returnValue = (new Guid((byte[])searchResult.Properties[propName][0])).ToString();
                        break;
                    case "objectsid":
                        returnValue = (new SecurityIdentifier((byte[])searchResult.Properties[propName][0], 0)).ToString();
                        break;
                    case "whenchanged":
                        temp = System.Convert.ToDateTime(searchResult.Properties[propName][0].ToString());
                        returnValue = temp.ToString("yyyy-MM-dd HH:mm:ss");
                        break;
                    default:
                        returnValue = searchResult.Properties[propName][0].ToString();
                        break;
                }
            }
            catch
            {
                //Silently passed
            }
            return returnValue;
        }

        /// <summary>
        /// Same conversions as the SearchResult overload, read from a DirectoryEntry.
        /// </summary>
        public static string GetProperty(DirectoryEntry de, string propName)
        {
            DateTime temp;
            String returnValue = string.Empty;
            var newPropName = propName.ToLower();
            try
            {
                switch (newPropName)
                {
                    case "objectguid":
                        returnValue = (new Guid((byte[])de.Properties[propName][0])).ToString();
                        break;
                    case "objectsid":
                        returnValue = (new SecurityIdentifier((byte[])de.Properties[propName][0], 0)).ToString();
                        break;
                    case "whenchanged":
                        temp = System.Convert.ToDateTime(de.Properties[propName][0].ToString());
                        returnValue = temp.ToString("yyyy-MM-dd HH:mm:ss");
                        break;
                    default:
                        returnValue = de.Properties[propName][0].ToString();
                        break;
                }
            }
            catch
            {
                //Silently passed
            }
            return returnValue;
        }

        public void Dispose()
        {
            if (oDirectorySearcher != null)
            {

                // The root entry is created by this class, so it is disposed along with the
                // searcher.
                oDirectorySearcher.SearchRoot?.Dispose();
                oDirectorySearcher?.Dispose();

            }
        }
    }
}
