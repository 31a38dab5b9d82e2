/*
 * Queries a directory server over LDAP through System.DirectoryServices, using the domain, port,
 * path, credentials and SSL flag in ConfigWriter.currentConfig.dorrivioConfig, which must be
 * loaded before any method runs. TestLdap checks that a bind succeeds. GetDomainsAndDcs searches
 * the configuration partition for domains and calls GetDomainControllers for each one. TestDC
 * times a two-step search against one server and fills in the given Domain's display fields. Every
 * method builds its own DirectoryEntry with Secure authentication, adding SSL when LdapSsl is set,
 * and disposes entries and result sets in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using ZenvaDor.Pages;

namespace ZenvaDor.Library
{
    public static class LdapConnector
    {
        /// <summary>
        /// Returns one of three messages instead of throwing.
        /// </summary>
        public static string TestLdap()
        {
            DirectoryEntry entry = null;
            try
            {
                AuthenticationTypes type = AuthenticationTypes.Secure;

                if (ConfigWriter.currentConfig.dorrivioConfig.LdapSsl)
                {
                    type = type | AuthenticationTypes.SecureSocketsLayer;
                }

                entry = new DirectoryEntry(string.Format("LDAP://{0}:{1}/{2}", ConfigWriter.currentConfig.dorrivioConfig.LdapDomain, ConfigWriter.currentConfig.dorrivioConfig.LdapPort, ConfigWriter.currentConfig.dorrivioConfig.LdapPath), ConfigWriter.currentConfig.dorrivioConfig.LdapUser, ConfigWriter.currentConfig.dorrivioConfig.LdapPass, type);
                //This triggers the request
                object nativeObject = entry.NativeObject;
                return "Connection successful";
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                // Wrong credentials are recognised only by this English substring of the exception
                // message.
                if(ex.Message.Contains("The user name or password is incorrect"))
                {
                    return "Username or password incorrect";
                }
                return "Connection failed";
            }
            finally
            {
                if (entry != null)
                {
                    entry.Dispose();
                }
            }
        }

        /// <summary>
        /// Maps each domain's DNS name to its list of domain controllers. This method has no catch,
        /// so a failed bind or search reaches the caller, and dict.Add throws if two crossRef
        /// entries share a dnsRoot.
        /// </summary>
        public static Dictionary<string, List<string>> GetDomainsAndDcs()
        {
            Dictionary<string, List<string>> dict = new Dictionary<string, List<string>>();

            DirectoryEntry rootDse = null;
            SearchResultCollection results = null;
            try
            {
                AuthenticationTypes type = AuthenticationTypes.Secure;

                if (ConfigWriter.currentConfig.dorrivioConfig.LdapSsl)
                {
                    type = type | AuthenticationTypes.SecureSocketsLayer;
                }
                rootDse = new DirectoryEntry(string.Format("LDAP://{0}:{1}/RootDSE", ConfigWriter.currentConfig.dorrivioConfig.LdapDomain, ConfigWriter.currentConfig.dorrivioConfig.LdapPort), ConfigWriter.currentConfig.dorrivioConfig.LdapUser, ConfigWriter.currentConfig.dorrivioConfig.LdapPass, type);
                // RootDSE is read first only to get the configuration naming context's
                // distinguished name, which becomes the base of the actual search.
                string myConfigString = rootDse.Properties["configurationNamingContext"][0].ToString();
                rootDse = new DirectoryEntry(string.Format("LDAP://{0}:{1}/{2}", ConfigWriter.currentConfig.dorrivioConfig.LdapDomain, ConfigWriter.currentConfig.dorrivioConfig.LdapPort, myConfigString), ConfigWriter.currentConfig.dorrivioConfig.LdapUser, ConfigWriter.currentConfig.dorrivioConfig.LdapPass, type);

                // Matches crossRef objects that have a NetBIOS name set, and loads only their
                // dnsRoot.
                string ldapFilter = "(&(objectClass=crossRef)(nETBIOSName=*))";
                string[] propertiesToLoad = { "dnsRoot" };

                using (DirectorySearcher searcher = new DirectorySearcher(rootDse))
                {
                    // A non-zero PageSize turns on paged searching, so results beyond the server's
                    // per-query limit still arrive.
                    searcher.PageSize = 100;
                    searcher.Filter = ldapFilter;
                    searcher.Asynchronous = true;
                    searcher.SearchScope = SearchScope.Subtree;
                    if (propertiesToLoad.Length != 0)
                    {
                        searcher.PropertiesToLoad.AddRange(propertiesToLoad);
                    }
                    results = searcher.FindAll();
                }

                // Each domain costs a separate bind and search in GetDomainControllers, which
                // returns an empty list instead of throwing when it fails.
                foreach (SearchResult domain in results)
                {
                    string name = domain.Properties["dnsroot"][0].ToString();
                    dict.Add(name, GetDomainControllers(name));
                }
            }
            finally
            {
                if (rootDse != null)
                {
                    rootDse.Dispose();
                }
                if (results != null)
                {
                    results.Dispose();
                }
            }

            return dict;
        }

        /// <summary>
        /// Returns the name of every computer object that matches the filter below, binding by the
        /// domain's DNS name. Any error is logged, and the names collected so far, possibly none,
        /// are returned.
        /// </summary>
        public static List<string> GetDomainControllers(string domain)
        {
            List<string> dcs = new List<string>();
            DirectoryEntry entry = null;
            SearchResultCollection results = null;
            // Uses the LDAP bitwise-AND matching rule: a computer matches when its
            // userAccountControl has the bit given by 8192 set.
            string ldapFilter = "(&(objectCategory=computer)(objectClass=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))";
            string[] propertiesToLoad = { "name" };
            try
            {
                AuthenticationTypes type = AuthenticationTypes.Secure;

                if (ConfigWriter.currentConfig.dorrivioConfig.LdapSsl)
                {
                    type = type | AuthenticationTypes.SecureSocketsLayer;
                }
                entry = new DirectoryEntry(string.Format("LDAP://{0}:{1}", domain, ConfigWriter.currentConfig.dorrivioConfig.LdapPort), ConfigWriter.currentConfig.dorrivioConfig.LdapUser, ConfigWriter.currentConfig.dorrivioConfig.LdapPass, type);

                using (DirectorySearcher searcher = new DirectorySearcher(entry))
                {
                    searcher.PageSize = 100;
                    searcher.Filter = ldapFilter;
                    searcher.Asynchronous = true;
                    searcher.SearchScope = SearchScope.Subtree;
                    if (propertiesToLoad.Length != 0)
                    {
                        searcher.PropertiesToLoad.AddRange(propertiesToLoad);
                    }
                    results = searcher.FindAll();
                }

                foreach(SearchResult user in results)
                {
                    dcs.Add(user.Properties["name"][0].ToString());
                }
            }
            catch(Exception ex)
            {
                Log.Write(ex.ToString());
            }
            finally
            {
                if (entry != null)
                {
                    entry.Dispose();
                }
                if (results != null)
                {
                    results.Dispose();
                }
            }

            return dcs;
        }

        public static Domain TestDC(Domain dcDomain)
        {
            Domain result = dcDomain;

            DirectoryEntry entry = null;
            SearchResultCollection bigResult = null;
            SearchResultCollection smallResult = null;
            // Bitwise-AND matches select groups whose groupType has bit 2147483648 set and bit 1
            // clear. PropertiesToLoad is left empty, so every attribute is returned, which is what
            // allows distinguishedName to be read below.
            string ldapFilter = "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(!(groupType:1.2.840.113556.1.4.803:=1)))";
            string[] propertiesToLoad = { };

            try
            {
                AuthenticationTypes type = AuthenticationTypes.Secure;

                if (ConfigWriter.currentConfig.dorrivioConfig.LdapSsl)
                {
                    // Signing is added in both branches, so this method always requests it, unlike
                    // the other methods.
                    type = type | AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.Signing;
                }
                else
                {
                    type = type | AuthenticationTypes.Signing;
                }

                // Timing starts before the entry is created, so the measured time covers the bind
                // and both searches.
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                entry = new DirectoryEntry(string.Format("LDAP://{0}.{1}:{2}", dcDomain.Name, dcDomain.Parent, ConfigWriter.currentConfig.dorrivioConfig.LdapPort), ConfigWriter.currentConfig.dorrivioConfig.LdapUser, ConfigWriter.currentConfig.dorrivioConfig.LdapPass, type);
                using (DirectorySearcher searcher = new DirectorySearcher(entry))
                {
                    // At most 500 groups are returned, and the server is asked to stop after five
                    // seconds.
                    searcher.SizeLimit = 500;
                    searcher.Filter = ldapFilter;
                    searcher.Asynchronous = true;
                    searcher.ServerTimeLimit = TimeSpan.FromSeconds(5);
                    searcher.SearchScope = SearchScope.Subtree;
                    if (propertiesToLoad.Length != 0)
                    {
                        searcher.PropertiesToLoad.AddRange(propertiesToLoad);
                    }
                    bigResult = searcher.FindAll();
                    // With no matching group there is nothing to time, so the server is marked
                    // Failed; the finally block still runs and hides Loading.
                    if (bigResult.Count == 0)
                    {
                        result.ResponseTime = "Failed";
                        return result;
                    }
                    string groupdn = bigResult[0].Properties["distinguishedName"][0].ToString();
                    // The first group's distinguished name drives a second search for users who
                    // are its members. Only the time it takes matters; its results are not read.
                    ldapFilter = "(&(objectCategory=user)(memberOf=" + groupdn + "))";
                    searcher.Filter = ldapFilter;
                    smallResult = searcher.FindAll();
                }

                sw.Stop();
                result.LabelColor = Brushes.Black;
                result.ResponseTime = sw.ElapsedMilliseconds.ToString() + " ms";
                // Thresholds: under 10 ms is green, under 100 blue, under 1000 yellow-green,
                // anything else red. For example, 45 ms shows as "45 ms" in blue.
                if (sw.ElapsedMilliseconds < 10)
                {
                    result.LabelColor = Brushes.Green;
                }
                else if (sw.ElapsedMilliseconds < 100)
                {
                    result.LabelColor = Brushes.Blue;
                }
                else if (sw.ElapsedMilliseconds < 1000)
                {
                    result.LabelColor = Brushes.YellowGreen;
                }
                else
                {
                    result.LabelColor = Brushes.Red;
                }
            }
            catch (Exception ex)
            {
                result.ResponseTime = "Failed";
                Log.Write(ex.ToString());
            }
            finally
            {
                if (entry != null)
                {
                    entry.Dispose();
                }
                if (bigResult != null)
                {
                    bigResult.Dispose();
                }
                if (smallResult != null)
                {
                    smallResult.Dispose();
                }

                result.Loading = Visibility.Hidden;
            }

            return result;
        }
    }
}
