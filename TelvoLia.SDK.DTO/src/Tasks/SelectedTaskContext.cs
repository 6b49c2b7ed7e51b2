using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.DTO.Tasks;

/// <summary>
/// Current Task selection context in the main menu.
/// </summary>
[DTOType(DTOCategory.Other, GeneratorMode.Feature)]
public record SelectedTaskContext(
    /// <summary>
    /// Id of the selected Task.
    /// </summary>
    long TaskId,
    /// <summary>
    /// Identifies if the Task is selected from the history instead of a task list.
    /// </summary>
    bool HistorySelected);
