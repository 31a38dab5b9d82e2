/*
 * Modal result dialog for a diagnostic run. An empty or whitespace message means success: it shows
 * the stored zip path and a button that opens Explorer with the zip selected. Any other message is
 * shown as the error. Result is decided before InitializeComponent, and the text is filled in
 * after it, because FillInText writes to controls declared in the XAML.
 */
using ZenvaDor.Library;
using System;
using System.Linq;
using System.Windows;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// Interaction logic for DiagnosticModalWindow.xaml
    /// </summary>
    public partial class DiagnosticModalWindow : Window
    {
        public string Message;
        public bool Result;
        public DiagnosticModalWindow(string errMessage = "")
        {
            // The same message decides success, so callers pass nothing, or only whitespace, to
            // report success.
            Result = string.IsNullOrWhiteSpace(errMessage);
            Message = errMessage;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // The owner is the first open MainWindow, whether or not it is active.
            Owner = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            InitializeComponent();
            FillInText();
        }

        private void FillInText()
        {
            if (Result)
            {
                DiagnosticResultHeader.Text = "Success! Zip File Location: ";
                // A null path shows as empty text rather than throwing.
                DiagnosticResultText.Text = ConnectorDiagnostics.currentZipPath ?? "";
                TakeMeThereBtn.IsEnabled = true;
                TakeMeThereBtn.Visibility = Visibility.Visible;
            }
            else
            {
                DiagnosticResultHeader.Text = "An error occurred: ";
                DiagnosticResultText.Text = Message ?? "";
                TakeMeThereBtn.IsEnabled = false;
                TakeMeThereBtn.Visibility = Visibility.Hidden;
            }
        }

        private void TakeMeThereBtn_Click(object sender, RoutedEventArgs e)
        {
            // Open file explorer with the zip selected
            try
            {
                // The "/select," switch opens the folder with the file highlighted, and the quotes
                // keep a path with spaces as one argument.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + ConnectorDiagnostics.currentZipPath + "\"");
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to open file explorer.");
            }
            finally
            {
                // Closes the dialog whether or not Explorer could be started.
                Close();
            }
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
