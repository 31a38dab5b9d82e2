/*
 * Three-way internal result of a verification, separating success from authentication failure.
 */
namespace ADBusinessLogic.Library
{
    internal enum VerifyOutcome
    {
        Unrecognized,
        Success,
        AuthenticationFailed
    }
}
