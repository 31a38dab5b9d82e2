using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace RPCServer.Library
{
	public static class Advapi32
	{
		public enum LOGON32_TYPES { LOGON32_LOGON_NETWORK_CLEARTEXT = 8 }
		public enum LOGON32_PROVIDERS { LOGON32_PROVIDER_DEFAULT = 0 }

		// Whether this process can create a file in path.
		public static bool TestWritePermissions(string path)
		{
			try
			{
				var probe = System.IO.Path.Combine(path, System.IO.Path.GetRandomFileName());
				System.IO.File.WriteAllText(probe, "");
				System.IO.File.Delete(probe);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern bool CloseHandle(IntPtr handle);

		/// <summary>
		/// Returns 200 on success, 403 for an expired password or one that must change, 423 for a
		/// locked account and 401 for anything else.
		/// </summary>
		public static int CheckPassword(string username, string password, string domain) {
			int val = -2;
			SafeAccessTokenHandle safeToken = null;

			try
			{
				// Logon type 3 is a network logon with the default provider. -1 marks success and
				// cannot collide with the error codes checked below. The token is disposed unused,
				// since only the result matters.
				val = LogonUser(username, domain, password, 3, (int)LOGON32_PROVIDERS.LOGON32_PROVIDER_DEFAULT, out safeToken) ? -1 : Marshal.GetLastWin32Error();
			}
			catch (Exception e)
			{
				Configs.logger.LogDebug("Failed to authenticate - " + e.Message);
				throw e;
			}
			finally
			{
				if (safeToken != null) safeToken.Dispose();
			}

			switch (val)
			{
				case -1:
					// success
					val = 200;
					break;
				case 1330:
				case 1907:
					// password expired
					val = 403;
					break;
				case 1909:
					// The referenced account is currently locked out and may not be logged on to.
					val = 423;
					break;
				default:
					// The user name could not be found -2147023570
					// logon failure: unknown user name or bad password
					Configs.logger.LogDebug(string.Format("Password check returned {0} system error code.", val));
					val = 401;
					break;
			}

			return val;
		}
	}
}
