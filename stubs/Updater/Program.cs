// Stand-in for the connector's updater program, ../updater/ElsaRix.exe (not in this code), which
// ElsaRix.StartUpdater starts with a version, ElsaRix.Restart with "restart" and the scheduled
// "<service> Updater" task without arguments. It only appends the arguments it was started with,
// as one line, to started.txt beside itself.
System.IO.File.AppendAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "started.txt"), string.Join(" ", args) + Environment.NewLine);
