/*
 * Collects MySQL connection settings, plus optional admin credentials used to create the database
 * user, into ConfigWriter.currentConfig and checks them. Prepare_Page fills the form from the
 * saved configuration with defaults, and NewUserCheck_Checked shows or hides the admin fields.
 * Submit validates the form and stores it. When SSH is not selected, it tests the connection. It
 * then either initializes with the given user or, in new-user mode, runs three steps in order:
 * initializes as admin, creates the user and grants its permissions. Each failure sets the
 * inherited error text, turns the responsible boxes red and returns false.
 */
using ADBusinessLogic.Configurations;
using AdminConfig = ADBusinessLogic.Configurations.AdminConfig;
using DorrivioConfig = ADBusinessLogic.Configurations.DorrivioConfig;
using ZenvaDor.Library;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for MysqlPage.xaml
    /// </summary>
    public partial class MysqlPage : CustomPage
    {
        /// <summary>
        /// Text boxes that must be non-blank; the password box is checked separately by
        /// IsMissingRequiredFields.
        /// </summary>
        private List<TextBox> requiredMysqlTBs;
        public bool requiresSsh = false;
        public MysqlPage()
        {
            InitializeComponent();
            mysqlHostTB.Focus();
            requiredMysqlTBs = new List<TextBox>
            {
                mysqlHostTB, mysqlUserTB, mysqlPortTB, mysqlDbTB
            };
        }

        private void Prepare_Page(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both objects come from the shared configuration, so the form shows whatever was
                // stored earlier, including by a previous Submit.
                DorrivioConfig dorrivio = ConfigWriter.currentConfig.dorrivioConfig;
                AdminConfig admin = ConfigWriter.currentConfig.adminConfig;

                mysqlHostTB.Text = dorrivio.DbHost;
                mysqlUserTB.Text = dorrivio.DbUser;
                // The password is assigned after the user name, so if MysqlUserTB_TextChanged
                // fires for the user name assignment, it runs before this line and cannot clear
                // the restored password.
                mysqlPassTB.Password = dorrivio.DbPass;
                // Unset values fall back to defaults: a port of 0 shows 3306 and an empty database
                // name shows LaunchPad.
                mysqlPortTB.Text = dorrivio.DbPort == 0 ? "3306" : dorrivio.DbPort.ToString();
                mysqlDbTB.Text = string.IsNullOrEmpty(dorrivio.DbName) ? "LaunchPad" : dorrivio.DbName;
                // SSH shows as selected whenever an SSH host is saved.
                sshCheck.IsChecked = !string.IsNullOrEmpty(dorrivio.SshHost);

                // New-user mode is restored only when both admin user and admin password were
                // saved.
                if (!string.IsNullOrEmpty(admin.adminUser) && !string.IsNullOrEmpty(admin.adminPass))
                {
                    newUserCheck.IsChecked = true;
                    adminUserTB.Text = admin.adminUser;
                    adminPassTB.Password = admin.adminPass;
                }
                
            }
            catch (Exception ex)
            {
                Log.Write("Failed to MysqlPage.Prepare_Page() : " + ex.ToString());
            }
        }
        /// <summary>
        /// Decides by the confirm box's current visibility rather than by the check box state, so
        /// each call flips the admin section between shown and hidden. Hiding also replaces
        /// adminConfig with a fresh AdminConfig and blanks the admin and confirm fields, discarding
        /// any admin credentials already stored.
        /// </summary>
        private void NewUserCheck_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Visibility visibility;
                if(newUserPassConfirmTB.Visibility == Visibility.Hidden)
                {
                    visibility = Visibility.Visible;
                }
                else
                {
                    ConfigWriter.currentConfig.adminConfig = new AdminConfig();
                    newUserPassConfirmTB.Password = string.Empty;
                    adminUserTB.Text = string.Empty;
                    adminPassTB.Password = string.Empty;
                    visibility = Visibility.Hidden;
                }
                newUserPassConfirmLabel.Visibility = visibility;
                newUserPassConfirmTB.Visibility = visibility;
                adminUserLabel.Visibility = visibility;
                adminUserTB.Visibility = visibility;
                adminPassLabel.Visibility = visibility;
                adminPassTB.Visibility = visibility;
            }
            catch (Exception ex)
            {
                Log.Write("Failed to MysqlPage.NewUserCheck_Checked() : " + ex.ToString());
            }
        }

        public async override Task<bool> Submit()
        {
            bool success = false;
            try
            {
                ResetTextBoxes();
                await Task.Delay(500); // let loading animation display
                // Checks run in order and stop at the first failure: required fields, localhost,
                // then the new-user fields. Several required boxes can turn red at once because
                // IsMissingRequiredFields checks them all.
                if (IsMissingRequiredFields())
                {
                    error = "Missing required fields";
                    return false;
                }

                if (IsLocalhost())
                {
                    error = "Cannot use localhost as host.";
                    return false;
                }

                if (newUserCheck.IsChecked.GetValueOrDefault())
                {
                    // In new-user mode the confirm box must match the main database password box
                    // exactly, with no trimming.
                    if (!newUserPassConfirmTB.Password.Equals(mysqlPassTB.Password))
                    {
                        error = "Passwords do not match";
                        mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                        newUserPassConfirmTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                        return false;
                    }

                    if (string.IsNullOrEmpty(adminUserTB.Text.Trim())  || string.IsNullOrEmpty(adminPassTB.Password))
                    {
                        error = "Missing required fields";
                        adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                        adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                        return false;
                    }
                    // Admin credentials are stored before the connection test and the MySQL calls
                    // below, so they remain in the configuration if those fail.
                    ConfigWriter.currentConfig.adminConfig.adminUser = adminUserTB.Text.Trim();
                    ConfigWriter.currentConfig.adminConfig.adminPass = adminPassTB.Password;
                }


                // Database settings are stored before any test, so they persist even when Submit
                // returns false.
                ConfigWriter.currentConfig.dorrivioConfig.DbHost = mysqlHostTB.Text.Trim();
                ConfigWriter.currentConfig.dorrivioConfig.DbUser = mysqlUserTB.Text.Trim();
                ConfigWriter.currentConfig.dorrivioConfig.DbPass = mysqlPassTB.Password;
                // A non-numeric port throws here; the catch below logs it and Submit returns
                // false.
                ConfigWriter.currentConfig.dorrivioConfig.DbPort = Convert.ToInt32(mysqlPortTB.Text.Trim());
                ConfigWriter.currentConfig.dorrivioConfig.DbName = mysqlDbTB.Text.Trim();

                // With SSH selected, the whole block is skipped and Submit returns true without
                // testing the connection here.
                if (!sshCheck.IsChecked.GetValueOrDefault()) // if it's false, clear all saved ssh values. otherwise leave those values there in case user accidentally unchecks the box
                {
                    ConfigWriter.currentConfig.dorrivioConfig.SshHost = string.Empty;
                    ConfigWriter.currentConfig.dorrivioConfig.SshUser = string.Empty;
                    ConfigWriter.currentConfig.dorrivioConfig.SshPass = string.Empty;
                    ConfigWriter.currentConfig.dorrivioConfig.RequiresSshKey = false;

                    // Only the two known messages count as failures; any other result string moves
                    // on to initialization.
                    string result = await ConfigWriter.TestMysqlConnection();
                    if (result.Equals("Username or password incorrect"))
                    {
                        error = result;
                        // In new-user mode an authentication failure is shown on the admin boxes,
                        // otherwise on the database user boxes.
                        if (newUserCheck.IsChecked.GetValueOrDefault())
                        {
                            adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                            adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                        }
                        else
                        {
                            mysqlUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                            mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                        }
                        return false;
                    }
                    else if (result.Equals("MySQL Connection failed"))
                    {
                        error = result;
                        mysqlHostTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                        mysqlPortTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                        return false;
                    }
                    else
                    {
                        if (newUserCheck.IsChecked.GetValueOrDefault())
                        {
                            // Each step runs on a worker thread and starts only if the previous
                            // one succeeded: Initialize(true), then CreateUser, then
                            // GrantUserPermissions.
                            bool adminInit = await Task.Run(() =>
                            {
                                return MySQLConnector.Initialize(true);
                            });
                            if (!adminInit)
                            {
                                error = "Admin must have CREATE, SELECT, INSERT, UPDATE, and DELETE rights to the database.";
                                adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                                adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                                return false;
                            }
                            bool userCreated = await Task.Run(() =>
                            {
                                return MySQLConnector.CreateUser();
                            });
                            if (!userCreated)
                            {
                                // A failed user creation turns both the new user's boxes and the
                                // admin's boxes red.
                                error = "Failed to create new user.";
                                mysqlUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                                mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                                newUserPassConfirmTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                                adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                                adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                                return false;
                            }
                            bool granted = await Task.Run(() =>
                            {
                                return MySQLConnector.GrantUserPermissions();
                            });
                            if (!granted)
                            {
                                error = "Admin does not have ability to grant permissions.";
                                adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                                adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                                return false;
                            }
                        }
                        else
                        {
                            // Without new-user mode, Initialize(false) is the only step after the
                            // connection test.
                            bool userInit = await Task.Run(() =>
                            {
                                return MySQLConnector.Initialize(false);
                            });
                            if (!userInit)
                            {
                                error = "User must have CREATE, SELECT, INSERT, UPDATE, and DELETE rights to the database.";
                                mysqlUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                                mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                                return false;
                            }
                        }
                    }
                }

                success = true;
            }
            catch (Exception ex)
            {
                Log.Write("Failed to MysqlPage.Submit() : " + ex.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Restores normal styles on all eight boxes, including the admin fields and the confirm
        /// box that the required list does not cover.
        /// </summary>
        private void ResetTextBoxes()
        {
            mysqlHostTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            mysqlUserTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBox"];
            newUserPassConfirmTB.Style = (Style)Application.Current.Resources["RoundPassBox"];
            adminUserTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            adminPassTB.Style = (Style)Application.Current.Resources["RoundPassBox"];
            mysqlPortTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
            mysqlDbTB.Style = (Style)Application.Current.Resources["RoundTextBox"];
        }

        private bool IsMissingRequiredFields()
        {
            bool result = false;
            foreach (TextBox tb in requiredMysqlTBs)
            {
                if (string.IsNullOrEmpty(tb.Text.Trim()))
                {
                    result = true;
                    tb.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                }
            }
            if (string.IsNullOrEmpty(mysqlPassTB.Password))
            {
                result = true;
                mysqlPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
            }
            return result;
        }

        private bool IsLocalhost()
        {
            if((mysqlHostTB.Text.Trim().ToLower().Equals("localhost") || mysqlHostTB.Text.Trim().Equals("127.0.0.1")))
            {
                mysqlHostTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any edit to the user name blanks both password boxes, so the password must be entered
        /// again after the user name changes.
        /// </summary>
        private void MysqlUserTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            mysqlPassTB.Password = string.Empty;
            newUserPassConfirmTB.Password = string.Empty;
        }

        /// <summary>
        /// Selects the whole contents of whichever text box or password box raised the event; other
        /// sender types are ignored.
        /// </summary>
        private void SelectAllOnFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox)
            {
                (sender as TextBox).SelectAll();
            }

            if (sender is PasswordBox)
            {
                (sender as PasswordBox).SelectAll();
            }
        }
    }
}
