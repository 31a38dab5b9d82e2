/*
 * Modal dialog that re-caches a chosen set of groups for one domain. On OK it picks the member
 * lookup method from config, finds a domain controller, caches each group and then clears the
 * parent page's pending list. The static CacheGroupsFromUI can also run without the dialog.
 */
using ADBusinessLogic.Controllers;
using ZenvaDor.Library;
using RPCServer.Library;
using Log = ZenvaDor.Library.Log;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaDor.Pages;

public partial class RecacheModalWindow : Window
{
    public string DC { get; set; }
    public List<string> groupsToRecache = new List<string>();
	public string DomainName;
	public CachePage Parent;

	public RecacheModalWindow(List<string> groupsToRecache, string domain, CachePage cachePage)
	{
		this.WindowStyle = WindowStyle.None;
        this.ResizeMode = ResizeMode.NoResize;
        // Owner must be set so CenterOwner can place the dialog over the main window.
        Owner = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow);
        this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        InitializeComponent();
        this.groupsToRecache = groupsToRecache;
		this.DomainName = domain;
		this.Parent = cachePage;
	}

	/// <summary>
	/// Runs DCPage's discovery and testing, then takes the first checked controller under the
	/// domain named DomainName.
	/// </summary>
	public async Task FindDC()
	{
        var dcPage = new DCPage();
        await dcPage.FindAndTestDCs();
        var selectedDomain = dcPage.list.Where(dom => dom.Name == DomainName).FirstOrDefault();
        this.DC = selectedDomain.Domains.Where(dc => dc.Checked).FirstOrDefault().Name;
    }

    private async void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var config = ConfigWriter.GetConfigInfo();
            // "am" is the default; a "getMembers" entry in the config's Methods map replaces it.
            string method = "am";

            if (config.dorrivioConfig.Methods != null)
            {
                if (config.dorrivioConfig.Methods.ContainsKey("getMembers"))
                {
                    method = config.dorrivioConfig.Methods["getMembers"];
                }
            }

            bool overrideThresholds = OverrideCheckBox.IsChecked.Value;

            var groups = this.groupsToRecache.ToArray();
            Configs.SetConfigFiles(ZenvaDor.Library.ServiceControl.serviceName);
            await FindDC();
			CacheGroupsFromUI(this.DomainName, groups, this.DC, method, overrideThresholds);
			// The list is cleared and the dialog closed only after caching returns; if anything
			// throws, both are kept.
			Parent.ClearGroupsToCache();
			this.Close();
        }
        catch (Exception ex)
        {
			Log.Write(ex.ToString());
			MessageBox.Show("Unable to Recache Groups: " + ex.Message);
        }
    }

	/// <summary>
	/// Each outcome other than Cached counts as skipped. An exception for one group is logged and
	/// shown, then the loop continues without counting it. With 5 groups and 2 not cached, the
	/// summary reads "2 of 5".
	/// </summary>
	public static void CacheGroupsFromUI(string domain, string[] groups, string dc = "", string method = "am", bool overrideThreshold = false, System.Threading.AutoResetEvent autoResetEvent = null)
	{
		int skipped = 0;
        foreach (var group in groups)
        {
            try
            {
                var cacheOutcome = CacheGroupsController.CacheGroupInSQL(group, method, overrideThreshold, autoResetEvent, dc, domain);

                if (cacheOutcome != ADBusinessLogic.Models.CacheGroupsOutcome.Cached) skipped++;
            }
            catch (Exception ex)
            {
                ADBusinessLogic.Library.ControllerLog.WriteLog("Error Occured in Action CacheGroupsFromUI:" + ex.ToString(), ADBusinessLogic.Library.LogType.Trace);
                System.Windows.MessageBox.Show("Error Occured in Action CacheGroupsFromUI:" + ex.Message);
            }
        }

		ADBusinessLogic.Library.ControllerLog.WriteLog("Completed Manual SQL Cache Process using " + method, ADBusinessLogic.Library.LogType.Debug);

		if (skipped > 0)
		{
			System.Windows.MessageBox.Show(
				$"{skipped} of {groups.Length} selected group(s) were not updated: not found, or held back " +
				"by the removal threshold. The details are in install_log.txt.");
		}
	}

	private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
