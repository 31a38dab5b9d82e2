/*
 * Carries the status code and elapsed milliseconds reported when a sender finishes a job. The
 * private parameterless constructor leaves only the two-value constructor for callers.
 */
namespace GarriLor.Library
{
    public class SenderSentEventArgs : EventArgs
    {
        public int Status { get; set; }
        public long ElapsedMilliseconds { get; set; }
        private SenderSentEventArgs()
        {
        }
        public SenderSentEventArgs(int status, long elapsedMilliseconds)
        {
            Status = status;
            ElapsedMilliseconds = elapsedMilliseconds;
        }
    }
}
