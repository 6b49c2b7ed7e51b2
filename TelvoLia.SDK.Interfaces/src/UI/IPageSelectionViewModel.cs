/*
 * Page selection for export: either all pages or a typed range, with a flag for whether export is
 * enabled. SelectedPages is an Option and may hold no page numbers.
 */
using System.ComponentModel;
using LanguageExt;

namespace TelvoLia.SDK.Interfaces.UI
{
    public interface IPageSelectionViewModel : IAbstractViewModel, INotifyPropertyChanged
    {
        bool AllPagesSelected { get; set; }

        bool PageRangeSelected { get; set; }

        string PagesRange { get; set; }

        bool ExportButtonEnabled { get; }

        Option<IEnumerable<int>> SelectedPages { get; }        
    }
}
