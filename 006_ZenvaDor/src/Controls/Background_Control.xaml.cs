using System.Windows.Controls;

namespace ZenvaDor.Controls
{
    /// <summary>
    /// The plain backdrop the cache page lays under its rows.
    /// </summary>
    public partial class Background_Control : UserControl
    {
        public Background_Control()
        {
            InitializeComponent();
        }
    }
}
