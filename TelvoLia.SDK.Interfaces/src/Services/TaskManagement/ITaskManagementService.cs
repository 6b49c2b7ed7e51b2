/*
 * Performs management actions on a TaskDTO: reassign, unassign, assign to me and change due date,
 * each returning bool and taking a silentMode flag. It also fetches response parameters, task
 * history and existence checks.
 */
namespace TelvoLia.SDK.Interfaces.Services.TaskManagement;

using LanguageExt;
using LanguageExt.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Tasks;

public interface ITaskManagementService
{
    Task<bool> ReassignTask(TaskDTO task, long newAssignee, bool silentMode, CancellationToken cancellationToken);
    
    Task<bool> UnassignTask(TaskDTO task, bool silentMode, CancellationToken cancellationToken);
    
    Task<bool> AssignTaskToMe(TaskDTO task, bool silentMode, CancellationToken cancellationToken);
    
    Task<bool> ChangeTaskDueDate(TaskDTO task, DateTimeOffset newDueDate, bool silentMode, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the response URL, respondent name and update date needed to open the task's response, or
    /// a failure inside the Result.
    /// </summary>
    Task<Result<(string ResponseUrl, string RespondentName, DateTime UpdateDate)>> GetManagedTaskResponseParams(TaskDTO task, CancellationToken cancellationToken);
    
    Task<IEnumerable<TaskHistoryDTO>> GetTaskHistory(TaskDTO task, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a TaskDTO for the id rather than a bool, unlike the task definition existence check.
    /// </summary>
    Task<TaskDTO> CheckTaskExistence(long taskId, CancellationToken cancellationToken);
    
    Task<bool> CheckTDExistence(long tdId, CancellationToken cancellationToken);
    
    /// <summary>
    /// Takes an array of task definition ids and answers with one bool for the whole set.
    /// </summary>
    Task<bool> IsTeamTaskAvailable(long[] tdIds, CancellationToken cancellationToken);
}
