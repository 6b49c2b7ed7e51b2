/*
 * One task definition with its statuses, custom properties and an optional attached form, plus
 * load, availability and sync flags for the view. The Set methods supply those parts, and
 * UpdateTasksCount and UpdateTDState refresh the count and state flags.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface ITaskDefinitionViewModel : IViewModelBase
{
    bool ContactManagerLoaded { get; set; }
    IDictionary<long, TaskDefinitionCustomProperty> CustomProperties { get; }
    bool FormLoaded { get; }
    /// <summary>
    /// Nullable, since a definition may have no form; HasAttachedForm and FormLoaded are the flags
    /// to check.
    /// </summary>
    IFormViewModel? FormViewModel { get; }
    bool IsAllTasksTD { get; }
    bool HasAttachedForm { get; }
    bool IsInactive { get; set; }
    bool IsEmpty { get; }
    bool Loading { get; set; }
    TaskDefinition Model { get; set; }
    IEnumerable<MyTaskStatus> OrderedStatuses { get; }
    /// <summary>
    /// Statuses keyed by id, while OrderedStatuses yields them in a sequence; IsClosedTaskStatus
    /// takes a status id.
    /// </summary>
    IDictionary<long, MyTaskStatus> Statuses { get; }
    long TaskDefinitionId { get; }
    long TasksCount { get; set; }
    string Title { get; }
    /// <summary>
    /// True when there has been additional action e.g. GPS location - under management.
    /// </summary>
    bool Managed { get; }
    bool IsNotAvailableVisible { get; }
    bool IsNotSyncedProperlyVisible { get; }
    bool IsUptodateVisible { get; }

    bool IsClosedTaskStatus(long statusId);
    void SetCustomProperties(IEnumerable<TaskDefinitionCustomProperty> customProperties);
    void SetFormViewModel(IFormViewModel formViewModel);
    void SetStatuses(IEnumerable<MyTaskStatus> statuses);
    void UpdateTasksCount();
    void UpdateTDState();
}
