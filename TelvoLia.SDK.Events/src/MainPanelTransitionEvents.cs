/*
 * Defines enums for app-update choices and task-details panel selection.
 */
namespace TelvoLia.SDK.Events;

#region App Updates Events

public enum AppUpdateEvents
{
    InstallUpdate,
    RemindMeLater
}
#endregion App Updates Events

public enum TaskDetailsPanels
{
    Details,
    History
}
