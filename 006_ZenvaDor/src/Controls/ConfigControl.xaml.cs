/*
 * Drives a multi-page setup wizard inside a Frame using two parallel lists, pages and progress,
 * both indexed by currentPage: pages[i] is the page shown and progress[i] is the label lit on the
 * step bar for it. The constructors choose the starting sequence. NextButton_Click submits the
 * current page and advances, skipping pages whose input is not needed, and backButton_Click walks
 * back with matching skips. When registration runs, StartRegister replaces both lists with a
 * sequence chosen by its result and restarts at index 0. AdjustNavButtons must run after each move
 * to rewire which handlers the back and next buttons call.
 */
using ZenvaDor.Library;
using ZenvaDor.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenvaDor.Controls
{
    /// <summary>
    /// Interaction logic for ConfigControl.xaml
    /// </summary>
    public partial class ConfigControl : UserControl
    {
        /// <summary>
        /// Label of the current step; MoveProgressLabel always overwrites it with
        /// progress[currentPage].
        /// </summary>
        TextBlock currentFrame;
        /// <summary>
        /// Each page is created once and reused, so input entered on a page survives moving back
        /// and forth between steps.
        /// </summary>
        AddServicePage addServPage = new AddServicePage();
        SslCertPage sslCertPage = new SslCertPage();
        RegisterPage registerPage = new RegisterPage();
        MysqlPage mysqlPage = new MysqlPage();
        LdapPage ldapPage = new LdapPage();
        FinalPage finalPage = new FinalPage();
        SshPage sshPage = new SshPage();
        SshKeyPage sshKeyPage = new SshKeyPage();
        DCPage dcPage = new DCPage();
        /// <summary>
        /// pages and progress must stay the same length and aligned by index: every Add to one is
        /// matched by an Add to the other, and StartRegister clears both together.
        /// </summary>
        List<CustomPage> pages = new List<CustomPage>();
        List<TextBlock> progress = new List<TextBlock>();
        Brush blueBrush = (Brush)new BrushConverter().ConvertFrom("#008AD7");
        /// <summary>
        /// Maps each step label to its position on the step bar, from 0 to 100. PopulateProgress
        /// fills it once; Dictionary.Add would throw on the duplicate keys if it ran twice.
        /// </summary>
        Dictionary<TextBlock, double> progressMap = new Dictionary<TextBlock, double>();
        /// <summary>
        /// Index into both pages and progress; every navigation reads pages[currentPage], so it
        /// must stay within the bounds of the lists.
        /// </summary>
        int currentPage = 0;
        /// <summary>
        /// True once the sequence no longer holds the register page, either from the start for an
        /// update or after StartRegister. NextButton_Click uses it to choose between starting
        /// registration and re-enabling Next itself.
        /// </summary>
        bool registered = false;

        public ConfigControl()
        {
            InitializeComponent();
            PopulateProgress();
            // The frame starts on the service page, which matches index 0 of both lists filled
            // below.
            viewFrame.Navigate(addServPage);
            viewFrame.HorizontalAlignment = HorizontalAlignment.Left;
            viewFrame.VerticalAlignment = VerticalAlignment.Top;
            currentFrame = addLabel;
            // add item to page list
            pages.Add(addServPage);
            progress.Add(addLabel);
            pages.Add(sslCertPage);
            // The service and SSL pages both light the first label here, so the bar does not move
            // when the SSL page is shown.
            progress.Add(addLabel);

            pages.Add(registerPage);
            progress.Add(registerLabel);
            // Colours the labels for index 0; both lists must be filled before this call.
            MoveProgressLabel();
            // At index 0 the back button leaves the wizard through ReturnButton_Click instead of
            // stepping back a page.
            backButton.Click += ReturnButton_Click;
        }

        /// <summary>
        /// reg selects between the update sequence and the install sequence. Both load the existing
        /// configuration into the service page before showing it.
        /// </summary>
        public ConfigControl(bool reg)
        {
            InitializeComponent();
            PopulateProgress();
            /*
             * This is the start method for an
             * Update on a registered machine.
             *
             */
            if (reg)
            {
                addServPage.RetrieveExistingConfigs();
                viewFrame.Navigate(addServPage);
                currentFrame = addLabel;

                //add pages in order to page list
                pages.Add(addServPage);
                // The registered sequence pairs service with add, SSL with register, MySQL and SSH
                // with mysql, LDAP and DC with ldap, and final with finish. The SSH and DC steps
                // therefore reuse the label of the step before them.
                progress.Add(addLabel);
                pages.Add(sslCertPage);
                progress.Add(registerLabel);
                pages.Add(mysqlPage);
                pages.Add(sshPage);
                progress.Add(mysqlLabel);
                progress.Add(mysqlLabel);
                pages.Add(ldapPage);
                progress.Add(ldapLabel);
                progress.Add(ldapLabel);
                pages.Add(dcPage);
                pages.Add(finalPage);
                progress.Add(finishLabel);

                MoveProgressLabel();
                // No register page is in this sequence, so NextButton_Click re-enables Next itself
                // after each step.
                registered = true;
                backButton.Click += ReturnButton_Click;
            }
            /*
             * This is the start method for an
             * Install on an unregistered machine.
             *
             */
            else
            {
                addServPage.RetrieveExistingConfigs();
                viewFrame.Navigate(addServPage);
                currentFrame = addLabel;
                pages.Add(addServPage);
                progress.Add(addLabel);
                pages.Add(sslCertPage);
                progress.Add(registerLabel);
                // The register page is last here; reaching it makes NextButton_Click call
                // StartRegister, which swaps in the rest of the sequence.
                pages.Add(registerPage);
                progress.Add(registerLabel);
                // MoveProgressLabel below sets currentFrame again from progress[0], which is the
                // service label.
                currentFrame = registerLabel;
                backButton.Click += ReturnButton_Click;
                MoveProgressLabel();
            }
        }

        /// <summary>
        /// This method is used to jump to a certain page
        /// if we skipped an entire segment of setup
        /// </summary>
        /// <param name="page"></param>
        public void SkipToPage(int page)
        {
            //current page words off of where the user
            //is at this time, is at the point of the jump

            //server page as current to MySQL
            if (page == 0)
            {
                // Offsets are relative to currentPage at the time of the jump. For example, from
                // index 0 in the registered sequence, adding 2 lands on the MySQL page at index 2.
                currentPage += 2;
            }
            //server page as current to Final
            if (page == 1)
            {
                // In the sequence StartRegister builds for a fresh install, adding 4 to index 0
                // reaches the final page at index 4.
                currentPage += 4;
            }

            // Any other value of page leaves currentPage unchanged and reloads the current page.
            // Neither the progress bar nor the nav buttons are updated here.
            viewFrame.Navigate(pages[currentPage]);
        }

        public void PopulateProgress()
        {
            // Positions are spaced by 20, so each step moves the bar one fifth of its length.
            progressMap.Add(addLabel, 0);
            progressMap.Add(registerLabel, 20);
            progressMap.Add(mysqlLabel, 40);
            progressMap.Add(ldapLabel, 60);
            progressMap.Add(sshLabel, 80);
            progressMap.Add(finishLabel, 100);
        }

        public void MoveProgressLabel()
        {
            // Example: if progress[currentPage] is mysqlLabel, the bar goes to 40, and the loop
            // below colours the add, register and MySQL labels blue and the LDAP, SSH and finish
            // labels gray.
            step.Value = progressMap[progress[currentPage]];
            step.UpdateLayout();

            foreach (KeyValuePair<TextBlock, double> p in progressMap)
            {
                if (p.Value <= progressMap[progress[currentPage]])
                {
                    p.Key.Foreground = blueBrush;
                }
                else
                {
                    p.Key.Foreground = Brushes.LightGray;
                }
            }

            currentFrame = progress[currentPage];
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // Resets the bar on load, then recolours it for whatever index the constructor left.
            step.Value = 0;
            MoveProgressLabel();
        }

        /// <summary>
        /// Take's the user through the setup process.
        /// They finish each individual page that is
        /// in the pages list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //show the loading icon
                loadingConfigs.Visibility = Visibility.Visible;

                //disable both nav buttons
                nextButton.IsEnabled = false;
                // Both buttons stay disabled while Submit runs, so a second click cannot advance
                // twice; the branches below decide which button is re-enabled.
                backButton.IsEnabled = false;

                //clear out any previous errors
                errorMsg.Visibility = Visibility.Hidden;

                // Submit is the page's own check-and-save step. A false result leaves currentPage
                // unchanged and shows the page's error text.
                bool success = await pages[currentPage].Submit();

                //forces a 500 ms delay
                //not sure why this isn't built in
                await Task.Delay(500);

                //if what we are submitting from the page passes correctly, move forward
                if (success)
                {
                    //from the custom service page with custom ssl
                    if (pages[currentPage].Equals(addServPage))
                    {
                        //try to grab if it doesn't match
                        ConfigWriter.GetSslConfigs();

                        //skip the ssl page when it isn't needed
                        if (!ConfigWriter.currentConfig.certificateNamingMismatch || !string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.certHash))
                        {
                            // Skips the SSL page: this increment plus the one on navigation moves
                            // from the service page at index 0 straight to index 2. The SSL page
                            // is shown only when a naming mismatch was found and no certificate
                            // hash is stored.
                            currentPage++;
                        }
                    }

                    //jump from the mysql page to the ldap page
                    if (pages[currentPage].Equals(mysqlPage) && mysqlPage.sshCheck.IsChecked == false)
                    {
                        // When the SSH box on the MySQL page is unchecked, the SSH page that
                        // follows it is passed over in the same way.
                        currentPage++;
                    }

                    // The pre-increment advances currentPage before it indexes pages, so the frame
                    // shows the next page in the list.
                    viewFrame.Navigate(pages[++currentPage]);

                    //move the progress bar across
                    if (!pages[currentPage].Equals(sshPage) || !pages[currentPage].Equals(dcPage))
                    {
                        MoveProgressLabel();
                    }

                    //stop the queue from cycling here
                    if (registered == false)
                    {
                        //start register on the register page
                        if (pages[currentPage].Equals(registerPage))
                        {
                            // Next stays disabled here; StartRegister re-enables it once
                            // registration returns a handled result.
                            StartRegister();
                        }
                    }
                    else
                    {
                        //wait until all logins are ready
                        //this can be slow when connecting to a remote ssh
                        if (pages[currentPage].Equals(dcPage))
                        {
                            // Polls every 100 ms until dcPage.ready turns true, keeping Next
                            // disabled until that page has finished its logins.
                            while (dcPage.ready == false)
                            {
                                await Task.Delay(100);
                            }

                            // Resets the flag so the next visit to this page waits again.
                            dcPage.ready = false;
                        }

                        AdjustNavButtons();
                        nextButton.IsEnabled = true;
                    }
                }
                else
                {
                    //display the page error
                    //on a failed requirement
                    errorMsg.Text = pages[currentPage].error;
                    errorMsg.Visibility = Visibility.Visible;
                    nextButton.IsEnabled = true;
                }

                // The back button is re-enabled after both success and failure.
                backButton.IsEnabled = true;

                //turn off the loading icon
                loadingConfigs.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                // Logs the full exception text, including its stack trace, then rethrows it
                // unchanged.
                Log.Write(ex.ToString());
                throw;
            }
        }

        private void KeyDown_Event(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                //make sure the ui is updated before clicking next.
                UpdateLayout();
                // Enter acts as a click on Next, so whichever handler AdjustNavButtons last
                // attached, NextButton_Click or ReturnButton_Click, runs.
                nextButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }

        /// <summary>
        /// A mid-way point for install and re-install.
        /// This will adjust the pages to either jump to the
        /// ssh page, or to skip, if there is no custom service.
        /// </summary>
        public async void StartRegister()
        {
            // Shows the register page while registerPage.Start runs; its integer result picks the
            // sequence that follows.
            viewFrame.Navigate(registerPage);

            int result = await registerPage.Start();

            //clear out our page queue
            pages.Clear();
            // The old lists ended at the register page. They are dropped and rebuilt from index 0,
            // so the service and SSL pages can no longer be reached with Back.
            progress.Clear();

            currentPage = 0;
            //fresh install (default)
            if (result == 0)
            {
                // Result 0 builds the same tail as the update sequence: MySQL, SSH, LDAP, DC and
                // final, with labels paired by index.
                viewFrame.Navigate(mysqlPage);
                pages.Add(mysqlPage);
                pages.Add(sshPage);
                progress.Add(mysqlLabel);
                progress.Add(mysqlLabel);
                pages.Add(ldapPage);
                progress.Add(ldapLabel);
                progress.Add(ldapLabel);
                pages.Add(dcPage);
                pages.Add(finalPage);
                progress.Add(finishLabel);
                backButton.IsEnabled = true;
            }
            //reregister with ssh
            else if (result == 1)
            {
                // Result 1 goes through the SSH key page to the final page.
                viewFrame.Navigate(sshKeyPage);
                pages.Add(sshKeyPage);
                progress.Add(sshLabel);
                pages.Add(finalPage);
                progress.Add(finishLabel);
                backButton.IsEnabled = true;
            }
            //no change needed
            else if (result == 2)
            {
                viewFrame.Navigate(finalPage);
                // Result 2 holds only the final page, so the bar is set to full, and
                // AdjustNavButtons disables Back because index 0 holds a FinalPage.
                step.Value = 100;
                pages.Add(finalPage);
                progress.Add(finishLabel);
            }
            else
            {
                // Any other result returns with both lists emptied and registered still false, and
                // Next is not re-enabled.
                return;
            }

            nextButton.IsEnabled = true;
            registered = true;
            registerLabel.Foreground = Brushes.LightGray;
            MoveProgressLabel();
            //reset the register page to its loading state
            registerPage.loadingImage.Visibility = Visibility.Visible;
            registerPage.pairingCodeTB.Visibility = Visibility.Hidden;
            registerPage.copyButton.Visibility = Visibility.Hidden;
            registerPage.registerDirections.Visibility = Visibility.Hidden;
            AdjustNavButtons();
        }

        private void ReturnButton_Click(object sender, RoutedEventArgs e)
        {
            ((Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow)) as MainWindow).Return();
            backButton.Visibility = Visibility.Hidden;
            // Detaches itself so the back button keeps no handler; AdjustNavButtons attaches the
            // right one the next time the wizard navigates.
            backButton.Click -= ReturnButton_Click;
        }

        /// <summary>
        /// This method takes us back a page
        /// by incrementing currentPage down.
        /// If the previous page cannot be set to,
        /// this will work on the page n - 2.
        /// ex. currentPage is 3, but pages[currentPage - 1] errors, so currentPage is incremented
        ///     again to the value of 2.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void backButton_Click(object sender, RoutedEventArgs e)
        {
            //temporary skip for bypassing the sql remoteback page
            if (pages[currentPage] == ldapPage && !mysqlPage.requiresSsh)
            {
                // On the LDAP page, when MySQL needs no SSH, this steps over the SSH page before
                // it. For example, index 4 in the registered sequence drops to 3 here, then to 2
                // below.
                currentPage--;
            }
            //skip ssl page if it has been answered before
            if (pages[currentPage] == mysqlPage && pages[currentPage - 1] == sslCertPage)
            {
                // Likewise passes over the SSL page that sits before MySQL, so Back from index 2
                // lands on the service page at 0. The && means pages[currentPage - 1] is read only
                // when the current page is MySQL.
                currentPage--;
            }
            currentPage--;

            viewFrame.Navigate(pages[currentPage]);
            MoveProgressLabel();

            //wait for the login attempts on "Directory Collector" page
            if (pages[currentPage].Equals(dcPage))
            {
                loadingConfigs.Visibility = Visibility.Visible;
                backButton.IsEnabled = false;
                nextButton.IsEnabled = false;

                // Same wait as in NextButton_Click: after Back lands on the DC page, both buttons
                // stay disabled until dcPage.ready is set, and then the flag is reset.
                while (dcPage.ready == false)
                {
                    await Task.Delay(100);
                }

                dcPage.ready = false;

                loadingConfigs.Visibility = Visibility.Hidden;
                backButton.IsEnabled = true;
                nextButton.IsEnabled = true;
            }

            AdjustNavButtons();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole process at once with exit code 0.
            Environment.Exit(0);
        }

        /// <summary>
        /// This method is used to adjust the style
        /// of the next button if it needs to be saved or ran
        /// </summary>
        private void AdjustNavButtons()
        {
            nextButton.Visibility = Visibility.Visible;
            backButton.Visibility = Visibility.Visible;

            //only item in the page list is the register page, which has no return
            if (currentPage == 0 && pages[currentPage].GetType().Equals(typeof(FinalPage)))
            {
                // Index 0 holds a FinalPage only after StartRegister got result 2. Back is left
                // with no handler and disabled.
                backButton.Click -= ReturnButton_Click;
                backButton.Click -= backButton_Click;
                backButton.IsEnabled = false;
            }
            //if on the first page, we want to return to parent window
            else if (currentPage == 0)
            {
                // Each branch removes both handlers before adding one. Removing a handler that is
                // not attached does nothing, so a button never ends up with the same handler
                // attached twice.
                backButton.Click -= ReturnButton_Click;
                backButton.Click -= backButton_Click;
                // At index 0, Back leaves the wizard for the main window.
                backButton.Click += ReturnButton_Click;
            }
            //if on any other page after SQL, we want to go back one
            else
            {
                backButton.Click -= ReturnButton_Click;
                backButton.Click -= backButton_Click;
                backButton.Click += backButton_Click;
            }

            //change the text and functionality of the next button
            //if we are on the last page in the list
            if (currentPage == pages.Count() - 1)
            {
                // On the last page, Next becomes a green Save button that returns to the main
                // window. NextButton_Click is detached, so the final page's Submit is not called
                // from this button.
                nextButton.Content = "Save";
                nextButton.Style = (Style)Application.Current.Resources["RoundButtonGreen"];
                nextButton.Click -= NextButton_Click;
                nextButton.Click -= Exit_Click;
                nextButton.Click += ReturnButton_Click;
            }
            //else we are not on the final page
            //adjust the next button accordingly
            else
            {
                nextButton.Content = "Next";
                nextButton.Style = (Style)Application.Current.Resources["RoundButtonBlue"];
                nextButton.Click -= NextButton_Click;
                nextButton.Click -= Exit_Click;
                nextButton.Click -= ReturnButton_Click;
                nextButton.Click += NextButton_Click;

                // On the SSL page, Next keeps whatever enabled state it already has; every other
                // page that is not last gets Next enabled here.
                if (pages[currentPage] != sslCertPage)
                {
                    //activate the button if we have failed
                    //after pressing save, on the last page
                    //in the pages list
                    nextButton.IsEnabled = true;
                }
            }
        }
    }
}
