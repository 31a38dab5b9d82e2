/*
 * Lets the user enter a proxy host, port and optional credentials, tests them with a live
 * connection, and saves them as the shared proxy configuration on ConfigWriter. On load the form
 * is filled from any existing config. On submit the styles are reset and the required fields and
 * port are checked. Only a passing test replaces the config, writes it out and returns to the
 * service page.
 */
using ZenvaDor.Library;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for ProxyPage.xaml
    /// </summary>
    public partial class ProxyPage : CustomPage
    {
        public ProxyPage()
        {
            InitializeComponent();
        }                

        /// <summary>
        /// Shared focus handler for text and password boxes, so entering a field selects its whole
        /// contents for overwriting.
        /// </summary>
        private void SelectAllOnFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
            }
            if (sender is PasswordBox passwordBox)
            {
                passwordBox.SelectAll();
            }
        }

        /// <summary>
        /// Finds the open MainWindow among the application's windows and switches it back to the
        /// service page, discarding any edits.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            ((Application.Current.Windows.Cast<Window>()
                .FirstOrDefault(window => window is MainWindow)) as MainWindow).GoToServicePage();
        }

        private async void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                loadingConfigs.Visibility = Visibility.Visible;
                this.Opacity = 0.5;
                // Clears the red borders and error text left by an earlier submit before
                // validating again.
                ResetTextBoxes();

                //Allow for loading icon to display
                await Task.Delay(500);

                // Every early return below hides the spinner and restores opacity before leaving.
                if (IsMissingRequiredFields())
                {
                    errorMsg.Text = "Missing required fields";
                    errorMsg.Visibility = Visibility.Visible;
                    loadingConfigs.Visibility = Visibility.Hidden;
                    this.Opacity = 1.0;
                    return;
                }

                int portValue;
                try
                {
                    // Convert.ToInt32 throws on non-numeric text, on an empty string after
                    // trimming (a port of only spaces) and on values outside the int range, so all
                    // of these land in the catch. Negative values such as "-1" parse and go on to
                    // the connection test.
                    portValue = Convert.ToInt32(proxyPortTB.Text.Trim());
                }
                catch
                {
                    proxyPortTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                    errorMsg.Text = "Invalid input.";
                    errorMsg.Visibility = Visibility.Visible;
                    loadingConfigs.Visibility = Visibility.Hidden;
                    this.Opacity = 1.0;
                    return;
                }

                // The values are copied into locals on the UI thread because the test runs on a
                // worker thread, which cannot read WPF controls. The password is used as typed,
                // without trimming.
                string host = proxyHostTB.Text.Trim();
                string user = proxyUserTB.Text.Trim();
                string pass = proxyPassTB.Password;

                var isValidSettings = await Task.Run(() => ConfigWriter.TestProxySettings(host, portValue, user, pass, false));
                
                if (isValidSettings)
                {
                    // A fresh config object replaces any earlier one, so no old setting survives a
                    // save.
                    ConfigWriter.buildingProxyConfig = new ADBusinessLogic.Configurations.BuildingProxyConfig();
                    ConfigWriter.buildingProxyConfig.proxyHost = host;
                    ConfigWriter.buildingProxyConfig.proxyPort = portValue;

                    // Credentials are stored only when a user name was entered; with no user, the
                    // password is ignored.
                    if (!string.IsNullOrEmpty(user))
                    {
                        ConfigWriter.buildingProxyConfig.proxyUser = user;
                        ConfigWriter.buildingProxyConfig.proxyPass = pass;

                    }

                    ConfigWriter.WriteProxyConfigs();

                    ((Application.Current.Windows.Cast<Window>()
                        .FirstOrDefault(window => window is MainWindow)) as MainWindow).GoToServicePage();
                }
                else
                {
                    // A failed test keeps the entered values on the page for correction.
                    errorMsg.Text = "Could not connect using the settings provided.";
                    errorMsg.Visibility = Visibility.Visible;
                }
                loadingConfigs.Visibility = Visibility.Hidden;
                this.Opacity = 1.0;
            }
            catch (Exception ex)
            {
                Log.Write("Failed to ProxyPage.SubmitButton_Click() : " + ex.ToString());
            }
        }


        /// <summary>
        /// Reset all text boxes to default color to clear red boarders for submitting again without changing screen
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
        /// Only host and port are required. The untrimmed text is checked, so a field of spaces is
        /// not flagged here; a port like that fails conversion instead.
        /// </summary>
        private bool IsMissingRequiredFields()
        {
            bool isMissingField = false;

            if (string.IsNullOrEmpty(proxyHostTB.Text))
            {
                proxyHostTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                isMissingField = true;
            }
            if (string.IsNullOrEmpty(proxyPortTB.Text))
            {
                proxyPortTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                isMissingField = true;
            }

            return isMissingField;
        }

        private void ProxyPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (ConfigWriter.buildingProxyConfig != null)
            {
                proxyHostTB.Text = ConfigWriter.buildingProxyConfig.proxyHost;
                proxyPortTB.Text = ConfigWriter.buildingProxyConfig.proxyPort.ToString();
                proxyUserTB.Text = ConfigWriter.buildingProxyConfig.proxyUser;
                proxyPassTB.Password = ConfigWriter.buildingProxyConfig.proxyPass;
            }
        }
    }
}
