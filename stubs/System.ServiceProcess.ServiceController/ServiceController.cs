// Stand-in for System.ServiceProcess.ServiceController (Windows' service control manager client):
// the members 002 and 006 call, over the state folder in ServiceState.cs. Start launches the
// registered command line detached (own session and process group, output appended to
// services/<name>.log); Stop sends SIGTERM and returns, as the service manager does: WaitForStatus
// waits for the process to end.
using System.Diagnostics;
using StandIn;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StopPending = 3, Running = 4 }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        readonly string _name;

        public ServiceController(string name) { _name = name; }

        ServiceRecord Record => ServiceState.Read(_name)
            ?? throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");

        public string ServiceName => Record.Name;

        // Read anew on every access from the pid file and the process table.
        public ServiceControllerStatus Status
        {
            get
            {
                var name = Record.Name;
                if (ServiceState.RunningPid(name) == 0) return ServiceControllerStatus.Stopped;
                return File.Exists(ServiceState.StopFile(name)) ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Running;
            }
        }

        // Nothing is cached, so there is nothing to refresh.
        public void Refresh() { }

        public void Start()
        {
            var r = Record;
            if (ServiceState.RunningPid(r.Name) != 0)
                throw new InvalidOperationException($"Cannot start service {r.Name} on computer '.'. An instance of the service is already running.");
            // sh is not a process group leader, so setsid makes the new session in place and the pid
            // stays the service's own through both execs.
            var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(r.Command[0]) is { Length: > 0 } wd ? wd : "/" };
            foreach (var a in new[] { "-c", "log=$1; shift; exec setsid \"$@\" >>\"$log\" 2>&1 </dev/null", "sh", ServiceState.LogFile(r.Name) }.Concat(r.Command))
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            File.Delete(ServiceState.StopFile(r.Name));
            File.WriteAllText(ServiceState.PidFile(r.Name), $"{p.Id} {ServiceState.StartTime(p.Id)}");
        }

        public void Stop()
        {
            var name = Record.Name;
            int pid = ServiceState.RunningPid(name);
            if (pid == 0)
                throw new InvalidOperationException($"Cannot stop {name} service on computer '.'. The service has not been started.");
            File.WriteAllText(ServiceState.StopFile(name), "");
            ServiceState.kill(pid, ServiceState.SIGTERM);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        public void Dispose() { }
    }
}
