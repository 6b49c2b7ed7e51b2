/*
 * Declares records for the task views; the ones without parameters name a request, while
 * TasksViewStateChanged and TasksViewScrollStateChanged each report view state through a single
 * bool.
 */
namespace TelvoLia.SDK.Events;

#region Task Details Events

public record TaskDetailsChangeAssigneePopupCloseRequested;

#endregion Task Details Events

#region Task List Events

public record TasksViewStateChanged(bool TeamTasksSelected);

public record SwitchToMyTasksRequested;

public record SwitchToTeamTasksRequested;

public record ShowRecentTasksRequested;

public record SelectAllTasksRequested;

public record ClearTasksSelectionRequested;

public record TasksViewScrollStateChanged(bool ScrolledToEnd);

#endregion Task List Events
