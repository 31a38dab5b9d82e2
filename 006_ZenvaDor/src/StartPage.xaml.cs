/*
 * Drives the start screen. On load it removes a leftover updater task, asks ElsaRix for the
 * service and configurator versions, shows an outdated configurator version in red, and reads the
 * proxy configs. The start button hands control to the main window's service page. The two update
 * handlers obtain a configurator build, either the latest one or a version chosen in an
 * UpdateWindow, then start the updater from the returned directory and rerun the version check.
 * Their branching rests on UpdateConfigurator's result: empty means failure, "up to date" means
 * nothing to install, and any other string is used as the update directory.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32.TaskScheduler;

namespace ZenvaDor
{
    /// <summary>
    /// Interaction logic for StartPage.xaml
    /// </summary>
    public partial class StartPage : Library.CustomPage
    {
        /// <summary>
        /// Built once from a hex color and shared by every instance; it marks the configurator
        /// version as out of date.
        /// </summary>
        public static SolidColorBrush RedBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#E11B1B");

        public StartPage()
        {
            // Removes the focus rectangle from the page itself; the start button gets keyboard
            // focus once InitializeComponent has created it.
            this.FocusVisualStyle = null;

            InitializeComponent();

            startButton.Focus();
        }

        /// <summary>
        /// Transitions to the service page.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled and dimmed only while GoToServicePage runs; it is restored as
            // soon as that call returns.
            startButton.IsEnabled = false;
            startButton.Opacity = 0.5;

            (Application.Current.Windows
                .Cast<Window>()
                .FirstOrDefault(window => window is MainWindow) as MainWindow).GoToServicePage();

            startButton.IsEnabled = true;
            startButton.Opacity = 1;
        }

        /// <summary>
        /// Checks if the config is up to date.
        /// </summary>
        private void StartPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The version check runs before the proxy configs are read, and both run again each
            // time Loaded fires.
            CheckForUpdates();
            Library.ConfigWriter.ReadProxyConfigs();
        }

        /// <summary>
        /// Compares the configurator version to the latest configurator version and displays it.
        /// </summary>
        private void CheckForUpdates()
        {
            // The leftover task is removed on every version check, including the ones that follow
            // an update.
            DeleteScheduledTasks();

            Library.ElsaRix.CheckForUpdate();
            serviceVersion.Text = Library.ElsaRix.version.dorrivio;
            serviceVersion.Foreground = System.Windows.Media.Brushes.Black;

            // When a newer configurator exists, the button grows from 70 to 150 to fit its longer
            // label.
            if (Library.ElsaRix.CheckForConfigUpdate())
            {
                installerVersion.Text = Library.ElsaRix.version.config + " (Out of date)";

                installerVersion.Foreground = RedBrush;
                startButton.Content = "Start without updating";
                startButton.Width = 150;
            }
            else
            {
                installerVersion.Text = Library.ElsaRix.version.config;
                installerVersion.Foreground = System.Windows.Media.Brushes.Black;
                startButton.Content = "Start";
                startButton.Width = 70;
            }
        }

        // If the app closed before the installer could delete tmp task this function will clean the task up.
        private static void DeleteScheduledTasks()
        {
            Task task = null;
            try
            {
                // Only the first task with this name is stopped and deleted; passing false keeps
                // DeleteTask from throwing when the task is not in the root folder.
                task = TaskService.Instance.AllTasks.FirstOrDefault(p => p.Name == "LaunchPad Setup Updater");
                if (task != null)
                {
                    task.Stop();
                    task.TaskService.RootFolder.DeleteTask("LaunchPad Setup Updater", false);
                }
            }
            catch (System.Exception excep)
            {
                // Errors are only logged, so the page still goes on to the version check.
                Library.Log.Write(excep.ToString());
            }
        }

        /// <summary>
        /// Updates the setup to the latest version.
        /// </summary>
        private void UpdateSetup(object sender, RoutedEventArgs e)
        {
            Library.Log.Write("Updating setup");

            // An empty result means failure, "up to date" means nothing newer exists, and any
            // other value is the directory handed to StartConfigUpdater.
            var updateDir = Library.ElsaRix.UpdateConfigurator();

            if (string.IsNullOrEmpty(updateDir))
            {
                Library.Log.Write("Failed to update to latest");
                MessageBox.Show("Failed to update to the latest version."
                    , "Update failed", MessageBoxButton.OK);
                return;
            }

            if (updateDir.Equals("up to date"))
            {
                MessageBox.Show("AD Connector is up to date."
                    , "Update", MessageBoxButton.OK);
                return;
            }

            // The updater starts first, then CheckForUpdates refreshes the version labels and
            // button text.
            Library.ElsaRix.StartConfigUpdater(updateDir);

            CheckForUpdates();
        }

        /// <summary>
        /// Updates the setup to a version chosen by the user.
        /// </summary>
        private void UpdateSetupToChosenVersion(object sender, RoutedEventArgs e)
        {
            // This list is passed to UpdateWindow empty.
            var linksList = new System.Collections.Generic.List<string>();

            // The latest version is looked up before the dialog opens so it can be shown there.
            var latest = Library.ElsaRix.GetLatestVersion(Library.ElsaRix.dorrivioConfigUrl, Library.ElsaRix.dorrivioConfigPrefix);
            var updateWindow = new Pages.UpdateWindow(linksList, latest);

            updateWindow.ShowDialog();

            // An empty or null RequestedVersion is treated as a cancel and is only logged.
            if (!string.IsNullOrEmpty(updateWindow.RequestedVersion))
            {
                string updateDir = string.Empty;


                // Any requested text containing "latest", such as "latest" or "2.0 (latest)", uses
                // the parameterless update; any other text is passed on as the version.
                if (updateWindow.RequestedVersion.Contains("latest"))
                {
                    updateDir = Library.ElsaRix.UpdateConfigurator();

                }
                else
                {
                    updateDir = Library.ElsaRix.UpdateConfigurator(updateWindow.RequestedVersion);
                }

                // Empty means the requested version could not be fetched, so the updater is not
                // started.
                if (string.IsNullOrEmpty(updateDir))
                {
                    Library.Log.Write("Failed to update to requested version.");
                    MessageBox.Show("Failed to update to the requested version. Please make sure it is a valid version and try again."
                        , "Update failed", MessageBoxButton.OK);
                    return;
                }

                if (updateDir.Equals("up to date"))
                {
                    MessageBox.Show("AD Connector is already on the requested version."
                        , "Update", MessageBoxButton.OK);
                    return;
                }

                // As with the latest-version path, the updater starts before the labels are
                // refreshed.
                Library.ElsaRix.StartConfigUpdater(updateDir);

                CheckForUpdates();
            }
            else
            {
                Library.Log.Write("Configurator update cancelled");
            }
        }
    }
}
