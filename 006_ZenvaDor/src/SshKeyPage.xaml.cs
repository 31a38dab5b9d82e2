/*
 * Takes the path of an SSH key file and stores its contents in the shared configuration. The key
 * is accepted only when a MySQL test connection then succeeds, after which CreateSymLink is called
 * with the key path. The browse button only fills in the path box.
 */
using ZenvaDor.Library;
using Microsoft.Win32;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace ZenvaDor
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

        /// <summary>
        /// Returns false without changing configuration when the path does not exist. The key text
        /// is stored before the test, so a failed connection still leaves it in
        /// ConfigWriter.currentConfig.
        /// </summary>
        public override async Task<bool> Submit()
        {
            // Trimming removes surrounding spaces, so a pasted path with stray whitespace still
            // passes the existence check.
            string fileString = sshKeyTB.Text.Trim();
            string fileContents;

            if (!File.Exists(fileString))
            {
                MessageBox.Show("SSH Key Path not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            fileContents = File.ReadAllText(fileString);
            ConfigWriter.currentConfig.sshKey = fileContents;

            if ((await MySQLConnector.TestConnection(false, false)).Equals("connection successful"))
            {
                ConfigWriter.CreateSymLink(fileString);
                return true;
            }
            else
            {
                MessageBox.Show("Could not make database connection.","Connection Failed",MessageBoxButton.OK,MessageBoxImage.Asterisk);
                return false;
            }
        }

        private void SshBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            if (openFileDialog.ShowDialog() == true)
            {
                // Only the chosen path goes into the box; Submit reads the file later.
                var fileContents = openFileDialog.FileName;
                sshKeyTB.Text = fileContents;
            }
        }
    }
}
