/*
 * Hosts a frame that shows one of three page instances, starting on the start page, and switches
 * pages when GoToServicePage or GoToProxyPage is called; the control also centers itself in its
 * parent.
 */
using System.Windows;
using System.Windows.Controls;
using ZenvaDor.Pages;

namespace ZenvaDor.Controls {
    /// <summary>
    /// Interaction logic for MainControl.xaml
    /// </summary>
    public partial class MainControl : UserControl {
        /// <summary>
        /// Each page is created once with the control and reused on every navigation, so a page
        /// keeps its field values between visits.
        /// </summary>
        public StartPage startPage = new StartPage();
        public ServicePage servicePage = new ServicePage();
        public ProxyPage proxyPage = new ProxyPage();

        public MainControl() {
            new Border();
            InitializeComponent();
            this.HorizontalAlignment = HorizontalAlignment.Center;
            this.VerticalAlignment = VerticalAlignment.Center;
            viewFrame.Navigate(startPage);
        }

        /// <summary>
        /// Programmatically switch pages
        /// </summary>
        public void GoToServicePage() {
            viewFrame.Navigate(servicePage);
        }

        public void GoToProxyPage() {
            viewFrame.Navigate(proxyPage);
        }
    }
}
