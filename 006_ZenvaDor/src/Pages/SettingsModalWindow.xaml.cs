/*
 * Modal dialog that edits the SQL cache settings of one service. OK writes the values into the
 * config, saves it, applies the config files for the service, restarts the service and resets an
 * SQL lock. When re-caching is checked, it then finds a checked DC and caches every group. While
 * this work runs, the saving flag makes Window_Closing refuse every close, and the buttons are
 * disabled. RecacheOutcomeMessage turns the cache outcome into the text to show, with null meaning
 * nothing is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ZenvaDor.Library;
using System.Windows;
using RPCServer.Library;
using Log = ZenvaDor.Library.Log;
using ADBusinessLogic.Controllers;
using System.Threading.Tasks;
using ADBusinessLogic.Library;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for SettingsModalWindow.xaml
    /// </summary>
    public partial class SettingsModalWindow : Window
    {
        public int Threshold {  get; set; }
        public string RefreshTime { get; set; }
        public string Method { get; set; }
        public string[] GroupIds { get; }
        public bool UseSql { get; set; }
        public string DomainName { get; }
        public string ServiceName { get; }
        public string DC { get; set; }
        /// <summary>
        /// True from the start of OkBtn_Click until just before its Close calls. It must be cleared
        /// before Close, or Window_Closing cancels that close too.
        /// </summary>
        private bool saving = false;

        public SettingsModalWindow(int threshold, string refreshTime, string method, string[] groupIds, bool useSql, string domain, string serviceName)
        {
            Threshold = threshold;
            RefreshTime = refreshTime;
            Method = method;
            GroupIds = groupIds;
            UseSql = useSql;
            DomainName = domain;
            ServiceName = serviceName;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // The first open MainWindow becomes the owner, which CenterOwner uses for placement.
            Owner = System.Windows.Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            InitializeComponent();
        }

        /// <summary>
        /// DC takes the first checked DC of DomainName in the found list, or null when the
        /// domain is not found or has no checked DC.
        /// </summary>
        public async Task FindDC()
        {
            // Each call runs a full discovery and test of the DCs through a new DCPage.
            DCPage dCPage = new DCPage();
            await dCPage.FindAndTestDCs();
            var dom = dCPage.list.Where(dom => dom.Name == DomainName).FirstOrDefault();
            var dc = dom?.Domains.Where(dc => dc.Checked).FirstOrDefault();
            DC = dc?.Name;
        }

        private async void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // Set before the first await, so any close attempted during the restart or the
            // re-cache is cancelled.
            saving = true;
            OkBtn.IsEnabled = false;
            CancelBtn.IsEnabled = false;
            CloseBtn.IsEnabled = false;
            ReCacheCheckBox.IsEnabled = false;
            OverrideCheckBox.IsEnabled = false;

            RecacheStatus.Text = "Restarting the service...";
            RecacheStatus.Visibility = Visibility.Visible;

            try
            {
                Config config = ConfigWriter.GetConfigInfo();
                config.dorrivioConfig.SqlCacheTime = RefreshTime;
                // The three branches replace an existing getMembers entry, add it when missing, or
                // create the dictionary when Methods is null, so the key is always present
                // afterwards.
                if (config.dorrivioConfig.Methods != null && config.dorrivioConfig.Methods.ContainsKey("getMembers"))
                    config.dorrivioConfig.Methods["getMembers"] = Method;
                else if (config.dorrivioConfig.Methods != null && !config.dorrivioConfig.Methods.ContainsKey("getMembers"))
                    config.dorrivioConfig.Methods.Add("getMembers", Method);
                else
                    config.dorrivioConfig.Methods = new Dictionary<string, string> { { "getMembers", Method } };
                config.dorrivioConfig.SqlCacheThreshold = Threshold;
                config.dorrivioConfig.UseSqlCache = UseSql;
                // The config is written and applied to the service before the restart is awaited.
                config.WriteConfig();
                Configs.SetConfigFiles(ServiceName);

                // Read after the checkboxes were disabled, so the user cannot change the choice
                // once saving has started.
                bool recache = ReCacheCheckBox.IsChecked.Value;
                await ServiceControl.RestartService();
                DBConnector.ResetSQLLock("GroupSyncOnceADay", "SQL Cache UI", 5);

                if (recache)
                {
                    bool overrideThresholds = OverrideCheckBox.IsChecked.Value;
                    await FindDC();
                    var dc = DC;
                    var domainName = DomainName;
                    RecacheStatus.Text = "Re-caching all groups...";
                    // With no DC, no cache is attempted and the user is told why. Otherwise
                    // CacheGroupsInSQL runs on the thread pool with local copies of dc and
                    // domainName.
                    string message = dc == null
                        ? "Re-caching all groups did not run: no checked domain controller was found for " + domainName + "."
                        : RecacheOutcomeMessage(await Task.Run(() => CacheGroupsController.CacheGroupsInSQL(dc, domainName, overrideThresholds)));
                    // Null comes only from a Completed outcome, so a full success closes without a
                    // dialog.
                    if (message != null)
                    {
                        MessageBox.Show(message);
                    }
                }
                // Cleared immediately before Close, so Window_Closing lets this close through.
                saving = false;
                Close();
            }
            catch (Exception ex)
            {
                Log.Write("Unable to update Configs: " + ex.ToString());
                // Closing is allowed again. Nothing is rethrown: this handler is async void, so a
                // rethrow would reach the dispatcher and end the application.
                saving = false;
                MessageBox.Show("Unable to update Configs: " + ex.Message);
                Close();
            }

        }

        /// <summary>
        /// Maps Completed to null, and maps any outcome not listed to the generic message in the
        /// default branch.
        /// </summary>
        private static string RecacheOutcomeMessage(CacheGroupsController.GroupSyncOutcome outcome)
        {
            switch (outcome)
            {
                case CacheGroupsController.GroupSyncOutcome.Completed:
                    return null;
                case CacheGroupsController.GroupSyncOutcome.Partial:
                    return "Re-caching finished, but not every group was updated. " +
                        "Some groups may not have been found, been held back by the removal threshold, or failed to cache, " +
                        "or the building's group list could not be fetched. The details are in install_log.txt.";
                case CacheGroupsController.GroupSyncOutcome.SkippedUnfinishedCache:
                    return "Re-caching all groups did not run: a group cache started in the last 4 hours has not finished, for example one interrupted by the service restart. " +
                        "Try again later; the details are in install_log.txt.";
                default:
                    return "Re-caching all groups did not run or did not finish. The reason is in install_log.txt.";
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Blocks every way of closing the window while saving is true, including the title-bar
        /// close button and the Close calls.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (saving)
                e.Cancel = true;  // Cancels the window close.    
        }
        /// <summary>
        /// Shows and enables the override option only while re-caching is chosen, and sets the
        /// label to blue. The unchecked handler below hides and disables it again and turns the
        /// label grey.
        /// </summary>
        private void ReCacheCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            OverrideCheckBox.Visibility = Visibility.Visible;
            OverrideCheckBox.IsEnabled = true;
            RecacheLabel.Foreground = new System.Windows.Media.SolidColorBrush
                ((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#008AD7"));

        }
        private void ReCacheCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            OverrideCheckBox.Visibility= Visibility.Hidden;
            OverrideCheckBox.IsEnabled = false;
            RecacheLabel.Foreground = new System.Windows.Media.SolidColorBrush
                ((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#888888"));
        }
    }
}
