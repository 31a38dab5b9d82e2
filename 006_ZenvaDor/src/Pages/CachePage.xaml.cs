/*
 * Shows cached directory groups and users read from a MySQL cache, filters them from a row of
 * search fields, and lets the user mark groups for re-caching or edit cache settings. Three tab
 * buttons switch mainGrid between the group grid, the user grid and a settings control. SelectTab
 * sets IsGroupTabOpen, which FillCacheGrid and the search handlers read to decide which list and
 * which labels apply. Search input is debounced, turned into a filter dictionary and passed to
 * LoadGroupInfo or LoadUserInfo, which query, de-duplicate, sort and call CreateCacheGrid.
 * groupsToReCache holds the GUIDs of checked groups and is shared by the check box handlers, the
 * group loader and the re-cache dialog.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ADBusinessLogic.Controllers;
using ZenvaDor.Controls;
using ZenvaDor.Library;
using MySql.Data.MySqlClient;
using System.Windows.Threading;

namespace ZenvaDor.Pages;

public partial class CachePage : CustomPage
{
    /// <summary>
    /// Scopes every cache query on this page and is handed to both modal windows.
    /// </summary>
    public string DomainName { get; }
    public string ServiceName { get;}
    public bool IsGroupTabOpen { get; set; }

    /// <summary>
    /// Last loaded groups sorted by FullName; CreateCacheGrid falls back to it, and the row check
    /// box handlers flip Selected on its entries.
    /// </summary>
    List<GroupInfo> _groupInfoList = [];
    List<UserInfo> _userInfoList = [];
    /// <summary>
    /// GUIDs seen during the most recent group load, so it follows the last filter applied; it
    /// removes duplicate rows and is what SaveButton_Click sends to the settings dialog.
    /// </summary>
    List<string> _groupIds = [];
    List<Button> _tabs = [];
    /// <summary>
    /// GUIDs of checked groups. It survives group reloads so checks come back after a search, and
    /// is emptied by ClearSearchBars and by showing the users tab.
    /// </summary>
    public List<string> groupsToReCache = [];
    /// <summary>
    /// Stays unassigned until the settings tab is first selected; SaveButton_Click reads it.
    /// </summary>
    public CacheSettingsControl settings = null!;
    DebounceDispatcher debounceTimer = new();
    /// <summary>
    /// InitializeComponent must run before any named control is touched, and GetTabs must fill
    /// _tabs before TabButton_Click can style tabs.
    /// </summary>
    public CachePage(string domainName, string serviceName)
    {
        DomainName = domainName;
        ServiceName = serviceName;
        InitializeComponent();
        GetTabs();
        GetDatesForCalendarPopup();
        CustomRangePopup.MouseDown += (s, e) =>
        {
            //Used to avoid the calendar closing when clicked within.
            e.Handled = true;
        };
        
        // The user list is loaded once here, and switching to the users tab only rebuilds the grid
        // from it. Selecting the groups tab, here too, loads the full group list.
        LoadUserInfo();
        // With the SQL cache on, selecting the groups tab loads the groups. Otherwise groups are
        // loaded directly so _groupIds is filled for a later save, and settings open first.
        if(SqlCacheEnabled())
        {
            SelectTab(GroupTab);
        }
        else
        {
            LoadGroupInfo();
            SelectTab(SettingsTab);
        }
    }
    /// <summary>
    /// Reads the configuration again on each call rather than caching the flag.
    /// </summary>
    public bool SqlCacheEnabled()
    {
        var config = ConfigWriter.GetConfigInfo();
        return config.dorrivioConfig.UseSqlCache;
    }
    /// <summary>
    /// Opens a connection, dims mainGrid behind the loading overlay, then reads columns 0 to 3 as
    /// sync name, id, member count and last synced time.
    /// </summary>
    void LoadGroupInfo(Dictionary<string, string>? groupFilter = null)
    {
        MySqlConnection conn = MySQLConnector.Connect(false);
        // A null filter becomes an empty dictionary, which passes no conditions to the query.
        groupFilter ??= new Dictionary<string, string>();
        try
        {
            mainGrid.Opacity = .5;
            mainGrid.IsEnabled = false;
            loadingWindow.Visibility = Visibility.Visible;
            // Both lists are emptied first so a reload replaces the previous results instead of
            // appending to them.
            _groupInfoList.Clear();
            _groupIds.Clear();
            var data = CacheGroupsController.GetGroups(groupFilter, conn, DomainName).ExecuteReader();
            while (data.Read())
            {

                var syncName = data.GetString(0);
                var id = data.GetString(1);
                var members = data.GetInt32(2);
                var lastSynced = data.GetString(3);

                // Check state is rebuilt from groupsToReCache, so a group ticked before a search
                // is still ticked afterwards.
                var isChecked = groupsToReCache.Contains(id);

                // The first row for an id wins; two rows sharing an id give one grid entry.
                if (!_groupIds.Contains(id)){
                    GroupInfo groupInfo = new (syncName, id, members, lastSynced, isChecked);
                    _groupIds.Add(id);
                    _groupInfoList.Add(groupInfo);
                }
            }
            data.Close();
            _groupInfoList = _groupInfoList.OrderBy(info => info.FullName).ToList();
            CreateCacheGrid();
        }
        catch (Exception e)
        {
            // The error is shown and swallowed here, whereas LoadUserInfo rethrows.
            MessageBox.Show($"Error: Unable to Retrieve Cache Data {e}");
        }
        finally
        {
            // Runs on success and on failure, so the connection is closed either way.
            conn.Close();
        }
    }

    /// <summary>
    /// Same pattern as LoadGroupInfo over columns 0 to 6. The name joins columns 1 and 2 with a
    /// space, so "Ann" and "Lee" give "Ann Lee", and column 5 is parsed with int.Parse, so a
    /// non-numeric value lands in the catch.
    /// </summary>
    void LoadUserInfo(Dictionary<string, string>? userFilter = null)
    {
        MySqlConnection conn = MySQLConnector.Connect(false);
        userFilter = userFilter == null ? new() : userFilter;
        try
        {
            mainGrid.Opacity = .5;
            mainGrid.IsEnabled = false;
            loadingWindow.Visibility = Visibility.Visible;
            _userInfoList.Clear();
            var data = CacheGroupsController.GetUsers(userFilter, conn, DomainName).ExecuteReader();
            while (data.Read())
            {
                var ldapId = data.GetString(0);
                var name = data.GetString(1)  + " " +  data.GetString(2);
                var email = data.GetString(3);
                var memberOf = data.GetString(4);
                var memberCount = int.Parse(data.GetString(5));
                var lastSynced = data.GetString(6);
                UserInfo userInfo = new (name, email, ldapId, lastSynced, memberCount);

                // Each new row scans the whole list for a matching Guid; only the first occurrence
                // is kept.
                if (!_userInfoList.Any(info => info.Guid.Equals(userInfo.Guid))){
                    _userInfoList.Add(userInfo);
                }
            }
            data.Close();
            _userInfoList = _userInfoList.OrderBy(info => info.FullName).ToList();
            CreateCacheGrid();
        }
        catch (Exception e)
        {
            MessageBox.Show($"Error: Unable to Retrieve Cache Data {e}");
            // Rethrown after the message, so a failure during the constructor's load propagates
            // out of the constructor.
            throw;
        }
        finally
        {
            conn.Close();
        }
    }
        
    /// <summary>
    /// Null arguments fall back to the stored lists; both lists go to FillCacheGrid, which picks
    /// one by IsGroupTabOpen.
    /// </summary>
    public void CreateCacheGrid(List<GroupInfo>? groupInfoList = null, List<UserInfo>? userInfoList = null)
    {
        groupInfoList ??= _groupInfoList;
        userInfoList ??= _userInfoList;
        // clear table incase its a reload
        cacheGrid.Items.Clear();
        FillCacheGrid(groupInfoList, userInfoList);
        // remove overlay
        mainGrid.Opacity = 1;
        mainGrid.IsEnabled = true;
        loadingWindow.Visibility = Visibility.Hidden;
    }
    /// <summary>
    /// Sets the header labels and re-cache controls for the open tab, then adds the matching items
    /// to the grid.
    /// </summary>
    public void FillCacheGrid(List<GroupInfo>? groupInfoList = null, List<UserInfo>? userInfoList = null)
    {
        if(IsGroupTabOpen)
        {
            NameSearchLabel.Content = "Group Name";
            IdSearchLabel.Content = "Group objectGUID";
            MemberSearchLabel.Content = "Members";
            SyncedSearchLabel.Content = "Last Synced";
            SelectLabel.Content = "Select";
            RecacheAllCheckBox.IsEnabled = true;
            RecacheBtn.Visibility = Visibility.Visible;
            foreach (var groupInfo in groupInfoList!)
            {
                cacheGrid.Items.Add(groupInfo);
            }
        }
        else
        {
            NameSearchLabel.Content = "User Name";
            IdSearchLabel.Content = "User objectGUID";
            MemberSearchLabel.Content = "Groups";
            SelectLabel.Content = string.Empty;
            RecacheAllCheckBox.IsEnabled = false;
            RecacheAllCheckBox.IsChecked = false;
            // Leaving for the users tab drops any group selection, so the groups tab later opens
            // with nothing ticked.
            groupsToReCache.Clear();
            RecacheBtn.IsEnabled = false;
            RecacheBtn.Visibility = Visibility.Hidden;
            foreach (var userInfo in userInfoList!)
            {
                cacheGrid.Items.Add(userInfo);
            }
            
        }
        // The placeholder shows whenever the grid ends up empty, whether from no data or from
        // filters.
        if (cacheGrid.Items.Count < 1)
        {
            NoData.Visibility = Visibility.Visible;
        }
        else
        {
            NoData.Visibility = Visibility.Hidden;
        }
    }
    /// <summary>
    /// Order here is the order TabButton_Click walks the tabs.
    /// </summary>
    void GetTabs()
    {
        _tabs.Add(GroupTab);
        _tabs.Add(UserTab);
        _tabs.Add(SettingsTab);
    }
    /// <summary>
    /// Fills the date preset labels; the quoted ', ' puts a literal comma and space after the day,
    /// and each range runs from 7 days, 30 days or one year back up to today.
    /// FormatDateForSearchBar later parses these texts.
    /// </summary>
    void GetDatesForCalendarPopup()
    {
        var now = DateTime.Now;
        TodayDate.Text = now.ToString("MMM dd', 'yyyy");

        LastSevenDays.Text = now.AddDays(-7).ToString("MMM dd', 'yyyy")
                             + " - " + now.ToString("MMM dd', 'yyyy");

        LastThirtyDays.Text = now.AddDays(-30).ToString("MMM dd', 'yyyy")
                              + " - " + now.ToString("MMM dd', 'yyyy");

        LastYear.Text = now.AddYears(-1).ToString("MMM dd', 'yyyy")
                        + " - " + now.ToString("MMM dd', 'yyyy");
    }
    /// <summary>
    /// Swaps cacheGrid and the settings control inside mainGrid; true shows the grid and disables
    /// Save, false shows settings at column 0, row 2 and enables Save.
    /// </summary>
    void EnableGrids(bool enable)
    {
        if (enable)
        {
            // WPF refuses to add an element that already has a parent, which is why SelectTab
            // checks Contains before calling this with true.
            mainGrid.Children.Add(cacheGrid);
            mainGrid.Children.Remove(settings);
            SaveButton.IsEnabled = false;
        }
        else
        {
            mainGrid.Children.Remove(cacheGrid);
            mainGrid.Children.Add(settings);
            Grid.SetColumn(settings, 0);
            Grid.SetRow(settings, 2);
            SaveButton.IsEnabled = true;
            NoData.Visibility = Visibility.Hidden;
        }
    }
    /// <summary>
    /// Styles the chosen tab with black text and a 3 pixel bottom border, then shows its content.
    /// </summary>
    void SelectTab(Button button)
    {
        // Set before anything else because FillCacheGrid and the search handlers read it.
        IsGroupTabOpen = button == GroupTab;
        // Each tab button must sit directly inside a Border, or the null-forgiving access below
        // throws.
        var border = button.Parent as Border;
            
        button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("Black")!);
        border!.BorderThickness = new Thickness(0, 0, 0, 3);
        if(button == SettingsTab)
        {
            ClearSearchBars();
            RecacheBtn.Visibility = Visibility.Hidden;
            // The old control is removed so each visit to settings builds a fresh one tied to
            // SaveButton.
            if (settings != null)
            {
                mainGrid.Children.Remove(settings);
            }
            settings = new CacheSettingsControl(SaveButton);
            EnableGrids(false);
        }
        else
        {
            //It's on the setting tab
            if(!mainGrid.Children.Contains(cacheGrid))
            {
                EnableGrids(true);
            }
            // Resetting the filters keeps the search fields consistent with the unfiltered list
            // about to be shown, and it also clears the group selection.
            ClearSearchBars();
            if (IsGroupTabOpen)
            {
                LoadGroupInfo();
            }
            else
            {
                CreateCacheGrid();
            }
        }
    }
    /// <summary>
    /// Greys the tab to #888888 and removes its underline.
    /// </summary>
    void UnselectTab(Button button)
    {
        var border = button.Parent as Border;
            
        button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888888")!);
        border!.BorderThickness = new Thickness(0, 0, 0, 0);
    }
    /// <summary>
    /// Builds a filter from every non-blank field. Member text that fails IsValidMemberSearch is
    /// left out silently rather than reported.
    /// </summary>
    void SearchGroups()
    {
        var filters = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(NameSearch.Text))
        {
            filters.Add("groupName", NameSearch.Text);
        }
        if (!string.IsNullOrWhiteSpace(IdSearch.Text))
        {
            filters.Add("groupGUID", IdSearch.Text);
        }
        if (!string.IsNullOrWhiteSpace(MemberSearch.Text) && IsValidMemberSearch(MemberSearch.Text))
        {
            // Value packs count and operator as "text@symbol", for example "10@>=" or "10-50@{}".
            filters.Add("memberships", $"{MemberSearch.Text}@{GetCompSymbol()}");
        }
        if (!string.IsNullOrWhiteSpace(SyncedSearch.Text))
        {
            filters.Add("lastSynced", $"{SyncedSearch.Text}");
        }
        LoadGroupInfo(filters);
    }

    /// <summary>
    /// Same scheme as SearchGroups with user keys: name, LdapGUID and groups.
    /// </summary>
    void SearchUsers()
    {
        var filters = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(NameSearch.Text))
        {
            filters.Add("name", NameSearch.Text);
        }
        if (!string.IsNullOrWhiteSpace(IdSearch.Text))
        {
            filters.Add("LdapGUID", IdSearch.Text);
        }
        if (!string.IsNullOrWhiteSpace(MemberSearch.Text) && IsValidMemberSearch(MemberSearch.Text))
        {
            filters.Add("groups", $"{MemberSearch.Text}@{GetCompSymbol()}");
        }
        if (!string.IsNullOrWhiteSpace(SyncedSearch.Text))
        {
            filters.Add("lastSynced", $"{SyncedSearch.Text}");
        }
        LoadUserInfo(filters);
    }
    /// <summary>
    /// Maps the ≥ and ≤ items to "&gt;=" and "&lt;="; any other item text, including the "{}" range
    /// marker, is returned unchanged. An item must be selected, which ClearSearchBars ensures by
    /// choosing index 0.
    /// </summary>
    string GetCompSymbol()
    {
        var selectedItem = ComparatorsBox.SelectedItem as ComboBoxItem;
        var item = selectedItem!.Content.ToString();
        if(item == "≥")
        {
            return ">=";
        }
        else if(item == "≤")
        {
            return "<=";
        }
        return item!;
    }
    /// <summary>
    /// In range mode the text must be "low-high"; otherwise it must be a single integer.
    /// </summary>
    bool IsValidMemberSearch(string input)
    {
        if(GetCompSymbol() == "{}")
        {
            return IsValidRangeInput(input);
        }
        return TryParseNum(input);
    }

    /// <summary>
    /// "1,000-2,000" splits into two parts, commas are stripped and 1000 &lt; 2000 passes. "50-50"
    /// fails because the bound check is strict, and "-5-10" splits into three parts and fails.
    /// </summary>
    bool IsValidRangeInput(string input)
    {
        var nums = input.Split('-');
        if(nums.Length != 2)
        {
            return false;
        }
        if(nums.Any(num => !TryParseNum(num)))
        {
            return false;
        }
        return int.Parse(StripCommas(nums[0])) < int.Parse(StripCommas(nums[1]));
    }
    string StripCommas(string str)
    {
        if (str.Contains(","))
            return str.Replace(",", "");
        return str;
    }
    /// <summary>
    /// Commas are removed before int.TryParse, so "1,234" passes and "12.5" fails.
    /// </summary>
    bool TryParseNum(string text)
    {
        return int.TryParse(StripCommas(text), out _);
    }
    /// <summary>
    /// Turns a preset label into MM/dd/yyyy text, splitting a range on '-' and rejoining it with "
    /// - ". DateTime.Parse throws on text it cannot read.
    /// </summary>
    string FormatDateForSearchBar(string text)
    {
        if (text.Contains('-'))
        {
            var dates = text.Split('-');
            DateTime date1 = DateTime.Parse(dates[0]);
            DateTime date2 = DateTime.Parse(dates[1]);
            return date1.ToString("MM/dd/yyyy") +  " - " + date2.ToString("MM/dd/yyyy");
        }
        DateTime date = DateTime.Parse(text);
        return date.ToString("MM/dd/yyyy");
    }

    /// <summary>
    /// Scrolls each item into view so a virtualized grid creates its row container before
    /// ContainerFromItem is asked for it.
    /// </summary>
    public IEnumerable<DataGridRow> GetDataGridRows(DataGrid grid) {
        var itemsSource = grid.Items;
        if (itemsSource == null) yield return null;
        var index = 0;
        foreach (var item in itemsSource) {
            //get the target item
            grid.ScrollIntoView(itemsSource[index]);
            if (item != null)
            {
                var row = grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                index++;
                yield return row;
            }
        }
    }

    /// <summary>
    /// Treats every non-TextBlock column as a ContentPresenter whose first visual child is a
    /// CheckBox; setting IsChecked raises that box's Checked or Unchecked event.
    /// </summary>
    public void ApplyCheckboxChanges(bool apply)
    {
        foreach (DataGridRow row in GetDataGridRows(cacheGrid))
        {
            foreach (var dataColumn in cacheGrid.Columns)
            {
                if (dataColumn.GetCellContent(row) is TextBlock)
                {
                    continue;
                }
  
                var cell = dataColumn.GetCellContent(row) as ContentPresenter;
                var checkBox = VisualTreeHelper.GetChild(cell!, 0) as CheckBox;
                checkBox!.IsChecked = apply;
            }
        }
        // The row walk leaves the grid scrolled to the end, so it is brought back to the first
        // item.
        if (cacheGrid.Items.Count > 0)
        {
            cacheGrid.ScrollIntoView(cacheGrid.Items[0]);
        }
        // The header box ends up checked only when applying to a non-empty grid.
        RecacheAllCheckBox.IsChecked = apply && cacheGrid.Items.Count > 0;
    }
    /// <summary>
    /// Clears every filter input, including the comparator and calendar, and the group selection.
    /// </summary>
    void ClearSearchBars()
    {
        NameSearch.Text = "";
        IdSearch.Text = "";
        MemberSearch.Text = "";
        SyncedSearch.Text = "";
        ComparatorsBox.SelectedIndex = 0;
        CalendarControl.SelectedDates.Clear();
        ClearGroupsToCache();
    }


    public void ClearGroupsToCache()
    {
        groupsToReCache.Clear();
        RecacheBtn.IsEnabled = false;
        RecacheAllCheckBox.IsChecked = false;
    }
    /// <summary>
    /// Reads IsGroupTabOpen at key-up time to pick the search, then hands it to the shared
    /// debouncer with a 700 ms delay at ApplicationIdle priority.
    /// </summary>
    void Search_KeyUp(object sender, KeyEventArgs e)
    {
        if (IsGroupTabOpen)
        {
            debounceTimer.Debounce(700, p =>
            {
                SearchGroups();
            }, null, DispatcherPriority.ApplicationIdle);
        }
        else
        {
            debounceTimer.Debounce(700, p =>
            {
                SearchUsers();
            }, null, DispatcherPriority.ApplicationIdle);
        }
    }
    /// <summary>
    /// The date field is also filled by buttons, so a text change rather than a key press triggers
    /// its search.
    /// </summary>
    void SyncedSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsGroupTabOpen)
        {
            debounceTimer.Debounce(700, p =>
            {
                SearchGroups();
            }, null, DispatcherPriority.ApplicationIdle);
        }
        else
        {
            debounceTimer.Debounce(700, p =>
            {
                SearchUsers();
            }, null, DispatcherPriority.ApplicationIdle);
        }
    }
    /// <summary>
    /// Clearing the text also raises SyncedSearch_TextChanged, so the list reloads without a date
    /// filter.
    /// </summary>
    void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CalendarControl.SelectedDates.Clear();
        SyncedSearch.Text = "";
        CustomRangePopup.IsOpen = false;
        CalendarPopup.IsOpen = false;
    }
    /// <summary>
    /// With nothing selected the popups stay open; otherwise the first and last selected dates
    /// become "MM/dd/yyyy - MM/dd/yyyy".
    /// </summary>
    void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (CalendarControl.SelectedDates.Count == 0)
        {
            return;
        }
        var startDate = CalendarControl.SelectedDates.First();
        var endDate = CalendarControl.SelectedDates.Last();
        SyncedSearch.Text = $"{startDate:MM/dd/yyyy} - {endDate:MM/dd/yyyy}";
        CustomRangePopup.IsOpen = false;
        CalendarPopup.IsOpen = false;
    }
    /// <summary>
    /// Today is written as both ends of a range, so the filter covers a single day.
    /// </summary>
    void TodayDateBtn_Click(object sender, RoutedEventArgs e)
    {
        SyncedSearch.Text = FormatDateForSearchBar($"{TodayDate.Text}") + " - " + FormatDateForSearchBar($"{TodayDate.Text}");
        CalendarPopup.IsOpen = false;
    }
    /// <summary>
    /// Any button other than the seven- or thirty-day ones falls through to the one-year range.
    /// </summary>
    void RangeBtn_Click(object sender, RoutedEventArgs e)
    {
        var button = e.Source as Button;
        if(button == LastSevenDaysBtn)
        {
            SyncedSearch.Text = FormatDateForSearchBar(LastSevenDays.Text);
        }
        else if(button == LastThirtyDaysBtn)
        {
            SyncedSearch.Text = FormatDateForSearchBar(LastThirtyDays.Text);
        }
        else
        {
            SyncedSearch.Text = FormatDateForSearchBar(LastYear.Text);
        }
        CalendarPopup.IsOpen = false;
    }
    void RecacheAllCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        ApplyCheckboxChanges(true);
        // Enables re-cache only if ticking the rows actually left GUIDs in groupsToReCache.
        RecacheBtn.IsEnabled = groupsToReCache.Count > 0;
    }
    void RecacheAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        var checkBox = sender as CheckBox;
        // Only the header box, matched by Name, clears every row.
        if (checkBox!.Name == RecacheAllCheckBox.Name)
        {
            ApplyCheckboxChanges(false);
        }
    }
    /// <summary>
    /// Walks all three tabs, styling the clicked one as selected and the rest as unselected.
    /// </summary>
    void TabButton_Click(object sender, RoutedEventArgs e)
    {
        var button = e.Source as Button;
        foreach (var tab in _tabs)
        {
            if (button == tab)
            {
                SelectTab(tab);
            }
            else
            {
                UnselectTab(tab);
            }
        }
    }
    void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Finds the first open MainWindow; with none open the null-forgiving call throws.
        var window = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow;
        window!.GoToServicePage();
    }
    /// <summary>
    /// The row's visual parent is a ContentPresenter whose Content is the row's GroupInfo; its GUID
    /// is added once and the matching list entry is flagged Selected.
    /// </summary>
    void CheckBox_Checked(object sender, RoutedEventArgs e)
    {
        var checkBox = sender as CheckBox;
        var content = VisualTreeHelper.GetParent(checkBox!) as ContentPresenter;
        var groupInfo = content!.Content as GroupInfo;
        
        if (!groupsToReCache.Contains(groupInfo!.Guid))
        {
            groupsToReCache.Add(groupInfo.Guid);
        }
        _groupInfoList.Where(item => item.Guid == groupInfo.Guid).FirstOrDefault()!.Selected = true;
        RecacheBtn.IsEnabled = true;
    }
    void CheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        // The handler is detached while the header box is unchecked, so unticking one row does not
        // run ApplyCheckboxChanges(false) and untick every row.
        RecacheAllCheckBox.Unchecked -= RecacheAllCheckBox_Unchecked;
        RecacheAllCheckBox.IsChecked = false;
        RecacheAllCheckBox.Unchecked += RecacheAllCheckBox_Unchecked;

        var checkBox = sender as CheckBox;
        var content = VisualTreeHelper.GetParent(checkBox!) as ContentPresenter;
        var groupInfo = content!.Content as GroupInfo;
        
        groupsToReCache.Remove(groupInfo!.Guid);

        _groupInfoList.Where(item => item.Guid == groupInfo.Guid).FirstOrDefault()!.Selected = false;
        if (groupsToReCache.Count < 1)
        {
            RecacheBtn.IsEnabled = false;
        }
    }
    /// <summary>
    /// ShowDialog blocks until the modal closes; SearchGroups then reloads with the current
    /// filters, and its CreateCacheGrid call lifts the dimming.
    /// </summary>
    void RecacheBtn_Click(object sender, RoutedEventArgs e)
    {
        RecacheModalWindow recacheModalWindow = new (groupsToReCache, DomainName, this);
        mainGrid.Opacity = .5;
        mainGrid.IsEnabled = false;
        recacheModalWindow.ShowDialog();
        SearchGroups();
    }
    void CalendarControl_GotMouseCapture(object sender, MouseEventArgs e)
    {
        //Used to avoid the day getting selected and closing the popup when a day was not chosen
        if (e.OriginalSource is not UIElement source) return;
        if (source is CalendarDayButton || source is CalendarItem)
            source.ReleaseMouseCapture();
    }

    void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // All four values come from the settings control created when the settings tab was
            // selected.
            var threshold = settings.GetThresholdForConfig();
            var refreshTime = settings.GetRefreshTimeForConfig();
            var syncMethod = settings.GetMethodForConfig();
            var useSql = settings.GetUseSqlForConfig();
            // Sends the GUIDs from the last group load, which reflect whatever filter was applied
            // last.
            var groupArray = _groupIds.ToArray();
            SettingsModalWindow settingsModalWindow = new(threshold, refreshTime, syncMethod, groupArray, useSql, DomainName, ServiceName);
            mainGrid.Opacity = .5;
            mainGrid.IsEnabled = false;
            settingsModalWindow.ShowDialog();
            // Back to the groups tab, which reloads the list, moving the tab styling back by hand,
            // because SelectTab never unstyles the other tabs.
            UnselectTab(SettingsTab);
            SelectTab(GroupTab);
        }
        catch (Exception err)
        {
            MessageBox.Show(err.Message);
            // Rethrown after the message, so the error still leaves the click handler.
            throw;
        }
        
    }
    /// <summary>
    /// Validates only in range mode; empty text hides the error, and "50-10" shows it because the
    /// low bound must be smaller.
    /// </summary>
    void MemberSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (GetCompSymbol() != "{}") return;
        if (IsValidRangeInput(MemberSearch.Text) || string.IsNullOrEmpty(MemberSearch.Text))
        {
            MemberCountErrorBox.Visibility = Visibility.Hidden;
            MemberCountErrorBox.ToolTip = null;
        }
        else
        {
            MemberCountErrorBox.Visibility = Visibility.Visible;
            MemberCountErrorBox.ToolTip = "Between these values inclusive \nFor Example: 10-50";
        }
    }
    void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the text raises SyncedSearch_TextChanged, which reruns the search without the
        // date filter.
        SyncedSearch.Text = "";
    }
}
