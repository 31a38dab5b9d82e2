/*
 * Possible outcomes of a verification, with Unrecognized as the zero default.
 */
namespace ADBusinessLogic.Library
{
    internal enum VerifyOutcome
    {
        Unrecognized = 0,
        Success = 1,
        AuthenticationFailed = 2,
    }
}
