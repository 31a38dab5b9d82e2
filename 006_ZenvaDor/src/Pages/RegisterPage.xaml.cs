/*
 * Handles registration of this install. Start makes sure the service is running, shows a pairing
 * code, waits for registration and returns a result code. Meanwhile the register link opens the
 * OAuth sign-in in the browser, asks for a building and registers with the token, pairing code and
 * building id. URLs, client id and pairing code all come from ConfigWriter.currentConfig.
 */
using ZenvaDor.Library;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for RegisterPage.xaml
    /// </summary>
    public partial class RegisterPage : CustomPage
    {
        public RegisterPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns 0 when registered with no further configs found, 1 when configs need an SSH key
        /// and 2 when they do not. It returns 3 when registration never completes or any step
        /// throws.
        /// </summary>
        public async Task<int> Start()
        {
            try
            {
                // A missing service is installed and started, while an existing one is restarted,
                // so it comes up fresh either way.
                if (!ServiceControl.CheckIfServiceInstalled())
                {
                    // Installing registers the service; it runs once started.
                    ServiceControl.InstallService();
                    ServiceControl.StartService(ServiceControl.serviceName);
                }
                else
                {
                    await ServiceControl.RestartService();
                }

                await ServiceControl.CheckIfServiceStarted();

                // The pairing code is requested only after the service is confirmed started.
                await GetPairingCodeBox();

                if (await ConfigWriter.WaitForRegister())
                {
                    if (ConfigWriter.CheckForConfigs())
                    {
                        if (ConfigWriter.currentConfig.dorrivioConfig.RequiresSshKey)
                        {
                            return 1; //DORRIVIO
                        }
                        else
                        {
                            return 2; //ATC
                        }
                    }
                    else
                    {
                        return 0; //SUCCESS
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Failed to RegisterPage.Start() : " + ex.ToString());
            }

            return 3; //UNREGISTERED
        }

        /// <summary>
        /// Tries up to ten times, one second apart, treating "Failed" as the no-code result.
        /// Success shows the code and enables copying. After ten failures the box stays empty and a
        /// modal explains the likely network cause.
        /// </summary>
        private async Task GetPairingCodeBox()
        {
            copyButton.IsEnabled = false;
            loadingImage.Visibility = Visibility.Visible;
            errorText.Visibility = Visibility.Hidden;
            errorText.Inlines.Clear();

            pairingCodeTB.Text = "";

            int attempt = 0;
            string code = "Failed";

            while (attempt < 10)
            {
                code = await ConfigWriter.GetPairingCode();

                if (!code.Equals("Failed"))
                {
                    break;
                }

                //Displays what attempt the user is on while trying to retrieve pairing code
                errorText.Inlines.Clear();
                // attempt is zero-based, so the first failure shows "Attempt 1 of 10".
                errorText.Inlines.Add(new Run($"Attempt {attempt + 1} of {10}..."));

                errorText.Visibility = Visibility.Visible;

                attempt++;
                // The delay also follows the tenth failure, so giving up takes about ten seconds
                // plus request time.
                await Task.Delay(1000);
            }

            loadingImage.Visibility = Visibility.Hidden;

            if (!code.Equals("Failed"))
            {
                pairingCodeTB.Text = code;
                copyButton.IsEnabled = true;

                pairingCodeTB.Foreground = System.Windows.Media.Brushes.Black;

                errorText.Visibility = Visibility.Hidden;
                errorText.Inlines.Clear();
            }
            else
            {
                pairingCodeTB.Text = "";

                errorText.Visibility = Visibility.Hidden;
                errorText.Inlines.Clear();

                // The dialog is built and shown on the UI dispatcher, and ShowDialog blocks until
                // the user closes it.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var innerTextBlock = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 400
                    };

                    innerTextBlock.Inlines.Add(new Run("Unable to retrieve pairing code. " +
                               "Generate a diagnostic report to confirm network settings. This is usually due to firewall configurations. " +
                               "We recommend making sure your network is configured properly as outlined in this "));
                    var hyperlink = new Hyperlink(new Run("help center article"))
                    {
                        NavigateUri = new Uri("https://help.vendor.example/s/article/ad-integration-requirements#firewall")
                    };
                    // Opens the link in the default browser through the shell and marks the event
                    // handled.
                    hyperlink.RequestNavigate += (s, e) =>
                    {
                        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                        e.Handled = true;
                    };

                    innerTextBlock.Inlines.Add(hyperlink);
                    innerTextBlock.Inlines.Add(new Run("."));
                    var errorDialog = new GenericInfoModalWindow("Pairing code error", innerTextBlock);

                    errorDialog.ShowDialog();
                });
            }
        }

        private void ErrorText_Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private async void RegisterLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The redirect points back at the service host carrying the pairing code. It is
                // URL-encoded because it sits as a query value inside the sign-in URL.
                string tmsUrl = $"{ConfigWriter.currentConfig.rpcConfig.tmsUrl}:{ConfigWriter.currentConfig.rpcConfig.tmsPort}";
                string clientId = ConfigWriter.currentConfig.oauthClientId;
                string redirect = $"{tmsUrl}/exchangeCode?pairingCode={ConfigWriter.currentConfig.rpcConfig.pairingCode}";

                redirect = System.Web.HttpUtility.UrlEncode(redirect);
                // An rpc url containing "prod" selects the production sign-in host; anything else
                // uses the beta host.
                string baseUrl = ConfigWriter.currentConfig.rpcConfig.url.Contains("prod") ?
                    "https://launchpad.vendor.example" : "https://betalaunchpad.vendor.example";
                
                Process.Start(new ProcessStartInfo($"{baseUrl}/oauth2/v2/auth?scope=profile&redirect_uri={redirect}&client_id={clientId}&response_type=code") { UseShellExecute = true });

                var buildings = await ConfigWriter.GetBuildings();
                var accessToken = await ConfigWriter.GetToken();
                // If the buildings or token are missing, or the list is empty, the error shows and
                // nothing is registered.
                if (buildings == null || buildings.Count == 0 || accessToken == null)
                {
                    errorText.Text = "A list of buildings could not be retrieved.";
                    errorText.Visibility = Visibility.Visible;
                    return;
                }

                BuildingWindow building = new BuildingWindow(buildings);
                building.ShowDialog();

                // "../buildings.json" combined with the config file path resolves to a sibling
                // file, so dir\rpc.json gives dir\buildings.json. It is deleted once a building is
                // chosen.
                Log.Write("cleaning up - Deleting:" + Path.GetFullPath(Path.Combine(ConfigWriter.currentConfig.rpcConfigFile, "../buildings.json")));
                File.Delete(Path.GetFullPath(Path.Combine(ConfigWriter.currentConfig.rpcConfigFile, "../buildings.json")));

                ConfigWriter.Register(accessToken, ConfigWriter.currentConfig.rpcConfig.pairingCode, building.SelectedBuildingId);
            }
            catch (Exception ex)
            {
                Log.Write("Failed to RegisterPage.RegisterLink_Click() : " + ex.ToString());
            }
        }

        private void CMC_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same "prod" test as the register link to choose which admin page opens.
            string targetUrl = ConfigWriter.currentConfig.rpcConfig.url.Contains("prod") ? 
                "https://launchpad.vendor.example/admin/#buildings" : "https://betalaunchpad.vendor.example/admin/#buildings";

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = targetUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.Write("Failed to RegisterPage.CMC_Click() : " + ex.ToString());
            }
        }


        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the displayed code; the button is enabled only after a code was retrieved.
            System.Windows.Clipboard.SetText(pairingCodeTB.Text);
        }
    }
}
