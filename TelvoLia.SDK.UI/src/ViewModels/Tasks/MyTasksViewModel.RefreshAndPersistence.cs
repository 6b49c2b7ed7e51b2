/*
 * Refreshes the task list and responds to persistence and filter-change events.
 * RefreshMyTasksViewAsync rebuilds the filter's task definition view model. It then loads tasks
 * for one definition or for all and narrows them to the filter. It updates the matching existing
 * task view models and loads responses and custom property values before each task is processed
 * and the columns are rebuilt. GetTaskDefinitionViewModels builds the definition list, with
 * AllTasksTD put first, and restores the saved selection. Both Handle methods read saved settings
 * to decide whether to refresh or how to store the new filter.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanguageExt;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using Microsoft.VisualBasic;
using TelvoLia.SDK.HttpApi.DTO.Enums;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Converters;
using TelvoLia.SDK.UI.Helpers;
using TelvoLia.SDK.UI.Helpers.Forms;
using TelvoLia.SDK.UI.Helpers.Forms.Definitions;
using TelvoLia.SDK.ViewModels;
using TelvoLia.SDK.UI.Views.Notifications;
using TelvoLia.SDK.UI.Views.Tasks;
using TelvoLia.SDK.HttpApi.DTO.Entities.Tasks;
using System.Windows.Shell;
using Serilog;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.HttpApi.DTO.Responses.Taskwork;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;

public partial class MyTasksViewModel : ViewModelBase, IMyTasksViewModel
{
    public async Task RefreshMyTasksViewAsync(Option<long> taskDefinitionId)
    {
        if (TaskDefinitionFilterViewModel is not null)
        {
            // Statuses, custom properties and the form are reloaded, and a new view model replaces
            // the old one, so the filter reflects the definition's current data.
            var customProperties = await _tasksService.GetTaskDefinitionCustomProperties(TaskDefinitionFilterViewModel.TaskDefinitionId, CancellationToken);
            var statuses = await _tasksService.GetTaskDefinitionStatuses(TaskDefinitionFilterViewModel.TaskDefinitionId, CancellationToken);
            var formViewModel = await GetFormViewModel(TaskDefinitionFilterViewModel.Model);
            TaskDefinitionFilterViewModel = GetTaskDefinitionViewModel(TaskDefinitionFilterViewModel.Model,
                statuses,
                customProperties,
                this,
                formViewModel);

            // Command invalidation and change notifications run through UIInvoke after the awaited
            // loads.
            UIInvoke(() =>
            {
                InvalidateAllCommands(TaskDefinitionFilterViewModel);
                OnPropertyChanged(nameof(TaskDefinitionFilterViewModel));
                OnPropertyChanged(nameof(TaskDefinitions));
            });
        }

        // Some(id) loads that definition's tasks through GetTasks, while None loads every task
        // through GetAllTasks.
        IEnumerable<MyTask> tasks = await taskDefinitionId.MatchAsync(GetTasks, GetAllTasks);

        tasks = tasks.Filter(a =>
            {
                // -1 stands for no filter. With filter id 7, only tasks whose TaskDefinitionId is
                // 7 pass. Without a filter every task passes, and DistinctBy then keeps the first
                // task for each TaskId.
                var tdid = TaskDefinitionFilterViewModel is not null
                    ? TaskDefinitionFilterViewModel.TaskDefinitionId.Id
                    : -1;
                return a.TaskDefinitionId == tdid || tdid == -1;
            })
            .DistinctBy(a => a.TaskId);

        var assigneeNames = await GetAssigneeNames();
        var fallbackAssigneeName = GetFallbackAssigneeName(assigneeNames);

        // Only existing view models whose TaskId still appears in the loaded tasks are updated.
        // ToArray materialises the selection before Iter changes it.
        taskDefinitionId.Match(GetTaskViewModelsByTaskDefinition, GetAllTasksViewModels)
            .Filter(at => tasks.Any(t => at.Model.TaskId == t.TaskId))
            .ToArray()
            .Iter(t =>
            {
                var task = tasks.First(a => a.TaskId == t.Model.TaskId);
                t.Task = task;
                // First throws if TaskDefinitions holds no view model for the task's definition,
                // so every loaded task's definition must already be in that collection.
                t.TaskDefinitionViewModel = TaskDefinitions.First(a => a.Model.TaskDefinitionId == task.TaskDefinitionId);
            });

        var existingTasks = Tasks.ToArray();
        var allResponses = await _responsesService.GetAllResponses(CancellationTokenSource?.Token ?? CancellationToken.None);
        // DistinctBy runs before ToDictionary, so two responses with the same OfflineId keep the
        // first one instead of throwing a duplicate-key exception.
        var responses = allResponses.DistinctBy(response => response.OfflineId).ToDictionary(response => response.OfflineId);

        IEnumerable<MyTaskPropertyValue> propertyValues = await _tasksService.GetAllCustomPropertiesValues(CancellationToken);
        // Values are grouped per TaskId, so each task's custom property values can be looked up in
        // one step.
        var customPropertyValues = propertyValues.GroupBy(value => value.TaskId).ToDictionary(group => group.Key, group => group.ToArray());

        tasks.Iter(ProcessTask);

        Columns = CreateDataGridColumns();

        OnPropertyChanged(nameof(Columns));

        // The selection is cleared because the grid's columns and rows were just rebuilt.
        SelectedTask = null;

        UIInvoke(() =>
        {
            InvalidateAllCommands(this);
        });

        AllTasksTD.UpdateTasksCount();
    }

    public async Task<ThreadSafeObservableCollection<ITaskDefinitionViewModel>> GetTaskDefinitionViewModels()
    {
        // Whether a definition was selected is captured before the awaits below.
        bool isTaskDefinitionSelected = SelectedTaskDefinition is not null;

        var taskDefs = new ThreadSafeObservableCollection<ITaskDefinitionViewModel>();

        try
        {
            var tds = await _tasksService.GetAllTaskDefinitions(CancellationToken);
            // Definitions are ordered by title, and all their view models are built together
            // through WhenAll.
            taskDefs.AddRange(await tds
                .OrderBy(a => a.Title)
                .Map(GetTaskDefinitionViewModel)
                .WhenAll(CancellationTokenSource?.Token ?? CancellationToken.None));

            if (isTaskDefinitionSelected)
            {
                var settings = await _settingsService.GetSettingsAsync();
                // The saved filter is restored, and AllTasksTD is used when no loaded definition
                // matches it.
                SelectedTaskDefinition = taskDefs.Find(a => a.TaskDefinitionId.Id == settings.TaskDefinitionFilter)
                    .Match(a => a, () => AllTasksTD);
            }
        }
        catch (OperationCanceledException)
        {
            // ignored.
        }
        catch (Exception)
        {
            Logger.Error("An error occured during");
        }

        // AllTasksTD goes at index 0 even after cancellation or an error, so the list always has
        // at least this entry.
        taskDefs.Insert(0, AllTasksTD);

        return taskDefs;
    }

    public async Task Handle(PersistenceEvent @event)
    {
        var settings = await _settingsService.GetSettingsAsync();
        // A refresh happens only when the event's definition equals the saved filter and a
        // definition's Id text matches it. Otherwise an already completed task is awaited.
        await TaskDefinitions.Find(t => settings.TaskDefinitionFilter == @event.TaskDefinitionId
                                  && t.Id.ToString() == settings.TaskDefinitionFilter.ToString())
            .Match(tdvm => RefreshMyTasksViewAsync(tdvm.TaskDefinitionId), () => Task.CompletedTask);
    }

    public async Task Handle(TaskDefinitionFilterChanged @event)
    {
        var settings = await _settingsService.GetSettingsAsync();
        // The settings record is copied with only TaskDefinitionFilter changed.
        await _settingsService.UpdateSettings(settings with
        {
            TaskDefinitionFilter = SelectedTaskDefinition.TaskDefinitionId
        });

        var tasks = await _tasksService.GetAllTaskDefinitions(CancellationToken);

        if (tasks.Any())
        {
            // A successful rule result replaces Managed, and the failure branch keeps the current
            // value.
            SelectedTaskDefinition.Model.Managed = (await _tasksManagementService.GetTaskDefinitionManagementRule(@event.TaskDefinitionId,
                 tasks.Map(td => td.TaskDefinitionId),  CancellationToken))
            .Match(a => a, _ => SelectedTaskDefinition.Model.Managed);

            // The all-tasks entry is not written back as a task definition.
            if (!SelectedTaskDefinition.IsAllTasksTD)
            {
                await _tasksService.UpdateTaskDefinition(SelectedTaskDefinition.Model, CancellationToken);
            }
        }

        // When the chosen definition is unmanaged while team tasks are shown, a switch to my tasks
        // is requested.
        if (!SelectedTaskDefinition.Managed && IsTeamTasksSelected)
        {
            EventBus.Publish(new SwitchToMyTasksRequested());
        }

        // Invalidation comes last, so bindings see the updated Managed value.
        SelectedTaskDefinition.InvalidateAll();
    }
}
