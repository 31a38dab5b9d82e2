/*
 * Collects LDAP settings, prefills them from the current config or from the machine's domain, and
 * on Submit validates them, writes them into ConfigWriter.currentConfig.dorrivioConfig and tests a
 * connection through LdapConnector.TestLdap. A failed check sets error and turns the affected
 * boxes red; ResetTextBoxes restores normal styles at the start of each prepare and submit. The
 * domain box also drives the default path: GetOUPath builds it from the domain text on autofill
 * and whenever the domain box loses focus.
 */
using ZenvaDor.Library;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaDor
{
    /// <summary>
    /// Interaction logic for ldappage.xaml
    /// </summary>
    public partial class LdapPage : CustomPage
    {
        /// <summary>
        /// The four text boxes that must not be blank; the password box is checked separately
        /// because it is a PasswordBox, not a TextBox.
        /// </summary>
        List<TextBox> requiredTBs;

        public LdapPage() {
            InitializeComponent();
            ldapDomainTB.Focus();
            requiredTBs = new List<TextBox> {
                ldapDomainTB, ldapPathTB,
                ldapPortTB, ldapUserTB
            };
        }

        /// <summary>
        /// A stored domain means settings were already entered, and only then are all fields,
        /// including port and password, copied back from the config; otherwise the domain comes
        /// from the machine's IP domain name and the path is derived from it, so the domain must be
        /// set before GetOUPath runs.
        /// </summary>
        public void Prepare_Page(object sender, RoutedEventArgs e) {
            ResetTextBoxes();

            //If the active running config has a domain, populate fields.
            if(!string.IsNullOrEmpty(ConfigWriter.currentConfig.dorrivioConfig.ldapDomain)) {
                ldapDomainTB.Text = ConfigWriter.currentConfig.dorrivioConfig.ldapDomain;
                ldapPathTB.Text = ConfigWriter.currentConfig.dorrivioConfig.ldapPath;
                ldapPortTB.Text = ConfigWriter.currentConfig.dorrivioConfig.ldapPort.ToString();
                ldapUserTB.Text = ConfigWriter.currentConfig.dorrivioConfig.ldapUser;
                ldapPassTB.Password = ConfigWriter.currentConfig.dorrivioConfig.ldapPass;
                upnCheck.IsChecked = ConfigWriter.currentConfig.dorrivioConfig.useUpn;
                sslCheck.IsChecked = ConfigWriter.currentConfig.dorrivioConfig.ldapSsl;
            }
            else {   //otherwise, autofill
                //Set domain text.
                ldapDomainTB.Text = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                //Set default OU path
                ldapPathTB.Text = GetOUPath();
                //Set default UPN
                upnCheck.IsChecked = false;
            }
        }

        public override async Task<bool> Submit() {
            ResetTextBoxes();
            await Task.Delay(500);

            // Checkbox states are saved before validation, so they reach the config even when
            // Submit later fails.
            ConfigWriter.currentConfig.dorrivioConfig.useUpn = upnCheck.IsChecked == true; //Makes sure property is false and not null
            ConfigWriter.currentConfig.dorrivioConfig.ldapSsl = sslCheck.IsChecked == true;

            if(IsMissingRequiredField()) {
                error = "Missing required fields.";
                return false;
            }

            // The missing-field check runs first. Without it, a blank port would be
            // reported as an invalid port inside TestLdapConnection.
            if(!await TestLdapConnection())
                return false;

            // Reached only when all fields are present, the port parses and the connection test
            // returned neither known failure message.
            return true;
        }

        /// <summary>
        /// Turns each dot-separated label of the trimmed domain into a dc= component, e.g.
        /// "ad.local" gives "dc=ad,dc=local"; an empty domain splits into one empty label and
        /// yields "dc=".
        /// </summary>
        private string GetOUPath() {

            string path = string.Empty;
            string[] split = ldapDomainTB.Text.Trim().Split('.');

            foreach(string s in split) {
                path += "dc=" + s + ",";
            }

            //Remove last comma
            path = path.Remove(path.Length - 1, 1);

            return path;
        }

        /// <summary>
        /// Writes the fields into the config before the test and keeps them whatever the outcome,
        /// except that a port failing int.TryParse stops it before port, user and password are
        /// stored. The test runs on a thread-pool thread; only the two exact result strings count
        /// as failures, any other string returns true.
        /// </summary>
        private async Task<bool> TestLdapConnection() {
            bool result = true;

            //set all ldap props as a "test", allows user to proceed with errors.
            ConfigWriter.currentConfig.dorrivioConfig.ldapDomain = ldapDomainTB.Text.Trim();
            ConfigWriter.currentConfig.dorrivioConfig.ldapPath = ldapPathTB.Text.Trim();
            int ldapPort;
            if(!int.TryParse(ldapPortTB.Text.Trim(), out ldapPort)) {
                error = "Invalid port.";
                ldapPortTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                return false;
            }
            ConfigWriter.currentConfig.dorrivioConfig.ldapPort = ldapPort;
            ConfigWriter.currentConfig.dorrivioConfig.ldapUser = ldapUserTB.Text.Trim();
            ConfigWriter.currentConfig.dorrivioConfig.ldapPass = ldapPassTB.Password;

            string connectionStr = await Task.Run(() => { return LdapConnector.TestLdap(); });

            if(connectionStr.Equals("Connection failed")) {
                error = connectionStr;
                ldapDomainTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                ldapPortTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                result = false;
            }
            else if(connectionStr.Equals("Username or password incorrect")) {
                error = connectionStr;
                ldapUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                ldapPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Restores normal styles on every required box and the password box, clearing red marks
        /// from a previous attempt.
        /// </summary>
        private void ResetTextBoxes() {
            foreach(TextBox tb in requiredTBs) {
                tb.Style = (Style)Application.Current.Resources["RoundTextBox"];
            }

            ldapPassTB.Style = (Style)Application.Current.Resources["RoundPassBox"];
        }

        /// <summary>
        /// Checks every box rather than stopping at the first blank one, so all empty fields turn
        /// red at once; whitespace-only text counts as empty, but the password is not trimmed.
        /// </summary>
        private bool IsMissingRequiredField() {
            bool isMissingField = false;

            foreach(TextBox tb in requiredTBs) {
                if(string.IsNullOrEmpty(tb.Text.Trim())) {

                    isMissingField = true;
                    tb.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                }
            }

            if(string.IsNullOrEmpty(ldapPassTB.Password)) {
                isMissingField = true;
                ldapPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
            }

            return isMissingField;
        }

        /// <summary>
        /// Select all text in Textbox or Passwordbox if the focus is coming from another element
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectAllOnFocus(object sender, RoutedEventArgs e) {
            // Either box type is handled; any other sender is ignored.
            if(sender is TextBox)
                ((TextBox)sender).SelectAll();

            if(sender is PasswordBox)
                ((PasswordBox)sender).SelectAll();
        }

        /// <summary>
        /// Rebuilds the path from the domain each time the domain box loses focus, replacing
        /// whatever is in the path box.
        /// </summary>
        private void LdapDomainTB_LostFocus(object sender, RoutedEventArgs e) {
            ldapPathTB.Text = GetOUPath();
        }
    }
}
