/*
 * Handles bus events for one task view model. Most handlers first drop events whose ids do not
 * match the current Model. Response edits mark the task as modified and not uploaded, store it and
 * publish TaskModified. Form updates store the changed fields and may reload custom properties.
 * Upload events drive Uploading and UploadProgress, and highlighting stays on for eight seconds or
 * until dismissed. The selection and invalidation events only call InvalidateAll.
 */
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;
public partial class MyTaskViewModel 
{
    private async Task OnResponseChanged(ResponseChanged @event)
    {
        if (@event.OfflineId != Model.ResponseOfflineId) return;

        // The flags are set before UpdateTask, so the stored task is saved as modified and not
        // uploaded.
        Model.IsModified = true;
        _taskService.UpdateModifiedTaskFields(Model, Constants.TaskResponseModifiedFieldName);
        Model.UploadStatus = UploadStatus.No;

        await _taskService.UpdateTask(Model, CancellationToken);

        InvalidateAll();
        EventBus.Publish(new TaskModified(Model.TaskId));
    }

    private async Task OnTaskUpdatedFromForm(TaskUpdatedFromForm @event)
    {
        // Both the local Id and the server TaskId must match, so an event for another record of
        // the same task is ignored.
        if (@event.Id != Model.Id || @event.TaskId != Model.TaskId) return;

        await _taskService.UpdateTaskFromForm(Model, @event, TaskDefinition.Model.DefaultTaskSummary, CancellationToken);

        // Custom properties are reloaded from storage only when the form update carried
        // properties.
        if (@event.Properties is not null)
        {
            var taskProperties = await _tasksService.GetTaskCustomPropertiesValues(Model.Id, CancellationToken);
            SetCustomProperties(taskProperties);
        }

        InvalidateAll();
    }

    private void OnTaskUploadStarted(TaskUploadStarted @event)
    {
        // With no Model the comparison is against null, so the event is ignored.
        if (@event.TaskId != Model?.TaskId) return;
        Uploading = true;
    }
    private void OnTaskUploadProgressChanged(TaskUploadProgressChanged @event)
    {
        if (@event.TaskId != Model?.TaskId) return;
        UploadProgress = @event.Progress;
    }
    private void OnTaskUploaded(TaskUploaded @event)
    {
        if (@event.TaskId != Model?.TaskId) return;
        Uploading = false;
    }
    private void OnTaskHighlightingRequested(TaskHighlightingRequested @event)
    {
        if (@event.Id != Model?.Id) return;
        IsHighlighted = true;
        // The timer runs in the background and is not awaited. If a second request comes in, the
        // first request's timer can still end the new highlight before its own eight seconds are
        // up.
        _ = Task.Run(OnHighlightingEnd);
    }
    private async Task OnHighlightingEnd()
    {
        await Task.Delay(8000);
        IsHighlighted = false;
    }
    private void OnTaskHighlightingDismissRequested(TaskHighlightingDismissRequested @event)
    {
        if (@event.Id != Model?.Id) return;
        IsHighlighted = false;
    }
    private void OnTasksSelectionCleared(TasksSelectionCleared @event) => InvalidateAll();
    private void OnTasksSelectionStarted(TasksSelectionStarted @event) => InvalidateAll();
    private void OnTasksInvalidationRequested(TasksInvalidationRequested @event) => InvalidateAll();

    private async Task OnAppStateChanged(AppStateChanged @event)
    {
        // Runs only after the subscription predicate has seen StatusChangeRequested. The status
        // command runs on the UI thread. The flag is cleared last, so a later state change does
        // not offer the status change again.
        await Task.Delay(1500);
        UIInvoke(() => ChangeTaskStatusCommand.Execute(this));
        InvalidateAll();

        PostStatusChangeRequestedAction.IfSome(a => a(this));
        StatusChangeRequested = false;
    }
}
