/*
 * Builds a tree of domains and their domain controllers for the user to choose from, tests each
 * controller in the background, and saves the checked controllers on submit. LoadPage calls
 * FindAndTestDCs, which merges discovered domains with the saved configuration, marks each
 * controller checked when the saved map lists it (ignoring case), and stores the parent nodes in
 * list. UpdateDCList then pushes list into the tree on the UI thread and hides the loading
 * overlay. Only after that does each controller test start on a pool thread, with results
 * marshalled back through the Dispatcher. Checkbox clicks go through FindDomain, and Submit reads
 * the tree back into a domain-to-controllers map.
 */
using ADBusinessLogic.Library;
using ZenvaDor.Library;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Row data for a group; the constructor stores the group name in FullName, leaves Name empty
    /// and reformats lastSynced at once, so an unparseable string makes construction throw.
    /// </summary>
    public class GroupInfo
    {
        public string Name { get; set; }
        public string Guid { get; set; }

        public string LastSynced { get; set; }

        public int MemberCount { get; set; }
        public string FullName { get; set; }
        public bool Selected { get; set; }

        public List<UserInfo> UserList { get; set; }

        public GroupInfo(string groupName, string groupGuid, int memberCount, string lastSynced, bool selected)
        {
            this.FullName = groupName;
            this.Guid = groupGuid;
            this.LastSynced = FormatLastSynced(lastSynced);
            this.MemberCount = memberCount;
            this.Name = "";
            this.Selected = selected;
        }

        /// <summary>
        /// Parses with the current culture and renders an abbreviated weekday, then year-month-day
        /// and 24-hour time; the quoted dashes stay literal whatever the culture's date separator.
        /// </summary>
        public string FormatLastSynced(string lastSynced)
        {
            return DateTime.Parse(lastSynced).ToString("ddd yyyy'-'MM'-'dd HH:mm:ss");
        }
    }

    /// <summary>
    /// Unlike GroupInfo, the constructor keeps lastSynced exactly as passed and does not run
    /// FormatLastSynced on it.
    /// </summary>
    public class UserInfo
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Guid { get; set; }
        public string LastSynced { get; set; }
        public int MemberCount { get; set; }

        public UserInfo(string fullName, string displayName, string userId, string lastSynced, int memberCount)
        {
            this.Name = displayName;
            this.Guid = userId;
            this.LastSynced = lastSynced;
            this.MemberCount = memberCount;
            this.FullName = fullName;
        }

        public string FormatLastSynced(string lastSynced)
        {
            return DateTime.Parse(lastSynced).ToString("ddd yyyy'-'MM'-'dd HH:mm:ss");
        }
    }

    /// <summary>
    /// Interaction logic for DCPage.xaml
    /// </summary>
    public partial class DCPage : CustomPage
    {
        /// <summary>
        /// Shared by every page instance; FindAndTestDCs gives it to new controller nodes and again
        /// to any controller whose test reports "Failed".
        /// </summary>
        public static SolidColorBrush RedBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#E11B1B");
        /// <summary>
        /// Set by UpdateDCList once the tree is filled, and by Submit.
        /// </summary>
        public bool ready = false;
        /// <summary>
        /// Parent nodes from the last FindAndTestDCs run; UpdateDCList reads this field, so it must
        /// be assigned before that call.
        /// </summary>
        public List<Domain> list;
        public DCPage()
        {
            InitializeComponent();
        }
        /// <summary>
        /// An async void handler, so every exception has to be caught here. On success the overlay
        /// is hidden by UpdateDCList; on failure it is hidden here.
        /// </summary>
        private async void LoadPage(object sender, RoutedEventArgs e)
        {
            try
            {
                loadingWindow.Visibility = Visibility.Visible;
                domainTv.Items.Clear();
                await FindAndTestDCs();
            }
            catch (Exception ex)
            {
                Log.Write("Failed to DCPage.LoadPage() : " + ex.ToString());
                loadingWindow.Visibility = Visibility.Hidden;
                MessageBox.Show(ex.Message);
            }
        }

        public async Task FindAndTestDCs()
        {
            // Lowercased copy of the saved map, so the membership test below matches names
            // regardless of case.
            var savedDomains = new Dictionary<string, List<string>>();
            if (ConfigWriter.currentConfig.dorrivioConfig.Domains != null)
            {
                foreach (var keyvalue in ConfigWriter.currentConfig.dorrivioConfig.Domains)
                {
                    var valueList = new List<string>();
                    foreach (var value in keyvalue.Value)
                    {
                        valueList.Add(value.ToLower());
                    }

                    savedDomains[keyvalue.Key.ToLower()] = valueList;
                }
            }

            List<Domain> resultList = new List<Domain>();

            // The merged map's keys decide which domains appear and in what order.
            Dictionary<string, List<string>> dic = DcLabel.PreferConfigured(LdapConnector.GetDomainsAndDcs(), ConfigWriter.currentConfig.dorrivioConfig.Domains);

            foreach (var key in dic.Keys)
            {
                // Domains with no controllers get no node.
                if (dic[key].Count == 0)
                    continue;

                // A parent starts checked only when every child is: with two controllers of which
                // only one is saved, the parent is unchecked.
                bool parentChecked = true;
                var dom = new Domain { Name = key, LabelColor = Brushes.Black, Loading = Visibility.Hidden };

                foreach (string dc in dic[key])
                {
                    bool eachChecked = savedDomains != null && savedDomains.ContainsKey(key.ToLower()) && savedDomains[key.ToLower()].Contains(dc.ToLower());
                    if (!eachChecked)
                        parentChecked = false;

                    // Children start with the red label and a visible loading indicator until
                    // their own test result arrives.
                    dom.Domains.Add(new Domain { Parent = key, Name = dc, Checked = eachChecked, LabelColor = RedBrush, Loading = Visibility.Visible });
                }

                dom.Checked = parentChecked;
                resultList.Add(dom);
            }

            list = resultList;

            // The tree is shown before any test starts, so the list appears without waiting on
            // slow controllers.
            await UpdateDCList();


            foreach (Domain dom in resultList)
            {
                foreach (Domain dc in dom.Domains)
                {
                    // Each test is started and not awaited. Its continuation touches the tree only
                    // through the Dispatcher, because WPF controls may only be used on their own
                    // thread.
                    _ = Task.Run(() => LdapConnector.TestDC(dc))
                            .ContinueWith(res =>
                            {
                                _ = domainTv.Dispatcher.InvokeAsync(new Action(() =>
                                {
                                    string parent = res.Result.Parent;
                                    string dcName = res.Result.Name;
                                    ItemCollection items = domainTv.Items;

                                    if (res.Result.ResponseTime.Equals("Failed"))
                                    {
                                        res.Result.LabelColor = DCPage.RedBrush;
                                    }

                                    foreach (Domain d in items)
                                    {
                                        if (d.Name.Equals(parent))
                                        {
                                            Domain child = d.Domains.First(dom => dom.Name.Equals(dcName));
                                            _ = res.Result;
                                            break;
                                        }
                                    }

                                    // Domain raises no change notifications, so the items are
                                    // copied out, cleared and re-added to make the tree re-read
                                    // the updated nodes.
                                    Domain[] lis = new Domain[domainTv.Items.Count];
                                    domainTv.Items.CopyTo(lis, 0);

                                    domainTv.Items.Clear();

                                    foreach (Domain dom in lis)
                                    {
                                        domainTv.Items.Add(dom);

                                    }

                                }));
                            });
                }
            }
        }

        public async Task UpdateDCList()
        {
            // Clearing first means a second load does not append duplicates.
            await domainTv.Dispatcher.InvokeAsync(new Action(() => { domainTv.Items.Clear(); }));

            foreach (Domain dom in list)
            {
                _ = await domainTv.Dispatcher.InvokeAsync(() => domainTv.Items.Add(dom));
            }

            _ = await Dispatcher.InvokeAsync(() => Opacity = 1);

            _ = await loadingWindow.Dispatcher.InvokeAsync(() => loadingWindow.Visibility = Visibility.Hidden);
            ready = true;
        }

        public override async Task<bool> Submit()
        {
            ready = true;

            // Domain name mapped to the names of its checked controllers.
            Dictionary<string, List<string>> fieldData = new Dictionary<string, List<string>>();
            try
            {
                foreach (Domain dom in domainTv.Items)
                {
                    // Add throws on a repeated domain name; the catch below reports that as a read
                    // failure.
                    fieldData.Add(dom.Name, new List<string>());
                    foreach (Domain dc in dom.Domains)
                    {
                        if (dc.Checked)
                        {
                            fieldData[dom.Name].Add(dc.Name);
                        }
                    }

                    // Domains with nothing checked are left out of the saved map entirely.
                    if (fieldData[dom.Name].Count < 1)
                    {
                        fieldData.Remove(dom.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Failed to DCPage.Submit() : " + ex.ToString());
                error = "Failed to read the selected domain controllers.";
                return false;
            }

            // The page's result follows the bool from DcListSave.Send, which receives the current
            // saved map, the new selection, a setter for the config, the send and write callbacks
            // and the logger.
            if (await DcListSave.Send(ConfigWriter.currentConfig.dorrivioConfig.Domains, fieldData, list => ConfigWriter.currentConfig.dorrivioConfig.Domains = list, ConfigWriter.SendConfigsToTms, () => ConfigWriter.currentConfig.WriteConfig(), Log.Write))
            {
                return true;
            }
            else
            {
                error = "Failed to send configs to TMS.";
                return false;
            }
        }

        /// <summary>
        /// The checkbox's Content is used as the lookup name, so it must match a domain or
        /// controller Name. An indeterminate (null) state counts as unchecked.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckBox checkBox = (CheckBox)sender;
                FindDomain(checkBox.Content.ToString(), checkBox.IsChecked ?? false);
            }
            catch (Exception ex)
            {
                Log.Write("Failed to DCPage.CheckBox_Checked() : " + ex.ToString());
            }
        }

        /// <summary>
        /// A name matching a parent sets that parent and all its children, refreshes and stops.
        /// Otherwise it sets the matching child, and if every sibling now agrees, the parent is set
        /// too. Example: with a and b both checked, unchecking a gives [false, true] and leaves the
        /// parent alone; unchecking b then gives [false, false] and unchecks the parent. When
        /// siblings disagree the loop goes on, so a controller name repeated in a later domain is
        /// updated there as well.
        /// </summary>
        private void FindDomain(string dom, bool value)
        {
            // Sized once; the item count is unchanged by the time either CopyTo runs.
            Domain[] arr = new Domain[domainTv.Items.Count];

            foreach (Domain domain in domainTv.Items)
            {
                if (domain.Name.Equals(dom))
                {
                    domain.Checked = value;

                    foreach (Domain dc in domain.Domains)
                    {
                        dc.Checked = value;
                    }

                    domainTv.Items.CopyTo(arr, 0);

                    domainTv.Items.Clear();

                    foreach (Domain dom2 in arr)
                    {
                        domainTv.Items.Add(dom2);
                    }

                    break;
                }

                // if domain is not the parent of the checkbox...
                List<bool> localList = [];
                bool single = false;

                foreach (Domain dc in domain.Domains)
                {
                    if (dc.Name.Equals(dom))
                    {
                        dc.Checked = value;
                        single = true;
                        localList.Add(value);
                    }
                    else
                    {
                        localList.Add(dc.Checked);
                    }
                }

                if (single)
                {
                    if (localList.All(val => val == value))
                    {
                        domain.Checked = value;
                        domainTv.Items.CopyTo(arr, 0);

                        domainTv.Items.Clear();

                        foreach (Domain dom2 in arr)
                        {
                            domainTv.Items.Add(dom2);
                        }

                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Used both for a domain node (Parent unset, children in Domains) and for a controller node
    /// (Parent holds the domain name). Every node starts checked.
    /// </summary>
    public class Domain
    {
        public string Name { get; set; }

        public string Parent { get; set; }

        /// <summary>
        /// FindAndTestDCs compares this against the exact string "Failed".
        /// </summary>
        public string ResponseTime { get; set; }

        public bool Checked { get; set; }

        public Brush LabelColor { get; set; }

        public ObservableCollection<Domain> Domains { get; set; }

        public Visibility Loading { get; set; }

        public Domain()
        {
            Domains = new ObservableCollection<Domain>();
            Checked = true;
        }
    }
}
