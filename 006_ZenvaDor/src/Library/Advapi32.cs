/*
 * Checks Windows credentials and directory write access through the native LogonUser call.
 * CheckPassword performs a network logon and returns -1 on success or the Win32 error code on
 * failure, disposing whatever token it got. TestWritePermissions logs the user on and impersonates
 * the resulting token. It then scans the directory's access rules for the first rule that names
 * that user or one of its groups and carries a write-type right, and that rule's Allow or Deny
 * decides the answer.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace ZenvaDor.Library;

public static class Advapi32
{
	#region P/Invoke API Declarations

	/// <summary>
	/// SetLastError = true lets Marshal.GetLastWin32Error read the failure code after a false
	/// return.
	/// </summary>
	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

	[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool CloseHandle(IntPtr handle);

	#endregion

	/// <summary>
	/// Returns -1 when the credentials log on, otherwise the error code from the failed call;
	/// exceptions from the call are logged and rethrown rather than turned into a code.
	/// </summary>
	public static int CheckPassword(string username, string password, string domain)
	{
		int attemptResult = -2;
		SafeAccessTokenHandle safeTokenHandle = null;

		try
		{
			// Network logon with the default provider; -1 means success
			attemptResult = LogonUser(username, domain, password, 3, 0, out safeTokenHandle) ? -1 : Marshal.GetLastWin32Error();
		}
		catch (Exception ex)
		{
			Log.Write("Failed to authenticate - " + ex.Message);
			throw ex;
		}
		finally
		{
			// The result code was captured before this runs, so the token can be released whatever
			// the logon outcome.
			if (safeTokenHandle != null)
			{
				safeTokenHandle.Dispose();
			}
		}

		return attemptResult;
	}

	[SupportedOSPlatform("windows")]
	public static bool TestWritePermissions(string path, string domain, string username, string password)
	{
		try
		{
			// Network cleartext logon with the default provider
			if (!LogonUser(username, domain, password, 8, 0, out var safeTokenHandle))
			{
				return false;
			}

			bool allowed = false;

			// Work inside the delegate runs under the logged-on user's token, so
			// WindowsIdentity.GetCurrent returns that user and its groups; exceptions raised here
			// reach the catch below and become false.
			WindowsIdentity.RunImpersonated(safeTokenHandle, () =>
			{
				var directorySecurity = new DirectorySecurity(path, AccessControlSections.Access);
				// Explicit and inherited rules are both read, with identities as SIDs so they
				// compare directly against the token's group SIDs and the user SID string.
				var rules = directorySecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
				var identity = WindowsIdentity.GetCurrent();

				// A matching Deny clears the flag and stops the loop, so a later matching write
				// Allow cannot return true.
				foreach (FileSystemAccessRule rule in rules)
				{
					if (identity.Groups.Contains(rule.IdentityReference) || identity.User!.Value == rule.IdentityReference.ToString())
					{
						// Deny flags
						if (rule.FileSystemRights.HasFlag(FileSystemRights.Write) ||
						    rule.FileSystemRights.HasFlag(FileSystemRights.WriteAttributes) ||
						    rule.FileSystemRights.HasFlag(FileSystemRights.CreateFiles) ||
						    rule.FileSystemRights.HasFlag(FileSystemRights.WriteExtendedAttributes) ||
						    rule.FileSystemRights.HasFlag(FileSystemRights.AppendData) ||
						    rule.FileSystemRights.HasFlag(FileSystemRights.CreateFiles))
						{
							if (rule.AccessControlType == AccessControlType.Deny)
							{
								allowed = false;
								return;
							}
						}

						// Allow flags
						if (rule.FileSystemRights.HasFlag(FileSystemRights.Write) ||
						    rule.FileSystemRights.HasFlag(FileSystemRights.WriteAttributes) ||
						    rule.FileSystemRights.HasFlag(FileSystemRights.CreateFiles) ||
						    rule.FileSystemRights.HasFlag(FileSystemRights.WriteExtendedAttributes) ||
						    rule.FileSystemRights.HasFlag(FileSystemRights.AppendData) ||
						    rule.FileSystemRights.HasFlag(FileSystemRights.CreateFiles))
						{
							if (rule.AccessControlType == AccessControlType.Allow)
							{
								Log.Write("TestWritePermissions Allowed");
								allowed = true;
								return;
							}
						}
					}
				}
			});

			return allowed;
		}
		catch (Exception ex)
		{
			Log.Write($"Error in TestWritePermissions in Advapi32: {ex}");
			return false;
		}
	}
}
