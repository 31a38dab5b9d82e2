/*
 * Helper functions for distinguished-name and domain conversion, AD large-integer decoding,
 * impersonation setup from stored credentials, and sending errors. Error messages follow a
 * "code:message" convention, which SendException parses back into a status code and text.
 */
using System;
using System.Collections.Generic;
using ADBusinessLogic.Library;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Reflection;
using System.Security.Principal;
using GarriLor.Library;
using RPCServer.Services;

namespace RPCServer.Library
{
    public static class Helper
    {
        /// <summary>
        /// For example, "CN=a,OU=b,DC=corp,DC=example,DC=com" gives "corp.example.com". The path
        /// needs at least one ",DC=" part, because the removal of the trailing dot needs a
        /// non-empty result.
        /// </summary>
        public static string GetDomain(string adsPath)
        {
            Configs.logger.Debug("distinguished name: "+adsPath);
            bool loop = true;
            string finalDomain = string.Empty;
            List<string> domainList = new List<string>();

            if (string.IsNullOrEmpty(adsPath))
            {
                return string.Empty;
            }

            while (loop)
            {
                // Each call returns the next DC value and moves adsPath forward to the following
                // ",DC=" or to the end.
                var subDomain = GetAfter(adsPath, ",DC=", out adsPath);

                if (subDomain.Equals(string.Empty))
                {
                    loop = false;
                    continue;
                }

                domainList.Add(subDomain);
            }

            foreach (  var domain in domainList)
            {
                finalDomain = finalDomain + domain + ".";
            }

            finalDomain = finalDomain.Remove(finalDomain.Length - 1, 1);
            Configs.logger.Debug("domain: " + finalDomain);
            return finalDomain;
        }

        /// <summary>
        /// For example, "corp.example.com" gives "DC=corp,DC=example,DC=com".
        /// </summary>
        public static string GetBaseDN(string domain)
        {
            var domainSplit = domain.Split('.');
            StringBuilder baseDN = new StringBuilder();
            foreach (string domainPart in domainSplit)
            {
                baseDN.Append("DC=");
                baseDN.Append(domainPart);
                baseDN.Append(",");
            }
            baseDN.Remove(baseDN.Length - 1, 1);
            return baseDN.ToString();
        }

        /// <summary>
        /// For example, "CN=a,OU=b,DC=corp,DC=com" gives "DC=corp,DC=com". The input must contain
        /// "DC=".
        /// </summary>
        public static string GetOUPath(string adsPath)
        {
            return adsPath.Substring(adsPath.IndexOf("DC="));
        }

        /// <summary>
        /// For example, with ",DC=a,DC=b" and ",DC=", it returns "a" and sets newStr to ",DC=b".
        /// When strStart is absent, it returns empty and leaves newStr equal to the source.
        /// </summary>
        public static string GetAfter(string strSource, string strStart, out string newStr)
        {
            if (!string.IsNullOrEmpty(strSource) && strSource.Contains(strStart))
            {
                int iStart = strSource.IndexOf(strStart) + strStart.Length;
                int iEnd = strSource.IndexOf(strStart, iStart);

                if (iEnd == -1) iEnd = strSource.Length;

                var after = strSource.Substring(iStart, iEnd - iStart);
                newStr = strSource.Substring(iEnd, (strSource.Length - iEnd));
                return after;
            }

            newStr = strSource;
            return string.Empty;
        }

        public static string GetValueFromDict(this Dictionary<string, string> info, string property)
        {
            if (info.ContainsKey(property))
            {
                return info[property];
            }

            return string.Empty;
        }

        /// <summary>
        /// HighPart and LowPart are read through reflection on the late-bound object. Low is
        /// treated as unsigned; for example, high 1 and low -1 give 4294967296 + 4294967295 =
        /// 8589934591.
        /// </summary>
        public static long ConvertADSLargeIntegerToInt64(object adsLargeInteger)
        {
            //Get the high and low parts as integers
            int high = (int)adsLargeInteger.GetType().InvokeMember("HighPart", BindingFlags.GetProperty, null, adsLargeInteger, null);
            int low = (int)adsLargeInteger.GetType().InvokeMember("LowPart", BindingFlags.GetProperty, null, adsLargeInteger, null);

            //Combine the high and low parts to get an Int64 Value
            return high * 0x100000000L + (uint)low;
        }

        public static ImpersonateService Impersonate(string ldapGuid)
        {
            // The login name, password and domain are read from stored properties. The password is
            // decrypted with the tenant id, and if any value is empty the call fails with 412.
            var userName = DBConnector.GetProperty(ldapGuid, "SAMAccountName");
            var password = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString(), DBConnector.GetProperty(ldapGuid, "Password"));
            var domain = DBConnector.GetProperty(ldapGuid, "Domain");

            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(domain))
            {
                throw new Exception("412:User is not logged in.");
            }

            return new ImpersonateService(userName, password, domain);
        }

        public static ImpersonateService AdminImpersonate(int logontype = 2)
        {
            return new ImpersonateService(Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass, Configs.dorrivioConfig.LdapDomain, logontype);
        }

        public static void ImpersonateDispose(ImpersonateService impersonate)
        {
            // A null service is skipped; otherwise only its token handle is disposed.
            impersonate?.SafeTokenHandle.Dispose();
        }

        public static void SendException(Exception ex, Sender sender)
        {
            JObject errRes = new JObject();
            int statusCode = 500;

            try
            {
                // For example, "403:Access to the path is denied." gives status 403 with that
                // text. Only the text between the first and second colon is sent. If the prefix is
                // not a number, the catch sends 500 "Server Error". With no colon after a valid
                // code, the parsed code stays and the message becomes "Server Error".
                var splitMsg = ex.Message.Split(':');
                statusCode = int.Parse(splitMsg[0]);
                errRes.Add("message", splitMsg[1]);
                /* User passed in wrong credentials */
                if (splitMsg[1].Equals("The user name or password is incorrect."))
                {
                    statusCode = 401;
                }
                Configs.logger.Warn(ex.Message);
            }
            catch
            {
                errRes.Add("message", "Server Error");
                Configs.logger.Error("Unhandled exception - "+ex);

                if(ex.InnerException != null) {
                    Configs.logger.Error("Inner exception - " + ex.InnerException.Source + ":" + ex.InnerException.Message);
                }
            }

            sender.Send("response", statusCode, errRes);
        }
    }
}
