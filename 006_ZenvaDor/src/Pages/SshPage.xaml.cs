/*
 * Setup page that collects the SSH host, user, password and optional key file for the database
 * connection. Prepare_Page fills the fields from the current config. Submit clears earlier red
 * highlights, requires host and user, writes the values into the config, tests the MySQL
 * connection and turns the fields tied to a failure red. On a passing test it links the key and
 * prepares the database, also creating a user and granting rights when an admin user is
 * configured. Failures set the inherited error text and return false.
 */
using ADBusinessLogic.Configurations;
using DorrivioConfig = ADBusinessLogic.Configurations.DorrivioConfig;
using ZenvaDor.Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for SshPage.xaml
    /// </summary>
    public partial class SshPage : CustomPage
    {
        /// <summary>
        /// Only host and user are required; the password and key may be left empty.
        /// </summary>
        List<TextBox> requiredSshTBs;

        public SshPage()
        {
            InitializeComponent();
            requiredSshTBs = new List<TextBox>
                {
                    sshHostTB,
                    sshUserTB
                };
        }

        /// <summary>
        /// Prefills from the current config, and overwrites the key field only when key.txt exists
        /// in this service's folder.
        /// </summary>
        private void Prepare_Page(object sender, RoutedEventArgs e)
        {
            DorrivioConfig c = ConfigWriter.currentConfig.dorrivioConfig;
            sshHostTB.Text = c.SshHost;
            sshUserTB.Text = c.SshUser;
            sshPassTB.Password = c.SshPass;
            // Prefills the key field only when key.txt exists in this service's folder under
            // Program Files (x86)\CyvoTro ADConnector\services.
            var defaultKeyPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\CyvoTro ADConnector\services\" + ServiceControl.serviceName + @"\key.txt";
            if (File.Exists(defaultKeyPath))
                sshKeyTB.Text = defaultKeyPath;
        }

        private void SshBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            if (dialog.ShowDialog() == true)
            {
                var filePath = dialog.FileName;
                sshKeyTB.Text = filePath;
            }
        }
        /// <summary>
        /// Restores the normal styles so that red highlights from a previous attempt disappear
        /// before validating again.
        /// </summary>
        private void ResetTextBoxes()
        {

            sshHostTB.Style = (Style)System.Windows.Application.Current.Resources["RoundTextBox"];
            sshUserTB.Style = (Style)System.Windows.Application.Current.Resources["RoundTextBox"];
            sshPassTB.Style = (Style)System.Windows.Application.Current.Resources["RoundPassBox"];
            sshKeyTB.Style = (Style)System.Windows.Application.Current.Resources["RoundTextBox"];
        }

        public override async Task<bool> Submit()
        {
            try
            {
                ResetTextBoxes();
                await Task.Delay(500);
                if (IsMissingRequiredFields())
                {
                    error = "Missing required fields";
                    return false;
                }
                ConfigWriter.currentConfig.dorrivioConfig.SshHost = sshHostTB.Text.Trim();
                ConfigWriter.currentConfig.dorrivioConfig.SshUser = sshUserTB.Text.Trim();
                ConfigWriter.currentConfig.dorrivioConfig.SshPass = sshPassTB.Password;

                // The flag uses the untrimmed text, while the file check uses the trimmed path.
                // Text of only spaces therefore sets the flag, but no key is read.
                ConfigWriter.currentConfig.dorrivioConfig.RequiresSshKey = !string.IsNullOrEmpty(sshKeyTB.Text);
                // When the file is missing, sshKey keeps whatever value it already had.
                if (File.Exists(sshKeyTB.Text.Trim()))
                {
                    ConfigWriter.currentConfig.sshKey = File.ReadAllText(sshKeyTB.Text.Trim());
                }
                var resultMessage = await ConfigWriter.TestMysqlConnection();
                // The results are matched as exact strings. Any message not listed here counts as
                // a passed test, and the method continues.
                if (resultMessage.Equals("Username or password incorrect") || resultMessage.Equals("MySQL Connection failed"))
                {
                    error = resultMessage;
                    return false;
                }
                else if (resultMessage.Equals("SSH Connection failed."))
                {
                    error = resultMessage;
                    sshHostTB.Style = (Style)System.Windows.Application.Current.Resources["RoundTextBoxRed"];
                    sshUserTB.Style = (Style)System.Windows.Application.Current.Resources["RoundTextBoxRed"];
                    sshPassTB.Style = (Style)System.Windows.Application.Current.Resources["RoundPassBoxRed"];
                    if(!string.IsNullOrEmpty(sshKeyTB.Text))
                        sshKeyTB.Style = (Style)System.Windows.Application.Current.Resources["RoundTextBoxRed"];
                    return false;
                }
                else if (resultMessage.Equals("SSH Username or password incorrect")) {
                    error = resultMessage;
                    sshUserTB.Style = (Style)System.Windows.Application.Current.Resources["RoundTextBoxRed"];
                    sshPassTB.Style = (Style)System.Windows.Application.Current.Resources["RoundPassBoxRed"];
                    if (!string.IsNullOrEmpty(sshKeyTB.Text))
                        sshKeyTB.Style = (Style)System.Windows.Application.Current.Resources["RoundTextBoxRed"];
                    return false;
                }

                // Reached only after the test passed, and uses the key text as entered.
                ConfigWriter.CreateSymLink(sshKeyTB.Text);

                // With an admin user, initialize, create the user and grant permissions run in
                // that order on the thread pool, and each failure stops the remaining steps.
                // Without one, only Initialize(false) runs.
                if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.adminConfig.adminUser))
                {
                    var initialized = await Task.Run(() => MySQLConnector.Initialize(true));
                    if (!initialized)
                    {
                        error = "User must have CREATE, SELECT, INSERT, UPDATE, and DELETE rights to the database.";
                        return false;
                    }

                    var userCreated = await Task.Run(() => MySQLConnector.CreateUser());
                    if (!userCreated)
                    {
                        error = "Failed to create new user.";
                        return false;
                    }

                    var permissionsGranted = await Task.Run(() => MySQLConnector.GrantUserPermissions());
                    if (!permissionsGranted)
                    {
                        error = "Admin does not have ability to grant permissions.";
                        return false;
                    }
                }
                else
                {
                    var initialized = await Task.Run(() => MySQLConnector.Initialize(false));
                    if (!initialized)
                    {
                        error = "User must have CREATE, SELECT, INSERT, UPDATE, and DELETE rights to the database.";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logs. The error field is not set here, so it keeps any earlier value.
                Log.Write("SshPage.Submit : " + ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks every required box without stopping at the first empty one, so all empty boxes
        /// turn red together. Text of only spaces counts as filled.
        /// </summary>
        private bool IsMissingRequiredFields()
        {
            bool missingRequired = false;
            foreach (var tb in requiredSshTBs)
            {
                if (string.IsNullOrEmpty(tb.Text))
                {
                    missingRequired = true;
                    tb.Style = (Style)System.Windows.Application.Current.Resources["RoundTextBoxRed"];
                }
            }
            return missingRequired;
        }


    }
}
