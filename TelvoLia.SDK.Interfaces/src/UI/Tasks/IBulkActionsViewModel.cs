namespace TelvoLia.SDK.Interfaces.UI.Tasks;

/// <summary>
/// Drives the bulk action panel for the selected tasks; each Available flag controls one command.
/// </summary>
public interface IBulkActionsViewModel : IViewModelBase
{
    bool SelectionInProgress { get; }
    bool ActionsInProgress { get; }

    bool NoActionsAvailable { get; }
    /// <summary>
    /// UI is telling
    /// change button is not visible - show empty text or default panel message instead of count.
    /// </summary>
    bool DifferentTDsSelected { get; }
    bool AssignToMeCommandAvailable { get; }
    bool ChangeDueDateCommandAvailable { get; }
    bool ChangeStatusCommandAvailable { get; }
    bool PinCommandAvailable { get; }
    bool ReassignCommandAvailable { get; }
    bool UnassignCommandAvailable { get; }
    bool UnPinCommandAvailable { get; }
    bool UploadCommandAvailable { get; }

    /// <summary>
    /// Number of selected tasks shown in the panel, unless different task definitions are selected.
    /// </summary>
    int Count { get; }
    string PanelMessage { get; }

    ICommand ClearSelectionCommand { get; }
    ICommand AssignToMeCommand { get; }
    ICommand ChangeDueDateCommand { get; }
    ICommand ChangeStatusCommand { get; }
    ICommand PinCommand { get; }
    ICommand ReassignCommand { get; }
    ICommand UnassignCommand { get; }
    ICommand UnPinCommand { get; }
    ICommand UploadCommand { get; }

    bool IsAnyActionAvaiable();
    /// <summary>
    /// Select this task it it makes sense. ie. it is not already selected.
    /// </summary>
    /// <param name="task"></param>
    /// <returns>true if it was selected, false otherwise</returns>
    bool SelectTask(ITaskViewModel task);
    /// <summary>
    /// Unselect this task it it makes sense. ie. it is not already unselected.
    /// </summary>
    /// <param name="task"></param>
    /// <returns>true if it was unselected, false otherwise</returns>
    bool UnselectTask(ITaskViewModel task);
    /// <summary>
    /// Call before SelectTask so that tasks that cannot be processed are not selected.
    /// </summary>
    bool IsTaskAvailableForSelection(ITaskViewModel task);
}
