/*
 * Holds one service's status for display. The constructor sets the identity fields and decorates
 * DisplayName and Version. The connection and permission flags are public properties that default
 * to false or zero, so they must be set before SetStatusTooltip and SetStatusColor are called, or
 * both methods report failures. Both methods compare the per-port RMQ counts against
 * RMQServerCount, which is read from the current config each time.
 */
using ZenvaDor.Library;
using System;
using System.Windows;

namespace ZenvaDor.Pages
{
    public class ServiceInfo
    {
        public int ProcessId { get; set; } = 0;
        public string Status { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool Registered { get; set; } = false;
        public string RegisteredString { get; set; }
        public string Domain { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Depends on the "*" that the constructor appends when the source is outdated, and needs
        /// Version to be non-null.
        /// </summary>
        public string VerToolTip
        {
            get
            {
                return Version.Contains("*") ? "Update available" : "Up-to-date";
            }
        }
        public bool MySQLConnected { get; set; } = false;
        public bool LdapConnected { get; set; } = false;
        public int Rmq443Connected { get; set; } = 0;
        public int Rmq5671Connected { get; set; } = 0;
        public bool ComConnected { get; set; } = false;
        public bool WritePermissionx86 { get; set; }
        public bool WritePermissionPrgmData { get; set; }
        public string StatusTooltip { get; set; }
        public string StatusColor { get; set; }
        public Visibility TooltipVisible { get; set; }

        /// <summary>
        /// Counts the comma-separated entries in the configured RPC url. For example, "a,b" gives
        /// 2, and an empty string still gives 1 because Split returns one element.
        /// </summary>
        public int RMQServerCount
        {
            get
            {
                return ConfigWriter.currentConfig.rpcConfig.url.Split(',').Length;
            }
        }
        public bool ServiceRunningUnderWrongAccount { get; set; } = false;
        public bool ServiceAccountNotConfigured { get; set; } = false;

        public ServiceInfo(int processId, string status, string name, bool registered, string domain, string version, string url, bool isStaging)
        {
            ProcessId = processId;
            Status = status;
            Name = name;
            DisplayName = name;
            Registered = registered;
            Domain = domain;
            RegisteredString = registered ? "Yes" : "No";
            Version = version;

            // Beta is tested before dev, so a url containing both gets " (Beta)". Staging is
            // applied afterwards from the plain name, so it replaces either suffix.
            if (url.ToLower().Contains("beta"))
                DisplayName = name + " (Beta)";
            else if (url.ToLower().Contains("dev"))
                DisplayName = name + " (Dev)";

            if (isStaging)
                DisplayName = name + " (Staging)";

            // The "*" is what VerToolTip uses to report an available update.
            if (ElsaRix.CheckSourceStatus() == SourceUpdateStatus.Outdated)
                Version += "*";
        }

        /// <summary>
        /// Adds one line per failed check in a fixed order, with the RMQ text built from the server
        /// count and the per-port counts. Trim drops the final newline, and the result is empty
        /// when every check passes and the RMQ text is empty.
        /// </summary>
        public void SetStatusTooltip()
        {
            string tooltip = string.Empty;

            if (!MySQLConnected)
                tooltip += "MySQL connection failed.\n";
            if (!LdapConnected)
                tooltip += "LDAP connection failed.\n";
            if (!ComConnected)
                tooltip += "Connection could not be made to cyvotro.com.\n";
            tooltip += RmqStatusText.Tooltip(RMQServerCount, Rmq443Connected, Rmq5671Connected);
            if (!WritePermissionPrgmData)
                tooltip += "Service account needs write permissions to C:\\ProgramData\\CyvoTro ADConnector folder\n";
            if (!WritePermissionx86)
                tooltip += "Service account needs write permissions to C:\\Program Files (x86)\\CyvoTro ADConnector folder\n";
            if (ServiceRunningUnderWrongAccount)
                tooltip += "This service is running under the wrong account. Service functionality may be limited.\n";
            if (ServiceAccountNotConfigured)
                tooltip += "No service account is configured for this service.\n";

            StatusTooltip = tooltip.Trim();

        }

        /// <summary>
        /// Sets three levels. Red means a hard failure: MySQL, LDAP or the com link is down, no RMQ
        /// connection exists on either port, or a write permission is missing. Amber means at least
        /// one configured server is unconnected on a port, or there is an account problem. Example:
        /// with 2 servers, 443=2 and 5671=1, the result is amber. Green hides the tooltip.
        /// </summary>
        public void SetStatusColor()
        {
            if(!MySQLConnected || !LdapConnected || !ComConnected || (Rmq443Connected == 0 && Rmq5671Connected == 0) || 
                (!WritePermissionPrgmData || !WritePermissionx86))
            {
                StatusColor = "#da3939";
                TooltipVisible = Visibility.Visible;
            }    
            else if(RMQServerCount > Rmq443Connected || RMQServerCount > Rmq5671Connected || 
                ServiceRunningUnderWrongAccount || ServiceAccountNotConfigured)
            {
                StatusColor = "#E5840C";
                TooltipVisible = Visibility.Visible;
            }    
            else
            {
                StatusColor = "#03a52d";
                TooltipVisible = Visibility.Hidden;
            }
        }
    }
}
