/*
 * Collects the SSH host, user, password and an optional key file used to reach the database. When
 * the page is prepared it fills the boxes from the shared ConfigWriter.currentConfig. Submit runs
 * a fixed sequence: reset styles, check required fields, store the values, load the key file, test
 * the connection, create the key link, then initialize the database. When an admin user is
 * configured, Submit also creates a user and grants it permissions. Each failure sets the error
 * string, marks the boxes tied to it in red where they are on this page, and returns false, so no
 * later step runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Renci.SshNet;

namespace ZenvaDor
{
    /// <summary>
    /// Interaction logic for ssh page.
    /// </summary>
    public partial class SshPage : Library.CustomPage
    {
        /// <summary>
        /// Password and key path are not in this list, so an empty one never makes
        /// IsMissingRequiredFields report a missing field.
        /// </summary>
        private System.Collections.Generic.List<TextBox> requiredSshTBs;

        /// <summary>
        /// Constructor
        /// </summary>
        public SshPage()
        {
            InitializeComponent();

            // Built after InitializeComponent because that call creates the text boxes; before it
            // they would be null.
            requiredSshTBs = new System.Collections.Generic.List<TextBox>
            {
                sshHostTB,
                sshUserTB,
            };
        }

        /// <summary>
        /// Sets the strings to the values stored in the config
        /// </summary>
        private void Prepare_Page(object sender, RoutedEventArgs e)
        {
            // Values come from the shared config object, so anything stored by an earlier Submit
            // shows up again whenever this handler runs.
            Library.DorrivioConfig config = Library.ConfigWriter.currentConfig.dorrivioConfig;

            sshHostTB.Text = config.sshHost;
            sshUserTB.Text = config.sshUser;
            sshPassTB.Password = config.sshPass;

            // The key box is only filled when a key file already exists in the service's folder
            // under Program Files (x86); otherwise it keeps its current text.
            var keyPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\ClassLink ADConnector\services\" + Library.ServiceControl.serviceName + @"\key.txt";
            if (System.IO.File.Exists(keyPath))
            {
                sshKeyTB.Text = keyPath;
            }
        }

        /// <summary>
        /// Opens a file dialog and puts the chosen file path in the key text box.
        /// </summary>
        private void SshBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var browser = new Microsoft.Win32.OpenFileDialog();
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as a cancel and leaves the box unchanged.
            if (browser.ShowDialog() == true)
            {
                string selectedFile = browser.FileName;
                sshKeyTB.Text = selectedFile;
            }
        }

        /// <summary>
        /// Resets the style of all text boxes and password boxes.
        /// </summary>
        private void ResetTextBoxes()
        {
            sshHostTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            sshUserTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            sshPassTB.Style = (Style)Application.Current.Resources["RoundPassBox"];
            sshKeyTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
        }

        /// <summary>
        /// Checks user input, saves it to memory and attempts making a database connection.
        /// </summary>
        /// <returns><c>true</c>, if user input is usable; otherwise <c>false</c>.</returns>
        public async override System.Threading.Tasks.Task<bool> Submit()
        {
            // Clears red marks from the previous attempt before any check below can set them
            // again.
            ResetTextBoxes();
            // The await yields the UI thread for half a second, so the reset styles can be shown
            // before any new red marking.
            await System.Threading.Tasks.Task.Delay(500);

            //Make sure no fields are missing data
            if (IsMissingRequiredFields())
            {
                // The empty boxes were already marked red by IsMissingRequiredFields, and nothing
                // has been written to the config at this point.
                error = "Missing required fields";
                return false;
            }

            //Store values from page in model
            Library.ConfigWriter.currentConfig.dorrivioConfig.sshHost = sshHostTB.Text.Trim();
            // Host and user are trimmed, while the password is stored exactly as typed.
            Library.ConfigWriter.currentConfig.dorrivioConfig.sshUser = sshUserTB.Text.Trim();
            Library.ConfigWriter.currentConfig.dorrivioConfig.sshPass = sshPassTB.Password;
            // This uses the raw text, so a box holding only spaces sets requiresSshKey even though
            // the trimmed path below names no file and no key is read.
            Library.ConfigWriter.currentConfig.dorrivioConfig.requiresSshKey = !string.IsNullOrEmpty(sshKeyTB.Text);

            // When the trimmed path names no existing file, currentConfig.sshKey is left as it
            // was.
            if (System.IO.File.Exists(sshKeyTB.Text.Trim()))
            {
                //Read key file
                Library.ConfigWriter.currentConfig.sshKey = System.IO.File.ReadAllText(sshKeyTB.Text.Trim());
            }

            // The outcome comes back as a string; the exact texts compared below decide which
            // boxes turn red, and any string not matched lets the submission continue.
            var errString = await Library.ConfigWriter.TestMysqlConnection();

            // Database credential or connection failures set the error but mark no box on this
            // page.
            if (errString.Equals("Username or password incorrect") || errString.Equals("MySQL Connection failed"))
            {
                error = errString;
                return false;
            }
            // A failed SSH connection marks host, user and password, and marks the key box only
            // when a key path was entered.
            if (errString.Equals("SSH Connection failed."))
            {
                error = errString;
                sshHostTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                sshUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                sshPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                if (!string.IsNullOrEmpty(sshKeyTB.Text))
                    sshKeyTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];

                return false;
            }
            // Rejected SSH credentials mark user, password and, if entered, the key box, but not
            // the host.
            if (errString.Equals("SSH Username or password incorrect"))
            {
                error = errString;
                sshUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                sshPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                if (!string.IsNullOrEmpty(sshKeyTB.Text))
                    sshKeyTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                return false;
            }

            // Reached only after the connection test returned none of the failure texts above.
            Library.ConfigWriter.CreateSymLink(sshKeyTB.Text);

            // With an admin user set, Initialize(true), CreateUser and GrantUserPermissions run in
            // that order, and each one stops the submit if it fails; without an admin user only
            // Initialize(false) runs.
            if (!string.IsNullOrEmpty(Library.ConfigWriter.currentConfig.adminConfig.adminUser))
            {
                // Each database call runs through Task.Run, so the blocking work stays off the UI
                // thread while the page awaits it.
                if (!await Task.Run(() => Library.MySQLConnector.Initialize(true)))
                {
                    error = "User must have CREATE, SELECT, INSERT, UPDATE, and DELETE rights to the database.";
                    return false;
                }

                if (!await Task.Run(() => Library.MySQLConnector.CreateUser()))
                {
                    error = "Failed to create new user.";
                    return false;
                }

                if (!await Task.Run(() => Library.MySQLConnector.GrantUserPermissions()))
                {
                    error = "Admin does not have ability to grant permissions.";
                    return false;
                }
            }
            else
            {
                if (!await Task.Run(() => Library.MySQLConnector.Initialize(false)))
                {
                    error = "User must have CREATE, SELECT, INSERT, UPDATE, and DELETE rights to the database.";
                    return false;
                }
            }

            // Reached only after every check and database step above has succeeded.
            return true;
        }

        /// <summary>
        /// Checks required text boxes.
        /// </summary>
        /// <returns><c>false</c> if all required Text Boxes are filled; <c>true</c> otherwise.</returns>
        private bool IsMissingRequiredFields()
        {
            // The loop does not stop at the first empty box, so every missing required field is
            // marked red at once.
            var missing = false;

            foreach (var tb in requiredSshTBs)
            {
                // IsNullOrEmpty lets a box holding only spaces count as filled, although Submit
                // then stores the trimmed, empty value.
                if (string.IsNullOrEmpty(tb.Text))
                {
                    missing = true;
                    tb.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                }
            }

            return missing;
        }
    }
}
