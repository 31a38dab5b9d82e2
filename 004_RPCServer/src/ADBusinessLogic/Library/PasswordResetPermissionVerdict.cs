/*
 * Public verdict on password-reset permission, allowing mixed or undetermined results.
 */
namespace ADBusinessLogic.Library
{
    public enum PasswordResetPermissionVerdict
    {
        Granted,
        Denied,
        Mixed,
        Undetermined
    }
}
