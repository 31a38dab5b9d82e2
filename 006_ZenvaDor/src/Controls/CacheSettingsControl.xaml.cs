/*
 * A settings panel that loads the SQL cache options and the getMembers method from the
 * configuration into its controls, and hands edited values back through the Get…ForConfig methods.
 * Stored 24-hour cache times are shown as 12-hour text plus an AM/PM check box, and converted back
 * on the way out. Every edit to the threshold or refresh time box is revalidated, which shows or
 * hides an error marker and enables the shared save button only when both values pass.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenvaDor.Library;

namespace ZenvaDor.Controls
{
    /// <summary>
    /// Interaction logic for CacheSettingsControl.xaml
    /// </summary>
    public partial class CacheSettingsControl : UserControl
    {
        /// <summary>
        /// Supplied by the owner of this control; it is enabled or disabled here according to
        /// whether the inputs are valid.
        /// </summary>
        public Button SaveBtn;
        public string SQLCacheThreshold { get; set; }
        public bool UseSQLCache { get; set; }
        public string SQLCacheTime { get; set; }
        public string Method { get; set; }

        /// <summary>
        /// SaveBtn is assigned before the controls are built and loaded, because setting the text
        /// boxes in LoadSettingsFromConfig raises TextChanged, which calls EnableSaveBtn.
        /// </summary>
        public CacheSettingsControl(Button saveBtn)
        {
            SaveBtn = saveBtn;
            InitializeComponent();
            LoadSettingsFromConfig();
        }

        private void LoadSettingsFromConfig()
        {
            Library.Config c = ConfigWriter.GetConfigInfo();
            // Falls back to "am" when the config has no Methods map or no getMembers entry.
            string? m = "am";
            if (c.dorrivioConfig.Methods != null && c.dorrivioConfig.Methods.ContainsKey("getMembers")) 
            {
                m = c.dorrivioConfig.Methods["getMembers"];
            }
            Method = m!;
            // Each known code selects a combo item by position (0 to 3), so the item order in the
            // markup must match; any other code leaves the selection unchanged.
            switch (m)
            {
                case "am":
                    GetMembersMethod.SelectedValue = GetMembersMethod.Items.GetItemAt(0);
                    break;
                case "mr":
                    GetMembersMethod.SelectedValue = GetMembersMethod.Items.GetItemAt(1);
                    break;
                case "adv":
                    GetMembersMethod.SelectedValue = GetMembersMethod.Items.GetItemAt(2);
                    break;
                case "protocols":
                    GetMembersMethod.SelectedValue = GetMembersMethod.Items.GetItemAt(3);
                    break;
            }
            SQLCacheTime = EditCacheTimeFormat(c.dorrivioConfig.SqlCacheTime);
            RefreshTime.Text = SQLCacheTime;
            SQLCacheThreshold = c.dorrivioConfig.SqlCacheThreshold.ToString();
            Threshold.Text = SQLCacheThreshold;
            sqlCacheCheck.IsChecked = c.dorrivioConfig.UseSqlCache;                
        }

        public bool GetUseSqlForConfig()
        {
            // An indeterminate (null) check state counts as true.
            return sqlCacheCheck.IsChecked.GetValueOrDefault(true);
        }

        public int GetThresholdForConfig()
        {
            // Throws if the text is not an integer; the save button stays disabled while
            // ThresholdHasError reports the text.
            return int.Parse(Threshold.Text);
        }

        public string GetMethodForConfig()
        {
            // Takes the item text before its first space and lowercases it.
            return GetMembersMethod.Text.Split(' ')[0].ToLower()!;
        }

        public string GetRefreshTimeForConfig()
        {
            string[] s = RefreshTime.Text.Split(':');
            int hours = int.Parse(s[0]);
            string minutes = s[1];
            // Converts the 12-hour display back to 24-hour form: "3:05" with PM checked gives
            // "15:05", "12:30" with PM stays "12:30", and "12:30" without PM gives "0:30". Hours
            // are not zero-padded.
            if (CheckBoxAMPM.IsChecked.GetValueOrDefault())
            {
                hours = hours == 12? hours : (hours + 12);                
            } 
            else
            {
                hours = hours == 12 ? 0 : hours;
            }
            return $"{hours}:{minutes}";
        }

        /// <summary>
        /// Turns a stored 24-hour "H:MM" into 12-hour text, for example "15:05" to "3:05" with PM
        /// checked and "0:45" to "12:45". It only ever checks the AM/PM box, never clears it, and
        /// throws if the hour is not an integer or there is no colon.
        /// </summary>
        private string EditCacheTimeFormat(string cacheTime)
        {        
            string[] time = cacheTime.Split(':');
            int hour = int.Parse(time[0]);
            if (hour >= 12)
            {
                CheckBoxAMPM.IsChecked = true;
                return $"{(hour == 12 ? hour : hour - 12)}:{time[1]}";              
            }
            else
            if (hour == 0)
            {                
                return $"{12}:{time[1]}";
            }
            else
            {
                return $"{hour}:{time[1]}";
            }
        }        

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed text containing anything but digits.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void RefreshTime_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed characters other than digits, '.' and ':' are rejected; whatever gets through
            // is still checked by RefreshTimeHasError.
            Regex regex = new Regex("[^0-9.:]+");
            e.Handled = regex.IsMatch(e.Text);

        }

        private bool ThresholdHasError(string str)
        {
            // A threshold is valid only as an integer from 1 to 100 inclusive; empty or
            // non-numeric text is an error.
            if (str == string.Empty || !TryParseNum(str))
            {
                return true;
            }
            if (int.Parse(str) > 100 || int.Parse(str) < 1)
            {
                return true;
            }
            return false;
        }

        private bool RefreshTimeHasError(string str)
        {
            // Requires exactly one colon, two-digit minutes below 60 and an hour no greater than
            // 12; "9:5" and "13:00" fail, and an hour of 0 passes.
            string[] time = str.Split(':');
            if (time.Length != 2)
            {
                return true;
            }
            string hours = time[0];
            string minutes = time[1];
            if (minutes.Length != 2)
            {
                return true;                
            }
            if (!TryParseNum(hours) || !TryParseNum(minutes))
            {
                return true;
            }
            if (int.Parse(hours) > 12 || int.Parse(minutes) >= 60)
            {
                return true;
            }
            return false;

        }

        private bool TryParseNum(string text)
        {
            int num;
            // Also returns false for values outside the int range, so the later int.Parse calls
            // cannot overflow.
            return int.TryParse(text, out num);
        }

        private void EnableSaveBtn()
        {
            // Saving is allowed only when both fields pass validation.
            if (RefreshTimeHasError(RefreshTime.Text) || ThresholdHasError(Threshold.Text))
            {
                SaveBtn.IsEnabled = false;
            }
            else
            {
                SaveBtn.IsEnabled = true;
            }

        }
        private void GetMembersMethod_Selected(object sender, RoutedEventArgs e)
        {
            // Moves keyboard focus away from the edited control once a selection is made.
            Keyboard.ClearFocus();
        }

        private void RefreshTime_Selected(object sender, RoutedEventArgs e)
        {
            Keyboard.ClearFocus();
        }

        private void Threshold_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableSaveBtn();
            if (ThresholdHasError(Threshold.Text))
            {
                ThresholdErrorBox.Visibility = Visibility.Visible;
                ThresholdErrorBox.ToolTip = "Invalid Threshold Percentage";
            }
            else
            {
                ThresholdErrorBox.Visibility = Visibility.Collapsed;
                ThresholdErrorBox.ToolTip = null;
            }
        }

        private void RefreshTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableSaveBtn();
            if (RefreshTimeHasError(RefreshTime.Text))
            {
                RefreshTimeErrorBox.Visibility = Visibility.Visible;
                RefreshTimeErrorBox.ToolTip = "Invalid Refresh Time Format";
            } 
            else
            {
                RefreshTimeErrorBox.Visibility = Visibility.Collapsed;
                RefreshTimeErrorBox.ToolTip = null;
            }
        }
    }
}
