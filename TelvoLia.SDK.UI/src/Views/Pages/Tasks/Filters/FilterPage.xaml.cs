using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

namespace TelvoLia.SDK.UI.Views.Pages.Tasks.Filters
{
    /// <summary>
    /// The editable task filters of a filter set (quick filters, value lists, numeric and date
    /// ranges), shown inside the filters and edit-filter dialogs.
    /// </summary>
    public partial class FilterPage : Page
    {
        public FilterPage(IFilterItemViewModel viewModel)
        {
            InitializeComponent();
            DataContext = ViewModel = viewModel;
        }

        public IFilterItemViewModel ViewModel { get; }

        public static Array DateFilterKinds { get; } = Enum.GetValues(typeof(DateFilterType));

        /// <summary>
        /// Called when the hosting dialog loses activation: open drop-downs are closed so they do
        /// not stay over other windows.
        /// </summary>
        public void Deactivate() => CloseDropDowns(this);

        private static void CloseDropDowns(DependencyObject parent)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ComboBox comboBox) comboBox.IsDropDownOpen = false;
                if (child is DatePicker datePicker) datePicker.IsDropDownOpen = false;
                CloseDropDowns(child);
            }
        }
    }
}
