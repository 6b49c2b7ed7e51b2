/*
 * Code-behind for a placeholder control whose ViewWidth follows the width of its list view.
 */
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace TelvoLia.SDK.UI.Controls
{
    /// <summary>
    /// Interaction logic for DashboardsPlaceholderControl.xaml
    /// </summary>
    public partial class DashboardsPlaceholderControl : PlaceholderControl
    {
        public DashboardsPlaceholderControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// On every size change, ViewWidth is set 10 units narrower than the list view's actual
        /// width.
        /// </summary>
        private void ListView_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            ViewWidth = listView.ActualWidth - 10;
        }
    }
}
