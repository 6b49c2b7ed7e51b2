/*
 * Performs managed-task operations on the API gateway for one task at a time: assigning to the
 * current contact, reassigning, unassigning and changing the due date. It also offers lookups for
 * response links, history, task and definition existence, and team-task availability. Each change
 * operation returns a bool instead of throwing. Unless silentMode is set, success publishes a
 * domain event plus a positive notification, and failure publishes a negative notification. In
 * silent mode, cancellation exceptions reach the caller; otherwise every exception just yields
 * false. The contact id and access token are read through delegates on each call.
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
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.Services.TaskManagement;

namespace TelvoLia.SDK.Core.Services.TaskManagement
{
    public class TaskManagementService : ITaskManagementService
    {
        private readonly IEventBus _eventBus;
        private readonly IApiGW _apiGW;
        private readonly ILogger _logger;
        /// <summary>
        /// Invoked per call, so the id used for "assign to me" is the one current at that moment.
        /// </summary>
        private readonly Func<ContactId> _getContactId;
        private readonly Func<AccessToken> _accessTokenSelector;

        public TaskManagementService(IEventBus eventBus, IApiGW apiGW, Func<AccessToken> accessTokenSelector, ILogger logger, Func<ContactId> getContactId)
        {
            // Every dependency is checked here, so the methods below can use the fields without
            // null checks.
            _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
            _apiGW = apiGW ?? throw new ArgumentNullException(nameof(apiGW));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _getContactId = getContactId ?? throw new ArgumentNullException(nameof(getContactId));
            _accessTokenSelector = accessTokenSelector ?? throw new ArgumentNullException(nameof(accessTokenSelector));
        }

        public async Task<bool> AssignTaskToMe(TaskDTO task, bool silentMode, CancellationToken cancellationToken)
        {
            // The exception filters only rethrow cancellation when silentMode is true. Without
            // silent mode, a cancelled request is reported as a failure and returns false like any
            // other exception.
            try
            {
                // Uses the same reassign endpoint as ReassignTask, with the current contact as the
                // new assignee.
                await _apiGW.ReassignTaskAsync(_logger, task.Id, _getContactId().Value, cancellationToken);
                if (!silentMode)
                {
                    _eventBus.Publish(new ManagedTaskAssignedToMe(task.Id));
                    _eventBus.Publish(new PositiveNotificationRequested(NotificationTypes.TaskAssignToMeCompletedSuccessfully));
                }
            }
            catch (OperationCanceledException) when (silentMode) { throw; }
            catch (TaskCanceledException) when (silentMode) { throw; }
            catch
            {
                if (!silentMode)
                {
                    _eventBus.Publish(new NegativeNotificationRequested(NotificationTypes.TaskAssignToMeFailed));
                }
                return false;
            }

            // Reached only after the gateway call and any event publishing succeeded. The failure
            // path returns before this line.
            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.Id}; Managed task assigned to me");

            return true;
        }

        public async Task<bool> ChangeTaskDueDate(TaskDTO task, DateTimeOffset newDueDate, bool silentMode, CancellationToken cancellationToken)
        {
            try
            {
                await _apiGW.ChangeTaskDueDateAsync(_logger, task.Id, newDueDate, cancellationToken);

                // Only the date part of the new due date is logged, formatted by the current
                // culture's short date pattern.
                _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.Id}; Managed task due date changed => {newDueDate.Date.ToShortDateString()}");

                if (!silentMode)
                {
                    _eventBus.Publish(new ManagedTaskDueDateChanged(task.Id));
                    _eventBus.Publish(new PositiveNotificationRequested(NotificationTypes.ChangeDueDateAppliedSuccessfully));
                }

                return true;
            }
            catch (OperationCanceledException) when (silentMode) { throw; }
            catch (TaskCanceledException) when (silentMode) { throw; }
            catch (Exception e)
            {
                _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.Id}; Managed task due date change failed => {e.Message}");

                if (!silentMode)
                {
                    _eventBus.Publish(new NegativeNotificationRequested(NotificationTypes.ChangeFailedToApply));
                }

                return false;
            }
        }

        public async Task<Result<(string ResponseUrl, string RespondentName, DateTime UpdateDate)>> GetManagedTaskResponseParams(TaskDTO task, CancellationToken cancellationToken)
        {
            try
            {
                // Three sequential calls are made. The offline response id is resolved to an
                // online id, and then both the response and its URL are fetched by that online id.
                // Any failure skips the rest and lands in the catch.
                var onlineIdDTO = await _apiGW
                                        .GetResponseOnlineIdAsync(_logger, task.Response.OfflineId, cancellationToken);
                var responseDTO = await _apiGW
                                        .GetFormResponseAsync(_logger, onlineIdDTO.Id, cancellationToken);
                var responseUrlDTO = await _apiGW
                                         .GetFormResponseUrlAsync(_logger, onlineIdDTO.Id, cancellationToken);
                // Replace removes every occurrence of the offline flag from the view URL, not just
                // the first.
                var filteredResponseUrl = responseUrlDTO.ViewUrl.Replace("&offlineRBR=true", string.Empty);

                // The extra parameters begin with '&', so the view URL is expected to already
                // carry a query string. UpdateDate keeps only the date part of the response's
                // update time.
                return (
                    ResponseUrl: $"{_apiGW.ServerUrl}{filteredResponseUrl}&access_token={_accessTokenSelector().Value}&comeFromTasksManagement=mobile",
                    responseUrlDTO.RespondentName,
                    UpdateDate: responseDTO.Updated.Date);
            }
            catch (Exception ex)
            {
                _logger.Error($"TD {task.TaskDefinitionId}; Task Id: {task.Id}; Get reponse properties failed with {ex.Message}");

                // The exception is wrapped in a faulted Result instead of being thrown, so callers
                // must check the Result.
                return new Result<(string, string, DateTime)>(ex);
            }
        }

        public async Task<IEnumerable<TaskHistoryDTO>> GetTaskHistory(TaskDTO task, CancellationToken cancellationToken)
        {
            // A limit of int.MaxValue with offset 0 requests the whole history in one page. There
            // is no try/catch, so gateway failures reach the caller.
            var history = await _apiGW.GetTaskHistory(_logger, task.Id, int.MaxValue, 0, cancellationToken);
            var items = history.Items;
            var creationItem = items.LastOrDefault(); // Creation item should be always the last item in the list
            // Each non-creation entry is split into one TaskHistoryDTO per change, keeping that
            // entry's date and user, and the creation entry is appended unsplit. Example: entries
            // A (2 changes), B (1 change) and C (creation) become A1, A2, B1, C. An empty history
            // gives a null creation item, which is still appended.
            var resHistory = items
                             .Filter(item => item != creationItem)
                             .Map(item => item.Items.Map(
                                      c => new TaskHistoryDTO(new[] { c }, item.UpdateDate, item.User)))
                             .Bind(items => items)
                             .Append(new[] { creationItem });

            return resHistory;
        }

        public async Task<bool> ReassignTask(TaskDTO task, long newAssignee, bool silentMode, CancellationToken cancellationToken)
        {
            try
            {
                // newAssignee is passed as the contact id of the new owner.
                await _apiGW.ReassignTaskAsync(_logger, task.Id, newAssignee, cancellationToken);
                _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.Id}; Managed task ressigned to {newAssignee}");

                if (!silentMode)
                {
                    _eventBus.Publish(new ManagedTaskReassigned(task.Id));
                    _eventBus.Publish(new PositiveNotificationRequested(NotificationTypes.TaskReassignCompletedSuccessfully));
                }
            }
            catch (OperationCanceledException) when (silentMode) { throw; }
            catch (TaskCanceledException) when (silentMode) { throw; }
            catch (Exception e)
            {
                _logger.Error($"TD {task.TaskDefinitionId}; Task Id: {task.Id}; Managed task ressign failed with {e.Message}");

                if (!silentMode)
                {
                    _eventBus.Publish(new NegativeNotificationRequested(NotificationTypes.TaskReassignFailed));
                }

                return false;
            }

            return true;
        }

        public async Task<bool> UnassignTask(TaskDTO task, bool silentMode, CancellationToken cancellationToken)
        {
            try
            {
                await _apiGW.UnassignTaskAsync(_logger, task.Id, cancellationToken);

                if (!silentMode)
                {
                    _eventBus.Publish(new ManagedTaskUnassigned(task.Id));
                    _eventBus.Publish(new PositiveNotificationRequested(NotificationTypes.TaskUnassignCompletedSuccessfully));
                }
            }
            catch (OperationCanceledException) when (silentMode) { throw; }
            catch (TaskCanceledException) when (silentMode) { throw; }
            catch (Exception e)
            {
                _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.Id}; Managed task unassigned failed => {e.Message}");

                if (!silentMode)
                {
                    _eventBus.Publish(new NegativeNotificationRequested(NotificationTypes.TaskUnassignFailed));
                }

                return false;
            }

            _logger.Verbose($"TD {task.TaskDefinitionId}; Task Id: {task.Id}; Managed task unassigned");

            return true;
        }

        public async Task<TaskDTO> CheckTaskExistence(long taskId, CancellationToken cancellationToken)
        {
            try
            {
                // Any exception, including cancellation, yields null. Callers therefore get the
                // same result for a missing task and a failed request.
                return await _apiGW.GetTaskAsync(_logger, taskId, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetTaskAsync failed");
                return null; // in case of https error or no network
            }
        }

        public async Task<bool> CheckTDExistence(long tdId, CancellationToken cancellationToken)
        {
            try
            {
                // Existence is inferred only from the call not throwing. The returned rules are
                // ignored.
                await _apiGW.GetTaskDefinitionsManagementRulesAsync(
                    _logger,
                    new TaskDefinitionIdsDTO(new[] { tdId }, false),
                    cancellationToken);

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetTaskDefinitionAsync failed");

                return false;
            }
        }

        public async Task<bool> IsTeamTaskAvailable(long[] tdIds, CancellationToken cancellationToken)
        {
            try
            {
                var tdsManagementRules = await _apiGW.GetTaskDefinitionsManagementRulesAsync(
                                           _logger,
                                           new TaskDefinitionIdsDTO(tdIds, false),
                                           cancellationToken);

                // True if at least one requested definition is managed. Empty Items or any
                // exception gives false.
                return tdsManagementRules.Items.Any(c => c.Managed);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetTaskDefinitionsManagementRulesAsync failed");
                return false;
            }
        }
    }
}
