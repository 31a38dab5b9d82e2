using RPCServer.Library;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace ADBusinessLogic
{
	#region DirectorySearcher
	/// <summary>
	/// Wraps a DirectorySearcher bound to a domain, an optional DC and an optional path; the root
	/// entry is disposed together with the searcher.
	/// </summary>
	public class DirectorySearchCL : IDisposable
    {
        internal DirectorySearcher oDirectorySearcher;

        /// <summary>
        /// The reason of "needDc" parameter that indicates if the query should benefit from 
        /// adding the best DC as a server address. While, adding additional infomation such as
        /// a DC to the query might reduce the searching time, it will cause an issue if
        /// the machine does not have DNS registery. In this case (needDc = false), we will simply
        /// query the domain without a DC.
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="needDc"></param>
        /// <param name="path"></param>
        /// <param name="protocol"></param>
        public DirectorySearchCL(string domain = "", bool needDc = false, string path = "", string protocol = "")
	    {
            try
            {
                AuthenticationTypes finalAuthenticationType = (
                    Configs.dorrivioConfig.ldapSsl ? 
                    AuthenticationTypes.SecureSocketsLayer :
                    AuthenticationTypes.None) |
                    AuthenticationTypes.Secure |
                    AuthenticationTypes.ServerBind;

                // Slashes inside the path are escaped so that a DN with '/' is not read as a
                // separator of the ADsPath.
                path = path.Replace("/", @"\/");

                StringBuilder pathBuilder = new StringBuilder();
                
                domain = string.IsNullOrEmpty(domain) ?
                                        Configs.dorrivioConfig.ldapDomain : domain;
                pathBuilder.Append(string.IsNullOrEmpty(protocol) ? "LDAP" : protocol);
                pathBuilder.Append("://");
                pathBuilder.Append(needDc ? DCManager.GetDC(domain) + "." : string.Empty);
                pathBuilder.Append(domain + ":" + Configs.dorrivioConfig.ldapPort.ToString());
                pathBuilder.Append(string.IsNullOrEmpty(path) ? string.Empty : "/" + path);

                DirectoryEntry directoryObject = new DirectoryEntry(
                    pathBuilder.ToString(),
                    Configs.dorrivioConfig.ldapUser,
                    Configs.dorrivioConfig.ldapPass,
                    finalAuthenticationType);

                // this touches the native object causing a bind to the server.
                // If it fails an exception will be thrown.
                _ = directoryObject.NativeObject;

                oDirectorySearcher = new DirectorySearcher(directoryObject);
            }
            catch (Exception e)
            {
                throw e;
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
			bool Asynchronous = false)
		{
			try
			{
				// An empty filter keeps the searcher's existing filter, which is used by
				// base-scope reads.
				oDirectorySearcher.Filter = !string.IsNullOrEmpty(filter) ? filter : oDirectorySearcher.Filter;
				oDirectorySearcher.ReferralChasing = ReferralChasing;
				oDirectorySearcher.SearchScope = searchScope;
				oDirectorySearcher.ExtendedDN = extendedDN;
				// A page size other than zero makes the searcher page past the server's size
				// limit.
				oDirectorySearcher.PageSize = pageSize;
				oDirectorySearcher.SizeLimit = sizeLimit;
				oDirectorySearcher.Asynchronous = Asynchronous;

				if (timeout != 0)
				{
					oDirectorySearcher.ClientTimeout = TimeSpan.FromMilliseconds(timeout);
				}

				// An empty property list keeps the properties set by an earlier search on the same
				// searcher.
				if (propertyList != null && propertyList.Length != 0)
				{
					oDirectorySearcher.PropertiesToLoad.Clear();
					oDirectorySearcher.PropertiesToLoad.AddRange(propertyList);
				}

				return oDirectorySearcher.FindAll();
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		public SearchResult SearchDeForOne(
			string filter,
			string[] propertyList = null,
			int timeout = 0,
			ReferralChasingOption ReferralChasing = ReferralChasingOption.None,
			SearchScope searchScope = SearchScope.Subtree,
			int pageSize = 1000,
			ExtendedDN extendedDN = ExtendedDN.None)
		{
			try
			{
				using (SearchResultCollection searchResultCollection =
					SearchDeForAll(filter, propertyList, timeout, ReferralChasing, searchScope, pageSize, 1, extendedDN))
				{
					if (searchResultCollection.Count == 0)
					{
						throw new Exception("404:Could not find the requested item.");
					}
					// The returned result stays usable after the collection is disposed, since its
					// values are already copied.
					return searchResultCollection[0];
				}
			}
			catch (Exception e)
			{
				throw e;
			}

		}

		public Dictionary<string, string> GetOneObject(
			string filter, 
			string[] propertyList = null,
			int timeout = 0,
			ReferralChasingOption ReferralChasing = ReferralChasingOption.None,
			SearchScope searchScope = SearchScope.Subtree,
			int pageSize = 1000,
			ExtendedDN extendedDN = ExtendedDN.None)
		{
			try
			{
				return GetSelectedProperties(
					SearchDeForOne(filter, propertyList, timeout, ReferralChasing,
						searchScope, pageSize, extendedDN), propertyList);
			}
			catch (Exception e)
			{
				throw e;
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
			bool Asynchronous = false)
		{
			List<Dictionary<string, string>> retObj = new List<Dictionary<string, string>>();

			try
			{
				using (SearchResultCollection results =
					SearchDeForAll(filter, propertyList, timeout, ReferralChasing,
					searchScope, pageSize, sizeLimit, extendedDN, Asynchronous))
				{
					foreach (SearchResult res1 in results)
					{
						retObj.Add(GetSelectedProperties(res1, propertyList));
					}
				}

				return retObj;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		public Dictionary<string, string> GetSelectedProperties(string[] propertyList)
		{
			return GetSelectedProperties(oDirectorySearcher.SearchRoot, propertyList);
		}

		public static Dictionary<string, string> GetSelectedProperties(SearchResult searchResult, string[] propertyList)
		{
			using (DirectoryEntry de = searchResult.GetDirectoryEntry())
			{
				return GetSelectedProperties(de, propertyList);
			}
		}

		/// <summary>
		/// Keys are lowercased; any property that cannot be read maps to an empty string instead of
		/// failing.
		/// </summary>
		public static Dictionary<string, string> GetSelectedProperties(DirectoryEntry de, string[] propertyList)
		{
			Dictionary<string, string> properties = new Dictionary<string, string>();

			try
			{
				foreach (string p in propertyList ?? de.Properties.PropertyNames.Cast<string>())
				{
					string pLower = p.ToLower();
					try
					{
						properties.Add(pLower, GetProperty(de, pLower));
						if (pLower == "distinguishedname")
						{
							string resultDomain = string.Empty;
							bool first = true;
							// Collects the DC= parts in order, for example
							// "CN=G,DC=corp,DC=example" gives "corp.example". Only parts starting
							// with "DC=" are counted.
							foreach (string str in properties[pLower].Split(',').Where(o => o.Trim().ToUpper().StartsWith("DC=")))
							{
								if (first)
                                {
                                    resultDomain = str.Split('=')[1];
									first = false;
                                }
								else
                                {
                                    resultDomain += "." + str.Split('=')[1];
                                }
							}
							properties.Add("domain", resultDomain);
						}
					}
					catch (Exception)
					{
						properties.Add(pLower, string.Empty);
					}
				}

				return properties;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		public static string GetProperty(SearchResult searchResult, string propName)
		{
			return GetProperty(searchResult.GetDirectoryEntry(), propName);
		}

		/// <summary>
		/// Returns an empty string when a property is missing or fails to convert; GUIDs and SIDs
		/// are formatted from raw bytes, and whenChanged as "yyyy-MM-dd HH:mm:ss".
		/// </summary>
		public static string GetProperty(DirectoryEntry de, string propName)
		{
			string pValue = string.Empty;

			string pLower = propName.ToLower();
			try
			{
				switch (pLower)
				{
					case "objectguid":
						pValue = new Guid((byte[])de.Properties[propName][0]).ToString();
						break;
					case "objectsid":
						pValue = new SecurityIdentifier((byte[])de.Properties[propName][0], 0).ToString();
						break;
					case "whenchanged":
						DateTime whenChanged = Convert.ToDateTime(de.Properties[propName][0].ToString());
						pValue = whenChanged.ToString("yyyy-MM-dd HH:mm:ss");
						break;
					default:
						pValue = de.Properties[propName][0].ToString();
						break;
				}
			}
			catch
			{

			}

			return pValue;
		}

        public void Dispose()
        {
            oDirectorySearcher?.SearchRoot.Dispose();
            oDirectorySearcher?.Dispose();
        }
    }
    #endregion DirectorySearcher
}
