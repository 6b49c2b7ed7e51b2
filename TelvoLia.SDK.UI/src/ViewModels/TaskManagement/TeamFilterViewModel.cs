/*
 * Holds one team filter for a task column: a label, column id, the offered values and an optional
 * current selection. Setting the selection raises PropertyChanged and then SelectedValueChanged,
 * unless ClearAllInProgress is set. Clone builds a new instance with the same settings and
 * selection.
 */
namespace TelvoLia.SDK.UI.ViewModels.TaskManagement;

using System;
using System.Collections.Generic;
using System.Windows.Input;
using Commands;
using Core;
using Interfaces;
using Interfaces.UI.Tasks;
using LanguageExt;
using Serilog;
using Serilog.Core;
using static LanguageExt.Prelude;

public class TeamFilterViewModel: ViewModelBase, IFilterViewModel
{
    public TeamFilterViewModel(
        IEventBus eventBus, 
        IUserContext userContext, 
        ILogger logger, 
        string label, long columnId, 
        IEnumerable<ICMValue> values,
        Option<ICMValue> selectedValue) 
    : base(eventBus, userContext, logger)
    {
        Label = label;
        ColumnId = columnId;
        Values = values;
        // A supplied selection is one of the choices, which all stay offered.
        selectedValue.IfSome(value =>
        {
            SelectedValue = value;
        });
        
        // Clearing goes through the SelectedValue setter, so it raises the change event like any
        // other selection.
        ClearFilterCommand = new ActionCommand<IFilterViewModel>(() => SelectedValue = null, this, UICommands.AssigneeFilterClear);
    }
    
    /// <summary>
    /// While true, the setter still stores the value and raises PropertyChanged, but
    /// SelectedValueChanged is not raised.
    /// </summary>
    public bool ClearAllInProgress { get; set; }
    
    public long ColumnId { get; }

    /// <summary>
    /// Reading this always throws; the column is identified only by ColumnId.
    /// </summary>
    public string ColumnName =>
        throw new NotImplementedException("ColumnName is not supported in TeamFilterViewModel");

    public string Label { get; }

    private ICMValue? _selectedValue;

    public ICMValue? SelectedValue
    {
        get => _selectedValue;
        set
        {
            _selectedValue = value;
            OnPropertyChanged(nameof(SelectedValue));
            if (!ClearAllInProgress)
            {
                SelectedValueChanged?.Invoke(this, _selectedValue);
            }
        }
    }

    public IEnumerable<ICMValue> Values { get; set; }

    public ICommand ClearFilterCommand { get; }

    #region operations

    public IFilterViewModel Clone() => new TeamFilterViewModel(
        EventBus, 
        UserContext, 
        Logger, 
        Label, 
        ColumnId, 
        Values, 
        SelectedValue == null ? None : Some(SelectedValue));

    /// <summary>
    /// Returns the parent logger unchanged.
    /// </summary>
    protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;

    #endregion

    #region events

    public event EventHandler<ICMValue?>? SelectedValueChanged;

    #endregion

}
