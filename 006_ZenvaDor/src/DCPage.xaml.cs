/*
 * Builds a tree of domains and their domain controllers from LdapConnector, with the DCs already
 * saved in the configuration checked, and lets the user change the checks before saving them back.
 * LoadPage runs FindAndTestDCs, which builds the tree, stores it in list and shows it through
 * UpdateDCList. It then tests every DC in the background and refreshes the tree as each result
 * comes in. Checkbox clicks go through FindDomain to keep a domain and its DCs in step. Submit
 * turns the checked DCs into the configuration's domain map, sends it with ConfigWriter and then
 * writes it locally.
 */
using ZenvaDor.Library;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenvaDor {

    public partial class DCPage : CustomPage {

        /// <summary>
        /// DC rows start with this colour, and a test result of "Failed" sets it again.
        /// </summary>
        public static SolidColorBrush RedBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#E11B1B");
        /// <summary>
        /// Set to true once UpdateDCList has filled the tree, and again at the start of Submit.
        /// </summary>
        public bool ready = false;
        /// <summary>
        /// The latest tree built by FindAndTestDCs, which UpdateDCList copies into domainTv.
        /// </summary>
        public List<Domain> list;

        public DCPage() {
            InitializeComponent();
        }

        async void LoadPage(object sender, RoutedEventArgs e) {
            loadingWindow.Visibility = Visibility.Visible;
            domainTv.Items.Clear();
            // The handler returns at the first await inside the load while the overlay stays up
            // until UpdateDCList hides it.
            try {
                await FindAndTestDCs();
            } catch (Exception ex) {
                // Only discovery and the first fill are covered here; the background DC tests are
                // started without being awaited.
                Log.Write(ex.ToString());
                loadingWindow.Visibility = Visibility.Hidden;
                MessageBox.Show(ex.Message);
            }
        }

        public async Task FindAndTestDCs() {

            // Lower-cased copy of the saved domain-to-DC map, so saved "Corp.Local"/"DC1" matches
            // discovered "corp.local"/"dc1"; with no saved domains it stays empty and nothing
            // starts checked.
            Dictionary<string, List<string>> savedDomains = new Dictionary<string, List<string>>();
            if (ConfigWriter.currentConfig.dorrivioConfig.domains != null) {
                foreach (KeyValuePair<string, List<string>> kvp in ConfigWriter.currentConfig.dorrivioConfig.domains) {
                    List<string> dcList = new List<string>();
                    foreach (string str in kvp.Value) {
                        dcList.Add(str.ToLower());
                    }
                    savedDomains[kvp.Key.ToLower()] = dcList;
                }
            }

            var result = new List<Domain>();

            Dictionary<string, List<string>> grabbedDCs = LdapConnector.GetDomainsAndDcs();
            foreach (string domainName in grabbedDCs.Keys) {

                // Cleared by any unsaved DC, so a domain starts checked only if all its DCs were
                // saved; one with no DCs stays checked.
                bool parentChecked = true;
                var parent = new Domain() { Name = domainName, LabelColor = Brushes.Black, Loading = Visibility.Hidden };

                foreach (string dcName in grabbedDCs[domainName]) {
                    bool cond2 = savedDomains != null && savedDomains.ContainsKey(domainName.ToLower()) && savedDomains[domainName.ToLower()].Contains(dcName.ToLower());
                    if (!cond2) {
                        parentChecked = false;
                    }
                    parent.Domains.Add(new Domain() { Parent = domainName, Name = dcName, Checked = cond2, LabelColor = RedBrush, Loading = Visibility.Visible });
                }

                parent.Checked = parentChecked;
                result.Add(parent);
            }
            list = result;
            // The tree is shown before any test starts, so rows appear with their loading
            // indicator visible while the tests run.
            await UpdateDCList();

            // these tasks will update the tree view when they finish
            foreach (Domain domain in result) {
                foreach (Domain dc in domain.Domains) {
                    // Each DC is tested on the thread pool; the continuation also runs off the UI
                    // thread, so all tree changes go through the Dispatcher.
                    _ = Task.Run(() => {
                        return LdapConnector.TestDC(dc);
                    }).ContinueWith((res) => {
                        domainTv.Dispatcher.InvokeAsync(() => {
                            string parentName = res.Result.Parent;
                            string dcName = res.Result.Name;
                            ItemCollection items = domainTv.Items;
                            if (res.Result.ResponseTime.Equals("Failed")) {
                                res.Result.LabelColor = RedBrush;
                            }
                            foreach (Domain item in items) {
                                if (item.Name.Equals(parentName)) {
                                    Domain child = item.Domains.First(dom => dom.Name.Equals(dcName));
                                    child = res.Result;
                                    break;
                                }
                            }
                            // Copies the top-level items out, clears the collection and adds the
                            // same objects back in the same order, so the tree builds its rows
                            // again from current property values.
                            Domain[] containers = new Domain[domainTv.Items.Count];
                            domainTv.Items.CopyTo(containers, 0);
                            domainTv.Items.Clear();
                            foreach (Domain item in containers) {
                                domainTv.Items.Add(item);
                            }

                        });
                    });
                }
            }
        }

        /// <summary>
        /// Every step goes through the Dispatcher, so this can be awaited from any thread; it ends
        /// by making the page opaque and hiding the loading overlay.
        /// </summary>
        public async Task UpdateDCList() {
            await domainTv.Dispatcher.InvokeAsync(() => {
                domainTv.Items.Clear();
            });

            foreach (Domain dom in list) {
                _ = await domainTv.Dispatcher.InvokeAsync(() => {
                    return domainTv.Items.Add(dom);
                });
            }

            _ = await Dispatcher.InvokeAsync(() => {
                return Opacity = 1;
            });
            _ = await loadingWindow.Dispatcher.InvokeAsync(() => {
                return loadingWindow.Visibility = Visibility.Hidden;
            });
            ready = true;
        }

        public override async Task<bool> Submit() {
            ready = true;
            // Maps each domain name to its checked DC names, keeping their LDAP case: corp with
            // dc1 checked and dc2 unchecked gives {"corp": ["dc1"]}, and a domain with nothing
            // checked is left out.
            Dictionary<string, List<string>> selected = new Dictionary<string, List<string>>();
            bool sent = false;

            try {
                foreach (Domain parent in domainTv.Items) {
                    selected.Add(parent.Name, new List<string>());
                    foreach (Domain dc in parent.Domains) {
                        if (dc.Checked) {
                            selected[parent.Name].Add(dc.Name);
                        }
                    }
                    if (selected[parent.Name].Count < 1) {
                        selected.Remove(parent.Name);
                    }
                }

                // Set in memory before sending, so the new selection stays in the config even if
                // the send fails.
                ConfigWriter.currentConfig.dorrivioConfig.domains = selected;

                string result = await ConfigWriter.SendConfigsToTms();
                // Only the exact string "Success" counts; any other reply is logged, reported
                // through error, and the local file is not written.
                if (!result.Equals("Success")) {
                    error = "Failed to send configs to TMS.";
                    Log.Write("Error from registerConfig: " + result);
                    return false;
                }
                sent = true;
                // The local write happens only after the send has succeeded.
                ConfigWriter.currentConfig.WriteConfig();
            } catch (Exception e) {
                Log.Write(e.ToString());
                // A failed local write after the server took the list still counts as saved.
                if (!sent) {
                    error = "Failed to save configs.";
                    return false;
                }
            }

            return true;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e) {
            CheckBox check = (CheckBox)sender;
            // The checkbox Content is the domain or DC name to look up; a null IsChecked counts as
            // false.
            FindDomain(check.Content.ToString(), check.IsChecked.GetValueOrDefault());
        }

        /// <summary>
        /// A name matching a domain sets that domain and all its DCs. Otherwise each domain is
        /// searched for a DC of that name. If all of that domain's DCs now equal the new value, the
        /// domain takes it too and the search stops. Example: dc1 checked, dc2 unchecked, then
        /// checking dc2 checks the domain.
        /// </summary>
        private void FindDomain(string dom, bool value) {

            Domain[] containers = new Domain[domainTv.Items.Count];

            foreach (Domain parent in domainTv.Items) {
                if (parent.Name.Equals(dom)) {
                    parent.Checked = value;
                    foreach (Domain dc in parent.Domains) {
                        dc.Checked = value;
                    }
                    domainTv.Items.CopyTo(containers, 0);
                    domainTv.Items.Clear();
                    foreach (Domain item in containers) {
                        domainTv.Items.Add(item);
                    }
                    break;
                }

                // Holds every child's state after the change, so the check below sees the new
                // value of the clicked DC.
                List<bool> checkList = new List<bool>();
                bool flag = false;
                foreach (Domain child in parent.Domains) {
                    if (child.Name.Equals(dom)) {
                        child.Checked = value;
                        flag = true;
                        checkList.Add(value);
                    } else {
                        checkList.Add(child.Checked);
                    }
                }
                if (flag) {
                    if (checkList.All(val => val == value)) {
                        parent.Checked = value;
                        domainTv.Items.CopyTo(containers, 0);
                        domainTv.Items.Clear();
                        foreach (Domain item in containers) {
                            domainTv.Items.Add(item);
                        }
                        break;
                    }
                }
            }
        }
    }
}
