using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;

namespace RPCServer.Library
{
    public static class DCManager
    {
        public static List<string> domains;
        public static Dictionary<string, string> aliases;
        public static Dictionary<string, int> currentIdx;

        public static void Init()
        {
            try
            {
                Configs.dorrivioConfig.domains = Configs.dorrivioConfig.domains.ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);
                domains = Configs.dorrivioConfig.domains.Keys.ToList().ConvertAll(k => k.ToLower());
                currentIdx = new Dictionary<string, int>();

                foreach (var domain in Configs.dorrivioConfig.domains)
                {
                    currentIdx.Add(domain.Key, 0);
                }

                GetAliases();
            }
            catch(Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                throw new Exception("Unable to connect to AD using given LDAP configs.");
            }
            
        }

        public static void GetAliases()
        {

            aliases = new Dictionary<string, string>();
            DirectoryEntry searchRoot = null;
            SearchResultCollection results = null;
            string searchFilter = "(&(objectClass=crossRef)(nETBIOSName=*))";


            try
            {
                searchRoot = ADSearcher.GetMainEntryWithPath("LDAP", "RootDSE");
                string configContext = ADSearcher.GetPropertyFromDe(searchRoot, "configurationNamingContext");

                searchRoot = ADSearcher.GetMainEntryWithPath("LDAP", configContext);
                string[] props = { "dnsRoot", "netbiosname" };
                results = ADSearcher.SearchDeForAll(searchRoot, searchFilter, props);

                foreach (SearchResult result in results)
                {
                    string dnsDomain = ADSearcher.GetPropertyFromSr(result, "dnsRoot");
                    foreach (var netbiosName in result.Properties["netbiosname"])
                    {
                        aliases.Add(netbiosName.ToString().ToLower(), dnsDomain);
                        Configs.logger.Debug($"Alias {netbiosName} for domain {dnsDomain}");
                    }
                }
            }
            finally
            {
                searchRoot?.Dispose();
                results?.Dispose();
            }
        }

        public static Dictionary<string, List<string>> DetectDomainControllers()
        {
            List<string> domainList = new List<string>();
            DirectoryEntry searchRoot = null;
            SearchResultCollection results = null;
            string searchFilter = "(&(objectClass=crossRef)(nETBIOSName=*))";

            try
            {
                searchRoot = ADSearcher.GetMainEntryWithPath("LDAP", "RootDSE");
                string configContext = ADSearcher.GetPropertyFromDe(searchRoot, "configurationNamingContext");

                searchRoot = ADSearcher.GetMainEntryWithPath("LDAP", configContext);
                string[] props = { "dnsRoot" };
                results = ADSearcher.SearchDeForAll(searchRoot, searchFilter, props);

                foreach (object result in results)
                {
                    string dnsDomain = ADSearcher.GetPropertyFromSr((SearchResult)result, "dnsroot");
                    domainList.Add(dnsDomain);
                }
            }
            finally
            {
                searchRoot?.Dispose();
                results?.Dispose();
            }


            Dictionary<string, List<string>> dict = new Dictionary<string, List<string>>();
            DirectoryEntry de = null;
            SearchResultCollection src = null;
            string sf = "(&(objectCategory=computer)(objectClass=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))";
            string[] p1 = { "name" };

            foreach (string domain in domainList)
            {
                try
                {
                    List<string> domainControllers = new List<string>();
                    de = ADSearcher.GetSubdomainConnection("LDAP", domain);
                    src = ADSearcher.SearchDeForAll(de, sf, p1);
                    foreach (SearchResult srr in src)
                    {
                        domainControllers.Add(srr.Properties["name"][0].ToString());
                    }

                    dict.Add(domain, domainControllers);
                }
                finally
                {
                    de?.Dispose();
                    src?.Dispose();
                }
            }

            return dict;
        }

        public static string GetDC(string domain)
        {
            domain = domain.ToLower();

            if (!Configs.dorrivioConfig.domains.ContainsKey(domain) || Configs.dorrivioConfig.domains[domain].Count == 0)
            {
                throw new Exception("404:Domain not found.");
            }

            try
            {
                string controller = Configs.dorrivioConfig.domains[domain][currentIdx[domain]];
                IncrementIdx(domain);

                return controller;
            }
            catch(Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                throw new Exception("404:Domain not found.");
            }
        }

        public static string GetSpecificDC(string domain, int idx)
        {
            return Configs.dorrivioConfig.domains[domain][idx % Configs.dorrivioConfig.domains[domain].Count];
        }

        public static void IncrementIdx(string domain)
        {
            int max = Configs.dorrivioConfig.domains[domain].Count - 1;
            int next = currentIdx[domain] + 1;

            if (next > max)
            {
                currentIdx[domain] = 0;
            }
            else
            {
                currentIdx[domain] = next;
            }
        }
    }
}
