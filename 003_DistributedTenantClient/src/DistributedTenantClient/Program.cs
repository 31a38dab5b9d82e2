/*
 * Entry point that hosts ProcessManager as a Topshelf service running as LocalSystem, with Start
 * and Stop tied to the service lifecycle, recovery restarts and an exception log file.
 */
using System;
using System.IO;
using Topshelf;
using Topshelf.Runtime;

namespace DistributedTenantClient

{
    public class Program
    {
        public static void Main()
        {
            // Sets the working directory to the binary folder, so the "../" paths used here and in
            // ProcessManager resolve from the install folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            StartService();
        }
        static void StartService()
        {
            // Same parent-folder name that ProcessManager uses, here chosen as the log subfolder.
            var serviceName = new DirectoryInfo(Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../"))).Name;
            HostFactory.Run(x =>
            {
                x.Service<ProcessManager>(s =>
                {
                    s.ConstructUsing(name => new ProcessManager());
                    s.WhenStarted(pm => pm.Start());
                    s.WhenStopped(pm => pm.Stop());
                });
                x.SetDescription("CyvoTro AD Connector");
                x.RunAsLocalSystem();
                x.EnableServiceRecovery(r =>
                {
                    // Recovery delays are in minutes: the first failure restarts at once, the next
                    // after 1 minute.
                    r.RestartService(0); // restart the service after 0 minute
                    r.RestartService(1); // restart the service after 1 minute
                });
                x.OnException((ex) =>
                {
                    // Appends each host exception, and then its inner exception, to exception.txt
                    // under CommonApplicationData.
                    using (StreamWriter w = File.AppendText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + @"CyvoTro ADConnector\logs\" + serviceName + @"\exception.txt"))
                    {
                        w.Write(ex.ToString() + "\r\n");
                        if (ex.InnerException != null)
                        {
                            w.Write(ex.InnerException.ToString() + "\r\n");
                        }
                    }
                });
            });
        }
    }
}
