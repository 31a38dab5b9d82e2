// Stand-in for Microsoft.Win32.TaskScheduler (the TaskScheduler package, Windows' Task Scheduler):
// tasks are files tasks/<name>.json in the service-control state folder (ServiceState.cs), all in the
// root folder. 002 and 006 call TaskService.Instance.AllTasks, Task.Name, Task.Stop, Task.TaskService
// and RootFolder.DeleteTask; NewTask / Actions.Add(ExecAction) / RegisterTaskDefinition are how a
// test or a run lays the "<name> Restarter" / "<name> Updater" tasks an install leaves. There is no
// scheduler here: a task never runs, so Stop has no running instance to end.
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

    public class ActionCollection : List<ExecAction> { }

    public class TaskDefinition
    {
        public ActionCollection Actions { get; set; } = new ActionCollection();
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

        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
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

        public TaskDefinition NewTask() => new TaskDefinition();

        public void Dispose() { }
    }
}
