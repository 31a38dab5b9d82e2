/*
 * Names the severity levels a log entry can carry within this assembly.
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
}
