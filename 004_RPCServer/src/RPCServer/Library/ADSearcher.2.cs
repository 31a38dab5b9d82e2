using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Timers;

namespace RPCServer.Library
{
    /// <summary>
    /// Builds DirectoryEntry objects for the configured domain and its subdomains, runs searches
    /// and turns results into strings. Failures leave as exceptions whose message starts with a
    /// status code such as "404:" or "412:".
    /// </summary>
    public static class ADSearcher
    {

        /// <summary>
        /// ServerBind is set because the paths built below name a specific controller. SSL is added
        /// only when the config asks for it.
        /// </summary>
        public static AuthenticationTypes authType = Configs.dorrivioConfig.ldapSsl ? AuthenticationTypes.ServerBind | AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.Secure : AuthenticationTypes.ServerBind | AuthenticationTypes.Secure;
        /// <summary>
        /// Entries here are keyed by their full path, live for the whole process and are handed to
        /// every caller, so callers must not dispose them.
        /// </summary>
        public static Dictionary<string, DirectoryEntry> deDict = new Dictionary<string, DirectoryEntry>();
        public static Timer heartbeat;

        public static void SetupHeartbeat()
        {
            // if setup already, return
            if (heartbeat != null)
            {
                return;
            }

            heartbeat = new Timer();
            Configs.logger.Info("Setting up LDAP Heartbeat.");
            // config can edit value in miliseconds
            heartbeat.Interval = Configs.dorrivioConfig.ldapHeartBeat;
            // With AutoReset off the timer fires once per enable. The handler re-enables it only
            // after every controller has been tested, so passes never overlap and the interval
            // counts from the end of the previous pass.
            heartbeat.AutoReset = false;
            // add event
            heartbeat.Elapsed += delegate
            {
                // Every controller of every configured domain is tried in turn, and a failing one
                // is only logged.
                foreach (KeyValuePair<string, List<string>> domainDc in Configs.dorrivioConfig.domains)
                {
                    foreach (string dc in domainDc.Value)
                    {
                        TestDomainController(domainDc.Key, dc);
                    }
                }

                // timer has to stop and restart or else it will keep running after the first invocation
                heartbeat.Stop();
                heartbeat.Enabled = true;
            };

            heartbeat.Enabled = true;
        }

        public static DirectoryEntry GetMainEntry(string protocol)
        {
            DirectoryEntry de = new DirectoryEntry(protocol + "://" + Configs.dorrivioConfig.ldapDomain, Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass);

            // DirectoryEntry binds lazily, so this forces the bind now and turns any failure into
            // a coded exception.
            IsValidDe(de);

            return de;
        }

        public static DirectoryEntry GetMainEntryWithPath(string protocol, string path)
        {
            string dc = DCManager.GetDC(Configs.dorrivioConfig.ldapDomain);

            // Forward slashes in the DN are escaped because "/" separates the server from the DN
            // in the path, so "OU=A/B" becomes "OU=A\/B".
            DirectoryEntry de = new DirectoryEntry(string.Format("{0}://{1}.{2}:{3}/{4}", new object[] { protocol, dc, Configs.dorrivioConfig.ldapDomain, Configs.dorrivioConfig.ldapPort, path.Replace("/", "\\/") }), Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, authType);

            IsValidDe(de);

            return de;
        }

        public static DirectoryEntry GetMainEntryWithDefaultPath(string protocol)
        {
            string dc = DCManager.GetDC(Configs.dorrivioConfig.ldapDomain);

            DirectoryEntry de = new DirectoryEntry(string.Format("{0}://{1}.{2}:{3}/{4}", new object[] { protocol, dc, Configs.dorrivioConfig.ldapDomain, Configs.dorrivioConfig.ldapPort, Configs.dorrivioConfig.ldapPath }), Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, authType);

            IsValidDe(de);

            return de;
        }

        public static DirectoryEntry GetSubdomainEntry(string protocol, string domain, string dc = null)
        {
            if (string.IsNullOrEmpty(dc))
            {
                dc = DCManager.GetDC(domain);
            }

            string powerPath = string.Format("{0}://{1}.{2}:{3}", new object[] { protocol, dc, domain, Configs.dorrivioConfig.ldapPort });

            if (deDict.ContainsKey(powerPath)) return deDict[powerPath];

            DirectoryEntry de = new DirectoryEntry(powerPath, Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, authType);

            IsValidDe(de);

            // Only reached when the bind above succeeded, so a failed bind is never cached.
            deDict.Add(powerPath, de);

            return de;
        }

        public static DirectoryEntry GetSubdomainConnection(string protocol, string domain)
        {
            // The key names the domain without a controller, so it is kept apart from the keys
            // built by GetSubdomainEntry.
            string powerPath = string.Format("{0}://{1}:{2}", protocol,domain,Configs.dorrivioConfig.ldapPort);

            if (deDict.ContainsKey(powerPath)) return deDict[powerPath];

            // There is no ServerBind here because the path names a domain rather than a server.
            DirectoryEntry de = new DirectoryEntry(powerPath, Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, AuthenticationTypes.Secure|(Configs.dorrivioConfig.ldapSsl? AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.None));

            IsValidDe(de);

            deDict.Add(powerPath, de);

            return de;
        }

        public static DirectoryEntry GetSubdomainEntryWithPath(string protocol, string domain, string path, string dc = null)
        {
            if (string.IsNullOrEmpty(dc))
            {
                dc = DCManager.GetDC(domain);
            }

            DirectoryEntry de = new DirectoryEntry(string.Format("{0}://{1}.{2}:{3}/{4}", new object[] { protocol, dc, domain, Configs.dorrivioConfig.ldapPort, path.Replace("/", "\\/") }), Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, authType);

            IsValidDe(de);

            return de;
        }
        
        public static DirectoryEntry GetSubdomainEntryWithPathNoDC(string protocol, string domain, string path) {
            DirectoryEntry de = new DirectoryEntry(string.Format("{0}://{1}:{2}/{3}", new object[] { protocol, domain, Configs.dorrivioConfig.ldapPort, path.Replace("/", "\\/") }), Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, authType);

            IsValidDe(de);

            return de;
        }

        public static DirectoryEntry GetEntryGuid(string protocol, string ldapGuid)
        {
            string dc = DCManager.GetDC(Configs.dorrivioConfig.ldapDomain);

            // Binds directly by objectGUID. IsValidDe turns a malformed GUID message into a 400.
            DirectoryEntry de = new DirectoryEntry(string.Format("{0}://{1}.{2}:{3}/<GUID={4}>", new object[] { protocol, dc, Configs.dorrivioConfig.ldapDomain, Configs.dorrivioConfig.ldapPort, ldapGuid }), Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, authType);

            IsValidDe(de);

            return de;
        }

        public static DirectoryEntry GetEntryGuidWithDomain(string protocol, string ldapGuid, string domain, string dc = null)
        {
            if (string.IsNullOrEmpty(dc))
            {
                dc = DCManager.GetDC(domain);
            }

            DirectoryEntry de = new DirectoryEntry(string.Format("{0}://{1}.{2}:{3}/<GUID={4}>", new object[] { protocol, dc, domain, Configs.dorrivioConfig.ldapPort, ldapGuid }), Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, authType);

            IsValidDe(de);

            return de;
        }

        public static SearchResult GetSrWithDN(DirectoryEntry de, string dn)
        {
            // The DN is escaped so that characters such as "(" or "*" match literally instead of
            // changing the filter.
            string filter = "(distinguishedname=" + EscapeFilterValue(dn) + ")";
            SearchResult sr = SearchDeForOne(de, filter, new string[] { });

            // should never be null because it would of thrown an exception
            if (sr == null)
            {
                throw new Exception("404:Could not find the requested dn " + dn + ".");
            }

            return sr;
        }

        /// <summary>
        /// Replaces each filter metacharacter with a backslash and two hex digits, e.g. "a*(b)"
        /// becomes "a\2a\28b\29". Null stays null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (value == null) return null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public static SearchResult GetSrWithGuid(DirectoryEntry de, string ldapGuid, string[] props)
        {
            // objectGUID is stored as raw bytes in ToByteArray order, where the first three groups
            // are little-endian. So "00112233-4455-..." starts the filter with \33\22\11\00\55\44.
            // A malformed string throws here, before any search.
            Guid guidValue = new Guid(ldapGuid);
            byte[] bytes = guidValue.ToByteArray();
            System.Text.StringBuilder strbuilder = new System.Text.StringBuilder();
            foreach (byte b in bytes)
            {
                strbuilder.Append(string.Format(@"\{0}", b.ToString("X2")));
            }
            string encodedExtension = strbuilder.ToString();
            string filter = "(objectguid=" + encodedExtension + ")";
            SearchResult sr = SearchDeForOne(de, filter, props);

            // should never be null because it would of thrown an exception
            if (sr == null)
            {
                throw new Exception("404:Could not find the requested guid " + ldapGuid + ".");
            }

            return sr;
        }

        /// <summary>
        /// Returns only the first match. A timeout of 0 keeps the client default, and an empty
        /// property list loads every attribute. Any error is logged and rethrown with a "412:"
        /// prefix.
        /// </summary>
        public static SearchResult SearchDeForOne(DirectoryEntry de, string filter, string[] propertyList, int timeout = 0)
        {
            SearchResult sr = null;

            try
            {
                using (DirectorySearcher ds = new DirectorySearcher(de))
                {
                    ds.Filter = filter;
                    ds.SearchScope = SearchScope.Subtree;

                    // timeout constructor
                    if (timeout != 0)
                    {
                        ds.ClientTimeout = TimeSpan.FromMilliseconds((timeout));
                    }

                    if (propertyList.Length != 0)
                    {
                        ds.PropertiesToLoad.AddRange(propertyList);
                    }

                    using (SearchResultCollection src = ds.FindAll())
                    {
                        if (src.Count == 0)
                        {
                            throw new Exception("404:Could not find the requested item.");
                        }

                        sr = src[0];
                    }
                }
            }
            catch (Exception err)
            {
                Configs.logger.Error(err.Message);
                throw new Exception("412:Unable to make LDAP connection.");
            }

            return sr;
        }

        public static ResultPropertyValueCollection SearchDeGroups(DirectoryEntry de)
        {
            SearchResult sr = null;

            try
            {
                using (DirectorySearcher ds = new DirectorySearcher(de))
                {
                    // Base scope reads only the bound object itself, not its children.
                    ds.SearchScope = SearchScope.Base;
                    // Standard extended DNs prefix each memberOf value with its GUID and SID parts
                    // in string form.
                    ds.ExtendedDN = ExtendedDN.Standard;
                    ds.PropertiesToLoad.Clear();

                    ds.PropertiesToLoad.Add("memberOf");

                    using (SearchResultCollection src = ds.FindAll())
                    {
                        if (src.Count == 0)
                        {
                            throw new Exception("404:Could not find the requested item.");
                        }

                        sr = src[0];
                    }
                }
            }
            catch (Exception err)
            {
                Configs.logger.Error(err.Message);
                throw new Exception("412:Unable to make LDAP connection.");
            }

            return sr?.Properties["memberOf"];
        }

        /// <summary>
        /// The caller owns the returned collection and must dispose it, as TestDomainController
        /// does.
        /// </summary>
        public static SearchResultCollection SearchDeForAll(DirectoryEntry de, string filter, string[] propertyList)
        {
            try
            {
                using (DirectorySearcher ds = new DirectorySearcher(de))
                {
                    // Paging at 100 entries lets the search return more entries than the server
                    // allows in one response.
                    ds.PageSize = 100;

                    ds.Filter = filter;
                    ds.Asynchronous = true;
                    ds.SearchScope = SearchScope.Subtree;

                    // gsTimeLimit is in seconds and bounds each page on the server, not the whole
                    // search.
                    ds.ServerPageTimeLimit = new TimeSpan(0, 0, Configs.dorrivioConfig.gsTimeLimit);

                    if (propertyList.Length != 0)
                    {
                        ds.PropertiesToLoad.AddRange(propertyList);
                    }

                    return ds.FindAll();
                }
            }
            catch (Exception err)
            {
                Configs.logger.Error(err.Message);
                throw new Exception("412:Unable to make LDAP connection.");
            }
        }

        /// <summary>
        /// The scope stays at the default, Subtree. Sorting by cn relies on the server-side sort
        /// control, and the caller disposes the returned collection.
        /// </summary>
        public static SearchResultCollection SearchDeForAllSorted(DirectoryEntry de, string filter, string[] propertyList)
        {
            try
            {
                using (DirectorySearcher ds = new DirectorySearcher(de))
                {
                    ds.PageSize = 100;
                    ds.Filter = filter;
                    ds.Sort = new SortOption(("cn"), SortDirection.Ascending);
                    ds.Asynchronous = true;

                    if (propertyList.Length != 0)
                    {
                        ds.PropertiesToLoad.AddRange(propertyList);
                    }

                    return ds.FindAll();
                }
            }
            catch (Exception err)
            {
                Configs.logger.Error(err.Message);
                throw new Exception("412:Unable to make LDAP connection.");
            }
        }

        public static SearchResultCollection SearchDePaged(DirectoryEntry de, string filter, string[] propertyList, int limit, int offset)
        {
            try
            {
                using (DirectorySearcher ds = new DirectorySearcher(de))
                {
                    ds.SearchScope = SearchScope.Subtree;
                    ds.Sort = new SortOption(("cn"), SortDirection.Ascending);
                    // A virtual list view needs the sort set above. The target is 1-based, so
                    // limit 25 with offset 50 returns entries 51 to 75. limit must be at least 1.
                    ds.VirtualListView = new DirectoryVirtualListView(0, limit - 1, offset + 1);
                    ds.Filter = filter;

                    if (propertyList.Length != 0)
                    {
                        ds.PropertiesToLoad.AddRange(propertyList);
                    }

                    return ds.FindAll();
                }
            }
            catch (Exception err)
            {
                Configs.logger.Error(err.Message);
                throw new Exception("412:Unable to make LDAP connection.");
            }
        }

        /// <summary>
        /// Returns only the first value, as a string. A missing attribute or any conversion failure
        /// yields an empty string. objectGUID becomes the dashed GUID form and objectSid the
        /// "S-1-..." form.
        /// </summary>
        public static string GetPropertyFromDe(DirectoryEntry de, string propName)
        {
            string val = string.Empty;
            var prop = propName.ToLower();

            try
            {
                switch (prop)
                {
                    case ("objectguid"):
                        val = new Guid((byte[])de.Properties[propName][0]).ToString();
                        break;
                    case ("objectsid"):
                        val = new System.Security.Principal.SecurityIdentifier((byte[])de.Properties[propName][0], 0).ToString();
                        break;
                    case ("whenchanged"):
                        try
                        {
                            // whenChanged is reformatted as "yyyy-MM-dd HH:mm:ss". An unparsable
                            // value is only logged at Debug and leaves the empty string.
                            DateTime f = Convert.ToDateTime(de.Properties[propName][0].ToString());
                            val = f.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch (Exception)
                        {
                            Configs.logger.Debug("Failed to change date time");
                        }

                        break;
                    default:
                        val = de.Properties[propName][0].ToString();
                        break;
                }
            }
            catch
            {
                // ignored
            }

            return val;
        }

        public static Dictionary<string, string> GetAllPropertiesFromDe(DirectoryEntry de)
        {
            var props = new Dictionary<string, string>();

            foreach (string propertyName in de.Properties.PropertyNames)
            {
                // Keys are the lowercased attribute names.
                props.Add(propertyName.ToLower(), GetPropertyFromDe(de, propertyName));
            }

            return props;
        }

        public static Dictionary<string, string> GetSelectedPropertiesFromDe(DirectoryEntry de, string[] propertyList)
        {
            var props = new Dictionary<string, string>();

            foreach (string propertyName in de.Properties.PropertyNames)
            {
                // Only the attribute name is lowercased, so requested names must already be
                // lowercase to match.
                if (propertyList.Contains(propertyName.ToLower()))
                {
                    props.Add(propertyName.ToLower(), GetPropertyFromDe(de, propertyName));
                }
            }

            return props;
        }

        /// <summary>
        /// Uses the same conversions and empty-string fallback as GetPropertyFromDe. A search
        /// result holds only the attributes the search loaded.
        /// </summary>
        public static string GetPropertyFromSr(SearchResult sr, string propName)
        {
            string val = string.Empty;
            var prop = propName.ToLower();

            try
            {
                switch (prop)
                {
                    case ("objectguid"):
                        val = new Guid((byte[])sr.Properties[propName][0]).ToString();
                        break;
                    case ("objectsid"):
                        val = new System.Security.Principal.SecurityIdentifier((byte[])sr.Properties[propName][0], 0).ToString();
                        break;
                    case ("whenchanged"):
                        try
                        {
                            DateTime f = Convert.ToDateTime(sr.Properties[propName][0].ToString());
                            val = f.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch (Exception)
                        {
                            Configs.logger.Debug("Failed to change date time");
                        }

                        break;
                    default:
                        val = sr.Properties[propName][0].ToString();
                        break;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return val;
        }

        public static Dictionary<string, string> GetAllPropertiesFromSr(SearchResult sr)
        {
            var props = new Dictionary<string, string>();

            foreach (string propertyName in sr.Properties.PropertyNames)
            {
                props.Add(propertyName.ToLower(), GetPropertyFromSr(sr, propertyName));
            }

            return props;
        }

        public static Dictionary<string, string> GetSelectedPropertiesFromSr(SearchResult sr, string[] propertyList)
        {
            var props = new Dictionary<string, string>();

            foreach (string propertyName in propertyList)
            {
                // Every requested name gets a key, with an empty value when the attribute is
                // absent. A name repeated in the list, in any case, makes Add throw.
                props.Add(propertyName.ToLower(), GetPropertyFromSr(sr, propertyName));
            }

            return props;
        }

        /// <summary>
        /// Set once a connection or credential failure has been logged at Error, and cleared by the
        /// next successful bind. An outage therefore logs one Error rather than one per request.
        /// </summary>
        private static bool _reported = false;
        public static void IsValidDe(DirectoryEntry de)
        {
            // need to catch error messages here to return more appropriate value to user.
            try
            {
                object val = de.NativeObject;
                _reported = false;
            }
            catch (Exception err)
            {
                // Failures are classified by their message text. Anything unmatched becomes a 500
                // carrying the original message.
                if (err.Message.Contains("There is no such object on the server.") || err.Message.Contains("An invalid dn syntax has been specified."))
                {
                    throw new Exception("404:Could not find AD object.");
                }

                if (err.Message.Contains("The server is not operational.") || err.Message.Contains("The user name or password is incorrect."))
                {
                    Configs.logger.Debug("IsValidDe Error: " + err.Message);
                    if (!_reported) Configs.logger.Error(err.Message);
                    _reported = true;
                    throw new Exception("412:Unable to make LDAP connection.");
                }

                if (err.Message.Contains("Guid should contain 32 digits with 4 dashes"))
                {
                    throw new Exception("400:Invalid ldapGuid.");
                }

                throw new Exception("500:" + err.Message);
            }
        }

        /// <summary>
        /// Checks a candidate config: the bind must succeed and the credentials must validate. Any
        /// exception returns false, and both objects are disposed on every path.
        /// </summary>
        public static bool TestLdapConfig(string ldapDomain, int ldapPort, string ldapPath, string ldapUser, string ldapPass, bool ldapSsl)
        {
            DirectoryEntry de = null;
            PrincipalContext pc = null;

            try
            {
                // This is a local value without ServerBind because the path names the domain
                // rather than a controller.
                AuthenticationTypes authType = ldapSsl ? AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.Secure : AuthenticationTypes.Secure;
                // The password arrives in the form Crypto.Decrypt2 takes and is decrypted with the
                // domain before use.
                ldapPass = Crypto.Decrypt2(ldapDomain, ldapPass);

                de = new DirectoryEntry(string.Format("LDAP://{0}:{1}", ldapDomain, ldapPort), ldapUser, ldapPass, authType);
                IsValidDe(de);

                pc = new PrincipalContext(ContextType.Domain, ldapDomain, ldapPath, ldapUser, ldapPass);
                bool valid = pc.ValidateCredentials(ldapUser, ldapPass);
                return valid;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (de != null) de.Dispose();
                if (pc != null) pc.Dispose();
            }
        }

        /// <summary>
        /// Returns true when the bind and the Domain Admins group search both complete without an
        /// exception. The number of matches is not checked. The entry is built here rather than
        /// taken from deDict, so disposing it does not affect shared entries.
        /// </summary>
        public static bool TestDomainController(string domain, string dc)
        {
            SearchResultCollection src = null;
            DirectoryEntry de = null;

            try
            {
                de = new DirectoryEntry("LDAP://" + dc + "." + domain, Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, authType);
                IsValidDe(de);

                string filter = "(&(objectCategory=group)(samaccountname=Domain Admins))";
                src = SearchDeForAll(de, filter, new string[] { });
            }
            catch (Exception)
            {
                Configs.logger.Info("Domain Controller " + dc + " on domain " + domain + " failed a connection test.");
                return false;
            }
            finally
            {
                if (src != null) src.Dispose();
                if (de != null) de.Dispose();
            }

            return true;
        }
    }
}
