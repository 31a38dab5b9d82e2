/*
 * Manages one Windows service, named by the static serviceName, and its files. It queries and
 * waits on the service's state, installs and uninstalls it by running the service executable
 * elevated, and starts, stops and restarts it. It also removes the service's companion scheduled
 * tasks and copies the connector and updater folders from a source tree under Program Files into a
 * per-service folder. Install paths, copy targets and task names are all built from serviceName at
 * call time. The folders must be copied before InstallService runs the executable from them. Many
 * operations log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.TaskScheduler;

namespace ZenvaDor.Library
{
    public static class ServiceControl
    {
        /// <summary>
        /// Public and mutable; every path, task name and controller below reads it when called.
        /// StartService and StopService take their own serviceName parameter, which shadows this
        /// field.
        /// </summary>
        public static string serviceName = "CyvoTro ADConnector";

        /// <summary>
        /// Collapses every state other than Stopped, including pending and paused states, to
        /// Running. Reading Status queries the service manager and throws when the service does not
        /// exist.
        /// </summary>
        public static ServiceControllerStatus GetStatus()
        {
            ServiceController ctl = new ServiceController(serviceName);
            ServiceControllerStatus status = ctl.Status;
            ctl?.Dispose();

            if (status == ServiceControllerStatus.Stopped)
            {
                return ServiceControllerStatus.Stopped;
            }
            else
            {
                return ServiceControllerStatus.Running;
            }
        }

        /// <summary>
        /// Any exception while reading the service name counts as not installed.
        /// </summary>
        public static bool CheckIfServiceInstalled()
        {

            ServiceController ctl = new ServiceController(serviceName);
            try
            {
                string name = ctl.ServiceName;
                return true;
            }
            catch
            {
                return false;

            }
            finally
            {
                ctl.Dispose();
            }
        }

        /// <summary>
        /// Polls once a second until the service reports Running, with no time limit. Refresh is
        /// needed because ServiceController caches Status.
        /// </summary>
        public static async System.Threading.Tasks.Task CheckIfServiceStarted()
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                while (true)
                {
                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        break;
                    }
                    await System.Threading.Tasks.Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Runs the executable in the per-service connector folder with install arguments, elevated
        /// through the runas verb, in a hidden window, and blocks until it exits. A launch failure,
        /// such as a declined elevation prompt, is only logged.
        /// </summary>
        public static void InstallService()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();

                startInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\CyvoTro ADConnector\\services\\" + serviceName + "\\connector\\DistributedTenantClient.exe";
                startInfo.Arguments = "install -servicename \"" + serviceName + "\" -displayname \"" + serviceName + "\"";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.Verb = "runas";

                Process p = Process.Start(startInfo);
                p.WaitForExit();

            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Uses the same launch as InstallService with the uninstall argument, so it needs the
        /// service folder to still exist; run it before DeleteServiceFiles.
        /// </summary>
        public static void UninstallService()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();

                startInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\CyvoTro ADConnector\\services\\" + serviceName + "\\connector\\DistributedTenantClient.exe";
                startInfo.Arguments = "uninstall -servicename \"" + serviceName + "\" -displayname \"" + serviceName + "\"";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.Verb = "runas";

                Process p = Process.Start(startInfo);
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Stops and deletes the "&lt;serviceName&gt; Restarter" task if one is found. The search
        /// is by name across all folders, but deletion is from the root folder and throws if the
        /// task is not there. The 2-second pause happens only when a task was found.
        /// </summary>
        public static void StopRestarter()
        {
            //check for restarter scheduled task
            Microsoft.Win32.TaskScheduler.Task taskToStop = null;
            try
            {
                taskToStop = TaskService.Instance.AllTasks.FirstOrDefault(p => p.Name == serviceName + " Restarter");
                if (taskToStop != null)
                {
                    taskToStop.Stop();
                    taskToStop.TaskService.RootFolder.DeleteTask(serviceName + " Restarter", true);
                    Thread.Sleep(2000);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// The Restarter and Updater tasks are handled in separate try blocks, so a failure on the
        /// first does not skip the second. Here deletion ignores a task that is missing from the
        /// root folder.
        /// </summary>
        public static void DeleteScheduledTasks()
        {
            //check for restarter scheduled task
            Microsoft.Win32.TaskScheduler.Task taskToStop = null;
            try
            {
                taskToStop = TaskService.Instance.AllTasks.FirstOrDefault(p => p.Name == serviceName + " Restarter");
                if (taskToStop != null)
                {
                    taskToStop.Stop();
                    taskToStop.TaskService.RootFolder.DeleteTask(serviceName + " Restarter", false);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }



            //check for updater scheduled task
            taskToStop = null;
            try
            {
                taskToStop = TaskService.Instance.AllTasks.FirstOrDefault(p => p.Name == serviceName + " Updater");
                if (taskToStop != null)
                {
                    taskToStop.Stop();
                    taskToStop.TaskService.RootFolder.DeleteTask(serviceName + " Updater", false);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Stops the service if it is running and waits up to 3 seconds for Stopped; if it is
        /// already stopped the wait returns at once. It then starts the service without waiting for
        /// Running. True means Start was issued. Any exception, including a wait that times out, is
        /// logged as "Service not installed" and returns false.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> RestartService()
        {
            ServiceController controller = null;
            try
            {
                controller = new ServiceController(serviceName);
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    controller.Stop();
                }
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(3));
                controller.Start();
                return true;
            }
            catch
            {
                Log.Write("Service not installed");
                return false;
            }
            finally
            {
                if (controller != null)
                {
                    controller.Dispose();
                }
            }
        }

        /// <summary>
        /// Start throws when the service is already running, and that is what the catch reports. A
        /// start that does not reach Running within 3 seconds is logged the same way.
        /// </summary>
        public static void StartService(string serviceName)
        {
            ServiceController controller = null;
            try
            {
                controller = new ServiceController(serviceName);
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(3));
            }
            catch
            {
                Log.Write("Service already started");
            }
            finally
            {
                if (controller != null)
                {
                    controller.Dispose();
                }
            }


        }

        /// <summary>
        /// pid must belong to the service's process, because it is killed without any check when
        /// the stop does not complete.
        /// </summary>
        public static void StopService(string serviceName, int pid)
        {
            ServiceController controller = null;
            try
            {
                controller = new ServiceController(serviceName);
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    controller.Stop();
                }
                // A service still up after 3 seconds throws the timeout here; its process is then
                // killed as a fallback.
                try { controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(3)); } catch (System.ServiceProcess.TimeoutException) { }
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    try
                    {
                        // GetProcessById throws when no process has that id, for example if it
                        // exited in the meantime; that exception is logged.
                        Process p = Process.GetProcessById(pid);
                        p.Kill();
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                    }
                }
            }
            catch
            {
                // Reached when the service does not exist or the controller fails in any other
                // way.
                Log.Write("Service not installed");
            }
            finally
            {
                if (controller != null)
                {
                    controller.Dispose();
                }
            }
        }
        /// <summary>
        /// Creates the per-service folder and any missing parents; if the folder already exists,
        /// nothing changes.
        /// </summary>
        public static void CreateServiceFolder()
        {
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\CyvoTro ADConnector\services\" + serviceName);
        }
        /// <summary>
        /// The log folder under CommonApplicationData is only removed when the recursive delete of
        /// the service folder succeeds, because both steps share one try.
        /// </summary>
        public static void DeleteServiceFiles()
        {
            try
            {
                Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\CyvoTro ADConnector\services\" + serviceName, true);
                string logFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs\" + serviceName;
                if (Directory.Exists(logFolder))
                {
                    Directory.Delete(logFolder, true);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }
        public static void CopyIntoServiceFolder()
        {
            DirectoryInfo dSource = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\CyvoTro ADConnector\source\connector");
            DirectoryInfo dTarget = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\CyvoTro ADConnector\services\" + serviceName + @"\connector");
            DirectoryInfo uSource = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\CyvoTro ADConnector\source\updater");
            DirectoryInfo uTarget = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\CyvoTro ADConnector\services\" + serviceName + @"\updater");

            CopyFolder(dSource, dTarget, true);
            CopyFolder(uSource, uTarget, true);
        }
        /// <summary>
        /// Collects every subfolder path recursively, plus the files in the root and in each
        /// subfolder. It then recreates each folder under target and copies each file to the same
        /// relative path. A path is rebased by cutting off the source prefix: with source C:\a, the
        /// file C:\a\b\c.txt leaves \b\c.txt, which is appended to the target. A failed file copy
        /// is logged and skipped, while a folder that cannot be listed throws.
        /// </summary>
        public static void CopyFolder(DirectoryInfo source, DirectoryInfo target, bool overwrite)
        {
            // Compares paths case-insensitively so that a folder is never copied onto itself.
            if (source.FullName.ToLower() == target.FullName.ToLower())
            {
                return;
            }

            List<string> folders = new List<string>();
            List<string> files = new List<string>();

            GetAllFolders(source, ref folders);
            GetAllFiles(source, ref files);
            foreach (string s in folders)
            {
                GetAllFiles(new DirectoryInfo(s), ref files);
            }

            //create dir
            if (!Directory.Exists(target.FullName))
            {
                Directory.CreateDirectory(target.FullName);
            }

            //copy dirs
            foreach (string folder in folders)
            {
                Directory.CreateDirectory(target.FullName + folder.Substring(source.FullName.Length));
            }

            foreach (string file in files)
            {
                try
                {
                    new FileInfo(file).CopyTo(target.ToString() + file.Substring(source.FullName.Length), overwrite);
                }
                catch (Exception ex)
                {
                    Log.Write(ex.Message);
                }
            }
        }

        /// <summary>
        /// Depth-first: each subfolder is added before its descendants. An access denial is
        /// rethrown as a plain Exception with a "403:" message, and other IO errors propagate
        /// unchanged.
        /// </summary>
        public static void GetAllFolders(DirectoryInfo dir, ref List<string> folders)
        {
            DirectoryInfo[] dirSearch = null;
            try
            {
                dirSearch = dir.GetDirectories();
            }
            catch (UnauthorizedAccessException)
            {
                throw new Exception("403:Unable to access directory.");
            }
            foreach (DirectoryInfo d in dirSearch)
            {
                folders.Add(d.FullName);
                GetAllFolders(d, ref folders);
            }
        }

        /// <summary>
        /// Lists only the files directly inside dir; CopyFolder calls it once per folder to cover
        /// the whole tree.
        /// </summary>
        public static void GetAllFiles(DirectoryInfo dir, ref List<string> files)
        {
            FileInfo[] fileSearch = null;
            try
            {
                fileSearch = dir.GetFiles();
            }
            catch (UnauthorizedAccessException)
            {
                throw new Exception("403:Unable to access directory.");
            }
            foreach (FileInfo d in fileSearch)
            {
                files.Add(d.FullName);
            }
        }


    }


}
