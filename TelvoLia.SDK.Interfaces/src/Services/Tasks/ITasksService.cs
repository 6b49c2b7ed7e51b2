/*
 * Declares asynchronous reads of task definitions, their statuses, custom properties and filter
 * columns, and of tasks and their property values, plus one update of a definition. Lookups by a
 * single id return a LanguageExt Option, so a result that may be absent comes back as None instead
 * of null. Lists come back as sequences. Every call takes a CancellationToken, so a caller can
 * abandon a load in flight.
 */
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.SDK.DTO.Entities.Tasks;

namespace TelvoLia.SDK.Interfaces.Services.Tasks
{
    public interface ITasksService
    {
        Task<IEnumerable<TaskDefinition>> GetAllTaskDefinitions(CancellationToken cancellationToken);

        /// <summary>
        /// The result may be absent, and absence is carried as None rather than as a null
        /// definition.
        /// </summary>
        Task<Option<TaskDefinition>> GetTaskDefinition(long taskDefinitionId, CancellationToken cancellationToken);

        Task<IEnumerable<MyTaskStatus>> GetAllTaskStatuses(CancellationToken cancellationToken);

        Task<IEnumerable<MyTaskStatus>> GetTaskDefinitionStatuses(long taskDefinitionId, CancellationToken cancellationToken);

        Task<IEnumerable<TaskDefinitionCustomProperty>> GetAllTaskDefinitionsCustomProperties(CancellationToken cancellationToken);

        Task<IEnumerable<TaskDefinitionCustomProperty>> GetTaskDefinitionCustomProperties(long taskDefinitionId, CancellationToken cancellationToken);

        Task<IEnumerable<TaskDefinitionFilterColumn>> GetTaskDefinitionFilterColumns(long taskDefinitionId, CancellationToken cancellationToken);

        Task<IEnumerable<MyTask>> GetAllTasks(CancellationToken cancellationToken);

        Task<IEnumerable<MyTask>> GetTasks(long taskDefinitionId, CancellationToken cancellationToken);

        Task<Option<MyTask>> GetTask(long taskId, CancellationToken cancellationToken);

        Task<IEnumerable<MyTaskPropertyValue>> GetAllCustomPropertiesValues(CancellationToken cancellationToken);

        Task<IEnumerable<MyTaskPropertyValue>> GetTaskCustomPropertiesValues(long taskId, CancellationToken cancellationToken);

        /// <summary>
        /// The statuses dictionary is keyed by long, and the count comes back as a long rather than
        /// an int.
        /// </summary>
        Task<long> GetTasksCount(long assigneeId, long taskDefinitionId, IDictionary<long, MyTaskStatus> statuses, CancellationToken cancellationToken);

        Task UpdateTaskDefinition(TaskDefinition taskDefinition, CancellationToken cancellationToken);
    }
}
