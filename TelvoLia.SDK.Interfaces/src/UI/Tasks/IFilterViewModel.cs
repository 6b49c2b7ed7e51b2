namespace TelvoLia.SDK.Interfaces.UI.Tasks;

/// <summary>
/// One contact manager column filter.
/// </summary>
public interface IFilterViewModel : IViewModelBase
{
    bool ClearAllInProgress { get; set; }
    long ColumnId { get; }
    /// <summary>
    /// Column Name e.g. Supervisors or Responsibility
    /// </summary>
    string ColumnName { get; }
    string Label { get; }
    ICMValue? SelectedValue { get; set; }
    /// <summary>
    /// Option values e.g. list of Supervisors.
    /// </summary>
    IEnumerable<ICMValue> Values { get; set; }

    // CMValue? is never null, but c# warning is shown because of PropertyChanged
    event EventHandler<ICMValue>? SelectedValueChanged;

    /// <summary>
    /// Copy used for editing, so that changes can be dropped without affecting this instance.
    /// </summary>
    IFilterViewModel Clone();

    ICommand ClearFilterCommand { get; }
}
