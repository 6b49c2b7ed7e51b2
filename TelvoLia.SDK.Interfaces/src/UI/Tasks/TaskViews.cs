/*
 * Marker interfaces for the task pages and dialogs, and for task view models split into My and
 * Team variants of shared bases. None adds members, so each variant can be told apart only by its
 * type.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface ITasksPage : IPage
{
}

public interface IViewTeamTaskRBRPage : IPage
{
}

public interface IFilterAssigneeDialog : IDialog
{
}

/// <summary>
/// The user's own tasks ("My"); the team tasks are the managed ones ("Team").
/// </summary>
public interface IMyTasksViewModel : ITasksViewModel
{
}

/// <summary>
/// The Team counterpart of IMyTasksViewModel, with no members of its own.
/// </summary>
public interface ITeamTasksViewModel : ITasksViewModel
{
}

public interface IMyTaskViewModel : ITaskViewModel
{
}

public interface ITeamTaskViewModel : ITaskViewModel
{
}

public interface IMyTaskFilterAssigneeViewModel : IFilterAssigneeViewModel
{
}

public interface ITeamTaskFilterAssigneeViewModel : IFilterAssigneeViewModel
{
}

public interface IReassignMyTaskViewModel : IReassignTaskViewModel
{
}

public interface IReassignTeamTaskViewModel : IReassignTaskViewModel
{
}
