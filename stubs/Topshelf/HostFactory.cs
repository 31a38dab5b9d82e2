// Stand-in for Topshelf (not served): the service host DistributedTenantClient's Program.Main calls.
// HostFactory.Run reads this process's command line:
//   (no verb)                                          constructs and starts the service in the console,
//                                                      stops it on SIGTERM or Ctrl+C (SIGINT);
//   install -servicename "<n>" [-displayname "<n>"]    registers this executable (no verb) as service <n>
//                                                      with the service-control stand-in (ServiceState.cs);
//   uninstall -servicename "<n>"                       removes that registration.
// An exception from construct/start/stop (or unhandled on any thread) goes to OnException. The exit
// code (0 ok, 1 failure) is returned and set as Environment.ExitCode, since Main returns void.
// EnableServiceRecovery is accepted but nothing acts on it: there is no resident service manager here
// to restart a service that dies.
using System.Reflection;
using System.Runtime.InteropServices;
using StandIn;
using Topshelf.Runtime;

namespace Topshelf.Runtime
{
    public class HostSettings
    {
        public string ServiceName { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
    }
}

namespace Topshelf
{
    public class ServiceRecoveryConfigurator
    {
        public ServiceRecoveryConfigurator RestartService(int delayInMinutes) => this;
    }

    public class ServiceConfigurator<T> where T : class
    {
        internal Func<HostSettings, T> Factory;
        internal Action<T> Started, Stopped;
        public void ConstructUsing(Func<HostSettings, T> factory) => Factory = factory;
        public void WhenStarted(Action<T> start) => Started = start;
        public void WhenStopped(Action<T> stop) => Stopped = stop;
    }

    public class HostConfigurator
    {
        internal Func<HostSettings, Action> Runner;     // starts the service, returns how to stop it
        internal string Description, Account;
        internal Action<Exception> ExceptionHandler;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var sc = new ServiceConfigurator<T>();
            configure(sc);
            Runner = settings =>
            {
                T service = sc.Factory(settings);
                sc.Started?.Invoke(service);
                return () => sc.Stopped?.Invoke(service);
            };
        }

        public void SetDescription(string description) => Description = description;
        public void RunAsLocalSystem() => Account = "LocalSystem";
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(new ServiceRecoveryConfigurator());
        public void OnException(Action<Exception> handler) => ExceptionHandler = handler;
    }

    public static class HostFactory
    {
        public static int Run(Action<HostConfigurator> configure)
        {
            var hc = new HostConfigurator();
            configure(hc);
            int rc = Execute(hc, Environment.GetCommandLineArgs().Skip(1).ToArray());
            Environment.ExitCode = rc;
            return rc;
        }

        static int Execute(HostConfigurator hc, string[] args)
        {
            string verb = null, name = null, display = null;
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i].ToLowerInvariant();
                if ((a == "-servicename" || a == "-displayname") && i + 1 < args.Length)
                {
                    if (a == "-servicename") name = args[++i]; else display = args[++i];
                }
                else if (verb == null && (a == "install" || a == "uninstall")) verb = a;
                else { Console.Error.WriteLine($"Topshelf: unknown argument '{args[i]}'"); return 1; }
            }
            var entry = Assembly.GetEntryAssembly();
            name ??= entry?.GetName().Name;
            var settings = new HostSettings { ServiceName = name, DisplayName = display ?? name, Description = hc.Description };

            if (verb == "install")
            {
                if (ServiceState.Read(name) != null) { Console.Error.WriteLine($"The {name} service is already installed."); return 1; }
                // This process's own executable; under the dotnet host, the host and the entry assembly.
                string exe = Environment.ProcessPath;
                string[] command = Path.GetFileNameWithoutExtension(exe) == "dotnet" ? new[] { exe, entry.Location } : new[] { exe };
                ServiceState.Write(new ServiceRecord { Name = name, DisplayName = settings.DisplayName, Description = hc.Description, Command = command, StartName = hc.Account });
                Console.WriteLine($"The {name} service was installed.");
                return 0;
            }
            if (verb == "uninstall")
            {
                var r = ServiceState.Read(name);
                if (r == null) { Console.Error.WriteLine($"The {name} service is not installed."); return 1; }
                File.Delete(Path.Combine(ServiceState.ServicesDir, r.Name + ".json"));
                File.Delete(ServiceState.PidFile(r.Name));
                File.Delete(ServiceState.StopFile(r.Name));
                Console.WriteLine($"The {r.Name} service was removed.");
                return 0;
            }
            return RunConsole(hc, settings);
        }

        static int RunConsole(HostConfigurator hc, HostSettings settings)
        {
            void Report(Exception ex)
            {
                Console.Error.WriteLine(ex);
                try { hc.ExceptionHandler?.Invoke(ex); }
                catch (Exception inner) { Console.Error.WriteLine("OnException handler failed: " + inner); }
            }
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception);

            var stopRequested = new ManualResetEventSlim();
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopRequested.Set(); });
            using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopRequested.Set(); });

            Action stop;
            try
            {
                Console.WriteLine($"Starting {settings.ServiceName}. Stop with Ctrl+C or SIGTERM.");
                stop = hc.Runner(settings);
            }
            catch (Exception ex) { Report(ex); return 1; }

            stopRequested.Wait();
            try
            {
                Console.WriteLine($"Stopping {settings.ServiceName}.");
                stop();
            }
            catch (Exception ex) { Report(ex); return 1; }
            return 0;
        }
    }
}
