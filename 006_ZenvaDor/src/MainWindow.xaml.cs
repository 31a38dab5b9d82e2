using System.Windows;
namespace ZenvaDor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        Controls.ConfigControl configControl;

        /// <summary>
        /// Constructor
        /// </summary>
        public MainWindow()
        {
            //This is placed here because if the app is run before the MySQL installer finishes it will not recognize the new install and DB connection will fail.
            var installProcesses = System.Diagnostics.Process.GetProcessesByName("MySQLInstaller");
            // Only the first running MySQL installer is waited on, and the wait has no timeout, so
            // the window does not appear until that installer exits.
            if (installProcesses.Length > 0)
            {
                installProcesses[0].WaitForExit();
            }

            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            InitializeComponent();
        }

        public void GoToServicePage()
        {
            mainControl.GoToServicePage();
        }

        public void GoToProxyPage()
        {
            mainControl.GoToProxyPage();
        }

        public void GoToStartPage()
        {
            mainControl.viewFrame.Navigate(mainControl.startPage);
        }

        public void GoToCachePage(Pages.CachePage cachePage)
        {
            mainControl.viewFrame.Navigate(cachePage);
        }

        /// <summary>
        /// Shows the configurator control for adding a brand new service.
        /// </summary>
        public void AddNewService()
        {
            configControl = new Controls.ConfigControl();
            configControl.HorizontalAlignment = HorizontalAlignment.Stretch;
            configControl.VerticalAlignment = VerticalAlignment.Stretch;
            this.Content = configControl;

            // The wrapper is pointed at the new control each time, so it always refers to the most
            // recently shown configurator.
            ConfigControlWrapper.cc = configControl;
        }

        /// <summary>
        /// Opens the setup to edit an existing service.
        /// </summary>
        /// <param name="registered">Whether or not the config will be creating a new service or doing an update.</param>
        public void ConfigureService(bool registered)
        {
            configControl = new Controls.ConfigControl(registered);
            configControl.HorizontalAlignment = HorizontalAlignment.Stretch;
            configControl.VerticalAlignment = VerticalAlignment.Stretch;
            this.Content = configControl;

            ConfigControlWrapper.cc = configControl;
        }

        /// <summary>
        /// Opens the setup to edit an existing service and starts the setup at the specified page.
        /// </summary>
        /// <param name="registered">Whether or not the config will be creating a new service or doing an update.</param>
        /// <param name="startAt">The index of the page to start at.</param>
        public void ConfigureService(bool registered, int startAt)
        {
            configControl = new Controls.ConfigControl(registered);
            configControl.HorizontalAlignment = HorizontalAlignment.Stretch;
            configControl.VerticalAlignment = VerticalAlignment.Stretch;
            this.Content = configControl;

            ConfigControlWrapper.cc = configControl;

            // Jumping to a page applies only to a registered service; a new one always starts at
            // the first page.
            if (registered)
            {
                configControl.SkipToPage(startAt);
            }
        }

        /// <summary>
        /// Changes the page to the main control.
        /// </summary>
        public void Return()
        {
            // The main control is kept alive while a configurator is shown, so returning reuses it
            // and reloads the service info to reflect changes.
            this.Content = mainControl;
            mainControl.servicePage.LoadServiceInfo();
        }
    }

    /// <summary>
    /// The page ConfigureService(registered, startAt) opens at when a service's check failed:
    /// ConfigControl.SkipToPage takes 0 to the MySQL page and 1 to the LDAP page.
    /// </summary>
    public static class ConfigureService
    {
        public static class ErrorPageOptions
        {
            public const int mySQLErrorMessage = 0;
            public const int ldapErrorMessage = 1;
        }
    }
}
