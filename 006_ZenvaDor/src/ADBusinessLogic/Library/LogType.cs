/*
 * Named logging levels for the ADBusinessLogic library, each with a fixed integer value.
 */
namespace ADBusinessLogic.Library
{
    internal enum LogType
    {
        Info = 0,
        Error = 1,
        Debug = 2,
        Trace = 3,
        Warn = 4,
    }
}
