namespace TelvoLia.SDK.Interfaces.UI.Tasks;

/// <summary>
/// Holds all task definitions, plus a separate all tasks entry.
/// </summary>
public interface ITaskDefinitionsViewModel : IViewModelBase
{
    ITaskDefinitionViewModel AllTasksTD { get; }
    ObservableCollection<ITaskDefinitionViewModel> TaskDefinitions { get; }
    bool IsDueDateRequired { get; }
    bool IsTaskCreationAvailable { get; }

    void UpdateTaskCounters();
    Task StartLoadTaskDefinitions();

    ITaskDefinitionViewModel GetTaskDefinitionViewModel(TaskDefinition model, IEnumerable<MyTaskStatus> statuses,
        IEnumerable<TaskDefinitionCustomProperty> customProperties, Option<IFormViewModel> formViewModel);
    /// <summary>
    /// Only these definitions should be offered when a task is created.
    /// </summary>
    IEnumerable<ITaskDefinitionViewModel> GetTDsAvailableForTaskCreation();
    /// <summary>
    /// Get task definition view model associated with form definition having id <paramref name="formId"/>
    /// </summary>
    /// <param name="formId">id of the form linked with task definition</param>
    Option<ITaskDefinitionViewModel> GetTDByFormId(long formId);
    /// <summary>
    /// Find all form view models linked with some task definitions.
    /// </summary>
    /// <returns>all form view models bound withing task definitions.</returns>
    IEnumerable<IFormViewModel> GetBoundFormViewModels();
}
