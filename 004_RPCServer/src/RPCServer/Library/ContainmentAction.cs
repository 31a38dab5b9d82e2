/*
 * Internal three-way decision: allow, only record in the log, or reject.
 */
namespace RPCServer.Library
{
    internal enum ContainmentAction
    {
        Allow,
        LogOnly,
        Reject
    }
}
