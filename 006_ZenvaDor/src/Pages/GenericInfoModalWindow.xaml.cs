/*
 * Borderless OK-only information dialog with three ways to build it: title, header and message;
 * title and message with the header collapsed; or title with a TextBlock the caller has built.
 * Message strings are wrapped into a semi-bold TextBlock that replaces whatever the content panel
 * held. The owner is the main window only if it is currently active, and the dialog is centred on
 * it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for GenericInfoModalWindow.xaml
    /// </summary>
    public partial class GenericInfoModalWindow : Window
    {
        public GenericInfoModalWindow(string title, string header, string message)
        {
            InitializeComponent();
            InfoTitle.Text = title;
            InfoHeader.Text = header;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // When no active MainWindow exists, Owner stays null and the dialog has no owner.
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w is MainWindow);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Removes any content declared in the XAML so only the message shows.
            ContentPanel.Children.Clear();
            System.Windows.Controls.TextBlock infoText = new System.Windows.Controls.TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 0)
            };

            ContentPanel.Children.Add(infoText);
        }

        /// <summary>
        /// Same as the first constructor, but the header line is collapsed instead of filled.
        /// </summary>
        public GenericInfoModalWindow(string title, string message)
        {
            InitializeComponent();
            InfoTitle.Text = title;
            InfoHeader.Visibility = Visibility.Collapsed;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w is MainWindow);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ContentPanel.Children.Clear();
            System.Windows.Controls.TextBlock infoText = new System.Windows.Controls.TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 0)
            };

            ContentPanel.Children.Add(infoText);
        }

        /// <summary>
        /// Unlike the other constructors, this one leaves WindowStyle and ResizeMode as the XAML
        /// sets them. A TextBlock can have only one parent, so passing one that already sits in
        /// another panel makes Add throw.
        /// </summary>
        public GenericInfoModalWindow(string title, System.Windows.Controls.TextBlock content)
        {
            InitializeComponent();
            InfoTitle.Text = title;
            InfoHeader.Visibility = Visibility.Collapsed;

            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w is MainWindow);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ContentPanel.Children.Clear();
            ContentPanel.Children.Add(content);
        }

        /// <summary>
        /// The only way to close the dialog from its own controls.
        /// </summary>
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
