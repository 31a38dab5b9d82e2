using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.DirectoryServices;
using RPCServer.Services;
using NLog;

namespace RPCServer.Library
{
    public static class Helper
    {
        public static string GetDomain(string adsPath)
        {
            Configs.logger.Debug("distinguished name: " + adsPath);

            bool hasNext = true;
            string domain = string.Empty;

            List<string> dcTokens = new List<string>();

            if (string.IsNullOrEmpty(adsPath))
            {
                return string.Empty;
            }

            do
            {
                string temp = GetAfter(adsPath, ",DC=", out adsPath);
                if (temp.Equals(string.Empty))
                {
                    hasNext = false;
                }
                else
                {
                    dcTokens.Add(temp);
                }

            } while (hasNext);

            foreach (string s in dcTokens)
            {
                domain += s + ".";
            }

            domain = domain.Remove(domain.Length - 1, 1);

            Configs.logger.Debug("domain: " + domain);

            return domain;
        }

        public static string GetBaseDN(string domain)
        {
            StringBuilder builder = new StringBuilder();
            foreach (string part in domain.Split('.'))
            {
                builder.Append("DC=");
                builder.Append(part);
                builder.Append(",");
            }
            builder.Remove(builder.Length - 1, 1);
            return builder.ToString();
        }

        public static string GetOUPath(string adsPath)
        {
            return adsPath.Substring(adsPath.IndexOf("DC=", 0));
        }

        public static string GetAfter(string strSource, string strStart, out string newStr)
        {
            if (!string.IsNullOrEmpty(strSource) && strSource.Contains(strStart))
            {
                int start, end;

                start = strSource.IndexOf(strStart, 0) + strStart.Length;
                end = strSource.IndexOf(strStart, start);

                if (end == -1)
                {
                    end = strSource.Length;
                }

                string ret = strSource.Substring(start, end - start);
                newStr = strSource.Substring(end, strSource.Length - end);


                return ret;
            }
            else
            {
                newStr = strSource;
                return string.Empty;
            }
        }



        public static string GetValueFromDict(Dictionary<string, string> info, string property)
        {
            if (info.ContainsKey(property))
            {
                return info[property];
            }
            else
            {
                return string.Empty;
            }
        }

        //Helper converter that interprets AdsLargeInteger structures correctly.
        public static Int64 ConvertADSLargeIntegerToInt64(object adsLargeInteger)
        {
            // extract the high and low parts
            int highPart = (int)adsLargeInteger.GetType().InvokeMember("HighPart", BindingFlags.GetProperty, null, adsLargeInteger, null);
            int lowPart = (int)adsLargeInteger.GetType().InvokeMember("LowPart", BindingFlags.GetProperty, null, adsLargeInteger, null);

            // build 64-bit value, taking into account that "low" is actually SIGNED
            return (Int64)highPart * 4294967296 + (UInt32)lowPart;

        }

        public static ImpersonateService Impersonate(string ldapGuid)
        {

            string username = DBConnector.GetProperty(ldapGuid, "SAMAccountName");
            string password = Crypto.Decrypt2(Configs.rpcConfig.tenantId.ToString(), DBConnector.GetProperty(ldapGuid, "Password"));
            string domain = DBConnector.GetProperty(ldapGuid, "Domain");

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(domain))
            {
                throw new Exception("412:User is not logged in.");
            }



            return new ImpersonateService(username, password, domain);

        }

        public static ImpersonateService AdminImpersonate()
        {
            return new ImpersonateService(Configs.dorrivioConfig.ldapUser, Configs.dorrivioConfig.ldapPass, Configs.dorrivioConfig.ldapDomain, 2);

        }

        public static void ImpersonateDispose(ImpersonateService impersonate)
        {
            impersonate?.SafeTokenHandle.Dispose();
            impersonate?.Close();
        }

        public static void SendException(Exception ex, GarriLor.Library.Sender sender)
        {
            JObject info = new JObject();
            int status = 500;

            try
            {
                // Explicitly thrown exceptions should follow the below format (with or without the square brackets)
                // [Response Status Code]:[Response Message]
                // Example: [401]:[The username and/or password is invalid.]
                string[] split = ex.Message.Split(':');
                status = int.Parse(split[0]);
                info.Add("message", split[1]);

                // Fix message coming from RPCMsg / MySql
                if(split[1].Equals("The user name or password is incorrect."))
                {
                    status = 401;
                }

                Configs.logger.Warn(ex.Message);
            }
            catch
            {
                info.Add("message", "Server Error");
                Configs.logger.Error("Unhandled exception - " + ex?.ToString());

                if (ex.InnerException != null)
                {
                    Configs.logger.Error("Inner exception - " + ex.InnerException.Source + ":" + ex.InnerException.Message);
                }

            }
           
            sender.Send("response", status, info);
        }
    }
}
