/*
 * Replaces every worker in a shared dictionary with freshly spawned ones, and rolls back to the
 * old set if fetching urls or spawning fails. IWorkerHost supplies the process operations, so the
 * procedure is generic over TWorker. Run marks the old workers, retires their watchdogs and
 * detaches their exit handlers, then fetches urls outside the lock, spawns workersPerUrl workers
 * per url, and only then kills the old ones. The lock, the dictionary, the watchdogs and the
 * beingReplaced set come from the caller and are shared with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DistributedTenantClient.Library
{
    public interface IWorkerHost<TWorker>
    {
        int PidOf(TWorker worker);
        IEnumerable<string> FetchUrls();
        TWorker Spawn(string url);
        void DetachExitHandler(TWorker worker);
        void ReattachExitHandler(TWorker worker);
        void Kill(TWorker worker);
        void Trace(string message);
        void Warn(string message);
    }

    public class WorkerReplacement<TWorker> where TWorker : class
    {
        private readonly object processLock;
        /// <summary>
        /// Keyed by the PID that host.PidOf returns.
        /// </summary>
        private readonly Dictionary<int, TWorker> workers;
        private readonly WorkerWatchdogs watchdogs;
        /// <summary>
        /// Run fills this with the old PIDs, and the finally block clears it on every exit path.
        /// </summary>
        private readonly HashSet<int> beingReplaced;
        private readonly IWorkerHost<TWorker> host;

        public WorkerReplacement(object processLock, Dictionary<int, TWorker> workers, WorkerWatchdogs watchdogs, HashSet<int> beingReplaced, IWorkerHost<TWorker> host)
        {
            this.processLock = processLock;
            this.workers = workers;
            this.watchdogs = watchdogs;
            this.beingReplaced = beingReplaced;
            this.host = host;
        }

        public void Run(int workersPerUrl)
        {
            try
            {
                // The old workers are snapshotted under the lock, so new entries added later are
                // not killed.
                var old = new List<TWorker>();
                lock (processLock)
                {
                    foreach (var kvp in workers)
                    {
                        old.Add(kvp.Value);
                        // Stops and disposes the PID's watchdog timer; Run registers no timers for
                        // the workers it spawns.
                        watchdogs.Retire(kvp.Key);
                        host.DetachExitHandler(kvp.Value);
                        beingReplaced.Add(kvp.Key);
                        host.Trace("PID : " + kvp.Key);
                    }
                }
                host.Trace("Total Restarting processes : " + old.Count);

                var started = new List<TWorker>();
                IEnumerable<string> urls;
                try
                {
                    // Runs without holding processLock. A failure here rolls back with started
                    // empty, so only the old exit handlers are reattached.
                    urls = host.FetchUrls();
                }
                catch (Exception ex)
                {
                    RollBack(old, started, ex);
                    return;
                }
                lock (processLock)
                {
                    try
                    {
                        foreach (var url in urls)
                        {
                            // Two urls with workersPerUrl 3 spawn six workers; workersPerUrl 0
                            // spawns none and still kills every old worker.
                            for (var i = 0; i < workersPerUrl; i++)
                            {
                                var worker = host.Spawn(url.Trim());
                                // The indexer overwrites any existing entry that has the same PID.
                                workers[host.PidOf(worker)] = worker;
                                started.Add(worker);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RollBack(old, started, ex);
                        return;
                    }
                }
                // Each kill takes the lock separately, so other lock holders can interleave
                // between kills.
                foreach (var oldWorker in old)
                {
                    lock (processLock)
                    {
                        host.Trace("Restarting process " + host.PidOf(oldWorker));
                        host.Kill(oldWorker);
                        workers.Remove(host.PidOf(oldWorker));
                    }
                }
            }
            finally
            {
                lock (processLock)
                {
                    // Runs even after RollBack, which has already cleared the set.
                    beingReplaced.Clear();
                }
            }
        }

        /// <summary>
        /// Kills and removes every started worker and gives the old workers their exit handlers
        /// back; the old watchdog timers retired in Run are not registered again here.
        /// </summary>
        private void RollBack(List<TWorker> oldWorkers, List<TWorker> started, Exception ex)
        {
            host.Warn("Could not start the new workers; stopping the " + started.Count + " started and keeping the old ones. " + ex);
            lock (processLock)
            {
                beingReplaced.Clear();
                foreach (var worker in started)
                {
                    // Retire returns early for a PID with no timer.
                    watchdogs.Retire(host.PidOf(worker));
                    host.Kill(worker);
                    workers.Remove(host.PidOf(worker));
                }
                foreach (var oldWorker in oldWorkers)
                {
                    host.ReattachExitHandler(oldWorker);
                }
            }
        }
    }
}
