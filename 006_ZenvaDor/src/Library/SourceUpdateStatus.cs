/*
 * Possible update states of a source, with Unknown last.
 */
namespace ZenvaDor.Library
{
    public enum SourceUpdateStatus
    {
        UpToDate = 0,
        Outdated = 1,
        Unknown = 2,
    }
}
