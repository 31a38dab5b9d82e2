/*
 * Collects MySQL connection settings and optional admin credentials used to create a new database
 * user, prefilling them from ConfigWriter.currentConfig. Submit runs its checks in order (required
 * fields, localhost host, new-user password confirmation and admin fields, port parsing), writing
 * settings into the config as it goes; then, when SSH is not selected, it tests the connection and
 * initializes the database through MySQLConnector. The first failing step sets error, turns the
 * related boxes red and returns false, and ResetTextBoxes clears the red styles at the start of
 * each submit.
 */
using ZenvaDor.Library;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaDor {
    /// <summary>
    /// Interaction logic for MysqlPage.xaml
    /// </summary>
    public partial class MysqlPage : CustomPage {
        /// <summary>
        /// Boxes that must not be blank; the MySQL password box is checked on its own in
        /// IsMissingRequiredFields.
        /// </summary>
        List<TextBox> requiredMysqlTBs;
        public bool requiresSsh;

        public MysqlPage() {
            InitializeComponent();
            mysqlHostTB.Focus();

            requiredMysqlTBs = new List<TextBox> {
                mysqlHostTB, mysqlUserTB,
                mysqlPortTB, mysqlDbTB
            };
        }

        /// <summary>
        /// Fills every field from the config, substituting port 3306 when the stored port is 0 and
        /// the database name LaunchPad when none is stored. The SSH box is checked exactly when an
        /// SSH host is stored, and the admin fields are filled only when both admin user and
        /// password exist.
        /// </summary>
        private void Prepare_Page(object sender, RoutedEventArgs e) {

            DorrivioConfig config = ConfigWriter.currentConfig.dorrivioConfig;
            AdminConfig admin = ConfigWriter.currentConfig.adminConfig;

            mysqlHostTB.Text = config.dbHost;
            // The user name is set before the password because MysqlUserTB_TextChanged, when it
            // handles a change to this box, empties both password boxes; reversing the order would
            // wipe the loaded password.
            mysqlUserTB.Text = config.dbUser;
            mysqlPassTB.Password = config.dbPass;
            mysqlPortTB.Text = config.dbPort == 0 ? "3306" : config.dbPort.ToString();
            mysqlDbTB.Text = string.IsNullOrEmpty(config.dbName) ? "LaunchPad" : config.dbName;
            sshCheck.IsChecked = !string.IsNullOrEmpty(config.sshHost);

            if(!string.IsNullOrEmpty(admin.adminUser) && !string.IsNullOrEmpty(admin.adminPass)) {
                newUserCheck.IsChecked = true;
                adminUserTB.Text = admin.adminUser;
                adminPassTB.Password = admin.adminPass;
            }
        }

        /// <summary>
        /// Uses the confirm box's visibility as the toggle state: hidden means the new-user fields
        /// get shown; otherwise they are hidden, their contents cleared and the admin config
        /// replaced with a new AdminConfig, dropping admin credentials stored earlier.
        /// </summary>
        private void NewUserCheck_Checked(object sender, RoutedEventArgs e) {

            Visibility isVisible;

            if(newUserPassConfirmTB.Visibility == Visibility.Hidden) 
                isVisible = Visibility.Visible;
            else {
                ConfigWriter.currentConfig.adminConfig = new AdminConfig();

                newUserPassConfirmTB.Password = string.Empty;
                adminUserTB.Text = string.Empty;
                adminPassTB.Password = string.Empty;

                isVisible = Visibility.Hidden;
            }

            newUserPassConfirmLabel.Visibility = isVisible;
            newUserPassConfirmTB.Visibility = isVisible;

            adminUserLabel.Visibility = isVisible;
            adminUserTB.Visibility = isVisible;
            adminPassLabel.Visibility = isVisible;
            adminPassTB.Visibility = isVisible;
        }

        public override async Task<bool> Submit() {
            ResetTextBoxes();
            await Task.Delay(500);

            if(IsMissingRequiredFields()) {
                error = "Missing required fields";
                return false;
            }

            if(IsLocalhost()) {
                error = "Cannot use localhost as host.";
                return false;
            }

            // In new-user mode the MySQL user and password fields describe the account to be
            // created, so the confirmation is matched against mysqlPassTB, and the admin
            // credentials are required and stored before any connection test.
            if(newUserCheck.IsChecked == true) {
                if(!newUserPassConfirmTB.Password.Equals(mysqlPassTB.Password)) {
                    error = "Passwords do not match";
                    mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                    newUserPassConfirmTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                    return false;
                }
                else if(string.IsNullOrEmpty(adminUserTB.Text.Trim()) || string.IsNullOrEmpty(adminPassTB.Password)) {
                    error = "Missing required fields";
                    adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                    adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                    return false;
                }

                ConfigWriter.currentConfig.adminConfig.adminUser = adminUserTB.Text.Trim();
                ConfigWriter.currentConfig.adminConfig.adminPass = adminPassTB.Password;
            }

            //Set config in case connection test fails but user continues anyway.
            ConfigWriter.currentConfig.dorrivioConfig.dbHost = mysqlHostTB.Text.Trim();
            ConfigWriter.currentConfig.dorrivioConfig.dbUser = mysqlUserTB.Text.Trim();
            ConfigWriter.currentConfig.dorrivioConfig.dbPass = mysqlPassTB.Password;
            // The port must be a whole number that fits in an int, such as "3306" and not "33o6";
            // the required-field check only ensures the box is not blank.
            int dbPort;
            if(!int.TryParse(mysqlPortTB.Text.Trim(), out dbPort)) {
                error = "Invalid port";
                mysqlPortTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                return false;
            }
            ConfigWriter.currentConfig.dorrivioConfig.dbPort = dbPort;
            ConfigWriter.currentConfig.dorrivioConfig.dbName = mysqlDbTB.Text.Trim();

            // Only the non-SSH path clears the SSH settings and contacts the server here; with SSH
            // selected, Submit returns true once the fields above are stored.
            if(sshCheck.IsChecked != true) {
                ConfigWriter.currentConfig.dorrivioConfig.sshHost = string.Empty;
                ConfigWriter.currentConfig.dorrivioConfig.sshUser = string.Empty;
                ConfigWriter.currentConfig.dorrivioConfig.sshPass = string.Empty;
                ConfigWriter.currentConfig.dorrivioConfig.requiresSshKey = false;

                // Only the two exact messages below count as failures; any other result continues
                // to initialization.
                string mySQLResult = await ConfigWriter.TestMysqlConnection();

                if(mySQLResult.Equals("Username or password incorrect")) {
                    error = mySQLResult;

                    if(newUserCheck.IsChecked == true) {
                        adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                        adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                    }
                    else {
                        mysqlUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                        mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                    }

                    return false;
                }
                else if(mySQLResult.Equals("MySQL Connection failed")) {
                    error = mySQLResult;
                    mysqlHostTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                    mysqlPortTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];

                    return false;
                }

                // The else-if chain runs initialization as admin, then user creation, then
                // granting permissions, each on a thread-pool thread and each only after the
                // previous one returned true; the first false ends Submit with its own message.
                if(newUserCheck.IsChecked == true) {
                    if(!await Task.Run(() => {
                        return MySQLConnector.Initialize(true); //Admin can make new user
                    })) {
                        error = "Admin must have CREATE, SELECT, INSERT, UPDATE, and DELETE rights to the database.";
                        adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                        adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                        return false;
                    }

                    else if(!await Task.Run(() => {
                        return MySQLConnector.CreateUser();
                    })) {
                        error = "Failed to create new user.";
                        mysqlUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                        mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                        newUserPassConfirmTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                        adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                        adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                        return false;
                    }
                    else if(!await Task.Run(() => {
                        return MySQLConnector.GrantUserPermissions();
                    })) {
                        error = "Admin does not have ability to grant permissions.";
                        adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                        adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                        return false;
                    }
                }
                else {
                    // Without a new user, initialization runs with the entered MySQL user itself.
                    if(!await Task.Run(() => {
                        return MySQLConnector.Initialize(false);    //Otherwise normal connection
                    })) {
                        error = "User must have CREATE, SELECT, INSERT, UPDATE, and DELETE rights to the database.";
                        mysqlUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                        mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                        return false;
                    }
                }
            }
            // Reached when every applicable step succeeded, or directly after storing the fields
            // when SSH is selected.
            return true;
        }

        /// <summary>
        /// Sets every box, including the admin and confirm boxes, back to its normal style; text
        /// boxes and password boxes use different style keys.
        /// </summary>
        private void ResetTextBoxes() {
            mysqlHostTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            mysqlUserTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBox"];
            newUserPassConfirmTB.Style = (Style)Application.Current.Resources["RoundPassBox"];
            adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBox"];
            mysqlPortTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            mysqlDbTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
        }

        /// <summary>
        /// Marks every blank required box rather than stopping at the first; whitespace-only text
        /// counts as blank, while the password is checked untrimmed.
        /// </summary>
        private bool IsMissingRequiredFields() {
            bool isMissingField = false;

            foreach(TextBox tb in requiredMysqlTBs) {
                if(string.IsNullOrEmpty(tb.Text.Trim())) {
                    isMissingField = true;
                    tb.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                }
            }

            if(string.IsNullOrEmpty(mysqlPassTB.Password)) {
                isMissingField = true;
                mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
            }

            return isMissingField;
        }

        private bool IsLocalhost() {
            if(mysqlHostTB.Text.Trim().ToLower().Equals("localhost") || mysqlHostTB.Text.Trim().Equals("127.0.0.1")) {
                mysqlHostTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any edit to the user name empties both the password and its confirmation, so the
        /// password has to be re-entered for the new name.
        /// </summary>
        private void MysqlUserTB_TextChanged(object sender, TextChangedEventArgs e) {
            //clear passwords
            mysqlPassTB.Password = string.Empty;
            newUserPassConfirmTB.Password = string.Empty;
        }

        /// <summary>
        /// Select all text in Textbox or Passwordbox if the focus is coming from another element
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectAllOnFocus(object sender, RoutedEventArgs e) {
            if(sender is TextBox)
                ((TextBox)sender).SelectAll();

            if(sender is PasswordBox)
                ((PasswordBox)sender).SelectAll();
        }
    }
}
