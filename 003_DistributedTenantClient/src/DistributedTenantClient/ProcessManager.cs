/*
 * Supervises a pool of RPCServer.exe worker processes for a hosted service. Start reads the
 * configs and launches either a single worker with an empty URL, when unregistered, or
 * processesPerConnection workers per sharded RMQ URL. Each worker gets forwarded stdout and
 * stderr, a data pipe, a notify pipe and a five-minute watchdog timer that every output line
 * pushes back. A watchdog timeout, an unexpected exit, a config-update signal or a timed full
 * restart all run the same steps under processLock: detach the exit handler, kill, spawn a worker
 * on the same URL, swap the map entry and retire the old watchdog. A separate pipe named after
 * this process's PID answers each client with counters merged from every worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using NewRelic.Api.Agent;
using Newtonsoft.Json;
using DistributedTenantClient;
using DistributedTenantClient.Library;
using ADBusinessLogic.Library;
using Newtonsoft.Json.Linq;

namespace DistributedTenantClient
{
    public class ProcessManager
    {
        /// <summary>
        /// Set by Start to the name of the parent folder of the current directory, and also used to
        /// initialise the logs.
        /// </summary>
        public static string serviceName;
        /// <summary>
        /// Random per Start and shared by all workers: it is part of each data pipe and notify pipe
        /// name, and it is the first worker argument.
        /// </summary>
        private string pipeName; // Pipe filename
        /// <summary>
        /// PID of this service process as text, used as the performance pipe name and passed to
        /// every worker as its second argument.
        /// </summary>
        private static string mainPipeName;
        private int processesPerConnection = 2; // default number of processes to start per RMQ shard; overwritten from conf at Start()

        /// <summary>
        /// Keyed by OS PID. Every replacement adds the new PID and removes the old one, so the keys
        /// follow the live workers.
        /// </summary>
        private Dictionary<int, ProcessDetails> _processes = new Dictionary<int, ProcessDetails>();
        // watchdogs gives each worker exactly one watchdog slot: registering a new one retires
        // the old, so per-restart timers can never accumulate.
        // beingReplaced lets intentional kills go through the same exit handler as real crashes
        // without starting a replacement.
        private readonly WorkerWatchdogs watchdogs = new WorkerWatchdogs();
        private readonly HashSet<int> beingReplaced = new HashSet<int>();
        private Dictionary<int, NamedPipeServerStream> namedPipeServerStreams = new Dictionary<int, NamedPipeServerStream>(); // NamedPipeServerStreams by ProcessID
        private Dictionary<int, StreamReader> streamReaders = new Dictionary<int, StreamReader>(); // StreamReaders by ProcessID
        private Dictionary<int, StreamWriter> streamWriters = new Dictionary<int, StreamWriter>(); // StreamWriters by ProcessID

        // Notify channel from each worker: server ends of the per-worker pipes announcing config updates.
        private Dictionary<int, NamedPipeServerStream> notifyPipeServers = new Dictionary<int, NamedPipeServerStream>();
        /// <summary>
        /// Guards only notifyPipeServers, because NotifyPipeLoop removes its entry from a pool
        /// thread without holding processLock.
        /// </summary>
        private readonly object notifyPipeLock = new object();
        // How long to wait for a freshly-spawned worker to connect to its notify pipe before closing it.
        private static readonly TimeSpan NotifyConnectTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Guards _processes, beingReplaced and spawning. C# lock is re-entrant, so the watchdog
        /// and the exit handler can call CreateNewProcess while they already hold it.
        /// </summary>
        private object processLock = new object();
        private readonly SemaphoreSlim restartLock = new SemaphoreSlim(1, 1); // a second notify while a restart run is mid-loop is skipped, not queued
        private object sbLock = new object();
        private StringBuilder sb = new StringBuilder();
        [Transaction]
        public bool Start()
        {
            // The folder one level above the working directory names the service; a bin folder
            // inside a folder named Tenant1 gives Tenant1.
            ProcessManager.serviceName = new DirectoryInfo(Path.GetFullPath(Path.Combine(System.Environment.CurrentDirectory, "../"))).Name;

            //Logs: reading the configs may already write (a default open.conf, a converted config.json)
            Logs.Init(ProcessManager.serviceName);
            Config.ReadConfig();
            // Logs are initialised a second time, now with the configured MaxBackupLogs limit.
            Logs.Init(ProcessManager.serviceName, Config.dorrivioConfig.MaxBackupLogs);

            processesPerConnection = Config.dorrivioConfig.Processes;
            Logs.Trace("Starting service.");
            // The hash of a fresh GUID as a decimal string, so it can be negative, such as
            // "-1234567".
            pipeName = Guid.NewGuid().GetHashCode().ToString();
            mainPipeName = Process.GetCurrentProcess().Id.ToString();
            // Runs the performance pipe server for the lifetime of the service. It is async void,
            // so its own catch is its only error handler.
            Task.Run(() => ActionPerformanceThread());
            // Database migration finishes before any worker is started.
            DBMigrator.Migrator.Migrate();
           
            //Start Processes
            if (!IsRegistered())
            {
                Logs.Trace("Not registered");
                // Unregistered: one worker with an empty connection URL, which also means only one
                // watchdog.
                var process = CreateNewProcess(string.Empty);
                _processes[process.ProcessId] = process;
            }
            else
            {
                Logs.Trace("Registered");
                // Refreshes Config.rpcConfig.ShardedRmqUrl before it is enumerated.
                Config.GetRMQUrl();
                foreach (string rmqUrl in Config.rpcConfig.ShardedRmqUrl)
                {
                    Logs.Trace("connectionUrl :" + rmqUrl);
                    // When the configured rpc url contains "dev", every shard slot uses that url.
                    // For example, 3 shards with 2 processes each gives 6 workers, all on the dev
                    // url.
                    string connectionUrl = Config.rpcConfig.url.Contains("dev") ? Config.rpcConfig.url : rmqUrl;
                    Logs.Trace("connectionUrl :" + connectionUrl);
                    for (int i = 0; i < processesPerConnection; i++)
                    {
                        var process = CreateNewProcess(connectionUrl);
                        _processes[process.ProcessId] = process;
                    }
                }
            }
            return true;
        }

        [Trace]
        public ProcessDetails CreateNewProcess(String connectionUrl)
        {
            // Captured by the output and error lambdas. It is assigned right after Start and
            // before BeginOutputReadLine, so the callbacks see the real PID.
            int procId;
            Process p;
            System.Timers.Timer watchdogTimer;

            // Lock so the worker's eventual notification can never find the process map half-updated.
            lock (processLock)
            {
            watchdogTimer = new System.Timers.Timer();
            // Interval is 300000 ms. The timer is one-shot, and watchdogs.Reset from the output
            // callback pushes it back.
            watchdogTimer.Interval = 300000; // 300 seconds (5 minutes) no notifications.
            p = new Process();
            procId = 0;
            p.StartInfo.FileName = "RPCServer.exe";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.EnableRaisingEvents = true;
            // Crash path. Every deliberate kill in this class removes this handler first, so that
            // kill is not replaced a second time here.
            p.Exited += new EventHandler(ProcessExitHandler);
            p.ErrorDataReceived += new DataReceivedEventHandler((sender, args) =>
            {
                Logs.Error(CreateLogString(procId, args.Data));
            });
            p.OutputDataReceived += new DataReceivedEventHandler((sender, args) =>
            {
                if (args.Data != null)
                {
                    // Stdout form of the config-update signal. It runs synchronously on the output
                    // callback thread and waits for processLock.
                    if(args.Data.Contains("Configs updated:"))
                    {
                       
                        RestartOtherProcesses(procId);
                    }
                    if(args.Data.Contains("Restart all processes within:"))
                    {
                        // Takes the third '|' field and then the part after its first ':'. For
                        // example "a|b|within:120" gives "within:120", then "120", so seconds is
                        // 120.
                        int seconds = int.Parse(args.Data.Split('|')[2].Split(':')[1]);

                        // Runs off the callback thread, because RestartAllProcesses sleeps between
                        // workers.
                        Task.Run(() =>
                        {
                            RestartAllProcesses(seconds);
                        });
                    }
                    if (args.Data.Contains("Restart all processes with new RMQ URLs"))
                    {
                        // Synchronous on the callback thread. A duplicate signal while a run is in
                        // progress fails restartLock.Wait(0) and is skipped.
                        restartAllProcessesWithNewRMQ();
                    }

                    Logs.Info(CreateLogString(procId, args.Data));
                }

                // Any output line, including the final null at end of stream, resets this worker's
                // watchdog.
                watchdogs.Reset(procId);
            });

            // Start Process (piping NamedPipe filename, RPC Pipe and connection number to RPCServer)
            p.StartInfo.Arguments = pipeName + " " + mainPipeName + " \"" + connectionUrl + "\" --notify";
            p.Start();
            procId = p.Id;
            Logs.Trace("Started process " + procId.ToString());

            try
            {
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // The data pipe name is the PID followed by pipeName, allowing 4 instances. PID
                // 812 with pipeName "-123" gives "812-123".
                namedPipeServerStreams[p.Id] = new NamedPipeServerStream(p.Id.ToString() + pipeName, PipeDirection.InOut, 4);
                streamReaders[p.Id] = new StreamReader(namedPipeServerStreams[p.Id]);
                streamWriters[p.Id] = new StreamWriter(namedPipeServerStreams[p.Id]);
                // Connection is awaited on a pool thread so spawning does not block. The
                // performance readers later write to this pipe on the assumption that the worker
                // has connected.
                Task.Run(() =>
                {
                    namedPipeServerStreams[p.Id].WaitForConnection();
                });

                // Notify channel: a per-worker pipe the worker calls back on as soon as it has
                // re-initialized its configs.
                var notifyServer = new NamedPipeServerStream(
                    RPCServer.Library.ConfigNotifyWire.PipeName(procId, pipeName),
                    PipeDirection.InOut, 1);
                lock (notifyPipeLock)
                {
                    notifyPipeServers[procId] = notifyServer;
                }
                // The loop owns notifyServer from here on: it disposes the server and removes the
                // map entry when it ends.
                Task.Run(() => NotifyPipeLoop(procId, notifyServer));
            }
            catch (Exception ex)
            {
                // A failure while setting up the pipes is only logged; the worker keeps running
                // and still gets its watchdog below.
                Logs.Trace("CreateNewProcess : " + ex.ToString());
            }

            //Watchdog
            watchdogTimer.AutoReset = false;
            watchdogTimer.Elapsed += new ElapsedEventHandler((sender, args) =>
            {
                lock (processLock)
                {
                    // Checked under the lock because the timer can fire just before a replacement
                    // retires it. The loser disposes itself and does nothing else.
                    if (!watchdogs.IsCurrent(procId, watchdogTimer))
                    {
                        // A newer watchdog took this slot (or the worker exited cleanly) - this timer raced.
                        Logs.Trace("Ignoring retired watchdog for process " + procId.ToString());
                        watchdogTimer.Dispose();
                        return;
                    }
                    Logs.Info($"Timer elapsed for process {procId}");
                    Logs.Info($"Restarting process {procId}");
                    try
                    {
                        // Removing the handler before Kill stops ProcessExitHandler from spawning
                        // a second replacement. Removal with a new delegate works because delegate
                        // equality compares the target and the method.
                        p.Exited -= new EventHandler(ProcessExitHandler);
                        p.CancelOutputRead(); // Removing Delegate reference
                        p.CancelErrorRead(); // Removing Delegate reference
                        p.Kill();
                    }
                    catch
                    {
                        Logs.logger.Warn("Process " + procId.ToString() + " has already closed.");
                    }
                    // The old entry is dropped and its slot retired before the recursive spawn,
                    // which re-enters processLock on this same thread.
                    _processes.Remove(procId);
                    watchdogs.Retire(procId);
                    var newdetails= CreateNewProcess(connectionUrl);
                    _processes[newdetails.ProcessId] = newdetails; // Start new process
                    Logs.Info("Total process after leanup :"+ _processes.Count);
                }
            });
            // Registered before the timer is enabled, so the first Elapsed already finds itself
            // current.
            watchdogs.Register(procId, watchdogTimer);
            watchdogTimer.Enabled = true; // Start Watchdog
            return new ProcessDetails()
            {
                process = p,
                RMQUrl = connectionUrl
            };
            }
        }

        [Trace]
        public String CreateLogString(int id, string message)
        {
            // Shared across many OutputDataReceived callbacks, so it must be serialized.
            lock (sbLock)
            {
                sb.Clear();
                // Gives "id|message", so PID 812 with "ready" gives "812|ready". A null message
                // appends nothing and gives "812|".
                sb.Append(id).Append("|").Append(message);
                return sb.ToString();
            }
        }

        [Transaction]
        public bool Stop()
        {
            // Holding processLock keeps any watchdog or exit replacement from starting a worker in
            // the middle of shutdown. Exited is detached before Kill so these kills do not respawn
            // workers.
            lock (processLock)
            {
                Logs.Trace("Closing service");
                foreach (ProcessDetails p in _processes.Values)
                {
                    try
                    {
                        Logs.Trace("Closing process " + p.ProcessId.ToString());
                        // No-op if the watchdog already retired this worker (its timer raced).
                        watchdogs.Retire(p.ProcessId);
                        p.process.Exited -= new EventHandler(ProcessExitHandler);
                        p.process.CancelOutputRead(); // Removing Delegate reference
                        p.process.CancelErrorRead(); // Removing Delegate reference
                        p.process.Kill();
                    }
                    catch (Exception ex)
                    {
                        // A failure on one worker is logged and the loop goes on to the next. The
                        // map itself is left as it is.
                        Logs.Trace("Process " + p.ProcessId.ToString() + " has already closed.");
                    }
                }
                return true;
            }
        }

        //Note: As of 3/15/18 no exceptions are being thrown back to main thread after an uncaught exception. Process will exit with exit code.
        [Trace]
        public void ProcessExitHandler(Object sender, EventArgs e)
        {
            lock (processLock)
            {
            try
            {
                Process p = (Process)sender;
                Logs.Trace($"Process {p.Id} exited.");

                // beingReplaced holds the PIDs that the WorkerReplacement run is handling.
                if (beingReplaced.Contains(p.Id))
                {
                    // This worker is being intentionally replaced; the replacement
                    // decides whether to start a new one, so don't double up.
                    return;
                }

                // An unknown PID throws KeyNotFoundException. It is caught and logged below, and
                // no replacement is started.
                ProcessDetails oldProcess = _processes[p.Id];
                // The new worker keeps the URL the old one used, so the number of workers per
                // shard is unchanged.
                var newdetails=CreateNewProcess(oldProcess.RMQUrl);
                _processes[newdetails.ProcessId] = newdetails; 
                _processes.Remove(p.Id);
                watchdogs.Retire(p.Id);
                // Disposes the Process object of the exited worker after its watchdog slot has
                // been retired.
                oldProcess.process.Dispose();
            }
            catch (Exception ex)
            {
                Logs.Trace(ex.ToString());
            }
            }
        }

        [Trace]
        public void RestartOtherProcesses(int excludedProcId)
        {
            lock (processLock)
            {
            Logs.Trace("Excluding " + excludedProcId.ToString());
            // Snapshot first: the restart loop below changes _processes, and changing a Dictionary
            // while enumerating it throws.
            List<ProcessDetails> processlist = new List<ProcessDetails>();
            try
            {
                foreach (KeyValuePair<int, ProcessDetails> p in
                _processes)
                {
                    // Skips the worker that reported the update and any worker that
                    // WorkerReplacement is already handling.
                    if (p.Key != excludedProcId && !beingReplaced.Contains(p.Key))
                    {
                        processlist.Add(p.Value);
                    }
                }

                foreach (ProcessDetails p in processlist)
                {
                    Logs.Trace("Restarting process " + p.ProcessId.ToString());
                    try
                    {
                        p.process.Exited -= new EventHandler(ProcessExitHandler);
                        p.process.CancelOutputRead(); // Removing Delegate reference
                        p.process.CancelErrorRead(); // Removing Delegate reference
                        p.process.Kill();
                    }
                    catch (Exception ex)
                    {
                        Logs.Trace("Process " + p.ProcessId.ToString() + " has already closed.");
                    }
                    // Spawning is in its own try, so a failed spawn for one worker does not stop
                    // the others from restarting.
                    try
                    {
                        var process = CreateNewProcess(p.RMQUrl);
                        _processes[process.ProcessId] = process; 
                        _processes.Remove(p.ProcessId);
                        watchdogs.Retire(p.ProcessId);
                        p.process.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logs.Trace(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.Trace(ex.ToString());
            }
            }
        }


		/// <summary>
		/// async void, started through Task.Run from the output callback. The outer catch is its
		/// only error handler.
		/// </summary>
		[Trace]
		public async void RestartAllProcesses(int seconds)
        {
            try
            {
            Random rndNumber = new Random();

            // frame is the upper bound of the random wait in seconds. With 120 seconds and 4
            // workers it is 30, so each worker waits 1 to 29 s. With 3 seconds and 4 workers it is
            // 4. With 10 seconds and 4 workers it is 2, which always gives a wait of 1 s.
            int frame = seconds > _processes.Count ? seconds / _processes.Count : _processes.Count;

            List<KeyValuePair<int, ProcessDetails>> restartingProcesses = new List<KeyValuePair<int, ProcessDetails>>();
                
            // Only the snapshot is taken under the lock. The delays below run without it, so
            // watchdogs and exit handlers can act in between.
            lock(processLock)
            {
                foreach (KeyValuePair<int, ProcessDetails> entry in _processes)
                {
                    restartingProcesses.Add(entry);
                    Logs.Trace("PID : " + entry.Value.ProcessId);
                }
            }
            Logs.Trace("Total Restarting processes : " + restartingProcesses.Count);
            foreach (KeyValuePair<int, ProcessDetails> entry in restartingProcesses)
            {
                var proc = entry.Value;
                // When seconds is 0 or less, the workers are restarted one after another with no
                // wait.
                if (seconds > 0)
                {
                    var watch = new Stopwatch();
                    watch.Start();
                    int waitTime = rndNumber.Next(1, frame) * 1000;
                    Logs.Trace("Seconds To sleep : " + waitTime);

                    await Task.Delay(waitTime);
                    watch.Stop();
                    Logs.Trace("Frame time elapsed : " + watch.ElapsedMilliseconds);
                }

                lock (processLock)
                {
                    // ContainsValue compares references, so it finds only this exact
                    // ProcessDetails and not a newer worker on the same URL.
                    if (!_processes.ContainsValue(proc) || beingReplaced.Contains(entry.Key))
                    {
                        // Another replacement already swapped this worker out (exit handler /
                        // watchdog raced us while we slept). Replacing again would spawn a duplicate.
                        Logs.Trace("Skipping restart of process " + entry.Key.ToString() + ", already replaced or being replaced");
                        continue;
                    }

                    Logs.Trace("Restarting process " + proc.ProcessId.ToString());
                    try
                    {
                        proc.process.Exited -= new EventHandler(ProcessExitHandler);
                        proc.process.CancelOutputRead(); // Removing Delegate reference
                        proc.process.CancelErrorRead(); // Removing Delegate reference
                        proc.process.Kill();
                    }
                    catch (Exception ex)
                    {
                        Logs.Trace("Process " + proc.ProcessId.ToString() + " has already closed.");
                    }
                    // Same swap as the other replacement paths: add the new worker, remove and
                    // retire the old one, then dispose it.
                    try
                    {
                        var process = CreateNewProcess(proc.RMQUrl);
                        _processes[process.ProcessId] = process; 
                        _processes.Remove(proc.ProcessId);
                        watchdogs.Retire(proc.ProcessId);
                        proc.process.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logs.Trace(ex.ToString());
                    }
                }
            }

            }
            catch (Exception ex)
            {
                Logs.Trace(ex.ToString());
            }
        }
        [Trace]
        public void restartAllProcessesWithNewRMQ()
        {
            // One at a time: a second Notify arriving mid-loop must not start a second pass over the
            // same worker set.
            if (!restartLock.Wait(0))
            {
                Logs.Trace("restartAllProcessesWithNewRMQ already in progress, skipping duplicate invocation");
                return;
            }
            try
            {
                // Hands the shared lock, the map, the watchdog slots and the beingReplaced set to
                // WorkerReplacement, together with the per-URL worker count that Start uses.
                new WorkerReplacement<ProcessDetails>(
                    processLock,
                    _processes,
                    watchdogs,
                    beingReplaced,
                    new RmqRestartHost(this)).Run(processesPerConnection);
            }
            finally
            {
                // Released in finally, so a run that throws does not block later signals.
                restartLock.Release();
            }
        }

        /// <summary>
        /// Adapter that exposes ProcessManager's spawn, kill, exit-handler and logging operations
        /// to WorkerReplacement through IWorkerHost.
        /// </summary>
        private sealed class RmqRestartHost : IWorkerHost<ProcessDetails>
        {
            private readonly ProcessManager manager;

            public RmqRestartHost(ProcessManager manager)
            {
                this.manager = manager;
            }

            public int PidOf(ProcessDetails worker)
            {
                return worker.ProcessId;
            }

            public IEnumerable<string> FetchUrls()
            {
                // Re-reads the sharded URL list before returning it.
                Config.GetRMQUrl();
                return Config.rpcConfig.ShardedRmqUrl;
            }

            public ProcessDetails Spawn(string url)
            {
                return manager.CreateNewProcess(url);
            }

            public void DetachExitHandler(ProcessDetails worker)
            {
                worker.process.Exited -= new EventHandler(manager.ProcessExitHandler);
            }

            // If the worker already died while its handler was detached, report that death now.
            public void ReattachExitHandler(ProcessDetails worker)
            {
                worker.process.Exited += new EventHandler(manager.ProcessExitHandler);
                if (worker.process.HasExited)
                    manager.ProcessExitHandler(worker.process, EventArgs.Empty);
            }

            public void Kill(ProcessDetails worker)
            {
                try
                {
                    // Same kill sequence as the inline ones: handler detached, output reads
                    // cancelled, then Kill. Errors from a worker that has already exited are
                    // logged and swallowed.
                    worker.process.Exited -= new EventHandler(manager.ProcessExitHandler);
                    worker.process.CancelOutputRead(); // Removing Delegate reference
                    worker.process.CancelErrorRead(); // Removing Delegate reference
                    worker.process.Kill();
                }
                catch (Exception)
                {
                    Logs.Trace("Process " + worker.ProcessId.ToString() + " has already closed.");
                }
            }

            public void Trace(string message)
            {
                Logs.Trace(message);
            }

            public void Warn(string message)
            {
                Logs.Warn(message);
            }
        }
        [Trace]
        public bool IsRegistered()
        {
            // rpc.conf in the parent folder is checked first; config.json is the fallback.
            string rpcConfigPath = Path.GetFullPath(Path.Combine(System.Environment.CurrentDirectory, "../rpc.conf"));
            string configPath = Path.GetFullPath(Path.Combine(System.Environment.CurrentDirectory, "../config.json"));
            JObject configJson;
            if (File.Exists(rpcConfigPath))
            {
                using (StreamReader file = new StreamReader(rpcConfigPath))
                {
                    // Decrypt and parse errors are not caught here and propagate to Start.
                    configJson = JObject.Parse(Crypto.Decrypt2(string.Empty, file.ReadToEnd()));
                }
            }
            else if (File.Exists(configPath))
            {
                using (StreamReader file = new StreamReader(configPath))
                {
                    configJson = JObject.Parse(Crypto.Decrypt2(string.Empty, file.ReadToEnd()));
                }
            }
            else
            {
                return false;
            }

            // Registered means the config has a non-empty userGuid value.
            if (!configJson.ContainsKey("userGuid") || string.IsNullOrEmpty(configJson["userGuid"].ToString()))
            {
                return false;
            }

            return true;
        }


        // Reads notifications from one worker until its pipe closes; returns if the
        // worker never connects within the timeout.
        [Trace]
        private async Task NotifyPipeLoop(int procId, NamedPipeServerStream server)
        {
            try
            {
                // Bounded wait: a worker that failed to connect must not leave a server (and its
                // OS pipe resources) behind.
                Task connectTask = server.WaitForConnectionAsync();
                if (await Task.WhenAny(connectTask, Task.Delay(NotifyConnectTimeout)) != connectTask)
                {
                    // Observes the orphaned connect task's fault once the server is disposed.
                    connectTask.ContinueWith(t => { var unobserved = t.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                    Logs.Trace($"Worker {procId} did not connect to its notification pipe " +
                               $"within {NotifyConnectTimeout.TotalSeconds:0}s; closing it. Config updates " +
                               $"from that worker will use the stdout signal.");
                    return; // Finally disposes the server and forgets it.
                }
                // Awaited again so a faulted connect rethrows into the catch below.
                await connectTask;

                var reader = new StreamReader(server);
                var writer = new StreamWriter(server);
                Logs.Trace($"Notification pipe connected for worker {procId}.");

                while (true)
                {
                    string line = await reader.ReadLineAsync();
                    if (line == null)
                    {
                        Logs.Trace($"Worker {procId} closed its notification pipe.");
                        return;
                    }

                    // Split with a limit of 3 keeps any further '|' in the RMQ field.
                    // "CONFIGSUPDATED|812|a|b" gives the PID "812" and the RMQ field "a|b".
                    string[] parts = line.Split(new[] { '|' }, 3);
                    if (parts.Length < 3 || parts[0] != "CONFIGSUPDATED")
                    {
                        Logs.Trace($"Ignoring unrecognised notification from worker {procId}: {line}");
                        continue;
                    }

                    string noticePid = parts[1];
                    string noticeRmq = parts[2];
                    Logs.Info($"Worker {procId} reported updated configs ({noticeRmq}); restarting the other workers.");

                    // Acknowledge before restarting the other workers.
                    try
                    {
                        // The acknowledgement echoes the PID taken from the notice.
                        writer.WriteLine("ACK|CONFIGSUPDATED|" + noticePid);
                        writer.Flush();
                    }
                    catch (Exception ex)
                    {
                        Logs.Warn($"Failed to acknowledge worker {procId}: {ex.Message}");
                    }

                    // Restarts every other worker synchronously, then goes back to reading this
                    // pipe. This worker is excluded, so it keeps running.
                    RestartOtherProcesses(procId);
                }
            }
            catch (Exception ex)
            {
                Logs.Warn($"Notification pipe for worker {procId} ended: {ex.Message}");
            }
            finally
            {
                try
                {
                    server.Dispose();
                }
                catch
                {
                }
                // The entry is removed by procId whether the loop timed out, ended normally or
                // failed.
                lock (notifyPipeLock)
                {
                    notifyPipeServers.Remove(procId);
                }
            }
        }
        [Trace]
        private async void ActionPerformanceThread()
        {
            try
            {
                // Allows up to 50 instances, but one server instance handles clients one at a
                // time: wait, collect, write one line, drain, disconnect, repeat.
                NamedPipeServerStream mainNamedPipeServerStream = new NamedPipeServerStream(mainPipeName, PipeDirection.InOut, 50);
                StreamWriter mainStreamWriter = new StreamWriter(mainNamedPipeServerStream);
                while (true)
                {
                    mainNamedPipeServerStream.WaitForConnection();
                    string data = await getActionPerformanceDataAsync();
                    mainStreamWriter.WriteLine(data);
                    mainStreamWriter.Flush();
                    // WaitForPipeDrain is only supported on Windows, so other platforms skip it.
                    if (OperatingSystem.IsWindows()) mainNamedPipeServerStream.WaitForPipeDrain();
                    if (mainNamedPipeServerStream.IsConnected)
                    {
                        // Disconnect lets the same instance accept the next client.
                        mainNamedPipeServerStream.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, and the performance pipe is not created again.
                Logs.Trace(ex.ToString());
            }
        }

        [Trace]
        private string getActionPerformanceData()
        {
            Dictionary<string, long> summary = new Dictionary<string, long>();
            try
            {
                // Only keys that exactly equal "min" or "max" are excluded from the sum.
                string[] invalid = { "min", "max" };
                foreach (KeyValuePair<int, ProcessDetails> entry in _processes)
                {
                    streamWriters[entry.Key].WriteLine("GetData");
                    streamWriters[entry.Key].Flush();
                    if (OperatingSystem.IsWindows()) namedPipeServerStreams[entry.Key].WaitForPipeDrain();
                    Dictionary<string, long> record = JsonConvert.DeserializeObject<Dictionary<string, long>>(streamReaders[entry.Key].ReadLine());

                    foreach(KeyValuePair<string, long> data in record)
                    {
                        if (!invalid.Any(m => m.Equals(data.Key)))
                        {
                            // Values are summed across workers: {"calls":3} and {"calls":5} give
                            // {"calls":8}.
                            summary[data.Key] = data.Value + (summary.ContainsKey(data.Key) ? summary[data.Key] : 0);
                        }
                    }
                }
                return JsonConvert.SerializeObject(summary);
            }
            catch (Exception ex)
            {
                Logs.Trace(ex.ToString());
                // Any failure, including a missing pipe for a PID, gives an empty string instead
                // of JSON.
                return string.Empty;
            }
        }

        [Trace]
        private async Task<string> getActionPerformanceDataAsync()
        {
            List<Task<string>> tasks = new List<Task<string>>();
            SortedDictionary<string, long> summary = new SortedDictionary<string, long>();
            try
            {
                // GetData is sent to every worker first, then all replies are read concurrently.
                foreach (KeyValuePair<int, ProcessDetails> process in _processes)
                {
                    streamWriters[process.Key].WriteLine("GetData");
                    streamWriters[process.Key].Flush();
                    if (OperatingSystem.IsWindows()) namedPipeServerStreams[process.Key].WaitForPipeDrain();
                    tasks.Add(streamReaders[process.Key].ReadLineAsync());
                }

                // Replies come back in request order. The merge only needs their keys, not which
                // worker sent each one.
                string[] records = await Task.WhenAll(tasks);

                foreach (string record in records)
                {
                    Dictionary<string, long> processSummary = JsonConvert.DeserializeObject<Dictionary<string, long>>(record);
                    
                    foreach (KeyValuePair<string, long> data in processSummary)
                    {
                        // The last 7 characters choose the merge rule. A key shorter than 7
                        // throws, and the catch below returns an empty string.
                        string type = data.Key.Substring(data.Key.Length - 7, 7);
                        if (!summary.ContainsKey(data.Key))
                        {
                            summary[data.Key] = data.Value;
                        }
                        else
                        {
                            if (type == "minTime")
                            {
                                // minTime keeps the smaller value: 40 and 25 give 25. maxTime
                                // keeps the larger. Every other key is summed.
                                summary[data.Key] = summary[data.Key] > data.Value ? data.Value : summary[data.Key];
                            }
                            else if (type == "maxTime")
                            {
                                summary[data.Key] = summary[data.Key] < data.Value ? data.Value : summary[data.Key];
                            }
                            else
                            {
                                summary[data.Key] += data.Value;
                            }
                        }
                    }
                }

                return JsonConvert.SerializeObject(summary);
            }
            catch (Exception ex)
            {
                Logs.Trace(ex.ToString());
                return string.Empty;
            }
        }
    }
}
