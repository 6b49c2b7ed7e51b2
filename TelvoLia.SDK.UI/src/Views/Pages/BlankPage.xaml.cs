/*
 * WPF page with no content of its own that exposes its title and data context through the SDK's
 * IPage interface.
 */
using System.Windows;
using TelvoLia.SDK.Interfaces;
using Page = System.Windows.Controls.Page;

namespace TelvoLia.SDK.UI.Views.Pages
{
    /// <summary>
    /// Interaction logic for BlankPage.xaml
    /// </summary>
    public partial class BlankPage : Page, Interfaces.UI.IBlankPage
    {
        #region Interface properties

        string Interfaces.UI.IPage.Title => base.Title;

        /// <summary>
        /// Reads and writes go straight to the WPF DataContext, so bindings in the page see
        /// whatever a caller assigns here.
        /// </summary>
        object Interfaces.UI.IPage.DataContext
        {
            get => base.DataContext;
            set => base.DataContext = value;
        }

        #endregion

        public BlankPage()
        {
            InitializeComponent();
        }
    }
}
