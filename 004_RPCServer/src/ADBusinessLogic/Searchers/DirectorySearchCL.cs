/*
 * Wraps a directory searcher bound to one domain, one DC or the global catalog, and turns its
 * results into string dictionaries. The constructor builds the ADsPath and binds it, forcing a
 * connection through NativeObject. When asked, it retries across DCs picked by DCManager, and it
 * maps bind errors to messages that start with a numeric status such as "404:" or "412:". All
 * search and read methods share one oDirectorySearcher, so settings from one call carry into the
 * next. When a DC is known, a stopwatch started in the constructor is stopped by the first search
 * or root property read, and the elapsed time goes into DCManager's performance cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using ADBusinessLogic.Library;
using RPCServer.Library;
using static RPCServer.Library.Configs;

namespace ADBusinessLogic.Searchers
{
    public class DirectorySearchCL : IDisposable
    {

        /// <summary>
        /// Created once in the constructor over the bound entry; every search on this instance
        /// reuses it, and Dispose releases both it and its SearchRoot.
        /// </summary>
        internal DirectorySearcher oDirectorySearcher;
        public string DC => dc;

        private string domain;
        /// <summary>
        /// Holds the lowercased dc passed to the constructor, or the DC chosen by DCManager on the
        /// latest attempt; it feeds the host part of the path, the broken flags and the performance
        /// cache key.
        /// </summary>
        private string dc;
        /// <summary>
        /// Non-null only between construction and the first timed call, because logCacheTime sets
        /// it back to null.
        /// </summary>
        private Stopwatch timer;

        public static DirectoryEntry CreateDirectoryEntry(string path)
        {
            // SecureSocketsLayer is added only when LdapSsl is set; ServerBind is present in both
            // cases, since the path names a server.
            var option = dorrivioConfig.LdapSsl
                ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.ServerBind
                : AuthenticationTypes.Secure | AuthenticationTypes.ServerBind;
            // Only when NTLM is set does the entry bind with the configured account and the option
            // flags above; otherwise it uses the default constructor and the process identity.
            return dorrivioConfig.NTLM ? new DirectoryEntry(path, dorrivioConfig.LdapUser, dorrivioConfig.LdapPass, option) : new DirectoryEntry(path);
        }

        private DirectoryEntry GetDirectoryEntry(string path, bool testRequired = true)
        {
            try
            {
                var de = CreateDirectoryEntry(path);
                // DirectoryEntry binds lazily, so reading NativeObject forces the bind here and
                // makes connection or credential errors throw inside the constructor instead of at
                // search time.
                if (testRequired) { var nObj = de.NativeObject;}
                return de;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private DirectoryEntry GetDirectoryEntryLdap(string path, bool needDc)
        {
            // skip dc requirement when there are no domains with DC
            needDc = needDc && DCManager.domains != null;
            // Retries happen only while needDc stays true; each attempt asks DCManager for a DC
            // again.
            int maxRetry = 50;
            int trial = 1;

            while (trial <= maxRetry)
            {
                var sb = new System.Text.StringBuilder("LDAP://");
                if (needDc)
                {
                    // Overwrites this.dc on every attempt, so a failed DC's name is what gets
                    // marked broken below.
                    dc = DCManager.GetPerformanceOptimisedDC(domain); //return the dc with best performance fom performance cache
                }
                if (!string.IsNullOrEmpty(dc))
                {
                    sb.Append($"{dc}.");
                }

                sb.Append($"{domain}:{dorrivioConfig.LdapPort}");

                if (!string.IsNullOrEmpty(path))
                {
                    sb?.Append("/" + path);
                }

                try
                { 
                    // On a successful bind, a DC previously marked broken in DCManager.Domains has
                    // its flag cleared.
                    var de = GetDirectoryEntry(sb.ToString());

                    //reset isDCbroken status after recovery
                    if (!string.IsNullOrEmpty(dc) && DCManager.Domains.ContainsKey(domain))
                        DCManager.Domains[domain].domainControllers[dc].isDCBroken = false;

                    return de;

                }
                catch (Exception ex)
                {
                    // Only the "server is not operational" failure is treated as retryable; any
                    // other error leaves the loop at once.
                    if (!ex.Message.Contains("The server is not operational."))
                        throw ex;

                    // if not found in first attempt will retry
                    ControllerLog.WriteLog($"Failed attempt {trial} on DC : {dc}", LogType.Warn); 

                    if (!string.IsNullOrEmpty(dc))
                    {
                        if (ex.Message.Contains("The server is not operational." ))
                        { //marking broken DC
                            // Marks the DC broken only when its domain is present in
                            // DCManager.Domains.
                            if (DCManager.Domains.ContainsKey(domain))
                                DCManager.Domains[domain].domainControllers[dc].isDCBroken = true;
                            ControllerLog.WriteLog($"{dc} : DC Failed to response(DirectorySearcherCL)", LogType.Warn);

                        }


                    }

                    //throw ex only if needDc is false which means no more valid dc
                    if (!needDc)
                        throw ex;
                }
                trial++;
            }
            // trial is 51 by this point. The "404:" prefix lets the constructor's catch pass this
            // message through unchanged.
            throw new Exception ($"404:No valid DCs found after {trial} trials");
        }

        /// <summary>
        /// Binds the "GC:" root without a test, then forces a bind on its first child (a global
        /// catalog) and returns it; it returns null when there are no children.
        /// </summary>
        private DirectoryEntry GetDirectoryEntryGC()
        {
            DirectoryEntry de = null;

            foreach (DirectoryEntry child in GetDirectoryEntry("GC:", false).Children)
            {
                de = child;
                var nObj = de.NativeObject;
                return de;
            }
            return de;
        }

        /// <summary>
        /// A protocol containing "GC" (any case) wins. Otherwise a given dc turns off per-attempt
        /// DC selection, and only then does needDc decide. An empty domain falls back to
        /// dorrivioConfig.LdapDomain. Domain and dc are lowercased because they key the DCManager
        /// lookups and the performance cache.
        /// </summary>
        public DirectorySearchCL(string domain = "", bool needDc = false, string path = "", string protocol = "", string dc = "")
        {
            try
            {
                // "/" separates the server part from the DN in an ADsPath, so any slash inside the
                // DN path is escaped.
                path = path.Replace("/", @"\/"); //Escape chars in path are screwing up searches

                this.dc = dc.ToLower();

                this.domain = (string.IsNullOrEmpty(domain) ? dorrivioConfig.LdapDomain : domain).ToLower();

                DirectoryEntry de;

                // For example, protocol "gc" or "GC" selects the global catalog and ignores
                // domain, path and dc.
                if (protocol.ToUpper().Contains("GC"))
                {
                    de = GetDirectoryEntryGC();
                }
                else if (!string.IsNullOrEmpty(dc.Trim()))
                {
                    // An explicit DC gets a single attempt, and any failure throws.
                    de = GetDirectoryEntryLdap(path, false);
                }
                else
                {
                    de = GetDirectoryEntryLdap(path, needDc);
                }

                this.oDirectorySearcher = new DirectorySearcher(de);

                // this.dc may have been filled by DCManager during GetDirectoryEntryLdap, so
                // timing also runs for a DC it picked.
                if (!string.IsNullOrEmpty(this.dc.Trim()))
                {
                    timer = new Stopwatch();
                    timer.Start();
                }

            }
            catch (Exception ex)
            {
                // A null argument also lands here. Its NullReferenceException text has no "4"
                // before a colon, so it leaves as "500:...".
                ControllerLog.WriteLog($"{ex}", LogType.Error);

                if (ex.Message.Contains("There is no such object on the server.") || ex.Message.Contains("An invalid dn syntax has been specified."))
                {
                    throw new Exception("404:Could not find AD object.");
                }
                else if (ex.Message.Contains("The server is not operational.") || ex.Message.Contains("The user name or password is incorrect."))
                {
                    ControllerLog.WriteLog("IsValidDe Error: " + ex.Message, LogType.Debug);
                    ControllerLog.WriteLog(ex.Message, LogType.Error);
                    throw new Exception("412:Unable to make LDAP connection.");
                }
                else if (ex.Message.Contains("Guid should contain 32 digits with 4 dashes"))
                {
                    throw new Exception("400:Invalid ldapGuid.");
                }
                else if (ex.Message.Split(':')[0].Contains("4"))
                {
                    throw ex;
                }
                else
                {
                    throw new Exception("500:" + ex.Message);
                }
            }
            
        }

        /// <summary>
        /// Records the time from construction to the first timed call only once per instance. It
        /// stores at least 5 ms under "domain^dc", for example "corp.local^dc01" with 3 ms becomes
        /// 5.
        /// </summary>
        private void logCacheTime()
        {
            if (timer != null)
            {
                timer.Stop();
                var elapsed = timer.ElapsedMilliseconds < 5 ? 5 : timer.ElapsedMilliseconds ; // store minimum 5ms
                if (!string.IsNullOrEmpty(dc))
                {
                    //store the time taken by DC in cache
                    DCManager.DCperformanceCache.AddDCToCache(domain + "^" + dc, elapsed);
                }

                timer.Reset();
                timer = null;
            }
        }

        /// <summary>
        /// Settings are written onto the shared searcher and persist into the next call on this
        /// instance. An empty filter keeps the previous filter. A timeout of 0 or a ServerTimeLimit
        /// of 0 or less keeps the previous limit. A null or empty propertyList keeps the previous
        /// PropertiesToLoad. timeout and ServerTimeLimit are in seconds. Timing is
        /// recorded even when FindAll throws.
        /// </summary>
        public SearchResultCollection SearchDeForAll(
            string filter, 
            string[] propertyList = null, 
            int timeout = 0, 
            ReferralChasingOption ReferralChasing = ReferralChasingOption.None, 
            SearchScope searchScope = SearchScope.Subtree, 
            int pageSize = 1000, 
            int sizeLimit = 0, 
            ExtendedDN extendedDN = ExtendedDN.None,
            bool Asynchronous= false,
            int ServerTimeLimit = 0
            )
        {

            try
            {
                oDirectorySearcher.Filter = !string.IsNullOrEmpty(filter) ? filter : oDirectorySearcher.Filter;
                oDirectorySearcher.ReferralChasing = ReferralChasing;
                oDirectorySearcher.SearchScope = searchScope;
                oDirectorySearcher.ExtendedDN = extendedDN;
                oDirectorySearcher.PageSize = pageSize;
                // A sizeLimit of 0 is passed on as is, which DirectorySearcher treats as no
                // client-side limit; a PageSize above 0 makes the query paged.
                oDirectorySearcher.SizeLimit = sizeLimit;
                oDirectorySearcher.Asynchronous = Asynchronous;
                if (ServerTimeLimit > 0)
                    oDirectorySearcher.ServerTimeLimit = TimeSpan.FromSeconds(ServerTimeLimit);

                if (timeout != 0)
                {
                    oDirectorySearcher.ClientTimeout = TimeSpan.FromSeconds(timeout);
                }
                if (propertyList != null && propertyList.Length > 0)
                {
                    oDirectorySearcher.PropertiesToLoad.Clear();
                    oDirectorySearcher.PropertiesToLoad.AddRange(propertyList);
                }

                // The caller owns the returned collection; SearchDeForOne and GetObjectList
                // dispose it with using.
                return oDirectorySearcher.FindAll();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                this.logCacheTime();
            }
        }

        public SearchResult SearchDeForOne(
            string filter, 
            string[] properties = null, 
            int timeout = 0, 
            ReferralChasingOption referralChasing = ReferralChasingOption.None, 
            SearchScope scope = SearchScope.Subtree, 
            int pageSize = 1000, 
            ExtendedDN extendedDn = ExtendedDN.None
            )
        {
            try
            {
                // Asks for at most one result by passing a sizeLimit of 1.
                using (SearchResultCollection results = SearchDeForAll(filter, properties, timeout, referralChasing, scope, pageSize, 1, extendedDn))
                {
                    // An empty result is an error here, unlike GetObjectList, which returns an
                    // empty list.
                    if (results.Count == 0)
                        throw new Exception("404:Could not find the requested item.");

                    return results[0];
                }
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
            try { 
                var searchResult = SearchDeForOne(filter, propertyList, timeout, ReferralChasing, searchScope, pageSize, extendedDN);
                // Reads the values through the result's DirectoryEntry, using the same
                // propertyList as the search.
                return GetSelectedProperties(searchResult, propertyList);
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
            var data = new List<Dictionary<string, string>>();
            try
            {
                using (SearchResultCollection results = SearchDeForAll(filter, propertyList, timeout, ReferralChasing, searchScope, pageSize, sizeLimit, extendedDN, Asynchronous))
                {
                    foreach (SearchResult searchResult in results)
                    {
                        // Adds one dictionary per result; when nothing matches, the list stays
                        // empty.
                        data.Add(GetSelectedProperties(searchResult, propertyList));
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads from the object the constructor's path points at, with no search, and also ends
        /// the DC timing.
        /// </summary>
        public Dictionary<string, string> GetSelectedProperties(string[] propertyList)
        {
            try
            {
                return GetSelectedProperties(oDirectorySearcher.SearchRoot, propertyList);
            }
            finally
            {
                this.logCacheTime();
            }
        }

        public static Dictionary<string, string> GetSelectedProperties(SearchResult searchResult, string[] propertyList)
        {
            using (DirectoryEntry de = searchResult.GetDirectoryEntry())
            {
                return GetSelectedProperties(de, propertyList);
            }
        }

        private static Dictionary<string, string> GetSelectedProperties(DirectoryEntry de, string[] propertyList)
        {
            Dictionary<string, string> row = new Dictionary<string, string>();
            try
            {
                // With a null propertyList, every property present on the entry is read. Keys are
                // always lowercased.
                foreach (string prop in propertyList ?? de.Properties.PropertyNames.Cast<string>())
                {
                    string propname = prop.ToLower();
                    try
                    {
                        row.Add(propname, GetProperty(de, propname));
                        if (propname == "distinguishedname")
                        {
                            string domainstr = string.Empty;
                            bool firstDc = true;
                            // Joins the DC= parts of the DN into a dotted domain. For example,
                            // "CN=Ann,OU=Sales,DC=corp,DC=local" adds "domain" = "corp.local".
                            foreach (string dc in row[propname].Split(',').Where(o => o.ToUpper().StartsWith("DC=")))
                            {
                                if (firstDc)
                                {
                                    domainstr = dc.Split('=')[1];
                                    firstDc = false;
                                }
                                else
                                {
                                    domainstr = domainstr + "." + dc.Split('=')[1];
                                }
                            }
                            row.Add("domain", domainstr);
                        }
                    }
                    catch (Exception)
                    {
                        // A property that cannot be read is still listed, with an empty string as
                        // its value.
                        row.Add(propname, string.Empty);
                    }
                }
                return row;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the first value only. objectGUID comes from its bytes, objectSID becomes its
        /// string form, and whenChanged is reformatted as "yyyy-MM-dd HH:mm:ss". A missing property
        /// or a failed conversion gives an empty string.
        /// </summary>
        public static string GetProperty(SearchResult searchResult, string propName)
        {
            DateTime parsedDate;
            string value = string.Empty;
            string prop = propName.ToLower();
            try
            {
                switch (prop)
                {
                    case "objectguid":
                        value = new Guid((byte[])searchResult.Properties[propName][0]).ToString();
                        break;
                    case "objectsid":
                        value = (new SecurityIdentifier((byte[])searchResult.Properties[propName][0], 0).ToString());
                        break;
                    case "whenchanged":
                        parsedDate = Convert.ToDateTime(searchResult.Properties[propName][0].ToString());
                        value = parsedDate.ToString("yyyy-MM-dd HH:mm:ss");
                        break;
                    default:
                        value = searchResult.Properties[propName][0].ToString();
                        break;
                }
            }
            catch
            {
                //Property does not exist. Noop
            }
            return value;
        }

        /// <summary>
        /// Same conversions as the SearchResult overload, but it reads from the entry's property
        /// cache.
        /// </summary>
        public static string GetProperty(DirectoryEntry de, string propName)
        {
            DateTime parsedDate;
            string value = string.Empty;
            string prop = propName.ToLower();
            try
            {
                switch (prop)
                {
                    case "objectguid":
                        value = new Guid((byte[])de.Properties[propName][0]).ToString();
                        break;
                    case "objectsid":
                        value = (new SecurityIdentifier((byte[])de.Properties[propName][0], 0).ToString());
                        break;
                    case "whenchanged":
                        parsedDate = Convert.ToDateTime(de.Properties[propName][0].ToString());
                        value = parsedDate.ToString("yyyy-MM-dd HH:mm:ss");
                        break;
                    default:
                        value = de.Properties[propName][0].ToString();
                        break;
                }
            }
            catch
            {
                //Property does not exist. Noop
            }
            return value;
        }

        public void Dispose()
        {
            oDirectorySearcher?.SearchRoot?.Dispose();
            oDirectorySearcher?.Dispose();
        }
    }
}
