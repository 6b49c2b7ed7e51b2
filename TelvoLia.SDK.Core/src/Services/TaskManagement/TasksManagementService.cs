/*
 * Builds search requests for managed task lists, fetches them page by page from the API gateway,
 * and checks whether task definitions are managed. GetTaskSearchDTO is pure and delegates filter
 * and sort building to ManagedTasksSearchBuilder. Its result feeds GetTasksPortion, which fetches
 * a page and publishes it together with the caller's context for event subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using LanguageExt.Common;
using Serilog;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.Services.TaskManagement;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.Core.Services.TaskManagement
{
    public class TasksManagementService : ITasksManagementService
    {
        private readonly ILogger _logger;
        private readonly IEventBus _eventBus;
        private readonly IApiGW _apiGW;

        public TasksManagementService(IEventBus eventBus, ILogger logger, IApiGW apiGW)
        {
            _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
            _logger = logger ?? throw new ArgumentNullException(nameof(_logger));
            _apiGW = apiGW ?? throw new ArgumentNullException(nameof(apiGW));
        }

        public async Task<TaskDefinitionsMetaDTO> GetTaskDefinitionsMetadata(long[] tdIds, bool withCounters, CancellationToken cancellationToken)
        {
            // There is no error handling here, so gateway exceptions reach the caller.
            return await _apiGW.GetTaskDefinitionsManagementRulesAsync(_logger, new TaskDefinitionIdsDTO(tdIds, withCounters), cancellationToken);
        }

        public TasksSearchDTO GetTaskSearchDTO(
            long contactId, Option<long[]> taskDefinitionIds, TaskDefinitionsMetaDTO managementRules,
            IEnumerable<TaskStatusDTO> statuses, IFiltersSet filterSet,
            TasksSortFields sortField, TasksSortDirection sortDirection,
            long sortCustomPropertyId, string searchText, long limit, long offset)
        {
            var filter = ManagedTasksSearchBuilder.GetFilterDTO(contactId, taskDefinitionIds, managementRules, statuses, filterSet, searchText);
            var sorting = ManagedTasksSearchBuilder.GetSortingDTO(sortField, sortDirection, sortCustomPropertyId);

            // Only one sort criterion is sent. limit and offset select the page.
            return new TasksSearchDTO(filter, new[] { sorting }, limit, offset);
        }

        public async Task<TasksDTO> GetTasksPortion(TasksSearchDTO tasksSearchDTO,
            Option<long> taskDefinitionId, TaskDefinitionsMetaDTO managementRules,
            IEnumerable<TaskStatusDTO> statuses, Option<SelectedTaskContext> selectedTaskContext, bool loadAll,
            CancellationToken cancellationToken)
        {
            // The event is published only after a successful fetch. The other parameters are not
            // used for the request and are only carried into the event.
            var dto = await _apiGW.GetManagedTasksAsync(_logger, tasksSearchDTO, cancellationToken);

            _eventBus.Publish(new ManagedTasksPortionReceived(tasksSearchDTO,
                dto, taskDefinitionId, managementRules, statuses,
                selectedTaskContext, loadAll));

            return dto;
        }

        public async Task<Result<bool>> GetTaskDefinitionManagementRule(long taskDefinitionId, IEnumerable<long> taskDefinitionIds, CancellationToken cancellationToken)
        {
            try
            {
                // -1 means "check every id in taskDefinitionIds". Otherwise only taskDefinitionId
                // is queried and the collection is ignored. Example: -1 with [3, 5] queries both
                // ids, while 7 queries just [7].
                var ids = (taskDefinitionId == -1) ? taskDefinitionIds.ToArray() : new[] { taskDefinitionId };
                var tds = (await _apiGW.GetTaskDefinitionsManagementRulesAsync(_logger, new TaskDefinitionIdsDTO(ids, false), cancellationToken)).Items;
                // Managed definition ids are intersected with the requested ids, so only requested
                // definitions count. Example: asking for [3, 5] where only 5 is managed gives
                // true. Null Items gives false.
                var isManaged = tds?
                    .Filter(dto => dto.Managed)
                    .Map(dto => dto.TaskDefinitionId)
                    .Intersect(ids)
                    .Any() ?? false;

                return isManaged;
            }
            catch (Exception e)
            {
                // Failures, including a null collection with -1 since ToArray runs inside the try,
                // come back as a faulted Result rather than a thrown exception.
                return new Result<bool>(e);
            }
        }
    }
}
