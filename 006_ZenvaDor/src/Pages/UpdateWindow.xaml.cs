/*
 * Offers a list of versions to install, with the latest version first and labeled, and stores the
 * text of the choice in RequestedVersion when Update is clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : Window
    {
        public string RequestedVersion { get; set; }

        public UpdateWindow(List<string> versions, string latest)
        {
            //ensure main window is passed as owner
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.NoResize;
            Owner = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            InitializeComponent();

            // Example: versions "1.0" and "1.1" with latest "1.1" give "1.1 (latest)" followed by
            // "1.0"; the equality test below drops the repeated "1.1".
            if (!String.IsNullOrEmpty(latest))
                versionChooser.Items.Add(latest + " (latest)");

            foreach (string version in versions)
            {
                if (String.IsNullOrEmpty(latest) || !version.Equals(latest))
                    versionChooser.Items.Add(version);
            }
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            // The combo box text is taken as shown, so picking the first entry stores the version
            // with " (latest)" appended. Empty text leaves RequestedVersion null, and the window
            // still closes.
            if (!String.IsNullOrEmpty(versionChooser.Text))
                RequestedVersion = versionChooser.Text;

            this.Close();
        }

        private void VersionChooser_DropDownClosed(object sender, EventArgs e)
        {
            Keyboard.ClearFocus();
        }
    }
}
