/*
 * Reads task data through the injected data layer: tasks, task definitions, statuses, custom
 * properties, custom property values and filter columns. It also writes back task definitions.
 * Most methods pass straight to a repository's GetAllAsync, or to GetManyAsync with a predicate on
 * one id. Single-record lookups wrap the first match in an Option. Counting an assignee's open
 * tasks is the only method with its own logic, using a caller-supplied status map to leave out
 * closed statuses.
 */
using LanguageExt;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services.Tasks;

namespace TelvoLia.SDK.Core.Services.Tasks;

public class TasksService : ITasksService
{
    private readonly IDataLayer _dataLayer;

    public TasksService(IDataLayer dataLayer)
    {
        _dataLayer = dataLayer;
    }

    public Task<IEnumerable<MyTaskPropertyValue>> GetAllCustomPropertiesValues(CancellationToken cancellationToken)
    {
        return _dataLayer.MyTaskPropertyValues.GetAllAsync(cancellationToken);
    }

    public Task<IEnumerable<TaskDefinition>> GetAllTaskDefinitions(CancellationToken cancellationToken)
    {
        return _dataLayer.TaskDefinitions.GetAllAsync(cancellationToken);
    }

    public Task<IEnumerable<MyTask>> GetAllTasks(CancellationToken cancellationToken)
    {
        return _dataLayer.MyTasks.GetAllAsync(cancellationToken);
    }

    public Task<IEnumerable<MyTaskPropertyValue>> GetTaskCustomPropertiesValues(long taskId, CancellationToken cancellationToken)
    {
        return _dataLayer.MyTaskPropertyValues.GetManyAsync(cpValue => cpValue.TaskId == taskId, cancellationToken);
    }

    /// <summary>
    /// The first matching definition becomes Some; an empty result becomes None rather than null or
    /// an exception.
    /// </summary>
    public async Task<Option<TaskDefinition>> GetTaskDefinition(long taskDefinitionId, CancellationToken cancellationToken)
    {
        return (await _dataLayer.TaskDefinitions.GetManyAsync(td => td.TaskDefinitionId == taskDefinitionId, cancellationToken)).HeadOrNone();
    }

    public Task<IEnumerable<TaskDefinitionCustomProperty>> GetTaskDefinitionCustomProperties(long taskDefinitionId, CancellationToken cancellationToken)
    {
        return _dataLayer.TaskDefinitionCustomProperties.GetManyAsync(cp => cp.TaskDefinitionId == taskDefinitionId, cancellationToken);
    }

    public Task<IEnumerable<TaskDefinitionCustomProperty>> GetAllTaskDefinitionsCustomProperties(CancellationToken cancellationToken)
    {
        return _dataLayer.TaskDefinitionCustomProperties.GetAllAsync(cancellationToken);
    }

    public Task<IEnumerable<MyTaskStatus>> GetTaskDefinitionStatuses(long taskDefinitionId, CancellationToken cancellationToken)
    {
        return _dataLayer.MyTaskStatuses.GetManyAsync(status => status.TaskDefinitionId == taskDefinitionId, cancellationToken);
    }

    public Task<IEnumerable<MyTaskStatus>> GetAllTaskStatuses(CancellationToken cancellationToken)
    {
        return _dataLayer.MyTaskStatuses.GetAllAsync(cancellationToken);
    }

    public Task<IEnumerable<MyTask>> GetTasks(long taskDefinitionId, CancellationToken cancellationToken)
    {
        return _dataLayer.MyTasks.GetManyAsync(task => task.TaskDefinitionId == taskDefinitionId, cancellationToken);
    }

    /// <summary>
    /// Works like GetTaskDefinition: the first row with this TaskId becomes Some, and no match
    /// becomes None.
    /// </summary>
    public async Task<Option<MyTask>> GetTask(long taskId, CancellationToken cancellationToken)
    {
        return (await _dataLayer.MyTasks.GetManyAsync(task => task.TaskId == taskId, cancellationToken)).HeadOrNone();
    }

    public Task<IEnumerable<TaskDefinitionFilterColumn>> GetTaskDefinitionFilterColumns(long taskDefinitionId, CancellationToken cancellationToken)
    {
        return _dataLayer.TaskDefinitionFilterColumns.GetManyAsync(filterColumn => filterColumn.TaskDefinitionId == taskDefinitionId, cancellationToken);
    }

    /// <summary>
    /// Counts tasks for this assignee and definition whose status is not closed, counting each
    /// TaskId once. For example, if statuses maps 3 to a closed status, a task with StatusId 3 is
    /// skipped, while two rows sharing TaskId 7 add only 1.
    /// </summary>
    public async Task<long> GetTasksCount(long assigneeId, long taskDefinitionId, IDictionary<long, MyTaskStatus> statuses, CancellationToken cancellationToken)
    {
        var pendingTasks = await _dataLayer.MyTasks.GetManyAsync(c => c.AssigneeId == assigneeId && c.TaskDefinitionId == taskDefinitionId && !IsClosedTaskStatus(statuses, c.StatusId), cancellationToken);
        return pendingTasks.DistinctBy(c => c.TaskId).Count();
    }

    public Task UpdateTaskDefinition(TaskDefinition taskDefinition, CancellationToken cancellationToken)
    {
        return _dataLayer.TaskDefinitions.UpdateAsync(taskDefinition, cancellationToken);
    }

    /// <summary>
    /// A status id missing from the map counts as open. Checking ContainsKey first avoids the
    /// KeyNotFoundException the indexer would throw.
    /// </summary>
    private bool IsClosedTaskStatus(IDictionary<long, MyTaskStatus> statuses, long statusId)
    {
        return statuses.ContainsKey(statusId) && statuses[statusId].Closed;
    }
}
