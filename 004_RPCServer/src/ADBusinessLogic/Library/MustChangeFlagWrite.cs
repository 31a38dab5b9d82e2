using System;

namespace ADBusinessLogic.Library
{
    /// <summary>
    /// Decides which step writes the account's <c>pwdLastSet</c> flag for a password change or
    /// reset, and whether a further write is needed after the password update.
    /// </summary>
    internal static class MustChangeFlagWrite
    {
        internal enum Step
        {
            LdapChange,
            AmsetSet,
            PowershellScript,
            AmChange,
            AdminSetPassword
        }

        /// <summary>
        /// Maps a configured <c>method</c> onto the step that writes the flag. An admin reset always
        /// takes the reset path; an unknown or unset method falls back to <see cref="Step.AmChange"/>.
        /// </summary>
        internal static Step Choose(string method, bool adminReset)
        {
            // adminReset outranks method, so a configured method has no effect on a reset.
            if (adminReset) return Step.AdminSetPassword;
            if (Is(method, "ldap")) return Step.LdapChange;
            if (Is(method, "amset")) return Step.AmsetSet;
            if (Is(method, "powershell")) return Step.PowershellScript;
            // Null, empty, padded or unknown methods land here. Matching ignores case but does not
            // trim, so "LDAP" gives LdapChange while " ldap" gives AmChange.
            return Step.AmChange;
        }

        /// <summary>
        /// Whether the flag must still be written after the password update.
        /// </summary>
        /// <param name="verifyNewPassword">Re-checks the new password and returns a status code.</param>
        internal static bool NeedsPostUpdateWrite(Step step, Func<int> verifyNewPassword)
        {
            // The script writes pwdLastSet itself.
            if (step == Step.PowershellScript) return false;

            // Admin resets always write again without calling verifyNewPassword. It is called only
            // for LdapChange, AmsetSet and AmChange.
            if (step == Step.AdminSetPassword) return true;

            // Skip only on a 403; any other result keeps the write.
            return verifyNewPassword() != 403;
        }

        private static bool Is(string method, string name)
        {
            return string.Equals(method, name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
