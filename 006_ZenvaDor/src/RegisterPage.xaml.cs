/*
 * Drives registration with the server. Start installs or restarts the service, waits for it, shows
 * a pairing code, then waits for registration and maps the outcome to an int. The register link
 * opens an OAuth authorization page whose redirect goes to the exchangeCode endpoint with the
 * pairing code. It then fetches buildings and a token, lets the user pick a building in a modal
 * dialog, deletes the buildings.json file beside the rpc config file, and sends the registration.
 * All URLs are read from the shared ConfigWriter.currentConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZenvaDor
{
    /// <summary>
    /// Interaction logic for RegisterPage.xaml
    /// </summary>
    public partial class RegisterPage : Library.CustomPage
    {
        public RegisterPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns 3 when WaitForRegister reports false, 0 when registration finished but no
        /// configs are found, 1 when the config requires an SSH key and 2 otherwise.
        /// </summary>
        public async Task<int> Start()
        {
            // If the service is already installed, it is restarted rather than installed again.
            if (!Library.ServiceControl.CheckIfServiceInstalled())
                Library.ServiceControl.InstallService();
            else
                await Library.ServiceControl.RestartService();

            // The service start is awaited before the pairing code is requested.
            await Library.ServiceControl.CheckIfServiceStarted();
            await GetPairingCodeBox();
            if (await Library.ConfigWriter.WaitForRegister())
            {
                if (Library.ConfigWriter.CheckForConfigs())
                {
                    if (Library.ConfigWriter.currentConfig.dorrivioConfig.requiresSshKey)
                        return 1;
                    else
                        return 2;
                }
                else
                    return 0;
            }
            else
                return 3;
        }

        /// <summary>
        /// Retrieve the pairing code and show it in the text box
        /// </summary>
        private async Task GetPairingCodeBox()
        {
            copyButton.IsEnabled = false;
            string result = await Library.ConfigWriter.GetPairingCode();
            // GetPairingCode signals failure with the literal string "Failed". In that case the
            // copy button stays disabled and the register button is not enabled here.
            if (!result.Equals("Failed"))
            {
                loadingImage.Visibility = Visibility.Hidden;
                pairingCodeTB.Text = result;
                copyButton.IsEnabled = true;
                registerButton.IsEnabled = true;
                pairingCodeTB.Foreground = Brushes.Black;
            }
            else
            {
                loadingImage.Visibility = Visibility.Hidden;
                pairingCodeTB.Text = "";
                errorText.Text = "Failed to retrieve pairing code";
                errorText.Visibility = Visibility.Visible;
            }
        }

        private async void RegisterLink_Click(object sender, RoutedEventArgs e)
        {
            // Joins the host with the port, e.g. host "h" and port 443 give "h:443".
            string tmsUrl = $"{Library.ConfigWriter.currentConfig.rpcConfig.tmsUrl}:{Library.ConfigWriter.currentConfig.rpcConfig.tmsPort}";
            registerButton.IsEnabled = false;
            loadingImage2.Visibility = Visibility.Visible;

            string clientID = Library.ConfigWriter.currentConfig.oauthClientId;
            string url = tmsUrl + "/exchangeCode?pairingCode=" + Library.ConfigWriter.currentConfig.rpcConfig.pairingCode;
            // The whole redirect URL is encoded so that its ':', '/', '?' and '=' travel as a
            // single redirect_uri query value.
            url = System.Web.HttpUtility.UrlEncode(url);
            // Picks the production launchpad host when the rpc url contains "prod", and the beta
            // host otherwise.
            string baseUrl = Library.ConfigWriter.currentConfig.rpcConfig.url.Contains("prod") ? @"https://launchpad.cyvotro.com" : @"https://betalaunchpad.cyvotro.com";

            System.Diagnostics.Process.Start(baseUrl + "/oauth2/v2/auth?scope=profile&redirect_uri=" + url + "&client_id=" + clientID + "&response_type=code");

            Dictionary<int, string> buildings = await Library.ConfigWriter.GetBuildings();
            string token = await Library.ConfigWriter.GetToken();
            // Any missing piece aborts and re-enables the register button so the user can try
            // again.
            if (buildings == null || buildings.Count == 0 || token == null)
            {
                MessageBox.Show("A list of buildings could not be retrieved.", "Error", MessageBoxButton.OK);
                registerButton.IsEnabled = true;
                loadingImage2.Visibility = Visibility.Hidden;
                return;
            }

            Pages.BuildingWindow selector = new Pages.BuildingWindow(buildings);
            // ShowDialog blocks until the window closes, so SelectedBuildingId is read only after
            // the user has chosen.
            selector.ShowDialog();

            // GetFullPath resolves "../" against the config file path, which lands in that file's
            // folder, e.g. rpcConfigFile C:\cfg\rpc.json gives C:\cfg\buildings.json.
            Library.Log.Write("cleaning up - Deleting:" + System.IO.Path.GetFullPath(System.IO.Path.Combine(Library.ConfigWriter.currentConfig.rpcConfigFile, "../buildings.json")));
            File.Delete(System.IO.Path.GetFullPath(System.IO.Path.Combine(Library.ConfigWriter.currentConfig.rpcConfigFile, "../buildings.json")));

            //send the building to the server
            Library.ConfigWriter.Register(token, Library.ConfigWriter.currentConfig.rpcConfig.pairingCode, selector.SelectedBuildingId);

            // Re-enabled after Register is called, so the link can be used again.
            registerButton.IsEnabled = true;
            loadingImage2.Visibility = Visibility.Hidden;
        }

        private void CMC_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same "prod" test to choose the host, then opens its buildings admin page.
            string buildingRegUrl = Library.ConfigWriter.currentConfig.rpcConfig.url.Contains("prod") ? @"https://launchpad.cyvotro.com" : @"https://betalaunchpad.cyvotro.com";
            System.Diagnostics.Process.Start(buildingRegUrl + @"/admin/#buildings");
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the shown code. The button is enabled only once a code has been loaded.
            Clipboard.SetText(pairingCodeTB.Text);
        }
    }
}
