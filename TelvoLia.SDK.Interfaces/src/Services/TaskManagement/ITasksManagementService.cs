/*
 * Loads task definition metadata, optionally with counters, and pages of tasks. GetTaskSearchDTO
 * assembles search criteria synchronously from the contact, filters, statuses, sorting, search
 * text, limit and offset. GetTasksPortion takes that DTO to fetch a TasksDTO.
 */
namespace TelvoLia.SDK.Interfaces.Services.TaskManagement;

using LanguageExt;
using LanguageExt.Common;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces.UI;

public interface ITasksManagementService
{
    Task<TaskDefinitionsMetaDTO> GetTaskDefinitionsMetadata(long[] tdIds, bool withCounters, CancellationToken cancellationToken);

    TasksSearchDTO GetTaskSearchDTO(
        long contactId,
        Option<long[]> taskDefinitionIds,
        TaskDefinitionsMetaDTO managementRules,
        IEnumerable<TaskStatusDTO> statuses,
        IFiltersSet filterSet,
        TasksSortFields sortField,
        TasksSortDirection sortDirection,
        long sortCustomPropertyId,
        string searchText,
        long limit,
        long offset);

    /// <summary>
    /// Management rules and statuses are passed here again as well as to GetTaskSearchDTO, together
    /// with loadAll and an optional selected-task context.
    /// </summary>
    Task<TasksDTO> GetTasksPortion(
        TasksSearchDTO tasksSearchDTO,
        Option<long> taskDefinitionId,
        TaskDefinitionsMetaDTO managementRules,
        IEnumerable<TaskStatusDTO> statuses,
        Option<SelectedTaskContext> selectedTaskContext,
        bool loadAll,
        CancellationToken cancellationToken);

    /// <summary>
    /// The rule comes back as a bool inside a Result, so a failed lookup is distinct from false.
    /// </summary>
    Task<Result<bool>> GetTaskDefinitionManagementRule(long taskDefinitionId, IEnumerable<long> taskDefinitionIds,
        CancellationToken cancellationToken);
}
