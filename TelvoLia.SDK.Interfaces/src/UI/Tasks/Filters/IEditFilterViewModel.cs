/*
 * Filter editor dialog over one filter item, with save, save-as, clear-all and cancel commands.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

public interface IEditFilterViewModel : IViewModelBase
{
    string Title { get; }
    IFilterItemViewModel FilterItemViewModel { get; }

    ICommand SaveFilterCommand { get; }
    ICommand SaveAsFilterCommand { get; }
    ICommand ClearAllFilterCommand { get; }
    ICommand CancelCommand { get; }
}
