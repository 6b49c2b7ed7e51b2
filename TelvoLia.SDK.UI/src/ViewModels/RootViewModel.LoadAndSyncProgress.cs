/*
 * Reacts to bus events reporting that forms, task definitions, tasks, data models and tab metadata
 * have finished loading, and to changes in sync stage and progress. Each load handler finds the
 * form view model or task definition view model whose id matches the event, sets its loaded flags,
 * attaches form view models to task definitions and refreshes state so bound views update. The
 * metadata handlers also restart content loading, drop tasks whose definitions are gone, and
 * switch between the tasks, forms and blank pages depending on which tabs are visible and on
 * Synced. Sync progress runs from 0 to 100 across three stages. Deep link events are executed,
 * deferred to a sync or rejected, depending on sync state and whether the link's target is
 * available.
 */
using LanguageExt;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using NetSparkle;
using System.Data;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using ToastNotifications;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Views;
using static LanguageExt.Prelude;
using File = System.IO.File;

namespace TelvoLia.SDK.UI.ViewModels;

public partial class RootViewModel : ViewModelBase, IRootViewModel
{
    #region Private members
    private async Task OnFormLoadCompleted(FormLoadCompleted @event)
    {
        Logger.Verbose($"DEBUG !!! Form load completed: {@event.FormId}");

        try
        {
            // Holding TDLoadSemaphore serializes this handler with any other code awaiting the
            // same semaphore. The release in the finally block runs even when a lookup throws.
            await TasksViewModel.TDLoadSemaphore.WaitAsync();

            // When the form exists, the matching task definition gets its form view model; when it
            // does not, the matching task definition's state is refreshed, which marks it
            // inactive. The async lambdas only run synchronous work, so awaiting Match adds no
            // extra ordering.
            await FormsViewModel.Forms
                .ToArray()
                .Find(formVM => formVM.Model.FormId == @event.FormId)
                .Match(
                    async formVM => TasksViewModel.TaskDefinitions
                        .ToArray()
                        .Find(tdVM => tdVM.Model.FormId == formVM.Model.FormId)
                        .Iter(tdVM => tdVM.SetFormViewModel(formVM)),
                    async () => TasksViewModel.TaskDefinitions
                        .ToArray()
                        .Find(tdVM => tdVM.Model.FormId == @event.FormId)
                        .Iter(tdVM => tdVM.UpdateTDState()));

            // Only a task definition given its form above is refreshed and has its resources
            // marked loaded.
            await TasksViewModel.TaskDefinitions
                .ToArray()
                .Find(tdVM => tdVM.HasAttachedForm && tdVM.Model.FormId == @event.FormId && tdVM.FormViewModel != null)
                .IfSomeAsync(async tdVM =>
                {
                    // UpdateTDState is marshalled through UIInvoke, while ResourcesLoaded is set
                    // on the calling thread.
                    UIInvoke(tdVM.UpdateTDState);
                    tdVM.FormViewModel.ResourcesLoaded = true;
                });
        }
        finally
        {
            TasksViewModel.TDLoadSemaphore.Release();
        }
    }

    /// <summary>
    /// The form view model's flag is set synchronously. The task definition update is an async
    /// lambda handed to IfSome and is not awaited, so this handler returns before
    /// UpdateTDFormViewModel finishes.
    /// </summary>
    private void OnFormDataModelsLoaded(FormDataModelsLoaded @event)
    {
        var formVM = FormsViewModel.Forms.Find(formVM => formVM.Model.FormId == @event.FormId);
        formVM.IfSome(formVM => formVM.DataModelsLoaded = true);

        TasksViewModel.TaskDefinitions.Find(tdVM =>
                tdVM.HasAttachedForm && tdVM.Model.FormId == @event.FormId)
            .IfSome(async tdVM =>
            {
                // The attached form view model is flagged only when UpdateTDFormViewModel returns
                // true. UpdateTDState runs in either case.
                if (await UpdateTDFormViewModel(@event.FormId, tdVM))
                {
                    tdVM.FormViewModel.DataModelsLoaded = true;
                }

                tdVM.UpdateTDState();
            });
    }

    /// <summary>
    /// Follows the same pattern as OnFormDataModelsLoaded. Here the task definition's form view
    /// model gets ResourcesLoaded whatever UpdateTDFormViewModel returns.
    /// </summary>
    private void OnFormDependenciesLoaded(FormResourcesLoaded @event)
    {
        var formVM = FormsViewModel.Forms.Find(formVM => formVM.Model.FormId == @event.FormId);
        formVM.IfSome(formVM =>
        {
            formVM.ResourcesLoaded = true;
        });

        TasksViewModel.TaskDefinitions.Find(tdVM =>
            tdVM.HasAttachedForm && tdVM.Model.FormId == @event.FormId).IfSome(async tdVM =>
        {
            await UpdateTDFormViewModel(@event.FormId, tdVM);

            tdVM.FormViewModel.ResourcesLoaded = true;
            tdVM.UpdateTDState();
        });
    }

    private void OnFormResponsesLoaded(FormResponsesLoaded @event)
    {
        // The form view model must match both the form id and the version, but the task definition
        // below is matched by form id alone.
        var formVM = FormsViewModel.Forms.Find(formVM =>
            formVM.Model.FormId == @event.FormId && formVM.Model.Version == @event.Version);

        formVM.IfSome(async formVM =>
        {
            // Responses are awaited before Loading is cleared and ResponsesLoaded is set, so the
            // form never shows as loaded with its responses missing.
            await formVM.LoadReponses();
            formVM.Loading = false;
            formVM.ResponsesLoaded = true;

            formVM.UpdateFormState();

            FormsViewModel.OnPropertyChanged(nameof(FormsViewModel.PlaceholderVisible));
        });

        TasksViewModel.TaskDefinitions.Find(tdVM => tdVM.HasAttachedForm && tdVM.Model.FormId == @event.FormId)
            .IfSome(async tdVM =>
            {
                await UpdateTDFormViewModel(@event.FormId, tdVM);

                // Each task of this definition is paired with the response whose OfflineId equals
                // the task's ResponseOfflineId. Tasks without such a response are left unchanged.
                var responses = await _responsesService.GetResponses(@event.FormId, CancellationToken);

                // ToArray snapshots the matching tasks before they are modified.
                var tasks = TasksViewModel.Tasks.Filter(task => task?.TaskDefinitionId == tdVM.TaskDefinitionId).ToArray();
                
                tasks.Iter(task => responses.Find(formResponse => formResponse.OfflineId == task.ResponseOfflineId)
                    .IfSome(response =>
                    {
                        // An existing form view model on the response is kept; only a missing one
                        // is filled from the task definition.
                        if (task.FormResponseViewModel.FormViewModel == null)
                        {
                            task.FormResponseViewModel.FormViewModel = tdVM.FormViewModel;
                        }

                        task.FormResponseViewModel.Model = response;
                        task.Response = response;
                        task.InvalidateAll();
                    }));

                tdVM.UpdateTDState();
            });
    }

    private void OnTDTasksLoaded(TDTasksLoaded @event)
    {
        TasksViewModel.TaskDefinitions.ToArray().Find(tdVM => tdVM.Model.TaskDefinitionId == @event.TaskDefinitionId)
            .IfSome(tdVM =>
            {
                tdVM.Loading = false;
                tdVM.UpdateTDState();

                tdVM.UpdateTasksCount();
                // Content loading is started but not awaited, so the counts and invalidations
                // below run while it loads.
                TasksViewModel.LoadContentAsync(@event.TaskDefinitionId, None).ConfigureAwait(false);
            });

        TasksViewModel.AllTasksTD.UpdateTasksCount();

        // The all-tasks entry stops loading only when every other definition has. For example,
        // with three definitions of which two have loaded, it stays loading. With no other
        // definitions, All is true and loading ends at once.
        if (TasksViewModel.TaskDefinitions.Filter(tdVM => !tdVM.IsAllTasksTD).All(tdVM => !tdVM.Loading))
        {
            TasksViewModel.AllTasksTD.Loading = false;
        }

        TasksViewModel.OnPropertyChanged(nameof(TasksViewModel.PlaceholderVisible));

        // The array copy lets tasks be invalidated without enumerating the live collection. Null
        // entries are skipped.
        TasksViewModel.Tasks.ToArray().Iter(task =>
        {
            if (task is null) return;

            task.InvalidateAll();
        });
    }

    private void OnDataModelLoaded(DataModelLoaded @event)
    {
        // Only inactive definitions are flagged. Their contact manager model must match the event,
        // and the event's view must match either the contact manager view or the assigned view.
        TasksViewModel.TaskDefinitions.Filter(tdVM =>
                tdVM.IsInactive && tdVM.Model.ContactManagerModelId == @event.ModelId &&
                (tdVM.Model.ContactManagerViewId == @event.ViewId || tdVM.Model.AssignedViewId == @event.ViewId))
            .Iter(tdVM => tdVM.ContactManagerLoaded = true);
    }

    private async Task OnFormsMetadataLoaded(FormsMetadataLoaded @event)
    {
        // Captured before StartLoadContent reloads the forms, so it can be compared with
        // hasFormsAfter.
        var hasFormsBefore = FormsViewModel.Forms.Any();
        var oldFormsVersions = FormsViewModel.Forms.ToArray() ?? System.Array.Empty<IFormViewModel>();

        FormsMetadataLoaded = true;

        await FormsViewModel.StartLoadContent(!Synced, true);

        var hasFormsAfter = FormsViewModel.Forms.Any();

        if (!Synced)
        {
            MarkFormsAsLoading();
        }

        FormsViewModel.InvalidateAll();

        FormsViewModel.Forms.Iter(form => form.InvalidateAll());

        // Any form that reports a newer version available is marked as an old version.
        FormsViewModel.Forms.Filter(formVM => formVM.NewVersionAvailable).Iter(formVM => formVM.IsOldVersion = true);

        // Navigation is skipped if the tasks tab is visible, the forms tab is hidden, or, after
        // sync, forms existed before or none exist now. Example: synced, no forms before, two
        // after, tasks tab hidden and forms tab visible, so it goes to the forms page. Both paths
        // end at full opacity.
        if (TasksTabVisible || !FormsTabVisible || Synced && (hasFormsBefore || !hasFormsAfter))
        {
            FormsTabOpacity = 1;
            return;
        }

        FormsExpanded = true;
        UIInvoke(() => NavigateToFormsCommand.Execute(null));
        FormsTabOpacity = 1;
    }

    private async Task OnTDMetadataLoaded(TDMetadataLoaded @event)
    {
        // Full opacity replaces the 0.6 that OnTabsMetadataLoaded sets before the first sync.
        TaskDefinitionsMetadataLoaded = true;
        TasksTabOpacity = 1;

        await TasksViewModel.StartLoadTaskDefinitions();

        if (!Synced)
        {
            MarkTDsAsLoading();
        }

        if (TasksTabVisible && !Synced)
        {
            TasksExpanded = true;
            UIInvoke(() => NavigateToTasksCommand.Execute(null));
        }

        // Collects the definition ids still referenced by tasks but missing from TaskDefinitions.
        // Example: tasks on A, A and B with only A defined gives [B].
        var removedTDs = TasksViewModel.Tasks.Map(task => task.TaskDefinitionId).Distinct()
            .Filter(tdId => !TasksViewModel.TaskDefinitions.Any(tdVM => tdVM.TaskDefinitionId == tdId)).ToArray();

        // ToArray materializes the matches first, so removing tasks does not change the sequence
        // being enumerated.
        TasksViewModel.Tasks
            .Filter(task => removedTDs.Any(tdId => task.TaskDefinitionId == tdId))
            .ToArray()
            .Iter(task => TasksViewModel.Tasks.Remove(task));

        // If the selected definition was removed, the view is sent back to the tasks page.
        if (removedTDs.Any(tdId => TasksViewModel.SelectedTaskDefinition?.TaskDefinitionId == tdId))
        {
            UIInvoke(() => NavigateToTasksCommand.Execute(null));
        }

        TasksViewModel.InvalidateAll();

        TasksViewModel.Tasks.Iter(task => task.InvalidateAll());

        OnPropertyChanged(nameof(StartFormButtonVisible));
    }

    private async Task OnTabsMetadataLoaded(TabsMetadataLoaded @event)
    {
        // Sync settings are awaited before any of the view models are invalidated.
        await _userService.LoadSyncSettings();
        InvalidateAll();
        TasksViewModel.InvalidateAll();
        TasksViewModel.ResetTasksFilters();
        FormsViewModel.InvalidateAll();

        TabsMetadataLoaded = true;

        if (!Synced)
        {
            FormsViewModel.OnPropertyChanged(nameof(FormsViewModel.PlaceholderVisible));
            TasksViewModel.OnPropertyChanged(nameof(TasksViewModel.PlaceholderVisible));
            // Before the first sync both tabs are dimmed. OnFormsMetadataLoaded and
            // OnTDMetadataLoaded later raise them to 1.
            TasksTabOpacity = .6;
            FormsTabOpacity = .6;
        }

        UIInvoke(() =>
        {
            // With both tabs hidden the blank page is shown. Otherwise, leaving a page whose tab
            // is hidden moves to the other tab.
            if (!FormsTabVisible && !TasksTabVisible)
            {
                this.NavigateTo<IBlankPage>();
            }
            else if (!FormsTabVisible && CurrentPage is IFormsPage)
            {
                NavigateToTasksCommand.Execute(null);
            }
            else if (!TasksTabVisible && CurrentPage is ITasksPage)
            {
                NavigateToFormsCommand.Execute(null);
            }
        });

        EventBus.Publish(new UpdateNavPaneContentMaxHeightRequested());
    }

    private void UpdateSyncStage(SyncStageChanged @event)
    {
        // Each stage event marks that stage done and starts the next, advancing progress in
        // thirds: Upload goes to 33, Settings to 66, Download to 100. Other stages change
        // nothing.
        switch (@event.Stage)
        {
            case SyncStages.Upload:
                UploadStageCompleted = true;
                UploadStageStarted = false;

                SyncSettingStageStarted = true;
                SyncProgress = 33;
                SyncStage = SyncStages.Settings;

                break;
            case SyncStages.Settings:
                SyncSettingStageCompleted = true;
                SyncSettingStageStarted = false;

                DownloadStageStarted = true;
                SyncProgress = 66;
                SyncStage = SyncStages.Download;

                break;
            case SyncStages.Download:
                DownloadStageStarted = false;
                DownloadStageCompleted = true;
                SyncProgress = 100;

                break;
        }
    }

    private void UpdateSyncSubstage(SyncSubstageChanged @event)
    {
        UploadAllStage = @event.Substage;
        SyncSubStage = @event.Substage;
    }

    private void UpdateUploadAllProgress(UploadAllProgressChanged @event)
    {
        UploadAllProgress = @event.Progress;
        // Maps upload progress into the first third of overall progress: 90 gives 30. This matches
        // the 33 set when the upload stage completes.
        SyncProgress = UploadAllProgress / 3;
    }

    private void UpdateSyncProgress(SyncProgressChanged @event)
    {
        // Overwrites the combined progress directly, without the stage scaling used for upload.
        SyncProgress = @event.Progress;
    }

    public bool Synced
    {
        get => _synced;
        // Raises PropertyChanged on every assignment, even when the value is unchanged.
        set
        {
            _synced = value;
            OnPropertyChanged(nameof(Synced));
        }
    }

    private void MoveToDefaultPage(bool forceDefaultPage = false)
    {
        SettingsSelected = false;
        DashboardsSelected = false;

        // A forced move, or a move from the blank page, goes to tasks if visible, else forms, else
        // blank. The branches below only move away from a page that does not fit the visible tabs;
        // the settings page is kept only when both tabs are hidden.
        if (CurrentPage is IBlankPage || forceDefaultPage)
        {
            var page = TasksTabVisible ? this.NavigateTo<ITasksPage>() :
                FormsTabVisible ? this.NavigateTo<IFormsPage>() : this.NavigateTo<IBlankPage>();
        }
        else if (!TasksTabVisible && FormsTabVisible && CurrentPage is not IFormsPage)
        {
            this.NavigateTo<IFormsPage>();
        }
        else if (TasksTabVisible && !FormsTabVisible && CurrentPage is not ITasksPage)
        {
            this.NavigateTo<ITasksPage>();
        }
        else if (!TasksTabVisible && !FormsTabVisible && CurrentPage is not ISettingsPage)
        {
            this.NavigateTo<IBlankPage>();
        }

        // After any navigation the bindings, per-definition task counts and sorting are refreshed.
        InvalidateAll();
        TasksViewModel.TaskDefinitions.Iter(tdVM => tdVM.UpdateTasksCount());
        TasksViewModel.UpdateSortingOnViews();
    }

    private async Task OnDeepLinkExecutionNeeded(DeepLinkExecutionNeeded @event)
    {
        // Without a pending sequence nothing happens.
        await _deepLinkService.DeepLinkSequence.IfSomeAsync(async sequence =>
        {
            if (SyncInProgress)
            {
                NegativeNotification(NotificationTypes.DeepLinkCannotBeProcessedDueToSyncInProgress);
                return;
            }

            // CheckVotingState runs on the UI thread. A false result abandons the link before any
            // selection is cleared.
            if (!UIInvoke(CheckVotingState)) return;

            // Open selections and detail views in both task lists are closed before the link is
            // followed.
            TasksViewModel.SelectedTask = null;
            ManagedTasksViewModel.SelectedTask = null;
            TasksViewModel.TaskDetailsViewVisible = false;
            ManagedTasksViewModel.TaskDetailsViewVisible = false;

            if (await CheckLinkTargetAvailability(sequence))
            {
                await ExecuteDeepLinkSequence(sequence);
                return;
            }

            // If the target is missing and the link asks for a sync, an incremental sync is
            // requested and the link is not executed now.
            if (sequence.DeepLink.Sync)
            {
                EventBus.Publish(new SyncRequested(SyncType.Incremental, SyncTriggeredBy.DeepLink));
                return;
            }

            // If the target is missing and no sync is requested, the sequence still runs, and the
            // user is then told the target was not found.
            await ExecuteDeepLinkSequence(sequence);
            NegativeNotification(NotificationTypes.DeepLinkTargetNotFound);
        });
    }
    #endregion
}
