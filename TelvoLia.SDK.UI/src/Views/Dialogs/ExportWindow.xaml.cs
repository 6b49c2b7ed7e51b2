/*
 * Code-behind for the export window; it only initialises the XAML and exposes a settable IWebView
 * through WpfWebView.
 */
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ExportWindow.xaml
    /// </summary>
    public partial class ExportWindow
    {
        public ExportWindow()
        {
            InitializeComponent();
        }

        public IWebView WpfWebView { get; set; }
    }
}
