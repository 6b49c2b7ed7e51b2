/*
 * Declares the language picker view models. A single entry has an id, a name and a selected flag.
 * The list can be searched, has a selected entry and a flag for the clear-search button, and
 * offers commands to select a language and clear the search.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace TelvoLia.SDK.Interfaces.UI
{
    public interface ILanguageViewModel : IAbstractViewModel, INotifyPropertyChanged
    {
        string LangId { get; set; }
        string Name { get; set; }
        bool IsSelected { get; set; }
    }

    public interface ILanguagesViewModel : IAbstractViewModel, INotifyPropertyChanged
    {
        string SearchString { get; set; }

        bool IsClearButtonVisible { get; }

        IEnumerable<ILanguageViewModel> Languages { get; }

        ILanguageViewModel SelectedLanguage { get; set; }

        bool IsMultilingualAvailable { get; }

        ICommand SelectLanguageCommand { get; }

        ICommand ClearSearchFieldCommand { get; }
    }
}
