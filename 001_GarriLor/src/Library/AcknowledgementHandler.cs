/*
 * Keeps a process-wide table of AutoResetEvents keyed by correlation id. These events pace the
 * replies to one request. NewHandle registers an event that starts signalled. The first wait
 * passes at once and resets it. Each later wait blocks until Release signals it again or the
 * timeout throws. DisposeHandle removes and disposes the event. After that, waits for the id
 * return immediately.
 */
using System.Collections.Concurrent;
using System.Threading;


namespace GarriLor.Library
{
    internal static class AcknowledgementHandler
    {
        const int TIMEOUT = 10000;
        static ConcurrentDictionary<string, WaitHandle> _tasks = new ConcurrentDictionary<string, WaitHandle>();
        public static WaitHandle NewHandle(string correlationId)
        {
            // Starting signalled lets the first reply of a request go out without waiting for any
            // acknowledgement.
            WaitHandle handle = new AutoResetEvent(true);
            // If the id is already registered, TryAdd leaves the existing event in place and the
            // returned event is not tracked.
            _tasks.TryAdd(correlationId, handle);
            return handle;
        }

        public static void DisposeHandle(string correlationId)
        {
            WaitHandle handle;
            if (_tasks.TryRemove(correlationId, out handle)) handle.Dispose();
        }

        public static void Release(string correlationId)
        {
            WaitHandle handle;
            // Releasing an unknown or already disposed id does nothing.
            if (_tasks.TryGetValue(correlationId, out handle))
            {
                AutoResetEvent ar = (AutoResetEvent)handle;
                ar.Set();
            }
        }

        /// <summary>
        /// Returns at once when no handle exists for the id. WaitOne is bounded by TIMEOUT, so a
        /// missing Release throws once the timeout elapses.
        /// </summary>
        public static void WaitUntilAcknowledgement(string correlationId)
        {
            WaitHandle handle;
            if (_tasks.TryGetValue(correlationId,out handle))
            {
                if (handle == null) return;
                AutoResetEvent ar = ((AutoResetEvent)handle);
                if (!ar.WaitOne(TIMEOUT)) throw new System.Exception("Acknowledgement for CorrelationId " + correlationId + " not received");
            }
        }
    }
}
