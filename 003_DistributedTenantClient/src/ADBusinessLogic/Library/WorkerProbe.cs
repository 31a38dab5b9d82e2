/*
 * Declares three enums whose members take default ordinals from zero in the order listed, so Info
 * is 0 and Warn is 4.
 */
namespace ADBusinessLogic.Library
{
    internal enum LogType
    {
        Info,
        Error,
        Debug,
        Trace,
        Warn
    }

    internal enum VerifyOutcome
    {
        Unrecognized,
        Success,
        AuthenticationFailed
    }

    public enum PasswordResetPermissionVerdict
    {
        Granted,
        Denied,
        Mixed,
        Undetermined
    }
}
