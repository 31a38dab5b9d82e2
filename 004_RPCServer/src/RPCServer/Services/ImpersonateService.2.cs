using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using RPCServer.Library;

namespace RPCServer.Services
{
    public class ImpersonateService
    {
        private SafeAccessTokenHandle safeTokenHandle;

        public ImpersonateService(String un, String pw, String domain)
        {
            try
            {
                if (!Advapi32.LogonUser(un, domain, pw,
                    (int)Advapi32.Win32LogonSessions.LOGON32_LOGON_NETWORK_CLEARTEXT, 0, out safeTokenHandle))
                {
                    var error = Marshal.GetLastWin32Error();
                    Configs.logger.Debug("Impersonate error: " + error);
                    if (error == 1330 || error == 1907)
                    { //password expired
                        throw new Exception("417:User's password must be reset.");
                    }
                    throw new Exception("417:Re-verify user's password");
                }
            }
            catch (Exception e)
            {
                Configs.logger.Debug("Failed to impersonate - " + e.Message);
                throw new Exception("417:Re-verify user's password");
            }
        }

        public ImpersonateService(String un, String pw, String domain, int logonType)
        {
            Configs.logger.Debug("In impersonate");
            try
            {
                if (!Advapi32.LogonUser(un, domain, pw,
                    logonType, 0, out safeTokenHandle))
                {
                    var error = Marshal.GetLastWin32Error();
                    Configs.logger.Debug("Impersonate error: " + error);
                    if (error == 1330 || error == 1907)
                    { //password expired
                        throw new Exception("417:User's password must be reset.");
                    }
                    throw new Exception("417:Re-verify user's password");
                }
            }
            catch (Exception e)
            {
                Configs.logger.Debug("Failed to impersonate - " + e.Message);
                throw;
            }
        }

        public void Close()
        {
            Advapi32.CloseHandle(safeTokenHandle.DangerousGetHandle());
        }

        public SafeAccessTokenHandle SafeTokenHandle
        {
            get { return safeTokenHandle; }
            set { safeTokenHandle = value; }
        }
    }
}
