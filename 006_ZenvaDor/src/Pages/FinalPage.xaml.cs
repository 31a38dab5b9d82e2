/*
 * Final wizard page that applies the service account choice and restarts the service, then shows
 * either the page's own text or a failure notice. Prepare_Page forces a restart when the page
 * loads. Submit reuses an earlier success and otherwise retries. A one-slot semaphore makes
 * overlapping calls wait their turn, and lastRestartSucceeded carries the outcome between them.
 */
using ZenvaDor.Library;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for FinalPage.xaml
    /// </summary>
    public partial class FinalPage : CustomPage
    {
        private const string RestartFailedMessage = "Your configuration was saved, but the CyvoTro AD Connector service could not be restarted. This server may still be running with the previous settings. Please restart the service manually and check the setup log.";

        private bool lastRestartSucceeded;
        private readonly string successMessage;

        // Serializes restarts: only one request is ever in flight.
        private readonly SemaphoreSlim restartGate = new SemaphoreSlim(1, 1);

        public FinalPage()
        {
            InitializeComponent();
            // Keeps the XAML text so it can be shown again when a failed restart is followed by a
            // successful one.
            successMessage = finalText.Text;
            finalGrid.Focus();
        }

        /// <summary>
        /// Applies the account setting and restarts the service, recording the
        /// result for the user. <paramref name="force"/> restarts even if an
        /// earlier restart already succeeded.
        /// </summary>
        private async Task<bool> RestartAndReport(bool force)
        {
            await restartGate.WaitAsync();
            try
            {
                // Lets Submit skip a second restart after the load-time one succeeded.
                if (!force && lastRestartSucceeded)
                {
                    return true;
                }

                // The NTLM flag picks which account change runs; both run before the restart so
                // the restarted service uses the new account.
                if (ConfigWriter.currentConfig.dorrivioConfig.NTLM)
                {
                    LocalSecurity.RunServiceASSystemAccout();
                }
                else
                {
                    LocalSecurity.ChangeServiceAccount();
                }

                // If anything above throws, this assignment is skipped and the previous value
                // stays.
                lastRestartSucceeded = await ServiceControl.RestartService();

                finalText.Text = lastRestartSucceeded ? successMessage : RestartFailedMessage;

                return lastRestartSucceeded;
            }
            finally
            {
                // Released in finally so an exception cannot leave the gate held and block every
                // later call.
                restartGate.Release();
            }
        }

        public override async Task<bool> Submit()
        {
            if (await RestartAndReport(force: false))
            {
                return true;
            }

            error = RestartFailedMessage;
            return false;
        }

        /// <summary>
        /// An async void handler, so exceptions are logged here rather than left to escape. A throw
        /// before the restart result is stored leaves a false flag, and Submit then tries again.
        /// </summary>
        public async void Prepare_Page(object sender, RoutedEventArgs e)
        {
            try
            {
                await RestartAndReport(force: true);
            }
            catch (Exception ex)
            {
                Log.Write("FinalPage.Prepare_Page failed: " + ex);
            }
        }
    }
}
