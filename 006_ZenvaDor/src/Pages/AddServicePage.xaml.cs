using ZenvaDor.Library;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// The wizard's first page: names a new service, or shows the one being configured.
    /// </summary>
    public partial class AddServicePage : CustomPage
    {
        bool existing = false;

        public AddServicePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Configuring an installed service: its configs are read and its name cannot change.
        /// </summary>
        public void RetrieveExistingConfigs()
        {
            existing = true;
            ConfigWriter.GetConfigInfo();
            serviceNameTB.Text = ServiceControl.serviceName;
            serviceNameTB.IsEnabled = false;
        }

        /// <summary>
        /// A new service gets its folder, the connector and updater files from the source folder,
        /// its first configs and its log level before the register page installs it.
        /// </summary>
        public override async Task<bool> Submit()
        {
            if (existing)
                return true;
            string name = serviceNameTB.Text.Trim();
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                error = "Please enter a valid service name.";
                return false;
            }
            try
            {
                ServiceControl.serviceName = name;
                if (ServiceControl.CheckIfServiceInstalled())
                {
                    error = "A service named " + name + " already exists.";
                    return false;
                }
                ServiceControl.CreateServiceFolder();
                ServiceControl.CopyIntoServiceFolder();
                ConfigWriter.CreateInitialConfigs(ConfigWriter.hasOverride);
                ConfigWriter.CreateInitialLogConfig();
                serviceNameTB.IsEnabled = false;
                existing = true;
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("AddServicePage.Submit : " + ex.ToString());
                error = ex.Message;
                return false;
            }
        }
    }
}
