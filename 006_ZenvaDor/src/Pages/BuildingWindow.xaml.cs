/*
 * Shows building ids and names from a dictionary in a combo box. On submit, it records the chosen
 * id in SelectedBuildingId and closes, and a caller reads that property once the window is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for BuildingWindow.xaml
    /// </summary>
    public partial class BuildingWindow : Window
    {
        public Dictionary<int, string> BuildingList { get; set; }
        public int SelectedBuildingId { get; set; }

        public BuildingWindow(Dictionary<int, string> buildingList)
        {
            //ensure main window is passed as owner
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.NoResize;
            // Owner is the open MainWindow, found by type among the application's windows, so
            // CenterOwner places this window over it.
            Owner = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            //store our building list to the window
            BuildingList = buildingList;

            InitializeComponent();

            //set combo box source
            buildingChooser.ItemsSource = BuildingList;
        }

        private void BuildingChooser_DropDownClosed(object sender, EventArgs e)
        {
            Keyboard.ClearFocus();
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            if (buildingChooser.SelectedItem == null) { return; }

            // The items are the dictionary's KeyValuePair<int, string> entries, and Key is read
            // through dynamic. With nothing selected the window stays open, and SelectedBuildingId
            // stays 0 if the window is closed another way.
            SelectedBuildingId = (int)((dynamic)buildingChooser.SelectedItem).Key;

            Close();
        }
    }
}
