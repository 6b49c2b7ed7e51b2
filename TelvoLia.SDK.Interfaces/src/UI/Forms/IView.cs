namespace TelvoLia.SDK.Interfaces.UI.Forms;

/// <summary>
/// Dialog for picking a form or item to start; read SelectedItem only after the dialog has closed.
/// </summary>
public interface IStartFormDialog : IDialog
{
    /// <summary>
    /// Selected form as selected by user, or <see cref="Option&lt;T&gt;.None"/> if user cancelled out or no choice is made.
    /// </summary>
    Option<IStartFormItemViewModel> SelectedItem { get; }
}

/// <summary>
/// One entry in the start list; Start and StartFormCommand are meant for enabled items only, and
/// DisabledMessage explains the rest.
/// </summary>
public interface IStartFormItemViewModel : IAbstractViewModel, INotifyPropertyChanged
{
    long Id { get; }
    string Title { get; }
    bool IsSelected { get; set; }
    bool IsEnabled { get; }
    bool IsForm { get; }
    /// <summary>
    /// <see cref="string.Empty"/> if item is enabled, else message for the user explaining why it is disabled.
    /// </summary>
    string DisabledMessage { get; }

    void Start();

    ICommand StartFormCommand { get; }
}

public interface IStartFormViewModel : IViewModelBase
{
    ObservableCollection<IStartFormItemViewModel> Items { get; }
    /// <summary>
    /// This is the prefilter that cannot be changed or cleared by the user.
    /// </summary>
    string SearchPhrase { get; }
    bool RecentItemsVisible { get; }
    bool IsStartFormButtonEnabled { get; }
    double TopRowHeight { get; }
    Option<IStartFormItemViewModel> SelectedItem { get; }

    ICommand StartCommand { get; }
    ICommand CancelCommand { get; }
}
