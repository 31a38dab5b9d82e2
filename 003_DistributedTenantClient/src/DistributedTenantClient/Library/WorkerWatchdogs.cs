/*
 * Keeps one System.Timers.Timer per worker PID behind its own lock, so timers can be restarted,
 * retired and checked from any thread. IsCurrent lets a caller holding a timer check whether it is
 * still the one registered for that PID, after Retire or a later Register may have removed or
 * replaced it.
 */
using System.Collections.Generic;
using System.Timers;
using Timer = System.Timers.Timer;

namespace DistributedTenantClient.Library
{
    public class WorkerWatchdogs
    {
        private readonly Dictionary<int, Timer> timers = new Dictionary<int, Timer>();
        private readonly object timersLock = new object();

        public void Register(int pid, Timer timer)
        {
            lock (timersLock)
            {
                // Overwrites any previous timer for the PID without stopping or disposing it.
                timers[pid] = timer;
            }
        }

        public void Reset(int pid)
        {
            lock (timersLock)
            {
                if (!timers.TryGetValue(pid, out var timer))
                {
                    return;
                }
                // Stop followed by Start restarts the interval from zero; an unknown PID is
                // ignored.
                timer.Stop();
                timer.Start();
            }
        }

        public void Retire(int pid)
        {
            lock (timersLock)
            {
                if (!timers.TryGetValue(pid, out var timer))
                {
                    return;
                }
                timers.Remove(pid);
                timer.Stop();
                timer.Dispose();
            }
        }

        public bool IsCurrent(int pid, Timer timer)
        {
            lock (timersLock)
            {
                // Reference equality means a replaced or retired timer returns false even if it is
                // still running.
                return timers.TryGetValue(pid, out var current) && ReferenceEquals(current, timer);
            }
        }
    }
}
