/*
 * Changes locally stored tasks (due date, status, view date, pin state, assignee and fields coming
 * from a form) and saves each change through the data layer. Most edits add the changed field name
 * to ChangedFields through UpdateModifiedTaskFields, and they set IsModified and reset
 * UploadStatus to No. Reassignment uploads the task before saving it, unassignment calls the API
 * gateway first, and pinning also pins the linked response. Methods that take silentMode rethrow
 * cancellation when it is true. Otherwise they log the exception and return false, as they do for
 * every other exception.
 */
using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Sync;
using TelvoLia.SDK.Interfaces.Services.Tasks;

namespace TelvoLia.SDK.Core.Services.Tasks;

public class TaskService : ITaskService
{
    private readonly ILogger _logger;
    private readonly IDataLayer _dataLayer;
    private readonly IResponsesService _responsesService;
    private readonly IEventBus _eventBus;
    private readonly IApiGW _apiGW;
    private readonly IUploadService _uploadService;
    private readonly bool _devTools;


    public TaskService(IEventBus eventBus, IApiGW apiGW, IDataLayer dataLayer, IResponsesService responsesService, IUploadService uploadService, ILogger logger, AppStartupParameters startupParameters)
    {
        _logger = logger;
        _dataLayer = dataLayer;
        _responsesService = responsesService;
        _eventBus = eventBus;
        _apiGW = apiGW;
        _uploadService = uploadService;
        _devTools = startupParameters.DebugMode;
    }

    public async Task<bool> ChangeTaskDueDate(MyTask task, DateTime newDueDate, bool silentMode, CancellationToken cancellationToken)
    {
        try
        {
            // Marks the task viewed first, which may save it and add ViewDate to ChangedFields.
            // Its bool result is not checked, so a failed view-date save does not stop the
            // due-date change. DueDate is stored as DateTime ticks and Updated as UTC ticks.
            await MarkTaskAsReaded(task);
            task.DueDate = newDueDate.Ticks;
            task.IsModified = true;
            task.Updated = DateTimeOffset.UtcNow.Ticks;
            UpdateModifiedTaskFields(task, nameof(task.DueDate));

            await _dataLayer.MyTasks.UpdateAsync(task, cancellationToken);

            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Due date changed => {newDueDate.ToShortDateString()}");
            return true;
        }
        catch (OperationCanceledException) when (silentMode)
        {
            throw;
        }
        catch (TaskCanceledException) when (silentMode)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Due date change failed due to exception: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> ChangeTaskStatus(MyTask task, MyTaskStatus newStatus, bool silentMode)
    {
        try
        {
            // Captured before MarkTaskAsReaded, because that call can fill ChangedFields. If the
            // task is already modified and has no recorded field names, StatusId is not added. For
            // example, an unviewed task with IsModified true and empty ChangedFields ends up with
            // ChangedFields ViewDate only.
            bool isResponseModified = task.IsModified && string.IsNullOrEmpty(task.ChangedFields);

            await MarkTaskAsReaded(task);
            task.StatusId = newStatus.StatusId;
            task.IsModified = true;
            // Reset directly because the UpdateModifiedTaskFields call below, which also resets
            // it, may be skipped.
            task.UploadStatus = UploadStatus.No;
            task.Updated = DateTimeOffset.UtcNow.Ticks;

            if (!isResponseModified)
            {
                UpdateModifiedTaskFields(task, nameof(task.StatusId));
            }

            // Unlike the due-date change, this save runs without a cancellation token.
            await _dataLayer.MyTasks.UpdateAsync(task);

            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Status changed => {newStatus.Title}");
            return true;
        }
        catch (OperationCanceledException) when (silentMode)
        {
            throw;
        }
        catch (TaskCanceledException) when (silentMode)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Status change failed due to exception: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> MarkTaskAsReaded(MyTask task)
    {
        try
        {
            // Only the first view is recorded. A task that already has a ViewDate returns true
            // without saving anything.
            if (task.ViewDate > 0)
            {
                return true;
            }

            // ViewDate uses local-time ticks. Being a ViewDate change, it leaves UploadStatus as
            // it was, and IsModified is not set here.
            task.ViewDate = DateTimeOffset.Now.Ticks;
            UpdateModifiedTaskFields(task, nameof(task.ViewDate));
            await _dataLayer.MyTasks.UpdateAsync(task);
            return true;
        }
        catch (Exception ex)
        {
            // Every exception is logged and turned into false, cancellation included, because this
            // method has no silentMode.
            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Mark task as readed failed due to exception: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> PinTask(MyTask task)
    {
        try
        {
            await ChangeTaskPinState(task, true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Pin task failed due to exception: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Saves the pin flag and publishes TaskPinStateChanged before touching the response. If the
    /// response lookup or the pin call throws, the task is already saved and the event already sent
    /// while the caller returns false. A task with no response for its ResponseOfflineId skips the
    /// response step. The response calls use CancellationToken.None and cannot be cancelled. Pin
    /// changes leave ChangedFields, IsModified and UploadStatus untouched.
    /// </summary>
    private async Task ChangeTaskPinState(MyTask task, bool newPinState)
    {
        task.Pinned = newPinState;

        await _dataLayer.MyTasks.UpdateAsync(task);
        _eventBus.Publish(new TaskPinStateChanged(task.TaskId, task.Pinned));

        await (await _responsesService.GetResponse(task.ResponseOfflineId))
            .IfSomeAsync(response => newPinState ? _responsesService.PinResponse(response, CancellationToken.None) : _responsesService.UnPinResponse(response, CancellationToken.None));

        _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Pin state changed => {newPinState}");
    }

    public async Task<bool> ReassingTask(MyTask task, long newAssignee, bool silentMode, CancellationTokenSource cts)
    {
        try
        {
            task.AssigneeId = newAssignee;
            UpdateModifiedTaskFields(task, nameof(task.AssigneeId));
            task.IsModified = true;

            // The change is uploaded before it is saved locally, with empty progress and
            // completion callbacks. If the upload returns false, the method returns false and the
            // new AssigneeId exists only on the in-memory object.
            if (!await _uploadService.UploadTask(task, _ => { }, (_, _) => { }, cts))
            {
                return false;
            }

            await _dataLayer.MyTasks.UpdateAsync(task);

            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Task assignee changed => {newAssignee}");
            return true;
        }
        catch (OperationCanceledException) when (silentMode)
        {
            throw;
        }
        catch (TaskCanceledException) when (silentMode)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Task reassing failed due to exception: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> UnassingTask(MyTask task, bool silentMode, CancellationToken cancellationToken)
    {
        try
        {
            // The server unassign runs first. AssigneeId is set to -1 and saved only if that call
            // does not throw, and ChangedFields is not updated for this change.
            await _apiGW.UnassignTaskAsync(_logger, task.TaskId, cancellationToken);

            task.AssigneeId = -1L;
            await _dataLayer.MyTasks.UpdateAsync(task);

            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Task unassigned");
            return true;
        }
        catch (OperationCanceledException) when (silentMode)
        {
            throw;
        }
        catch (TaskCanceledException) when (silentMode)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Task unassign failed due to exception: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> UnpinTask(MyTask task)
    {
        try
        {
            await ChangeTaskPinState(task, false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.TaskId}; Unpin task failed due to exception: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// ChangedFields holds comma-separated field names with no duplicates, as the task upload
    /// splits them. Adding "StatusId" to "ViewDate" gives "ViewDate,StatusId"; adding it again
    /// changes nothing.
    /// </summary>
    public void UpdateModifiedTaskFields(MyTask task, string modifiedField)
    {

        string[]? modifiedFields = null;

        if (!string.IsNullOrEmpty(task.ChangedFields))
        {
            // Split on commas without trimming, so a stored name with spaces around it would not
            // match modifiedField.
            modifiedFields = task.ChangedFields.Split(',');

            // A name that is already present leaves the array as it is. Otherwise the names are
            // copied into an array one longer, with the new name in the last slot.
            if (!modifiedFields!.Any(c => c == modifiedField))
            {
                string[] newModifiedFields = new string[modifiedFields.Length + 1];
                modifiedFields.CopyTo(newModifiedFields, 0);
                newModifiedFields[modifiedFields.Length] = modifiedField;

                modifiedFields = newModifiedFields;
            }
        }
        else
        {
            modifiedFields = new[] { modifiedField };
        }

        // Rejoined even when nothing changed, which gives back the same string.
        task.ChangedFields = string.Join(",", modifiedFields);

        // Only a ViewDate change keeps the current UploadStatus. Adding ViewDate to an empty list
        // gives ViewDate with UploadStatus untouched, while adding DueDate also sets UploadStatus
        // to No.
        if (modifiedField != nameof(task.ViewDate))
        {
            task.UploadStatus = UploadStatus.No;
        }
    }

    public async Task UpdateTaskFromForm(MyTask task, TaskUpdatedFromForm updateInfo, string defaultTaskSummary, CancellationToken cancellationToken)
    {
        // Set unconditionally, even when the form carries no status, properties, summary or
        // description.
        task.IsModified = true;
        task.UploadStatus = UploadStatus.No;

        updateInfo.StatusId.IfSome(statusId =>
        {
            _logger.Information($"Task {task.TaskId} status based on form is to {statusId}");
            // Records both Response and StatusId, so an empty list becomes Response,StatusId.
            UpdateModifiedTaskFields(task, "Response");
            task.StatusId = statusId;
            UpdateModifiedTaskFields(task, nameof(task.StatusId));

        });

        if (updateInfo.Properties != null)
        {
            // Each property value is looked up by ValueId and by the task's local Id, not TaskId.
            // An existing row gets the new Value; otherwise a new row is inserted. The resulting
            // tasks are awaited through WhenAll. Property changes are not added to ChangedFields.
            await updateInfo.Properties.Map(async value =>
            {
                var allValues = (await _dataLayer.MyTaskPropertyValues.GetManyAsync(c => c.ValueId == value.Id && c.TaskId == task.Id, cancellationToken))
                    .HeadOrNone();
                await allValues.Match(async _ =>
                {
                    _.Value = value.Value;
                    await _dataLayer.MyTaskPropertyValues.UpdateAsync(_);
                }, async () =>
                {
                    await _dataLayer.MyTaskPropertyValues.InsertAsync(new MyTaskPropertyValue
                    {
                        TaskId = task.Id,
                        Value = value.Value,
                        ValueId = value.Id
                    });
                });
            }).WhenAll(default);
        }

        // A null or empty summary falls back to defaultTaskSummary. The description is taken as
        // given, including empty.
        updateInfo.Summary.IfSome(c => task.Summary = string.IsNullOrEmpty(c) ? defaultTaskSummary : c);
        updateInfo.Description.IfSome(c => task.Description = c);
        await _dataLayer.MyTasks.UpdateAsync(task);

        // Both events are published only after the save. TaskStatusChanged is sent even when the
        // form supplied no status.
        _eventBus.Publish(new TaskModified(task.TaskId));
        _eventBus.Publish(new TaskStatusChanged(task.TaskId, task.TaskDefinitionId));
    }

    public Task<bool> UploadTask(MyTask task, Action<int> onUploadProgressChanged, Action<MyTask, bool> onUploadFinished, CancellationTokenSource cancellationTokenSource)
    {
        // The same upload call that ReassingTask makes, here with the caller's callbacks and
        // cancellation source.
        return _uploadService.UploadTask(task, onUploadProgressChanged, onUploadFinished, cancellationTokenSource);
    }

    public Task<long> SaveNewTask(MyTask task, CancellationToken cancellationToken)
    {
        // Inserts the task as given and returns the repository's long result. ChangedFields,
        // IsModified and UploadStatus are not touched.
        return _dataLayer.MyTasks.InsertAsync(task, cancellationToken);
    }

    public Task<bool> UpdateTask(MyTask task, CancellationToken cancellationToken)
    {
        return _dataLayer.MyTasks.UpdateAsync(task, cancellationToken);
    }
}
