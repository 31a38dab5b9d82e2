/*
 * Checks a domain credential by attempting a Windows logon and maps the outcome to an integer
 * code.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RPCServer.Library
{
    public static class PasswordChecker
    {
        public static int CheckPassword(string username, string password, string domain)
        {
            SafeAccessTokenHandle safeTokenHandle = null;

            try
            {
                // Logon type 3 is a network logon, and the token it yields is only disposed.
                // Returns -1 on success, the Win32 error code on a failed logon, and -2 when the
                // call throws.
                if (!Advapi32.LogonUser(username, domain, password, 3, (int)Advapi32.LOGON32_PROVIDERS.LOGON32_PROVIDER_DEFAULT, out safeTokenHandle))
                {
                    var lastWin32Error = Marshal.GetLastWin32Error();

                    return lastWin32Error;
                }

                return -1;

            }
            catch (Exception ex)
            {
                Configs.logger.Debug("Failed to authenticate - " + ex.Message);
            }
            finally
            {
                safeTokenHandle?.Dispose();
            }
            return -2;
        }
    }
}
