/*
 * Logs a user on through LogonUser with the given credentials and keeps the resulting access
 * token; callers read it through SafeTokenHandle and release it with Close. Every logon failure
 * ends as an exception whose message starts with "417:", with a separate reset message when the
 * Win32 error is 1330 or 1907.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using RPCServer.Library;

namespace RPCServer.Services
{
    public class ImpersonateService
    {

        SafeAccessTokenHandle safeTokenHandle;
        /// <summary>
        /// Uses the network-cleartext logon type with the default provider.
        /// </summary>
        public ImpersonateService(string un, string pw, string domain)
        {
            try
            {
                bool returnValue = Advapi32.LogonUser(un, domain, pw, (int)Advapi32.LOGON32_TYPES.LOGON32_LOGON_NETWORK_CLEARTEXT, (int)Advapi32.LOGON32_PROVIDERS.LOGON32_PROVIDER_DEFAULT, out safeTokenHandle);
                if (!returnValue)
                {
                    int ret = Marshal.GetLastWin32Error();
                    Configs.logger.Debug("Impersonate error: " + ret);
                    // Only errors 1330 and 1907 map to the reset message; every other code maps to
                    // the re-verify message.
                    if (ret == 1330 || ret == 1907)
                    {
                        throw new Exception("417:User's password must be reset.");
                    }
                    throw new Exception("417:Re-verify user's password");
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Debug("Failed to impersonate - " + ex.Message);
                // Coded "417:" exceptions pass through unchanged; anything else, such as an error
                // inside the LogonUser call itself, is replaced by the generic "417:" message and
                // the original exception is dropped.
                if (ex.Message.StartsWith("417:")) throw;
                throw new Exception("417:Re-verify user's password");
            }

        }

        /// <summary>
        /// Same as the other constructor, but the caller chooses the logon type.
        /// </summary>
        public ImpersonateService(string un, string pw, string domain, int logonType)
        {
            Configs.logger.Debug("In impersonate");
            try
            {
                bool returnValue = Advapi32.LogonUser(un, domain, pw, logonType, (int)Advapi32.LOGON32_PROVIDERS.LOGON32_PROVIDER_DEFAULT, out safeTokenHandle);
                if (!returnValue)
                {
                    int ret = Marshal.GetLastWin32Error();
                    Configs.logger.Debug("Impersonate error: " + ret);
                    if (ret == 1330 || ret == 1907)
                    {
                        throw new Exception("417:User's password must be reset.");
                    }
                    throw new Exception("417:Re-verify user's password");
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Debug("Failed to impersonate - " + ex.Message);
                if (ex.Message.StartsWith("417:")) throw;
                throw new Exception("417:Re-verify user's password");
            }
        }

        /// <summary>
        /// Disposes the token; the property keeps returning the disposed handle afterwards.
        /// </summary>
        public void Close()
        {
            safeTokenHandle.Dispose();
        }

        public SafeAccessTokenHandle SafeTokenHandle
        {
            get { return safeTokenHandle; }
            set { safeTokenHandle = value; }
        }
    }
}
