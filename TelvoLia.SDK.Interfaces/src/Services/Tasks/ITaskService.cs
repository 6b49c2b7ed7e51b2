/*
 * Changes MyTask records: modified fields, form-driven updates, pinning, status, assignment, due
 * date and read state. It also saves and uploads them. Most of these methods return a bool, and
 * several take silentMode.
 */
namespace TelvoLia.SDK.Interfaces.Services.Tasks;

using LanguageExt;
using System;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;

public interface ITaskService
{
    void UpdateModifiedTaskFields(MyTask task, string modifiedField);

    Task UpdateTaskFromForm(MyTask task,
        TaskUpdatedFromForm updateInfo,
        string defaultTaskSummary,
        CancellationToken cancellationToken);

    Task<bool> PinTask(MyTask task);

    Task<bool> UnpinTask(MyTask task);

    Task<bool> ChangeTaskStatus(MyTask task, MyTaskStatus newStatus, bool silentMode);

    Task<bool> UnassingTask(MyTask task, bool silentMode, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the unassign call, takes a CancellationTokenSource instead of a token.
    /// </summary>
    Task<bool> ReassingTask(MyTask task, long newAssignee, bool silentMode, CancellationTokenSource cts);

    Task<bool> ChangeTaskDueDate(MyTask task, DateTime newDueDate, bool silentMode, CancellationToken cancellationToken);

    Task<bool> MarkTaskAsReaded(MyTask task);

    /// <summary>
    /// Same signature as IUploadService.UploadTask: progress as an int, completion with the task
    /// and a bool.
    /// </summary>
    Task<bool> UploadTask(
        MyTask task,
        Action<int> onUploadProgressChanged,
        Action<MyTask, bool> onUploadFinished,
        CancellationTokenSource cancellationTokenSource);

    Task<long> SaveNewTask(MyTask task, CancellationToken cancellationToken);

    Task<bool> UpdateTask(MyTask task, CancellationToken cancellationToken);
}
