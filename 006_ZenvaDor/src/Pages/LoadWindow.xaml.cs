using System.Windows.Controls;

namespace ZenvaDor.Pages
{
    /// <summary>
    /// The busy overlay the cache page shows (its loadingWindow) while it loads rows.
    /// </summary>
    public partial class LoadWindow : UserControl
    {
        public LoadWindow()
        {
            InitializeComponent();
        }
    }
}
