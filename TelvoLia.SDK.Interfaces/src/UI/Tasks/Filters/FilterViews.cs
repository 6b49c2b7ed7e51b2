/*
 * Marker interfaces with no members for task filter dialogs, plus My and Team variants of
 * IFiltersViewModel.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

public interface IMyTasksFiltersViewModel : IFiltersViewModel
{
}

public interface ITeamTasksFiltersViewModel : IFiltersViewModel
{
}

public interface IFiltersDialog : IDialog
{
}

public interface ISaveFilterDialog : IDialog
{
}

public interface IEditFilterDialog : IDialog
{
}
