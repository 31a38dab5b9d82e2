using RabbitMQ.Client.Exceptions;

namespace ZenvaDor.Library
{
    /// <summary>
    /// Pure text formatting for the RabbitMQ status icon. The icon shows a single aggregate state (red when any
    /// configured server fails) while the tooltip breaks it down by port, so the two port tests show separately.
    /// </summary>
    public static class RmqStatusText
    {
        /// <summary>
        /// The non-success count line only, empty when every server passed. The icon color carries the aggregate state,
        /// this carries the per-port breakdown.
        /// </summary>
        public static string Tooltip(int serverCount, int connected443, int connected5671)
        {
            // Failures are servers minus connected. A negative result counts as no failure.
            // Example: 3 servers, 2 on 443, 3 on 5671 gives "RabbitMQ port 443 failed on 1 of 3
            // servers, port 5671 connected."
            int failed443 = serverCount - connected443;
            int failed5671 = serverCount - connected5671;

            if (failed443 <= 0 && failed5671 <= 0)
            {
                return string.Empty;
            }

            // When only one port failed, say which one and that the other connected.
            if (failed443 <= 0)
            {
                return OnePortFailed(5671, 443, failed5671, serverCount);
            }
            if (failed5671 <= 0)
            {
                return OnePortFailed(443, 5671, failed443, serverCount);
            }

            // Both ports failed somewhere: three lines, e.g. 3 total, 1 failed on 443, 2 failed on
            // 5671.
            return $"{serverCount} : Total RMQ Servers\n" +
                $"  {failed443} : failed on port 443\n" +
                $"  {failed5671} : failed on port 5671\n";
        }

        /// <summary>
        /// One port failed, the other connected. With several servers report how many, with one report it on its own.
        /// </summary>
        private static string OnePortFailed(int failedPort, int connectedPort, int failed, int serverCount)
        {
            if (serverCount != 1)
            {
                return $"RabbitMQ port {failedPort} failed on {failed} of {serverCount} servers, port {connectedPort} connected.\n";
            }

            return $"RabbitMQ port {failedPort} failed, port {connectedPort} connected.\n";
        }

        /// <summary>
        /// The useful part of a test failure, without the stack trace or the generic wrapper exceptions. The outermost message that is not
        /// a wrapper is taken, and it is qualified by the innermost exception's type, plus its message when that adds something rather than repeating it.
        /// </summary>
        public static string RootCause(System.Exception ex)
        {
            System.Exception cause = null;

            // The innermost exception is never chosen as cause. Example: Aggregate →
            // BrokerUnreachable → IOException("x") → SocketException("refused") gives "x
            // (SocketException: refused)".
            while (ex.InnerException != null)
            {
                if (cause == null && !IsWrapper(ex))
                {
                    cause = ex;
                }
                ex = ex.InnerException;
            }

            // No inner exception, or only wrappers above the innermost: report the innermost
            // alone.
            if (cause == null)
            {
                return ex.GetType().Name + ": " + ex.Message;
            }

            // The innermost message is left out when the cause message already contains it, so
            // nothing is repeated.
            if (!cause.Message.Contains(ex.Message))
            {
                return $"{cause.Message} ({ex.GetType().Name}: {ex.Message})";
            }

            return cause.Message + " (" + ex.GetType().Name + ")";
        }

        private static bool IsWrapper(System.Exception ex)
        {
            return ex is System.AggregateException || ex is BrokerUnreachableException || ex is ConnectFailureException;
        }
    }
}
