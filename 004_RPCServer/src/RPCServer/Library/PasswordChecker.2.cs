using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace RPCServer.Library
{
  public static class PasswordChecker
  {
    /// <summary>
    /// Returns -1 when the credentials are accepted. A failed logon returns the Win32 error code,
    /// and an exception returns -2.
    /// </summary>
    public static int CheckPassword(string username, string password, string domain)
    {
      SafeAccessTokenHandle safeTokenHandle = null;
      try
      {
        // Network logon checks the credentials without creating an interactive session.
        const int LOGON32_LOGON_NETWORK = 3;
        const int LOGON32_PROVIDER_DEFAULT = 0;

        bool returnValue = Advapi32.LogonUser(username, domain, password,
            LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT,
            out safeTokenHandle);

        if(!returnValue)
        {
          int ret = Marshal.GetLastWin32Error();
          return ret;
        }
        return -1;
      }
      catch(Exception ex)
      {

        Configs.logger.Debug("Failed to authenticate - " + ex.Message);
      }
      finally
      {
        if(safeTokenHandle != null)
        {
          // The token is used only to prove the logon, so it is released at once.
          safeTokenHandle.Dispose();
        }
      }

      return -2;
    }
  }
}
