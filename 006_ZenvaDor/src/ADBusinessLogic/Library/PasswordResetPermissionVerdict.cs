/*
 * Possible verdicts on password reset permission, each with a fixed integer value.
 */
namespace ADBusinessLogic.Library
{
    public enum PasswordResetPermissionVerdict
    {
        Granted = 0,
        Denied = 1,
        Mixed = 2,
        Undetermined = 3,
    }
}
