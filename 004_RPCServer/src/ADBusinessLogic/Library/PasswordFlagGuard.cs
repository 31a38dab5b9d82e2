using System;

namespace ADBusinessLogic.Library
{
    // Clears the "password change required" flag for the duration of a password check and
    // restores it afterwards; a failed restore is reported through onRestoreFailed.
    internal static class PasswordFlagGuard
    {
        /// <summary>
        /// All callbacks are checked before the flag is touched, and the flag is cleared only when
        /// it was set. The restore runs even when checkPassword throws. A restore failure goes to
        /// onRestoreFailed without replacing the check's result or exception. If clearing the flag
        /// throws, no restore is attempted.
        /// </summary>
        internal static bool CheckWithFlagCleared(
            bool requiresChange,
            Action<bool> setRequiresChange,
            Func<bool> checkPassword,
            Action<Exception> onRestoreFailed)
        {
            if (setRequiresChange == null) throw new ArgumentNullException(nameof(setRequiresChange));
            if (checkPassword == null) throw new ArgumentNullException(nameof(checkPassword));
            if (onRestoreFailed == null) throw new ArgumentNullException(nameof(onRestoreFailed));

            if (!requiresChange)
                return checkPassword();

            setRequiresChange(false);
            try
            {
                return checkPassword();
            }
            finally
            {
                try
                {
                    setRequiresChange(true);
                }
                catch (Exception ex)
                {
                    onRestoreFailed(ex);
                }
            }
        }
    }
}
