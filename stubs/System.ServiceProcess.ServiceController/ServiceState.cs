// Stand-in for the state Windows' service control manager and Task Scheduler keep: one plain folder,
// ${SERVICE_STATE_DIR:-/tmp/svcstate}. Linked into the ServiceController, System.Management,
// Microsoft.Win32.TaskScheduler and Topshelf stand-ins, so they all read and write the same files:
//   services/<name>.json   a registered service (name, display name, description, command line, account)
//   services/<name>.pid    "<pid> <start time>" of the running service process
//   services/<name>.stop   a stop was requested and the process has not ended yet
//   services/<name>.log    the service process's stdout and stderr
//   tasks/<name>.json      a registered scheduled task
using System.Runtime.InteropServices;
using System.Text.Json;

namespace StandIn
{
    internal sealed class ServiceRecord
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string[] Command { get; set; }        // executable, then its arguments
        public string StartName { get; set; }         // the account the service is set to run as
    }

    internal static class ServiceState
    {
        public static string Root => Environment.GetEnvironmentVariable("SERVICE_STATE_DIR") is { Length: > 0 } d ? d : "/tmp/svcstate";
        public static string ServicesDir => Dir("services");
        public static string TasksDir => Dir("tasks");

        static string Dir(string sub) { var d = Path.Combine(Root, sub); Directory.CreateDirectory(d); return d; }

        // Service and task names are case-insensitive, as on Windows; the file keeps the name as registered.
        public static string FindFile(string dir, string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0 || name == "." || name == "..") return null;
            return Directory.EnumerateFiles(dir, "*.json")
                .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        }

        public static ServiceRecord Read(string name) =>
            FindFile(ServicesDir, name) is string f ? JsonSerializer.Deserialize<ServiceRecord>(File.ReadAllText(f)) : null;

        public static IEnumerable<ServiceRecord> All() =>
            Directory.EnumerateFiles(ServicesDir, "*.json").Select(f => JsonSerializer.Deserialize<ServiceRecord>(File.ReadAllText(f)));

        public static void Write(ServiceRecord r) =>
            File.WriteAllText(Path.Combine(ServicesDir, r.Name + ".json"), JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true }));

        public static string PidFile(string name) => Path.Combine(ServicesDir, name + ".pid");
        public static string StopFile(string name) => Path.Combine(ServicesDir, name + ".stop");
        public static string LogFile(string name) => Path.Combine(ServicesDir, name + ".log");

        // Process id of the running service, or 0. A pid file whose process has ended (or whose pid now
        // belongs to another process: the start time differs) is removed.
        public static int RunningPid(string name)
        {
            var f = PidFile(name);
            if (!File.Exists(f)) return 0;
            var parts = File.ReadAllText(f).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && int.TryParse(parts[0], out int pid) && StartTime(pid) is string st && st == parts[1]) return pid;
            File.Delete(f);
            File.Delete(StopFile(name));
            return 0;
        }

        // Field 22 of /proc/<pid>/stat (start time); null when the process is gone or a zombie.
        public static string StartTime(int pid)
        {
            try
            {
                var stat = File.ReadAllText($"/proc/{pid}/stat");
                var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
                return fields[0] == "Z" ? null : fields[19];
            }
            catch (IOException) { return null; }
        }

        [DllImport("libc", SetLastError = true)]
        public static extern int kill(int pid, int sig);
        public const int SIGTERM = 15;
    }
}
