/*
 * Handles sorting and selection for the tasks view model. The sort commands store the new field or
 * direction, copy the saved settings with that change, write them back, and then call
 * UpdateSortingOnViews. A collection view's sort keys are arranged as follows: an optional Pinned
 * key comes first, then the chosen field, with IsDueDateEmpty placed just before DueDate. When a
 * view's keys change, the user's key is read back into the field and direction, and a
 * SortingChanged event is published on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.Users;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;

public partial class MyTasksViewModel : ViewModelBase, IMyTasksViewModel
{
    #region Commands

    public async Task UpdateSortDirection(TasksSortDirection sortDirection)
    {
        TasksSortDirection = sortDirection;
        var settings = await _settingsService.GetSettingsAsync();
        // The record copy changes only the direction, and the save is awaited before the views are
        // re-sorted.
        await _settingsService.UpdateSettings(settings with
        {
            TasksSortDirection = TasksSortDirection
        });

        UpdateSortingOnViews();
    }

    public async Task UpdateSortField(TasksSortFields sortField)
    {
        TasksSortField = sortField;
        var settings = await _settingsService.GetSettingsAsync();
        // The current custom property name is saved along with the field, so a CustomProperty sort
        // keeps its property.
        await _settingsService.UpdateSettings(settings with
        {
            TasksSortField = TasksSortField,
            TasksSortFieldCustomProperty = TasksSortFieldCustomProperty
        });

        UpdateSortingOnViews();
    }

    #endregion

    /// <summary>
    /// The contact id comes from the sync settings, or 0 when there are none.
    /// </summary>
    public async Task<(long tdId, string tdName)> GetTaskDefinitionIdAndViewModelName(
        ITaskDefinitionViewModel td)
        => (TaskDefinitionId: td.TaskDefinitionId, ViewModelName: await GetAssigneeNameFormatted(
            _userService.SyncSettings.Match(a => a.ContactId, () => 0), td.Model));

    public async Task<ITaskDefinitionViewModel?> GetTaskDefinitionViewModel(TaskDefinition taskDefinition)
    {
        try
        {
            // These calls run one after another with the view model's token; any failure or
            // cancellation reaches the caller, because the catch rethrows it.
            var customProperties = await _tasksService.GetTaskDefinitionCustomProperties(taskDefinition.TaskDefinitionId, CancellationToken);
            var statuses = await _tasksService.GetTaskDefinitionStatuses(taskDefinition.TaskDefinitionId, CancellationToken);
            var formViewModel = await GetFormViewModel(taskDefinition);
            // This calls the synchronous overload with different parameters.
            var tdViewModel = GetTaskDefinitionViewModel(
                taskDefinition,
                statuses,
                customProperties,
                this,
                formViewModel);

            return tdViewModel;
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task MarkTaskAsRead()
    {
        if ((_selectedTask == null) == false)
        {
            try
            {
                // Mark task as readed.
                await _taskService.MarkTaskAsReaded((_selectedTask as MyTaskViewModel)!.Model);

                // The mark is awaited first, then the views are re-sorted and the selected task's
                // bindings are refreshed. Errors are logged, not thrown.
                UpdateSortingOnViews();
                _selectedTask.InvalidateAll();
            }
            catch (Exception ex)
            {
                Logger.Error(
                    $"An error occured when marking task as read: {ex.Message} - {ex.StackTrace}");
            }
        }
        else
        {
            // With no selected task, the details pane is hidden instead.
            TaskDetailsViewVisible = false;
        }
    }

    #region Fields

    private readonly ITaskService _taskService;
    private readonly ITasksService _tasksService;
    private readonly IUserService _userService;

    #endregion

    #region Internal tasks sorting

    /// <summary>
    /// Any old IsDueDateEmpty key is removed, and a new one is inserted before DueDate only if
    /// DueDate is present. For example, [Pinned desc, DueDate asc] becomes [Pinned desc,
    /// IsDueDateEmpty asc, DueDate asc], so tasks with a due date (false) sort before tasks without
    /// one.
    /// </summary>
    private void UpdateDueDateForSorting(ICollectionView view)
    {
        view.SortDescriptions.Find(a => a.PropertyName == "IsDueDateEmpty")
            .IfSome(empty => view.SortDescriptions.Remove(empty));

        view.SortDescriptions.Find(a => a.PropertyName == "DueDate")
            .IfSome(dueDate => view.SortDescriptions.Insert(
                view.SortDescriptions.IndexOf(dueDate),
                new SortDescription("IsDueDateEmpty",
                    _tasksSortDirection == TasksSortDirection.Ascending
                        ? ListSortDirection.Ascending
                        : ListSortDirection.Descending)));
    }

    private void UpdateFilterSortDescription(ICollectionView view)
    {
        // The filter is reset each time from the current FilterSet.
        view.Filter = o => FilterTask(FilterSet, o as MyTaskViewModel, false);

        _userService.SyncSettings.IfSome(settings =>
        {
            // Pinned goes to index 0 in descending order, so pinned tasks lead under any field. It
            // is only added when missing, so repeated calls don't duplicate it. If there are no
            // sync settings, nothing changes.
            if (settings.AllowPin && !view.SortDescriptions.Any(a => a.PropertyName == "Pinned"))
            {
                view.SortDescriptions.Insert(0, new SortDescription("Pinned", ListSortDirection.Descending));
            }
            else if (settings.AllowPin == false)
            {
                var filterSortDescription = view.SortDescriptions.Find(a => a.PropertyName == "Pinned");
                filterSortDescription.IfSome(description => view.SortDescriptions.Remove(description));
            }
        });
    }

    private void SetSortingOption(ICollectionView view, string sortFieldToSet, ListSortDirection listSortDirection)
    {
        // If the view already sorts by this name and direction, the keys are left as they are.
        if (!view.SortDescriptions.Any(a =>
                a.PropertyName == sortFieldToSet
                && a.Direction == listSortDirection))
        {
            // The keys are rebuilt from scratch: Pinned, then the trimmed field, then the due-date
            // key. The second call finds Pinned already present.
            view.SortDescriptions.Clear();
            UpdateFilterSortDescription(view);
            view.SortDescriptions.Add(new SortDescription(sortFieldToSet
                .Trim(),
                listSortDirection));

            UpdateDueDateForSorting(view);
            UpdateFilterSortDescription(view);
        }
    }
    #endregion

    #region Sorting

    private void OnSortReadingSortDescriptionChanged(ICollectionView view)
    {
        // The first key other than Pinned and IsDueDateEmpty is read as the user's sort choice, so
        // the Pinned key never changes the saved field or direction.
        view.SortDescriptions.Find(a => a.PropertyName != "Pinned" && a.PropertyName != "IsDueDateEmpty").IfSome(a =>
        {
            // The backing field is set directly, and the change is announced once at the end.
            _tasksSortDirection = a.Direction == ListSortDirection.Ascending
                ? TasksSortDirection.Ascending
                : TasksSortDirection.Descending;

            // Names that parse as a TasksSortFields value become that field; any other name is
            // stored as a custom property.
            if (Enum.TryParse(a.PropertyName, out TasksSortFields sortField))
            {
                TasksSortField = sortField;
                UpdateDueDateForSorting(view);
            }
            else
            {
                TasksSortField = TasksSortFields.CustomProperty;
                TasksSortFieldCustomProperty = a.PropertyName;
            }

            UIInvoke(() => EventBus.Publish(new SortingChanged(TasksSortDirection, TasksSortField)));

            OnPropertyChanged(nameof(TasksSortDirection));
        });
    }

    #endregion
}
