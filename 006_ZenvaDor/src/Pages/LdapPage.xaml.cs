/*
 * Collects LDAP connection settings into the shared ConfigWriter.currentConfig.dorrivioConfig and
 * checks them with a live connection test. Prepare_Page fills the form from saved values, or from
 * the machine's domain name when no domain is saved. Leaving the domain box rebuilds the search
 * path from it. Submit clears highlights, stores the check boxes, validates required fields, then
 * calls TestLdapConnection. That method writes the text fields into the configuration before
 * running LdapConnector.TestLdap on a worker thread. Failures set the inherited error text and
 * turn the relevant boxes red.
 */
using ADBusinessLogic.Configurations;
using ZenvaDor.Library;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for LdapPage.xaml
    /// </summary>
    public partial class LdapPage : CustomPage
    {
        /// <summary>
        /// Boxes that must be non-blank; ResetTextBoxes and IsMissingRequiredField both walk this
        /// list, and the password box is handled separately because it is a PasswordBox.
        /// </summary>
        private List<TextBox> requiredTBs;
        public LdapPage()
        {
            InitializeComponent();
            ldapDomainTB.Focus();
            requiredTBs = new List<TextBox>
            {
                ldapDomainTB, ldapPathTB, ldapPortTB, ldapUserTB
            };
        }

        public void Prepare_Page(object sender, RoutedEventArgs e)
        {
            try
            {
                ResetTextBoxes();
                // A saved domain is taken as the sign that settings exist; otherwise the domain
                // and path are seeded from the machine, and the port and user boxes are left as
                // they are.
                if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.dorrivioConfig.LdapDomain))
                {
                    ldapDomainTB.Text = ConfigWriter.currentConfig.dorrivioConfig.LdapDomain;
                    ldapPathTB.Text = ConfigWriter.currentConfig.dorrivioConfig.LdapPath;
                    ldapPortTB.Text = ConfigWriter.currentConfig.dorrivioConfig.LdapPort.ToString();
                    ldapUserTB.Text = ConfigWriter.currentConfig.dorrivioConfig.LdapUser;
                    ldapPassTB.Password = ConfigWriter.currentConfig.dorrivioConfig.LdapPass;
                    upnCheck.IsChecked = ConfigWriter.currentConfig.dorrivioConfig.UseUpn;
                    sslCheck.IsChecked = ConfigWriter.currentConfig.dorrivioConfig.LdapSsl;
                    NTLMCheck.IsChecked = ConfigWriter.currentConfig.dorrivioConfig.NTLM;
                }
                else
                {
                    ldapDomainTB.Text = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    // GetOUPath reads the domain box, so it must run after the line above has
                    // filled it.
                    ldapPathTB.Text = GetOUPath();
                    upnCheck.IsChecked = false;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Failed to LdapPage.Prepare_Page() : " + ex.ToString());
            }
        }

        public async override Task<bool> Submit()
        {
            bool success = false;
            try
            {
                ResetTextBoxes();
                await Task.Delay(500); // let loading animation display
                // The check box values are written before validation, so they stay in the
                // configuration even when Submit returns false.
                ConfigWriter.currentConfig.dorrivioConfig.UseUpn = upnCheck.IsChecked.GetValueOrDefault();
                ConfigWriter.currentConfig.dorrivioConfig.LdapSsl = sslCheck.IsChecked.GetValueOrDefault();
                // A null NTLM state counts as true, while null UPN and SSL states count as false.
                ConfigWriter.currentConfig.dorrivioConfig.NTLM = NTLMCheck.IsChecked.GetValueOrDefault(true);

                if (IsMissingRequiredField())
                {
                    error = "Missing required fields.";
                    return false;
                }

                if (!await TestLdapConnection())
                {
                    return false;
                }

                success = true;
            }
            catch(Exception ex)
            {
                Log.Write("Failed to LdapPage.Submit() : " + ex.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Builds a DN from the domain box, one dc= component per dot-separated label:
        /// "corp.example.com" gives "dc=corp,dc=example,dc=com". An empty box splits into one empty
        /// label and gives "dc=".
        /// </summary>
        private string GetOUPath()
        {
            string path = string.Empty;
            string[] ouParts1 = ldapDomainTB.Text.Trim().Split('.');
            foreach (string ouPart in ouParts1)
            {
                path += "dc=" + ouPart + ",";
            }
            // Drops the trailing comma the loop leaves; Split always returns at least one element,
            // so path is never empty here.
            path = path.Remove((path.Length - 1), 1);
            return path;
        }

        /// <summary>
        /// Stores the form in the configuration before testing, so TestLdap sees these values and
        /// they remain stored even when the test fails. Only the two known failure messages return
        /// false; any other result string counts as success.
        /// </summary>
        private async Task<bool> TestLdapConnection()
        {
            bool result = true;
            ConfigWriter.currentConfig.dorrivioConfig.LdapDomain = ldapDomainTB.Text.Trim();
            ConfigWriter.currentConfig.dorrivioConfig.LdapPath = ldapPathTB.Text.Trim();
            // A non-numeric port makes Convert.ToInt32 throw; the exception reaches Submit's
            // catch, which logs it and returns false.
            ConfigWriter.currentConfig.dorrivioConfig.LdapPort = Convert.ToInt32(ldapPortTB.Text.Trim());
            ConfigWriter.currentConfig.dorrivioConfig.LdapUser = ldapUserTB.Text.Trim();
            ConfigWriter.currentConfig.dorrivioConfig.LdapPass = ldapPassTB.Password;

            var ldapResult = await Task.Run(() =>
            {
                return LdapConnector.TestLdap();
            });
            // A connection failure is shown on the domain and port boxes, a credential failure on
            // the user and password boxes.
            if (ldapResult.Equals("Connection failed"))
            {
                error = ldapResult;
                ldapDomainTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                ldapPortTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                result = false;
            }
            else if (ldapResult.Equals("Username or password incorrect") || ldapResult.Contains("User credentials verification failed"))
            {
                error = ldapResult;
                ldapUserTB.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                ldapPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Restores normal styles on the required boxes and the password box, so each Prepare_Page
        /// or Submit starts without old red highlights.
        /// </summary>
        private void ResetTextBoxes()
        {
            foreach (TextBox tb in requiredTBs)
            {
                tb.Style = (Style)Application.Current.Resources["RoundTextBox"];
            }
            ldapPassTB.Style = (Style)Application.Current.Resources["RoundPassBox"];
        }

        /// <summary>
        /// Checks every box instead of stopping at the first blank, so all missing inputs are
        /// highlighted together. Whitespace-only text counts as missing because it is trimmed; the
        /// password is not trimmed.
        /// </summary>
        private bool IsMissingRequiredField()
        {
            bool result = false;
            foreach(TextBox tb in requiredTBs)
            {
                if(string.IsNullOrEmpty(tb.Text.Trim()))
                {
                    result = true;
                    tb.Style = (Style)Application.Current.Resources["RoundTextBoxRed"];
                }
            }
            if(string.IsNullOrEmpty(ldapPassTB.Password))
            {
                result = true;
                ldapPassTB.Style = (Style)Application.Current.Resources["RoundPassBoxRed"];
            }
            return result;
        }

        private void SelectAllOnFocus(object sender, RoutedEventArgs e)
        {
            if(sender is TextBox)
            {
                (sender as TextBox).SelectAll();
            }

            if(sender is PasswordBox)
            {
                (sender as PasswordBox).SelectAll();
            }
        }

        /// <summary>
        /// Rebuilds the path each time the domain box loses focus, replacing any path typed by
        /// hand.
        /// </summary>
        private void LdapDomainTB_LostFocus(object sender, RoutedEventArgs e)
        {
            ldapPathTB.Text = GetOUPath();
        }
    }
}
