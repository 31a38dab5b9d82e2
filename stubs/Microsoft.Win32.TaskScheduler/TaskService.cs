// Stand-in for Microsoft.Win32.TaskScheduler (the TaskScheduler package, Windows' Task Scheduler):
// tasks are files tasks/<name>.json in the service-control state folder (ServiceState.cs), all in the
// root folder. 004 schedules with TaskService.Instance.AddTask(name, WeeklyTrigger, ExecAction); 002
// and 006 call TaskService.Instance.AllTasks, Task.Name, Task.Stop, Task.TaskService and
// RootFolder.DeleteTask. There is no scheduler here: a task never runs, so Stop has no running
// instance to end.
using System.Text.Json;
using StandIn;

namespace Microsoft.Win32.TaskScheduler
{
    public class ExecAction
    {
        public ExecAction() { }
        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        { Path = path; Arguments = arguments; WorkingDirectory = workingDirectory; }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    [Flags]
    public enum DaysOfTheWeek : short { Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64 }

    public class WeeklyTrigger
    {
        public WeeklyTrigger() { }
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek) { DaysOfWeek = daysOfWeek; }
        public DaysOfTheWeek DaysOfWeek { get; set; }
        public DateTime StartBoundary { get; set; }
    }

    /// <summary>What a task file holds.</summary>
    public class TaskDefinition
    {
        public WeeklyTrigger Trigger { get; set; }
        public ExecAction Action { get; set; }
    }

    public class Task
    {
        internal Task(TaskService service, string name) { TaskService = service; Name = name; }
        public TaskService TaskService { get; }
        public string Name { get; }
        public void Stop() { }
    }

    public class TaskFolder
    {
        readonly TaskService _service;
        internal TaskFolder(TaskService service) { _service = service; }

        internal Task Register(string path, TaskDefinition definition)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0) throw new ArgumentException("Invalid task name", nameof(path));
            if (ServiceState.FindFile(ServiceState.TasksDir, path) is string old) File.Delete(old);   // registering again replaces it
            File.WriteAllText(System.IO.Path.Combine(ServiceState.TasksDir, path + ".json"), JsonSerializer.Serialize(definition));
            return new Task(_service, path);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            if (ServiceState.FindFile(ServiceState.TasksDir, name) is string f) File.Delete(f);
            else if (exceptionOnNotExists) throw new FileNotFoundException($"The task \"{name}\" does not exist.");
        }

        internal IEnumerable<Task> Tasks() =>
            Directory.EnumerateFiles(ServiceState.TasksDir, "*.json").Select(f => new Task(_service, System.IO.Path.GetFileNameWithoutExtension(f)));
    }

    public class TaskService : IDisposable
    {
        public static TaskService Instance { get; } = new TaskService();

        public TaskFolder RootFolder => new TaskFolder(this);

        // Read from the folder each time it is enumerated.
        public IEnumerable<Task> AllTasks => RootFolder.Tasks();

        public Task AddTask(string path, WeeklyTrigger trigger, ExecAction action) =>
            RootFolder.Register(path, new TaskDefinition { Trigger = trigger, Action = action });

        public void Dispose() { }
    }
}
