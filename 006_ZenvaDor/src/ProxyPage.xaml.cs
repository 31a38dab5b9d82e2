/*
 * Collects proxy host, port, user and password, validates them, tests the connection off the UI
 * thread, and on success stores them in the shared ConfigWriter.buildingProxyConfig and writes
 * them out before returning to the service page. The Loaded handler prefills the fields from that
 * same shared object, so a saved proxy reappears when the page is shown again. Submit first resets
 * the field styles, then marks missing or unparsable fields red, and every early exit restores the
 * overlay and opacity.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ZenvaDor
{
    /// <summary>
    /// Interaction logic for ProxyPage.xaml
    /// </summary>
    public partial class ProxyPage : Library.CustomPage
    {
        public ProxyPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One focus handler serves both control types: each null-conditional cast calls SelectAll
        /// only on the control that matches.
        /// </summary>
        private void SelectAllOnFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
            (sender as PasswordBox)?.SelectAll();
        }

        /// <summary>
        /// Finds the open MainWindow among the application's windows and navigates back without
        /// saving anything.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window is MainWindow) as MainWindow).GoToServicePage();
        }

        private async void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            // The overlay and dimming are set back on every exit path below.
            loadingConfigs.Visibility = Visibility.Visible;
            Opacity = .5;

            ResetTextBoxes();
            // Waiting here means the overlay stays up for at least 500 ms, even when validation
            // fails at once.
            await Task.Delay(500);
            if (IsMissingRequiredFields())
            {
                errorMsg.Text = "Missing required fields";
                errorMsg.Visibility = Visibility.Visible;
                loadingConfigs.Visibility = Visibility.Hidden;
                Opacity = 1;
                return;
            }

            int proxyPort = 0;
            try
            {
                // Text that is not a number or is outside the int range, such as "80a" or
                // "99999999999", throws and lands in the catch. A value such as "70000" parses and
                // goes on to the connection test.
                proxyPort = Convert.ToInt32(proxyPortTB.Text.Trim());
            }
            catch
            {
                proxyPortTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                errorMsg.Text = "Invalid input.";
                errorMsg.Visibility = Visibility.Visible;
                loadingConfigs.Visibility = Visibility.Hidden;
                Opacity = 1;
                return;
            }

            string proxyHost = proxyHostTB.Text.Trim();
            string proxyUser = proxyUserTB.Text.Trim();
            string proxyPass = proxyPassTB.Password;

            // The test runs on a thread-pool thread so the window keeps responding. The await
            // resumes on the UI thread, so the controls can be updated afterward.
            bool worked = await Task.Run(() => {
                return Library.ConfigWriter.TestProxySettings(proxyHost, proxyPort, proxyUser, proxyPass, false);
            });

            if (worked)
            {
                // A fresh object replaces any earlier one, so credentials saved before are dropped
                // when the user field is now empty.
                Library.ConfigWriter.buildingProxyConfig = new Library.BuildingProxyConfig();
                Library.ConfigWriter.buildingProxyConfig.proxyHost = proxyHost;
                Library.ConfigWriter.buildingProxyConfig.proxyPort = proxyPort;
                // Credentials are kept only when a user name is given, and a password on its own
                // is not stored.
                if (!String.IsNullOrEmpty(proxyUser))
                {
                    Library.ConfigWriter.buildingProxyConfig.proxyUser = proxyUser;
                    Library.ConfigWriter.buildingProxyConfig.proxyPass = proxyPass;
                }
                Library.ConfigWriter.WriteProxyConfigs();

                (Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window is MainWindow) as MainWindow).GoToServicePage();
            }
            else
            {
                errorMsg.Text = "Could not connect using the settings provided.";
                errorMsg.Visibility = Visibility.Visible;
            }
            // Runs after both the success path and the failure path.
            loadingConfigs.Visibility = Visibility.Hidden;
            Opacity = 1;
        }

        /// <summary>
        /// Must run before IsMissingRequiredFields, which sets red styles that this call would
        /// otherwise overwrite.
        /// </summary>
        private void ResetTextBoxes()
        {
            proxyHostTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            proxyPortTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            proxyUserTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            proxyPassTB.Style = (Style)Application.Current.Resources["RoundPassBox"];
            errorMsg.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Only host and port are required. Both checks run, so both fields can turn red at once.
        /// </summary>
        private bool IsMissingRequiredFields()
        {
            bool missing = false;
            if (String.IsNullOrEmpty(proxyHostTB.Text))
            {
                proxyHostTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                missing = true;
            }
            if (String.IsNullOrEmpty(proxyPortTB.Text))
            {
                proxyPortTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                missing = true;
            }
            return missing;
        }

        private void ProxyPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (Library.ConfigWriter.buildingProxyConfig != null)
            {
                proxyHostTB.Text = Library.ConfigWriter.buildingProxyConfig.proxyHost;
                // The stored int port is shown as text, and Submit parses it back.
                proxyPortTB.Text = Library.ConfigWriter.buildingProxyConfig.proxyPort.ToString();
                proxyUserTB.Text = Library.ConfigWriter.buildingProxyConfig.proxyUser;
                proxyPassTB.Password = Library.ConfigWriter.buildingProxyConfig.proxyPass;
            }
        }
    }
}
