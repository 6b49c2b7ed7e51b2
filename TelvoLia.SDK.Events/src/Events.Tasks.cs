namespace TelvoLia.SDK.Events;

/// <summary>Payload: <see cref="TaskUnassigned.TaskId"/> — task whose assignee was cleared.</summary>
public record TaskUnassigned(long TaskId);

/// <summary>Payload: <see cref="TaskModified.TaskId"/> — updated task for edit flows / details refresh.</summary>
public record TaskModified(long TaskId);

/// <summary>Payload: <see cref="TaskPinStateChanged.TaskId"/>, <see cref="TaskPinStateChanged.Pinned"/>.</summary>
public record TaskPinStateChanged(long TaskId, bool Pinned);

/// <summary>Payload: <see cref="TaskStatusChanged.TaskId"/>, <see cref="TaskStatusChanged.TaskDefinitionId"/> — updated task for detail reload.</summary>
public record TaskStatusChanged(long TaskId, long TaskDefinitionId);

/// <summary>No payload; requests the task history view to scroll back to the top.</summary>
public record TaskHistoryScrollResetRequested;

/// <summary>No payload; requests the task details view to reset its scroll position.</summary>
public record TaskDetailsScrollResetRequested;

/// <summary>No payload; signals that a task filter parameter has changed.</summary>
public record TaskFilterParameterChanged;

/// <summary>Payload: <see cref="TaskHighlightingRequested.Id"/> — current tasks list row to highlight.</summary>
public record TaskHighlightingRequested(long Id);

/// <summary>Payload: <see cref="TaskHighlightingDismissRequested.Id"/> — tasks list unhighlight request.</summary>
public record TaskHighlightingDismissRequested(long Id);

/// <summary>No payload; requests the tasks view to be reset.</summary>
public record TasksViewResetRequested;

/// <summary>Payload: <see cref="TaskUnSelected.TaskId"/> — task that was unselected.</summary>
public record TaskUnSelected(long TaskId);

/// <summary>No payload; requests a refresh of the tasks list view.</summary>
public record TasksInvalidationRequested;

/// <summary>No payload; notifies task UI that row selection has started.</summary>
public record TasksSelectionStarted;

/// <summary>No payload; notifies task UI that row selection has been cleared.</summary>
public record TasksSelectionCleared;

/// <summary>No payload; notifies task UI that task details have been closed.</summary>
public record TaskDetailsViewClosed;

/// <summary>No payload; requests opening the change-assignee popup from task details.</summary>
public record TaskDetailsChangeAssigneePopupRequested;
