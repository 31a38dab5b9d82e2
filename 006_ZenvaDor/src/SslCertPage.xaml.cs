/*
 * Gates the wizard's shared Next button on an agreement checkbox for the message-queue
 * certificate. Checking it copies the certificate's hash and expiry into the RPC config and saves
 * the config at once. Unchecking clears both and saves again. Loading the page re-syncs the button
 * with the checkbox.
 */
using ZenvaDor.Library;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace ZenvaDor
{
    /// <summary>
    /// Interaction logic for SslCertPage.xaml
    /// </summary>
    public partial class SslCertPage : CustomPage
    {
        public bool skip = false;
        public SslCertPage() 
        {
            InitializeComponent();
        }

        /// <summary>
        /// Does no work and always returns true; the checkbox handlers gate progress by toggling
        /// Next.
        /// </summary>
        public override async Task<bool> Submit()
        {


            return true;
        }

        private void AgreeCheck_Checked(object sender, RoutedEventArgs e)
        {
            ConfigWriter.currentConfig.rpcConfig.certHash = ConfigWriter.mqCert.GetCertHashString();
            ConfigWriter.currentConfig.rpcConfig.certExpireDate = ConfigWriter.mqCert.GetExpirationDateString();
            ConfigWriter.currentConfig.WriteConfig();
            ConfigControlWrapper.cc.nextButton.IsEnabled = true;
        }

        private void AgreeCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            // Setting null removes the recorded acceptance from the saved config.
            ConfigWriter.currentConfig.rpcConfig.certHash = null;
            ConfigWriter.currentConfig.rpcConfig.certExpireDate = null;
            ConfigWriter.currentConfig.WriteConfig();
            ConfigControlWrapper.cc.nextButton.IsEnabled = false;
        }

        private void SslCertPage_Loaded(object sender, RoutedEventArgs e)
        {
            //If it's already been agreed to, and we get here again, just reactivate the next button.
            if (!agreeCheck.IsChecked.GetValueOrDefault())
            {
                ConfigControlWrapper.cc.nextButton.IsEnabled = false;

                return;
            }
            ConfigControlWrapper.cc.nextButton.IsEnabled = true;
        }
    }
}
