/*
 * Setup page that reads an SSH key from a file path, stores its text in the current config and
 * tests the database connection. On success it links the key file and returns true. On any failure
 * it shows a message and returns false.
 */
using ZenvaDor.Library;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for SshKeyPage.xaml
    /// </summary>
    public partial class SshKeyPage : CustomPage
    {
        public SshKeyPage()
        {
            InitializeComponent();
            sshKeyTB.Focus();
        }

        public override async Task<bool> Submit()
        {
            try
            {
                var sshKeyPath = sshKeyTB.Text.Trim();
                if (!File.Exists(sshKeyPath))
                {
                    MessageBox.Show("SSH Key Path not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
                // The key text stays in the config even when the following test fails.
                ConfigWriter.currentConfig.sshKey = File.ReadAllText(sshKeyPath);
                var result = await MySQLConnector.TestConnection(false, false);
                // Only the exact string "connection successful" counts as success; every other
                // result fails the page.
                if (result.Equals("connection successful"))
                {
                    ConfigWriter.CreateSymLink(sshKeyPath);
                    return true;
                }  
                else
                {
                    MessageBox.Show("Could not make database connection.", "Connection Failed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Write("SshKeyPage.Submit : " + ex.ToString());
                MessageBox.Show(ex.Message + Environment.NewLine + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// The chosen path is only placed in the text box; the file is read in Submit.
        /// </summary>
        private void SshBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            if (dialog.ShowDialog() == true)
            {
                sshKeyTB.Text = dialog.FileName;
            }
        }

    }
}
