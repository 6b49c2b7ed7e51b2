/*
 * Page-selection dialog that binds to an IPageSelectionViewModel and closes with a true result
 * when Apply is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using LanguageExt;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.UI.Views.Dialogs;

/// <summary>
/// Interaction logic for PageSelectionDialog.xaml
/// </summary>
public partial class PageSelectionDialog : Window, IPageSelectionDialog
{
    public PageSelectionDialog(IPageSelectionViewModel viewModel)
    {
        InitializeComponent();
        // This one assignment sets both the exposed ViewModel and the binding DataContext to the
        // same instance.
        DataContext = ViewModel = viewModel;
    }

    public IPageSelectionViewModel ViewModel { get; }
    public Option<IEnumerable<int>> SelectedPages { get; private set; }

    private void applyButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
