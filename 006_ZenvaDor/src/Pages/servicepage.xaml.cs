/*
 * Lists the Windows services installed as subfolders of a services directory and probes each one's
 * health so the user can manage them from one grid. LoadServiceInfo runs at construction and after
 * most actions. It reads the folder names on a worker thread, then builds a ServiceInfo per name
 * from WMI, the service status, database, LDAP, message-broker and web probes, write-permission
 * tests and logon-account diagnostics. It then compares versions to flag outdated entries before
 * refilling the grid. The button handlers act on the row from SelectedService and set the static
 * ServiceControl.serviceName before calling into ServiceControl and ConfigWriter, so that static
 * is shared state across the page. Update paths first pass through RefreshSourceIfOutdated and run
 * inside WhileClosingBlocked, while SetBusy dims and disables the page during work.
 */
using ADBusinessLogic.Configurations;
using ADBusinessLogic.Library;
using ZenvaDor.Library;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for ServicePage.xaml
    /// </summary>
    public partial class ServicePage : Library.CustomPage
    {
        /// <summary>
        /// Passed unchanged into every ServiceInfo that GetServices builds.
        /// </summary>
        private bool showWindowsServerError = false;
        /// <summary>
        /// Shown in UpdateAvail when the source status check reports Unknown.
        /// </summary>
        private const string CouldNotCheckText = "Could not check for updates";
        /// <summary>
        /// Shown when a close is refused; WhileClosingBlocked later compares textMessage.Text
        /// against this exact string so it clears only its own message and never an error shown in
        /// the meantime.
        /// </summary>
        private const string CloseRefusedMessage = "An update is in progress. The window can be closed when it finishes.";

        /// <summary>
        /// Each subfolder of this directory is taken by GetServiceNames as the name of one
        /// installed Windows service.
        /// </summary>
        private string servicePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\services";
        /// <summary>
        /// Common application data folder whose write access is tested for the configured LDAP
        /// account in GetServices.
        /// </summary>
        private string prgmDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector";
        /// <summary>
        /// Install root under Program Files (x86); servicePath is a subfolder of it, and it is also
        /// tested for write access.
        /// </summary>
        private string x86Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector";

        /// <summary>
        /// Refilled by GetServiceNames and read by GetServices, which LoadServiceInfo runs one
        /// after the other.
        /// </summary>
        List<string> serviceNames = new List<string>();
        /// <summary>
        /// Rebuilt by GetServices; checkUpdateAvailableTxt then marks outdated entries,
        /// LoadServiceInfo copies them into the grid, and ChooseVersion_Click reads their distinct
        /// versions.
        /// </summary>
        List<ServiceInfo> serviceInfoList = new List<ServiceInfo>();

        public ServicePage()
        {
            InitializeComponent();
            // LoadServiceInfo is async void, so the constructor returns at its first await and the
            // grid fills later on the UI thread.
            LoadServiceInfo();
        }

        /// <summary>
        /// Clears the list and refills it with one entry per subfolder name, for example folders
        /// SvcA and SvcB give two names. If the folder is missing it is created and the list stays
        /// empty, so GetServices builds nothing and the grid ends empty.
        /// </summary>
        public void GetServiceNames()
        {
            serviceNames.Clear();
            if (!Directory.Exists(servicePath))
            {
                Directory.CreateDirectory(servicePath);
                return;
            }

            DirectoryInfo ParentDirectory = new DirectoryInfo(servicePath);
            foreach (DirectoryInfo d in ParentDirectory.GetDirectories())
            {
                serviceNames.Add(d.Name);
            }
        }

        /// <summary>
        /// For each folder name, looks up the Windows service of that name through WMI and gathers
        /// its status and probe results into a ServiceInfo. A name with no Windows service is
        /// logged and skipped. Any other failure is shown as a message and that entry is left out,
        /// while the loop carries on with the next name.
        /// </summary>
        public void GetServices()
        {
            serviceInfoList.Clear();
            foreach (var service in serviceNames)
            {
                try
                {
                    // A name with no matching Windows service raises a ManagementException whose
                    // message contains "Not found", which the first catch below handles.
                    ManagementObject ManagementService = new ManagementObject("Win32_Service.Name='" + string.Format("{0}", service) + "'");
                    // Kept on the ServiceInfo and later passed to ServiceControl.StopService
                    // together with the name.
                    int ProcessId = Convert.ToInt32(ManagementService["ProcessId"]);
                    string name = ManagementService["Name"].ToString();

                    if (!string.IsNullOrEmpty(name))
                    {
                        // GetStatus and GetConfigInfo take no service argument, so this static has
                        // to name the current service before they are called.
                        ServiceControl.serviceName = name;

                        string status = ServiceControl.GetStatus().ToString();
                        var serviceConfig = ConfigWriter.GetConfigInfo();

                        // Validate connections
                        bool mySQLConnected = MySQLConnector.TestConnection(false, false).Result.Equals("connection successful");
                        bool ldapConnected = LdapConnector.TestLdap().Equals("Connection successful");
                        // TestRmq returns how many configured broker hosts answered on that port,
                        // not a flag; with two hosts of which one answers, the value is 1.
                        int rmq443Connected = TestRmq(443);
                        int rmq5671Connected = TestRmq(5671);
                        // Any non-success HTTP status or any exception counts as not connected.
                        bool comConnected = TestWeb("https://auth.apis.cyvotro.com/");

                        // Validate write permissions
                        var username = serviceConfig.dorrivioConfig.LdapUser;
                        // The LDAP account from the service's config is the one whose write access
                        // is tested on both folders.
                        var password = serviceConfig.dorrivioConfig.LdapPass;
                        var domain = serviceConfig.dorrivioConfig.LdapDomain;
                        bool writePermissionPrgmData = TestWritePermissions(prgmDataPath, domain, username, password);
                        bool writePermissionx86 = TestWritePermissions(x86Path, domain, username, password);
                        // The two warning keys checked below become the two logon-account flags on
                        // ServiceInfo.
                        var serviceDiagnostics = PrerequisiteDiagnostics.CheckServiceLogonAccount(name, null);
                        bool serviceRunningUnderWrongAccount = serviceDiagnostics.Warning.ContainsKey("serviceLogonAccount");
                        bool serviceAccountNotConfigured = serviceDiagnostics.Warning.ContainsKey("serviceLogonAccountConfig");

                        // Registered is true when rpcConfig.userGuid is non-empty; domain, version
                        // and url come from the same config.
                        var serviceInfo = new ServiceInfo(ProcessId, status, name, !string.IsNullOrEmpty(serviceConfig.rpcConfig.userGuid), serviceConfig.dorrivioConfig.LdapDomain, serviceConfig.dorrivioConfig.DorrivioVersion, serviceConfig.rpcConfig.url, showWindowsServerError);
                        serviceInfo.MySQLConnected = mySQLConnected;
                        serviceInfo.LdapConnected = ldapConnected;
                        serviceInfo.Rmq443Connected = rmq443Connected;
                        serviceInfo.Rmq5671Connected = rmq5671Connected;
                        serviceInfo.ComConnected = comConnected;
                        serviceInfo.WritePermissionPrgmData = writePermissionPrgmData;
                        serviceInfo.WritePermissionx86 = writePermissionx86;
                        serviceInfo.ServiceRunningUnderWrongAccount = serviceRunningUnderWrongAccount;
                        serviceInfo.ServiceAccountNotConfigured = serviceAccountNotConfigured;
                        // Tooltip and colour are derived from the flags, so these two calls must
                        // come after every assignment above.
                        serviceInfo.SetStatusTooltip();
                        serviceInfo.SetStatusColor();


                        serviceInfoList.Add(serviceInfo);
                    }
                }
                catch (ManagementException mex) when (mex.Message.Contains("Not found"))
                {
                    // Matched by message text through the exception filter; these folders are
                    // logged at Info level and produce no popup.
                    ControllerLog.WriteLog($"Skipping orphaned service folder '{service}': Windows service not found.", LogType.Info);
                    continue;
                }
                catch (Exception ex)
                {
                    // GetServices runs inside Task.Run, so the message is marshalled to the UI
                    // thread with Dispatcher.Invoke; the failed service gets no grid entry.
                    ControllerLog.WriteLog($"Error processing service '{service}': {ex.Message}{ex.StackTrace}", LogType.Info);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ShowMessage($"Error processing service '{service}': {ex.Message}");
                    });
                }
            }
        }

        /// <summary>
        /// The steps run in a fixed order. Names are read before services because GetServices walks
        /// serviceNames. The version check runs on the UI thread because it writes UpdateAvail, and
        /// it runs before the grid is filled so its asterisk marks are already on the added
        /// entries. Exceptions are caught here because the method is async void.
        /// </summary>
        public async void LoadServiceInfo()
        {
            try
            {
                SetBusy(true);
                ConfigWriter.CheckForOverride();

                await Task.Run(() => GetServiceNames());
                await Task.Run(() => GetServices());
                checkUpdateAvailableTxt();

                // The grid is filled by hand rather than bound, so it reflects serviceInfoList
                // only as of this point.
                serviceGrid.Items.Clear();
                foreach (var serviceInfo in serviceInfoList)
                    serviceGrid.Items.Add(serviceInfo);

                SetBusy(false);
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog("failed to LoadServiceInfo " + ex.ToString(), LogType.Info);
                ShowMessage(ex.Message + " " + ex.StackTrace);
                SetBusy(false);
            }
        }

        /// <summary>
        /// Sets UpdateAvail from three sources in turn: whether the local version file exists, the
        /// remote source status, and a per-service date comparison against the local version file.
        /// A later step can overwrite an earlier one; for example a missing file first gives
        /// "Update available", but an Unknown status then replaces it with CouldNotCheckText.
        /// </summary>
        private void checkUpdateAvailableTxt()
        {
            UpdateAvail.Text = "Up to date";
            string versionFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\setup\\version";
            if (!File.Exists(versionFile))
            {
                UpdateAvail.Text = "Update available";
            }
            try
            {
                // A TLS failure reported by the fetch shows the server error notice; LatestOrThrow
                // may still throw, which lands in the outer catch.
                var manifest = SourceUpdateCheck.Fetch(() => RPCServer.Library.ElsaRix.GetLatestVersion(ElsaRix.dorrivioPrefix, GatewayChannel.Read()));
                if (manifest.IsTlsFailure)
                {
                    windowsServerErrorMsg.Visibility = Visibility.Visible;
                }
                var sourceStatus = ElsaRix.CheckSourceStatus(manifest.LatestOrThrow);
                if (sourceStatus == SourceUpdateStatus.Outdated)
                {
                    UpdateAvail.Text = "Update available";
                }
                else if (sourceStatus == SourceUpdateStatus.Unknown)
                {
                    UpdateAvail.Text = CouldNotCheckText;
                }
                string versionJsonStr;
                Library.Version version;
                try
                {
                    // A missing or unparsable version file is logged and ends the method here,
                    // leaving whatever text was already set.
                    versionJsonStr = File.ReadAllText(versionFile);
                    version = JObject.Parse(versionJsonStr).ToObject<Library.Version>();
                }
                catch (Exception readEx)
                {
                    ControllerLog.WriteLog($"checkUpdateAvailableTxt: unreadable source version file: {readEx.Message}", LogType.Info);
                    return;
                }

                foreach (var serviceInfo in serviceInfoList)
                {
                    // The first ten characters of each version, with dots turned into dashes, are
                    // parsed as a date. A version shorter than ten characters makes Substring
                    // throw, which reaches the outer catch and is shown as an error.
                    DateTime serviceInfoVersion = DateTime.Parse(serviceInfo.Version.Substring(0, 10).Replace(".", "-"));
                    DateTime dorrivioVersionDt = DateTime.Parse(version.dorrivio.Substring(0, 10).Replace(".", "-"));
                    if (serviceInfoVersion < dorrivioVersionDt)
                    {
                        UpdateAvail.Text = "Update available";
                        // The contains check stops a second asterisk if the same list is checked
                        // again; later parsing reads only the first ten characters, so the
                        // trailing asterisk does not disturb it.
                        if (!serviceInfo.Version.Contains('*'))
                        {
                            serviceInfo.Version += "*";
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // TLS failures are recognised by message text and shown as the server notice
                // instead of a popup.
                if (exc.Message.Contains("Could not create SSL/TLS secure channel"))
                {
                    windowsServerErrorMsg.Visibility = Visibility.Visible;
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ShowMessage("Error occured while checking for update: " + exc.Message);
                    });
                }
            }
        }
         

        /// <summary>
        /// Runs the source refresh check first and only then hands over to
        /// MainWindow.AddNewService; a false result stops here without opening anything.
        /// </summary>
        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Source files must be current before adding a service.
                if (!await RefreshSourceIfOutdated())
                    return;

                ((Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow)).AddNewService();
            }
            catch (Exception x)
            {
                ControllerLog.WriteLog("ServicePage.Add_Click : " + x.ToString(), LogType.Info);
                ShowMessage(x.Message + " " + x.StackTrace);
                SetBusy(false);
            }
        }

        private async void StartStop_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                SetBusy(true);
                // Toggles the selected service on a worker thread. LoadServiceInfo then rebuilds
                // the grid and clears the busy state, but it is async void and is not awaited.
                await Task.Run(() => StartOrStopSelectedService());
                LoadServiceInfo();
            }
            catch (Exception x)
            {
                ControllerLog.WriteLog("ServicePage.StartStop_Click : " + x.ToString(), LogType.Info);
                ShowMessage(x.Message + " " + x.StackTrace);
                SetBusy(false);
            }
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // The selection is checked before the source check, so no download prompt appears
                // when nothing is selected.
                var info = SelectedService();
                if (info == null)
                {
                    ShowMessage("No service selected.");
                    return;
                }
                // Source files must be current before updating a service.
                if (!await RefreshSourceIfOutdated())
                    return;

                // A null version lets UpdateServiceProcess decide from a date comparison whether
                // an update is needed at all.
                await WhileClosingBlocked(() => Task.Run(() => UpdateServiceProcess(info, null)));
                LoadServiceInfo();

            }
            catch (Exception x)
            {
                ControllerLog.WriteLog("ServicePage.Update_Click : " + x.ToString(), LogType.Info);
                ShowMessage(x.Message + " " + x.StackTrace);
                SetBusy(false);
            }

        }

        /// <summary>
        /// Opens UpdateWindow with the distinct versions currently listed plus the latest available
        /// one. A non-empty RequestedVersion forces an update to that exact version, and an empty
        /// one is treated as a cancel.
        /// </summary>
        private async void ChooseVersion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var info = SelectedService();
                if (info == null)
                {
                    return;
                }
                Console.WriteLine(info.DisplayName);

                // These strings may carry the asterisk that checkUpdateAvailableTxt appends to
                // outdated entries.
                var serviceVersions = serviceInfoList.Select(serviceInfo => serviceInfo.Version).Distinct().ToList();
                var latestVersion = RPCServer.Library.ElsaRix.GetLatestVersion(ElsaRix.dorrivioPrefix, GatewayChannel.Read());
                var updateWindow = new UpdateWindow(serviceVersions, latestVersion);
                updateWindow.ShowDialog();
                if (!string.IsNullOrEmpty(updateWindow.RequestedVersion))
                {
                    SetBusy(true);
                    await WhileClosingBlocked(() => Task.Run(() => UpdateServiceProcess(info, updateWindow.RequestedVersion)));
                    LoadServiceInfo();
                }
                else
                {
                    Log.Write("Update cancelled");
                }
            }
            catch (Exception x)
            {
                ControllerLog.WriteLog("ServicePage.ChooseVersion_Click : " + x.ToString(), LogType.Info);
                ShowMessage(x.Message + " " + x.StackTrace);
                SetBusy(false);
            }

        }

        private async void Update_All_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The list is taken from the grid items, and an empty grid returns before any
                // source prompt is shown.
                var services = serviceGrid.Items.Cast<ServiceInfo>().ToList();
                if (services.Count < 1)
                    return;

                // Source files must be current before updating services.
                if (!await RefreshSourceIfOutdated())
                    return;

                // Runners must be updated one at a time, not all in parallel.
                await WhileClosingBlocked(() => Task.Run(() =>
                    UpdateSequence.RunInOrder(services, info => UpdateServiceProcess(info, null))));
                LoadServiceInfo();
            }
            catch (Exception x)
            {
                ControllerLog.WriteLog("ServicePage.Update_All_Click : " + x.ToString(), LogType.Info);
                ShowMessage(x.Message + " " + x.StackTrace);
                SetBusy(false);
            }
        }


        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetBusy(true);
                // The busy state is cleared inside RemoveService's UI-thread action: on a No
                // answer, on an error, or through LoadServiceInfo after the removal.
                await Task.Run(() => RemoveService());

            }
            catch (Exception x)
            {
                ControllerLog.WriteLog("ServicePage.Remove_Click : " + x.ToString(), LogType.Info);
                ShowMessage(x.Message + " " + x.StackTrace);
            }
        }

        /// <summary>
        /// Points the static service name at the selection and reads a fresh Config, in that order,
        /// before MainWindow.ConfigureService receives the Registered flag.
        /// </summary>
        private void Configure_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                ServiceInfo serviceInfo = SelectedService();
                if (serviceInfo == null)
                {
                    return;
                }


                ServiceControl.serviceName = serviceInfo.Name;
                ConfigWriter.currentConfig = new Config();
                ConfigWriter.currentConfig.ReadConfig();

                (Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow).ConfigureService(serviceInfo.Registered);
            }
            catch (Exception x)
            {
                ControllerLog.WriteLog("ServicePage.Configure_Click : " + x.ToString(), LogType.Info);
                ShowMessage(x.Message + " " + x.StackTrace);
            }

        }

        /// <summary>
        /// Returns the row item of the first selected cell, so selecting any cell of a row picks
        /// that service; it returns null when nothing is selected.
        /// </summary>
        private ServiceInfo SelectedService()
        {
            IList<DataGridCellInfo> selectedCells = serviceGrid.SelectedCells;
            if(selectedCells.Count < 1)
            {
                return null;
            }
            return (ServiceInfo)selectedCells[0].Item;
        }

        // Checks on each click whether the source files are current before an update.
        // Returns true when it is OK to proceed, false when setup must stop here.
        private async Task<bool> RefreshSourceIfOutdated()
        {
            // The check can take a moment, so show the busy indicator.
            SetBusy(true);
            // The status check runs off the UI thread. On every true return the busy state is left
            // on for the caller's work, while every false return clears it first.
            var sourceStatus = await Task.Run(() => ElsaRix.CheckSourceStatus());
            if (sourceStatus == SourceUpdateStatus.UpToDate)
                return true;

            // When the check cannot complete, answering No stops the caller, while Yes continues
            // with the files already present.
            if (sourceStatus == SourceUpdateStatus.Unknown)
            {
                // The check could not complete. Hold the update and say so.
                if (MessageBox.Show("Could not check whether newer source files are " +
                        "available. Check the setup log for details. Continue with the " +
                        "source files already on this server?",
                        "Update check failed", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    return true;
                }
                SetBusy(false);
                return false;
            }

            // Unlike the Unknown case, declining the download here still lets the caller go ahead
            // with the current files.
            if (MessageBox.Show("The source files for the service are outdated. Would you like to download the latest version before updating?", "New version available", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return true;

            try
            {
                // A false result and an exception both fall through to the same failure message
                // below; the window cannot be closed while the download runs.
                if (await WhileClosingBlocked(() => Task.Run(() => ElsaRix.UpdateSourceFiles())))
                    return true;
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog("ServicePage.RefreshSourceIfOutdated : " + ex.ToString(), LogType.Info);
            }

            SetBusy(false);
            ShowMessage("The latest source files could not be installed. Check the setup log for details.");
            return false;
        }

        private void SetBusy(bool busy)
        {
            // The whole grid is dimmed and disabled, and the loading overlay is Hidden rather than
            // Collapsed when idle.
            mainGrid.Opacity = busy ? 0.5 : 1;
            mainGrid.IsEnabled = !busy;
            loadingWindow.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
        }

        // While an update runs, closing the window is refused and the user is told why.
        private async Task<T> WhileClosingBlocked<T>(Func<Task<T>> work)
        {
            // If the page is not hosted in a window, GetWindow gives null and the work runs
            // without any close guard.
            var window = Window.GetWindow(this);
            bool refused = false;
            void onClosing(object sender, System.ComponentModel.CancelEventArgs e)
            {
                // Every close attempt during the work is cancelled. The explanation is shown only
                // when no other message is already visible, so an error on screen is not
                // overwritten.
                e.Cancel = true;
                refused = true;
                if (string.IsNullOrEmpty(textMessage.Text))
                    ShowMessage(CloseRefusedMessage);
            }

            if (window != null)
                window.Closing += onClosing;
            try
            {
                return await work();
            }
            finally
            {
                // The handler is removed in finally, so the guard ends even when the work throws.
                if (window != null)
                    window.Closing -= onClosing;
                // The message is cleared only if a close was refused and the message is still this
                // one.
                if (refused && textMessage.Text == CloseRefusedMessage)
                    HideMessage(null, null);
            }
        }

        /// <summary>
        /// Adapts untyped work to the generic overload by returning a dummy true.
        /// </summary>
        private Task WhileClosingBlocked(Func<Task> work)
            => WhileClosingBlocked<bool>(async () => { await work(); return true; });

        /// <summary>
        /// Runs on a worker thread, so every dialog is marshalled through the dispatcher. A null
        /// version compares dates to decide whether to update; a given version always updates. The
        /// service and its restarter are stopped first and the service is started again afterwards.
        /// </summary>
        private async Task UpdateServiceProcess(ServiceInfo info, string version)
        {
            try
            {
                bool proceedWithUpdate = !string.IsNullOrEmpty(version);

                // If a version is not provided, check if the current version is outdated
                if (!proceedWithUpdate)
                {
                    // ElsaRix.version is static; if it is not loaded, code is null and the update
                    // is forced.
                    var code = ElsaRix.version?.dorrivio;
                    if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(info.Version))
                    {
                        // Only the first ten characters are parsed, so a trailing asterisk from
                        // checkUpdateAvailableTxt has no effect.
                        DateTime serviceInfoVersion = DateTime.Parse(info.Version.Substring(0, 10).Replace(".", "-"));
                        DateTime dorrivioVersion = DateTime.Parse(code.Substring(0, 10).Replace(".", "-"));
                        proceedWithUpdate = serviceInfoVersion < dorrivioVersion;
                    }
                    else
                    {
                        // If the version is in an incorrect format, force the update
                        proceedWithUpdate = true;
                    }
                }

                if (!proceedWithUpdate)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        new GenericInfoModalWindow("Up to date", info.Name + " is already up to date.").ShowDialog();
                    });
                    return;
                }

                ServiceControl.serviceName = info.Name;
                // The service is stopped by name and process id, then ServiceControl's restarter,
                // before ElsaRix.UpdateService runs.
                ServiceControl.StopService(info.Name, info.ProcessId);
                ServiceControl.StopRestarter();

                if (string.IsNullOrEmpty(version))
                {
                    if (!await Task.Run(() => ElsaRix.UpdateService(info.Name)))
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            new GenericInfoModalWindow("Update failed", info.Name + " failed to update.").ShowDialog();
                        });
                    }
                }
                else
                {
                    // The requested-version path calls UpdateService directly on this worker
                    // thread and reports a false result as a possibly invalid version.
                    if (ElsaRix.UpdateService(info.Name, version) == false)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            new GenericInfoModalWindow("Update failed", info.Name + " failed to update to the requested version. Please make sure it is a valid version and try again.").ShowDialog();
                        });
                    }
                }
                // Reached after a failed update too, so the service is started again in either
                // case.
                ServiceControl.StartService(info.Name);
            }
            catch (Exception ex)
            {
                // An exception before StartService leaves the service stopped; the full exception
                // text is shown.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ShowMessage($"Error occurred in Update Service Process: {ex}");
                });
            }
        }

        /// <summary>
        /// Runs on a worker thread from Remove_Click but does its work on the UI thread through
        /// Dispatcher.Invoke, which waits for the action. The action asks for confirmation, reads
        /// the service's config, stops it, deactivates it, then uninstalls and deletes it.
        /// </summary>
        private async void RemoveService()
        {
            try
                {
                var serviceInfo = SelectedService();
                if (serviceInfo == null)
                {
                    return;
                }

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                    new Action(async () =>
                    {
                        try
                        {
                            // The confirmation is owned by the main window so it stays in front of
                            // it.
                            if (MessageBox.Show(Application.Current.MainWindow, "Are you sure you want to Delete " + serviceInfo.Name + "??", "Delete service",
                                MessageBoxButton.YesNo) == MessageBoxResult.No)
                            {
                                SetBusy(false);
                                return;
                            }

                            // The static service name and a freshly read config must be set before
                            // StopService and Deactivate run.
                            ServiceControl.serviceName = serviceInfo.Name;
                            ConfigWriter.currentConfig = new Config();
                            ConfigWriter.currentConfig.ReadConfig();

                            ServiceControl.StopService(serviceInfo.Name, serviceInfo.ProcessId);

                            // Deactivate before removing anything; a failed deactivation
                            // keeps the install intact.
                            if (!ConfigWriter.Deactivate())
                                return;

                            // Once deactivation has succeeded, the Windows service, its scheduled
                            // tasks and its files are removed in this order.
                            ServiceControl.UninstallService();
                            ServiceControl.DeleteScheduledTasks();
                            ServiceControl.DeleteServiceFiles();

                            // Rebuilds the grid, which drops the removed folder, and clears the
                            // busy state.
                            LoadServiceInfo();
                        }
                        catch (Exception ex)
                        {
                            ControllerLog.WriteLog("RemoveService.Invoke.Action : " + ex.ToString(), LogType.Info);
                            ShowMessage(ex.Message + " " + ex.StackTrace);
                            SetBusy(false);
                        }
                    }));
            }
            catch (Exception e)
            {
                // Logged here, then rethrown.
                ControllerLog.WriteLog("RemoveService : " + e.ToString(), LogType.Info);
                throw e;
            }
        }

        private void StartOrStopSelectedService()
        {
            var serviceInfo = SelectedService();
            if (serviceInfo == null)
            {
                return;
            }
            // Only the exact status text "Stopped" starts the service; any other status text leads
            // to a stop.
            if (serviceInfo.Status.Equals("Stopped"))
            {
                ServiceControl.StartService(serviceInfo.Name);
            }
            else
            {
                ServiceControl.StopService(serviceInfo.Name, serviceInfo.ProcessId);
            }
        }

        // Exits the Program
        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole process at once with exit code 0 instead of closing the window.
            Environment.Exit(0);
        }


        private void ProxyButton_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow).GoToProxyPage();
        }

        private void DisplayCacheData_Click(object sender, RoutedEventArgs e)
        {
            // MainWindow is looked up before the selection check, and the cache page gets the
            // domain and name from the grid entry.
            var mainWindow = (Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow);
            var serviceInfo = SelectedService();
            if (serviceInfo == null)
            {
                return;
            }

            string domain = serviceInfo.Domain;
            string serviceName = serviceInfo.Name;

            try
            {
                ServiceControl.serviceName = serviceName;
                ConfigWriter.GetConfigInfo();
                CachePage cachePage = new CachePage(domain, serviceName);
                mainWindow.GoToCachePage(cachePage);
            }
            catch (Exception ex)
            {
                // Errors are logged at Debug level and shown in a message box rather than the
                // page's message area.
                ControllerLog.WriteLog($"Error Displaying Cache Data: {ex}", LogType.Debug);
                MessageBox.Show("Error Displaying Cache Data: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries a TLS 1.2 broker connection to every comma-separated host in rpcConfig.url on the
        /// given port and counts the ones that end up open. The result ranges from 0 up to the
        /// number of hosts. For example, with url "a, b" and only b answering, the result is 1.
        /// Settings come from ConfigWriter.currentConfig, not from a parameter.
        /// </summary>
        public int TestRmq(int port)
        {
            IConnection connection = null;
            int successRMQ = 0;

            // Splitting an empty url still yields one empty entry, which is attempted like any
            // other host.
            string[] urls = ConfigWriter.currentConfig.rpcConfig.url.Trim().Split(',');

            for (int i = 0; i < urls.Length; i++)
            {
                string RMQUrl = urls[i];
                LogProbeResult($"Attempting connection to RMQ on {RMQUrl} port {port}");
                Console.WriteLine($"Attempting connection to RMQ on {RMQUrl} port {port}");
                bool status = false;
                try
                {
                    // The certificate callback checks the configured hash and expiry and logs each
                    // rejection. The one-minute timeout is never reached in practice, because the
                    // wait below gives up after five seconds.
                    var connect = new ConnectionFactory()
                    {
                        HostName = RMQUrl.Trim(),
                        UserName = ConfigWriter.currentConfig.rpcConfig.defaultUser,
                        Password = ConfigWriter.currentConfig.rpcConfig.defaultPass,
                        Port = port,
                        VirtualHost = "unsecured_vhost",
                        RequestedConnectionTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds,
                        Ssl = new SslOption
                        {
                            CertificateValidationCallback = RmqCertificatePolicy.Validator(
                                ConfigWriter.currentConfig.rpcConfig.certHash,
                                ConfigWriter.currentConfig.rpcConfig.certExpireDate,
                                rejection => LogProbeResult($"RMQ certificate rejected on {RMQUrl} port {port}: {rejection}")),
                            ServerName = RMQUrl.Trim(), // Required to match cert
                            Version = System.Security.Authentication.SslProtocols.Tls12,
                            Enabled = true
                        }
                    };
                    // A proxy is used only when proxyHost is set, and credentials are passed only
                    // when proxyUser is set as well.
                    if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.proxyHost))
                    {
                        if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.proxyUser))
                        {
                            connect.SocketFactory = sf => new ProxySetting(ConfigWriter.currentConfig.rpcConfig.proxyHost, ConfigWriter.currentConfig.rpcConfig.proxyPort, ConfigWriter.currentConfig.rpcConfig.proxyUser, ConfigWriter.currentConfig.rpcConfig.proxyPass);
                        }
                        else
                        {
                            connect.SocketFactory = sf => new ProxySetting(ConfigWriter.currentConfig.rpcConfig.proxyHost, ConfigWriter.currentConfig.rpcConfig.proxyPort);
                        }
                    }

                    // If CreateConnection fails within the wait, Wait throws an
                    // AggregateException, which the catch below turns into a log line.
                    Task<IConnection> connectionTask = Task.Run(() => connect.CreateConnection());
                    if (connectionTask.Wait(TimeSpan.FromSeconds(5))) // Timeout after 5 seconds
                    {
                        connection = connectionTask.Result;
                        // A connection counts as open unless it is null or it is closed with a
                        // recorded reason.
                        if (connection == null || (!connection.IsOpen && connection.CloseReason != null))
                        {
                            status = false;
                        }
                        else
                        {
                            status = true;
                        }
                    }
                    else
                    {
                        status = false;
                        LogProbeResult($"RMQ connection to {RMQUrl} port {port} timed out after 5 seconds");
                    }
                }
                catch (Exception ex)
                {
                    status = false;
                    LogProbeResult($"RMQ connection to {RMQUrl} port {port} failed: {RmqStatusText.RootCause(ex)}");
                }
                finally
                {
                    if (connection != null)
                    {
                        // Each probe's connection is disposed right after its check, so only the
                        // counted result remains.
                        connection.Dispose();
                    }
                }
                if(status == true) { successRMQ += 1; }
            }

            return successRMQ;
        }

        // Logging must never break a probe loop.
        private static void LogProbeResult(string message)
        {
            try
            {
                // Only IOException and UnauthorizedAccessException are swallowed; any other
                // logging failure still propagates.
                Log.Write(message);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Creates and disposes its own HttpClient and blocks on the GET. A non-2xx response
        /// returns false, and any exception, including network or TLS errors wrapped by Result, is
        /// logged and returns false.
        /// </summary>
        public bool TestWeb(string url)
        {
            try {
                using var client = new HttpClient();
                var response = client.GetAsync(url).Result;

                if (!response.IsSuccessStatusCode) {
                    return false;
                }

                return true;
            } catch (Exception ex)
            {
                ControllerLog.WriteLog("TestWeb() Error : " + ex.ToString(), LogType.Info);
                return false;
            }
        }
        public bool TestWritePermissions(string path, string domain, string username, string password)
        {
            // An empty path returns false without logging or calling the native check.
            if (string.IsNullOrEmpty(path))
                return false;
            try
            {
                Log.Write("Testing write permissions for " + username + " in " + path);

                // The check runs with the given domain account's credentials; only the username
                // and path are written to the log.
                bool result = Library.Advapi32.TestWritePermissions(path, domain, username, password);

                Log.Write($"Write permissions set: {result}");
                return result;
            } catch (Exception e)
            {
                ControllerLog.WriteLog("Error in TestWritePermissions: " + e.Message, LogType.Info);
                return false;
            }
        }

        private void StatusButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ServiceInfo serviceInfo = SelectedService();
                if (serviceInfo == null)
                {
                    return;
                }


                // When both MySQL and LDAP are connected the button does nothing. Otherwise the
                // config for the selected service is reloaded, and MainWindow opens the
                // configuration with the MySQL error taking precedence over the LDAP error.
                if (serviceInfo.MySQLConnected && serviceInfo.LdapConnected)
                {
                    // Do nothing, everything is fine
                    return;
                }

                ServiceControl.serviceName = serviceInfo.Name;
                ConfigWriter.currentConfig = new Config();
                ConfigWriter.currentConfig.ReadConfig();

                var mainWindow = (Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow);

                // If not connected to MySQL then send to error page with mysql error
                if (!serviceInfo.MySQLConnected)
                {
                    // The error-page option sends the user straight to the matching error screen
                    // of the configuration flow.
                    mainWindow.ConfigureService(serviceInfo.Registered, ConfigureService.ErrorPageOptions.mySQLErrorMessage);
                }
                // If connected to MySQL, send to error page with LDAP error
                else if (!serviceInfo.LdapConnected)
                {
                    mainWindow.ConfigureService(serviceInfo.Registered, ConfigureService.ErrorPageOptions.ldapErrorMessage);
                }
                // Otherwise, send to main config menu
                else
                {
                    mainWindow.ConfigureService(serviceInfo.Registered);
                }
            }
            catch (Exception x)
            {
                // Failures here are only logged and no message is shown.
                ControllerLog.WriteLog("ServicePage.StatusButton_Click Ex:" + x.ToString(), LogType.Info);
            }
        }

        void ShowMessage(string message)
        {
            // An empty textMessage is what WhileClosingBlocked treats as "no message showing".
            textMessage.Text = message;
            closeMessage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Takes event-handler parameters and is also called directly with nulls from
        /// WhileClosingBlocked.
        /// </summary>
        void HideMessage(object sender, RoutedEventArgs e)
        {
            textMessage.Text = "";
            closeMessage.Visibility = Visibility.Hidden;
        }
 
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button is disabled during navigation; if GoToStartPage throws, the re-enable
                // lines are skipped and only a log entry is written.
                backButton.IsEnabled = false;
                backButton.Opacity = .5;
                (Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow).GoToStartPage();
                backButton.IsEnabled = true;
                backButton.Opacity = 1;

            }
            catch (Exception x)
            {
                ControllerLog.WriteLog("ServicePage.BackButton_Click() : " + x.ToString(), LogType.Info);
            }
        }
    }
}
