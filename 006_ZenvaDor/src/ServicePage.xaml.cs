/*
 * Lists the Windows services whose names match subfolders of a fixed services folder under Program
 * Files (x86), and shows them in a grid. Each row's MySQL, LDAP and RabbitMQ connectivity becomes
 * a colour and a tooltip, and the page starts, stops, updates, re-versions, configures and removes
 * the selected service. LoadServiceInfo refreshes the page: it collects the folder names, looks
 * each one up through WMI, builds a ServiceInfo per match, then refills the grid on the UI thread.
 * Each action handler dims and locks the grid, runs its work on a background task, then calls
 * LoadServiceInfo, which unlocks the page again. Many steps set the static
 * ServiceControl.serviceName and ConfigWriter.currentConfig for the chosen service before further
 * calls, so these shared values change with each action.
 */
using ZenvaDor.Library;
using ZenvaDor.Pages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaDor
{
    /// <summary>
    /// One grid row: a service's identity, status and version plus four connectivity flags. Callers
    /// set the flags, then call SetStatusTooltip and SetStatusColor to derive the display fields.
    /// </summary>
    public class ServiceInfo
    {
        public int ProcessId { get; set; }
        public string Status { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool Registered { get; set; }
        public string RegisteredString { get; set; }
        public string Domain { get; set; }
        public string Version { get; set; }
        public bool MySQLConnected { get; set; }
        public bool LdapConnected { get; set; }
        public bool Rmq443Connected { get; set; }
        public bool Rmq5671Connected { get; set; }
        public string StatusTooltip { get; set; }
        public string StatusColor { get; set; }
        public Visibility TooltipVisible { get; set; }
        /// <summary>
        /// DisplayName gets " (Beta)" unless url equals one fixed host name, and " (Staging)" when
        /// isStaging is set. Both rebuild from name, so when both apply only " (Staging)" remains.
        /// Registered is also stored as the Yes/No text shown in the grid.
        /// </summary>
        public ServiceInfo(int processId, string status, string name, bool registered, string domain, string version, string url, bool isStaging)
        {
            ProcessId = processId;
            Status = status;
            Name = name;
            DisplayName = name;
            Registered = registered;
            Domain = domain;
            RegisteredString = registered ? "Yes" : "No";
            Version = version;
            if(!url.Equals("tms-mq-prod.cyvotro.io"))
            {
                DisplayName = name + " (Beta)";
            }
            if(isStaging)
            {
                DisplayName = name + " (Staging)";
            }
        }

        /// <summary>
        /// Adds one line for each failed check, in a fixed order, then trims the trailing newline.
        /// With all four checks passing the tooltip is empty. Example: LDAP and port 5671 failing
        /// gives exactly two lines.
        /// </summary>
        public void SetStatusTooltip()
        {
            string tooltipString = string.Empty;
            if(!MySQLConnected)
            {
                tooltipString += "MySQL connection failed.\n";
            }
            if (!LdapConnected)
            {
                tooltipString += "LDAP connection failed.\n";
            }
            if (!Rmq443Connected)
            {
                tooltipString += "RMQ connection failed on port 443\n";
            }
            if(!Rmq5671Connected)
            {
                tooltipString += "RMQ connection failed on port 5671\n";
            }

            StatusTooltip = tooltipString.Trim();
        }

        public void SetStatusColor()
        {
            // Red when MySQL or LDAP failed, or when neither RabbitMQ port connected. Example:
            // MySQL and LDAP fine, 443 down and 5671 up skips this branch and lands on orange
            // below.
            if(!MySQLConnected || !LdapConnected || (!Rmq443Connected && !Rmq5671Connected))
            {
                StatusColor = "#da3939"; //red
                TooltipVisible = Visibility.Visible;
                return;
            }

            // Reached only with MySQL, LDAP and at least one port up, so this branch means exactly
            // one RabbitMQ port failed.
            if(!Rmq443Connected || !Rmq5671Connected)
            {
                StatusColor = "#E5840C"; //orange
                TooltipVisible = Visibility.Visible;
                return;
            }

            // All four checks passed, so the status icon's tooltip is hidden.
            StatusColor = "#03a52d"; //green
            TooltipVisible = Visibility.Hidden;
        }
    }
    public partial class ServicePage : CustomPage
    {
        /// <summary>
        /// Root folder whose immediate subfolder names are taken as the service names to look up.
        /// </summary>
        private string servicePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\ClassLink ADConnector\services";
        /// <summary>
        /// Filled by GetServiceNames and read by GetServices; LoadServiceInfo runs the two one
        /// after the other on background tasks.
        /// </summary>
        private List<string> serviceNames = new List<string>();
        /// <summary>
        /// Rows built by GetServices. LoadServiceInfo copies them into the grid, and
        /// ChooseVersion_Click reads their versions.
        /// </summary>
        private List<ServiceInfo> serviceInfoList = new List<ServiceInfo>();

        public ServicePage()
        {
            InitializeComponent();
            // Starts the first refresh without waiting. LoadServiceInfo is async void, so the
            // constructor returns while the lookup is still running.
            LoadServiceInfo();
        }

        /// <summary>
        /// Gets names of services to check
        /// </summary>
        public void GetServiceNames()
        {
            serviceNames.Clear();

            // A missing folder is created and the name list is left empty, so the grid shows no
            // services.
            if (!Directory.Exists(servicePath))
            {
                Directory.CreateDirectory(servicePath);
                return;
            }

            var dirInfo = new DirectoryInfo(servicePath);
            // Only folder names are used; files in the root folder are ignored.
            foreach (var dir in dirInfo.GetDirectories())
            {
                serviceNames.Add(dir.Name);
            }
        }

        /// <summary>
        /// Gets running status of services
        /// </summary>
        public void GetServices()
        {
            serviceInfoList.Clear();
            foreach (var serviceName in serviceNames)
            {
                try
                {
                    // WQL string literals need backslash and double quote escaped. Backslashes are
                    // doubled first so that the backslashes added for quotes are not doubled
                    // again. Example: the name a"b is sent as a\"b.
                    using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name = \"" + serviceName.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""))
                    {
                        foreach (var item in searcher.Get())
                        {
                            ManagementObject service = (ManagementObject)item;
                            // Convert.ToInt32 turns a null ProcessId into 0, and WMI reports 0 for
                            // a service that is not running.
                            var processId = Convert.ToInt32(service["ProcessId"]);
                            var nameString = service["Name"].ToString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(nameString))
                            {
                                // GetStatus takes no argument, so the static name is set
                                // immediately before it; this order must be kept.
                                ServiceControl.serviceName = nameString;
                                var status = ServiceControl.GetStatus().ToString();

                                // Configuration is read again for every matched service and
                                // supplies the row's registration, domain, version and host.
                                Config config = ConfigWriter.GetConfigInfo();
                                // Each test passes only on an exact success string; the MySQL and
                                // LDAP strings differ in capitalisation. Result blocks this
                                // background thread until the MySQL test completes.
                                bool mySQLConnected = MySQLConnector.TestConnection(false, false).Result.Equals("connection successful") ? true : false;
                                bool ldapConnected = LdapConnector.TestLdap().Equals("Connection successful") ? true : false;
                                // Each port test can take up to five seconds when the host does
                                // not answer; see TestRmq.
                                bool rmq443Connected = TestRmq(443) ? true : false;
                                bool rmq5671Connected = TestRmq(5671) ? true : false;

                                bool isStaging = false;

                                // Registered is true when the configured user GUID is non-empty.
                                ServiceInfo addInfo = new ServiceInfo(processId, status, nameString, !string.IsNullOrEmpty(config.rpcConfig.userGuid), config.dorrivioConfig.ldapDomain, config.dorrivioConfig.dorrivioVersion, config.rpcConfig.url, isStaging)
                                {
                                    MySQLConnected = mySQLConnected,
                                    LdapConnected = ldapConnected,
                                    Rmq443Connected = rmq443Connected,
                                    Rmq5671Connected = rmq5671Connected
                                };

                                // Both derive their values from the four flags set in the
                                // initializer, so they must run after it.
                                addInfo.SetStatusTooltip();
                                addInfo.SetStatusColor();

                                serviceInfoList.Add(addInfo);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure is logged and the loop continues with the next name.
                    Log.Write(e.ToString());
                }

            }
        }

        /// <summary>
        /// Refreshes the page: dims and locks the grid, shows the loading panel, gathers names and
        /// services off the UI thread, then refills the grid and unlocks it. Action handlers call
        /// it as their last step, which undoes their own locking.
        /// </summary>
        public async void LoadServiceInfo()
        {
            mainGrid.Opacity = 0.5;
            mainGrid.IsEnabled = false;
            loadingWindow.Visibility = Visibility.Visible;

            ConfigWriter.CheckForOverride();

            // The two tasks are awaited in turn because GetServices iterates the list that
            // GetServiceNames fills.
            await Task.Run(() => GetServiceNames());
            await Task.Run(() => GetServices());

            // After the awaits the code is back on the UI thread, which WPF requires before the
            // grid's Items can be changed.
            serviceGrid.Items.Clear();
            foreach (var serviceInfo in serviceInfoList)
            {
                serviceGrid.Items.Add(serviceInfo);
            }

            mainGrid.Opacity = 1;
            mainGrid.IsEnabled = true;
            loadingWindow.Visibility = Visibility.Hidden;
        }

        //warns user about old source files if needed
        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            // Answering No still goes on to add the service with the current source files.
            if(ElsaRix.CheckForUpdate())
            {
                if (MessageBox.Show("The source files for the service are outdated. Would you like to download the latest version before updating?", "New version available", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    ElsaRix.UpdateSourceFiles();
                }
            }
            (Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow).AddNewService();
        }

        //Starts a service if its stopped, and stops the service if its running
        private async void StartStop_Click(object sender, RoutedEventArgs e)
        {
            // Only the grid is locked here. LoadServiceInfo at the end unlocks it and shows the
            // status after the start or stop.
            mainGrid.Opacity = 0.5;
            mainGrid.IsEnabled = false;
            loadingWindow.Visibility = Visibility.Visible;

            await Task.Run(() => StartOrStopSelectedService());
            LoadServiceInfo();
        }

        //updates a service, and updates the files, if needed
        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            // Same prompt as Add_Click; declining continues the update with the current source
            // files.
            if (ElsaRix.CheckForUpdate())
            {
                if (MessageBox.Show("The source files for the service are outdated. Would you like to download the latest version before updating?", "New version available", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    ElsaRix.UpdateSourceFiles();
                }
            }

            // The loading panel is not shown here; LoadServiceInfo shows it when the refresh
            // begins.
            mainGrid.Opacity = 0.5;
            mainGrid.IsEnabled = false;

            await Task.Run(() => UpdateService());
            LoadServiceInfo();
        }

        //gives user option to downgrade, or upgrade to a specific version
        private async void ChooseVersion_Click(object sender, RoutedEventArgs e)
        {
            // Only the first selected cell counts, and its row item is the ServiceInfo to change.
            // With no selection nothing happens.
            var cellInfo = serviceGrid.SelectedCells;

            if (cellInfo.Count < 1)
                return;

            var selectedItem = (ServiceInfo)cellInfo[0].Item;

            Console.WriteLine(selectedItem.DisplayName);

            //get distinct list of all installed versions
            List<string> installedVersions = serviceInfoList.Select(serviceInfo => serviceInfo.Version).Distinct().ToList();

            //get latest version
            string latestVersion = ElsaRix.GetLatestVersion(ElsaRix.dorrivioUrl, ElsaRix.dorrivioPrefix);

            // The dialog gets each distinct version across all listed services plus the latest
            // available one, and returns the user's choice in RequestedVersion. An empty value
            // means the user cancelled.
            UpdateWindow window = new UpdateWindow(installedVersions,latestVersion);
            window.ShowDialog();

            if (!string.IsNullOrEmpty(window.RequestedVersion))
            {
                mainGrid.Opacity = 0.5;
                mainGrid.IsEnabled = false;
                loadingWindow.Visibility = Visibility.Visible;

                // Passing the chosen version makes UpdateServiceProcess take its explicit-version
                // path.
                await Task.Run(() => UpdateServiceProcess(selectedItem, window.RequestedVersion));
                LoadServiceInfo();
            }
            else
            {
                Log.Write("Update cancelled");
            }  
        }

        //warns user about old source files if needed, and calls update for all.
        private async void Update_All_Click(object sender, RoutedEventArgs e)
        {
            // Same source-file prompt as Add_Click; declining still updates every service with the
            // current files.
            if (ElsaRix.CheckForUpdate())
            {
                if (MessageBox.Show("The source files for the service are outdated. Would you like to download the latest version before updating?", "New version available", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    ElsaRix.UpdateSourceFiles();
                }
            }

            mainGrid.Opacity = 0.5;
            mainGrid.IsEnabled = false;
            loadingWindow.Visibility = Visibility.Visible;

            // Every row currently in the grid is updated, one after another.
            await Task.Run(() => UpdateAllServices());
            LoadServiceInfo();
        }

        //deletes a service along with all its components.
        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Exceptions rethrown by RemoveService come back through the await and are shown
            // together with their stack trace.
            try
            {
                mainGrid.Opacity = 0.5;
                mainGrid.IsEnabled = false;
                loadingWindow.Visibility = Visibility.Visible;

                await Task.Run(() => RemoveService());
                LoadServiceInfo();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }
        }

        //redirects to configuration page for certain service
        private void Configure_Click(object sender, RoutedEventArgs e)
        {
            // The selected service name and a freshly read Config are put into the shared static
            // state before MainWindow.ConfigureService is called with the row's registration flag.
            var cellInfo = serviceGrid.SelectedCells;

            if (cellInfo.Count < 1)
                return;

            var selectedItem = (ServiceInfo)cellInfo[0].Item;

            ServiceControl.serviceName = selectedItem.Name;
            Config config = new Config();
            ConfigWriter.currentConfig = config;
            config.ReadConfig();

            (Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow).ConfigureService(selectedItem.Registered);
        }

        //handles Update_Click functionality for a single service
        private void UpdateService()
        {
            // Runs on a background task started by Update_Click. A null version selects the update
            // call that takes no explicit version.
            var cellInfo = serviceGrid.SelectedCells;

            if (cellInfo.Count < 1)
                return;

            var selectedItem = (ServiceInfo)cellInfo[0].Item;
            UpdateServiceProcess(selectedItem, null);
        }

        //handles Update_All_Click functionality
        private void UpdateAllServices()
        {
            // Updates follow grid order; an empty grid returns at once.
            var services = serviceGrid.Items;

            if (services.Count < 1)
                return;

            foreach (ServiceInfo selectedItem in services)
            {
                UpdateServiceProcess(selectedItem, null);
            }
        }

        /// <summary>
        /// Stops the service and the restarter, updates the files, and starts the service again.
        /// StartService runs whether or not the update succeeded. A null or empty version uses the
        /// plain update; otherwise the named version is requested.
        /// </summary>
        private async void UpdateServiceProcess(ServiceInfo info, string version)
        {
            try
            {
                //Stop the service if it's running
                ServiceControl.serviceName = info.Name;
                ServiceControl.StopService(info.Name, info.ProcessId);
                ServiceControl.StopRestarter();

                if (string.IsNullOrEmpty(version))
                {
                    // Failure messages go through the Dispatcher because this method runs off the
                    // UI thread.
                    if (!ElsaRix.UpdateService(info.Name))
                        await Dispatcher.InvokeAsync(() =>
                        {
                            return MessageBox.Show(info.Name + " failed to update.", "Update failed", MessageBoxButton.OK);
                        });
                }
                else
                {
                    if (!ElsaRix.UpdateService(info.Name, version))
                        await Dispatcher.InvokeAsync(() =>
                        {
                            return MessageBox.Show(info.Name + " failed to update to the requested version. Please make sure it is a valid version and try again.", "Update failed", MessageBoxButton.OK);
                        });
                }

                ServiceControl.StartService(info.Name);

            }
            catch (Exception e)
            {
                // Any exception, including one from stopping or starting, is written only to the
                // console; the user sees no message.
                Console.WriteLine(e.ToString());
            }

        }

        //handles Remove_Click functionality
        private void RemoveService()
        {
            try
            {
                // Only the first selected row is removed; with no selection the method returns
                // without asking.
                var cellInfo = serviceGrid.SelectedCells;

                if (cellInfo.Count < 1)
                    return;

                var selectedItem = (ServiceInfo)cellInfo[0].Item;

                // All removal steps run inside a blocking Dispatcher.Invoke on the UI thread. This
                // lets the confirmation box be owned by the main window, and the background task
                // waits until removal ends.
                Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                (Action)delegate ()
                {
                    // Answering No leaves the service untouched.
                    if (MessageBox.Show(Application.Current.MainWindow, "Are you sure you want to Delete " + selectedItem.Name + "??", "Delete service", MessageBoxButton.YesNo) == MessageBoxResult.No)
                        return;

                    ServiceControl.serviceName = selectedItem.Name;
                    Config config = new Config();
                    ConfigWriter.currentConfig = config;
                    config.ReadConfig();

                    // Order matters: the service is stopped, then deactivated. If Deactivate
                    // returns false, all later steps are skipped and the service stays installed
                    // with its scheduled tasks and files.
                    ServiceControl.StopService(selectedItem.Name, selectedItem.ProcessId);

                    //Deactivate service
                    if (!ConfigWriter.Deactivate())
                        return;

                    //uninstall service
                    ServiceControl.UninstallService();

                    ServiceControl.DeleteScheduledTasks();

                    //Remove service files
                    ServiceControl.DeleteServiceFiles();
                });

            }
            catch (Exception e)
            {
                // Rethrown so the await in Remove_Click receives the exception and displays it.
                throw e;
            }
        }

        //handles StartStop_Click functionality
        private void StartOrStopSelectedService()
        {
            var cellInfo = serviceGrid.SelectedCells;

            if (cellInfo.Count < 1)
                return;

            var selectedItem = (ServiceInfo)cellInfo[0].Item;

            // Only the exact status text Stopped starts the service; any other status, such as
            // Running, stops it.
            if (selectedItem.Status.Equals("Stopped"))
            {
                ServiceControl.StartService(selectedItem.Name);
            }
            else
            {
                ServiceControl.StopService(selectedItem.Name, selectedItem.ProcessId);
            }
        }

        //--------------------
        //Bottom Buttons
        //--------------------
        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole process at once with exit code 0.
            Environment.Exit(0);
        }

        private void ProxyButton_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow).GoToProxyPage();
        }

        /// <summary>
        /// Opens a TLS 1.2 RabbitMQ connection to the configured host on the given port, optionally
        /// through a proxy, and reports whether it opened within five seconds. Any exception counts
        /// as a failure. The host and credentials come from ConfigWriter.currentConfig, not from
        /// the row being built.
        /// </summary>
        public bool TestRmq(int port)
        {
            Console.WriteLine($"Attempting connection to RMQ on {ConfigWriter.currentConfig.rpcConfig.url} port {port}");
            bool result = false;

            RabbitMQ.Client.IConnection connection = null;
            try
            {
                var connect = new RabbitMQ.Client.ConnectionFactory();

                connect.HostName = ConfigWriter.currentConfig.rpcConfig.url;
                connect.UserName = ConfigWriter.currentConfig.rpcConfig.defaultUser;
                connect.Password = ConfigWriter.currentConfig.rpcConfig.defaultPass;
                connect.Port = port;
                connect.VirtualHost = "unsecured_vhost";
                connect.RequestedConnectionTimeout = 60000;
                // The server certificate is accepted only when validation reported no policy
                // errors, checked against the configured host as ServerName.
                connect.Ssl = new RabbitMQ.Client.SslOption
                {
                    CertificateValidationCallback = (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors certificateValidatacionErrors) => certificateValidatacionErrors == SslPolicyErrors.None,
                    ServerName = ConfigWriter.currentConfig.rpcConfig.url,
                    Version = SslProtocols.Tls12,
                    Enabled = true
                };

                // With a proxy host set, sockets come from ProxySetting; proxy credentials are
                // passed only when a proxy user is configured.
                if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.proxyHost))
                {
                    if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.proxyUser))
                    {
                        connect.SocketFactory = delegate (System.Net.Sockets.AddressFamily sf)
                        {
                            return new ProxySetting(ConfigWriter.currentConfig.rpcConfig.proxyHost, ConfigWriter.currentConfig.rpcConfig.proxyPort, ConfigWriter.currentConfig.rpcConfig.proxyUser, ConfigWriter.currentConfig.rpcConfig.proxyPass);
                        };
                    }
                    else
                    {
                        connect.SocketFactory = delegate (System.Net.Sockets.AddressFamily sf)
                        {
                            return new ProxySetting(ConfigWriter.currentConfig.rpcConfig.proxyHost, ConfigWriter.currentConfig.rpcConfig.proxyPort);
                        };
                    }
                }


                var connectTask = Task.Run(() => connect.CreateConnection());
                // The wait caps the test at five seconds, well below the 60-second requested
                // timeout. On a timeout the result is false while the connect task keeps running
                // in the background.
                if (connectTask.Wait(5000))
                {
                    connection = connectTask.Result;
                    if ((connection != null && connection.IsOpen) || connection.CloseReason == null)
                        result = true;
                    else
                        result = false;
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                // The connection is opened only to test reachability, so it is disposed on every
                // path.
                if (connection != null)
                    connection.Dispose();
            }

            return result;
        }

        //Redirects to configure page to fix specified issues with MySQL or LDAP
        private void StatusButton_Click(object sender, RoutedEventArgs e)
        {
            // Only MySQL and LDAP failures lead anywhere; a row whose only failures are RabbitMQ
            // ports does nothing.
            var cellInfo = serviceGrid.SelectedCells;

            if (cellInfo.Count < 1)
                return;

            var selectedItem = (ServiceInfo)cellInfo[0].Item;

            if(selectedItem.MySQLConnected && selectedItem.LdapConnected)
                return;

            ServiceControl.serviceName = selectedItem.Name;
            Config config = new Config();
            ConfigWriter.currentConfig = config;
            config.ReadConfig();

            var mainWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow;
            // A MySQL failure takes precedence over an LDAP failure: ConfigureService gets 0 for
            // MySQL and 1 for LDAP.
            if(!selectedItem.MySQLConnected)
            {
                mainWindow.ConfigureService(selectedItem.Registered, 0);
            }
            else if(!selectedItem.LdapConnected)
            {
                mainWindow.ConfigureService(selectedItem.Registered, 1);
            }
            else
            {
                mainWindow.ConfigureService(selectedItem.Registered);
            }
        }
    }
}
