/*
 * Holds helpers for the task list and task view models: working out which bulk actions all
 * selected tasks allow, closing the details pane, deciding whether quick filters are usable,
 * running one bulk action with cancellation, and building the change-assignee command.
 */
using LanguageExt;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Services;

namespace TelvoLia.SDK.UI.Extensions
{
    /// <summary>
    /// Each flag is true when the matching action can be offered for the current selection as a
    /// whole.
    /// </summary>
    public record struct AvailableTaskActions(
        bool AssignToMe,
        bool ChangeDueDate,
        bool ChangeStatus,

        bool Pin,
        bool Reassign,
        bool Unassign,
        bool UnPin,
        bool Upload
    );

    public static class TasksExtensions
    {
        /// <summary>
        /// Each task is mapped to 0 or 1 per action, the values are summed by Fold, and a flag is
        /// set only when its sum equals count. For example, with count 3, if two tasks have
        /// ReassignVisible the sum is 2 and Reassign is false. Pin is counted from
        /// UnPinnedButtonVisible and UnPin from PinnedButtonVisible. ChangeStatus and Reassign are
        /// also turned off when differentTDsSelected is true. The count is supplied by the caller
        /// and is not taken from tasks. With an empty list and a count of 0, every other flag is
        /// true.
        /// </summary>
        public static AvailableTaskActions GetAvailableCommonTaskActions(this IEnumerable<ITaskViewModel> tasks, int count, bool differentTDsSelected) =>
            tasks.Map(task => (AssignToMeActionsCount: task.AssignToMeVisible ? 1 : 0,
                ChangeDueDateActionsCount: task.ChangeDueDateButtonVisible ? 1 : 0,
                ChangeStatusActionsCount: task.ChangeStatusButtonEnabled ? 1 : 0,
                PinActionsCount: task.UnPinnedButtonVisible ? 1 : 0,
                ReassignActionsCount: task.ReassignVisible ? 1 : 0,
                UnassignActionsCount: task.UnassignVisible ? 1 : 0,
                UnPinActionsCount: task.PinnedButtonVisible ? 1 : 0,
                UploadActionsCount: task.UploadButtonVisible ? 1 : 0))
                .Fold((AssignToMeActionsCount: 0, ChangeDueDateActionsCount: 0, ChangeStatusActionsCount: 0, PinActionsCount: 0,
                        ReassignActionsCount: 0, UnassignActionsCount: 0, UnPinActionsCount: 0, UploadActionsCount: 0), (state, task) =>
                   (state.AssignToMeActionsCount + task.AssignToMeActionsCount,
                        state.ChangeDueDateActionsCount + task.ChangeDueDateActionsCount,
                        state.ChangeStatusActionsCount + task.ChangeStatusActionsCount,
                        state.PinActionsCount + task.PinActionsCount,
                        state.ReassignActionsCount + task.ReassignActionsCount,
                        state.UnassignActionsCount + task.UnassignActionsCount,
                        state.UnPinActionsCount + task.UnPinActionsCount,
                        state.UploadActionsCount + task.UploadActionsCount))
                .Apply(actionsCount => new AvailableTaskActions(actionsCount.AssignToMeActionsCount == count,
                    actionsCount.ChangeDueDateActionsCount == count,
                    actionsCount.ChangeStatusActionsCount == count && !differentTDsSelected,

                    actionsCount.PinActionsCount == count,
                    actionsCount.ReassignActionsCount == count && !differentTDsSelected,
                    actionsCount.UnassignActionsCount == count,
                    actionsCount.UnPinActionsCount == count,
                    actionsCount.UploadActionsCount == count
                ));

        public static void CloseTaskDetails(this ITasksViewModel tasksViewModel)
        {
            // The view is hidden before the event is published, so subscribers already see
            // TaskDetailsViewVisible as false.
            tasksViewModel.TaskDetailsViewVisible = false;
            tasksViewModel.EventBus.Publish(new TaskDetailsViewClosed());
        }

        /// <summary>
        /// For team tasks this follows the internet connection state. For other tasks it is
        /// disabled while a sync is running.
        /// </summary>
        public static bool IsTaskQuickFiltersEnabled(
            this ITasksViewModel tasksViewModel,
            IInteropService interopService,
            ISyncService syncService) => tasksViewModel.IsTeamTasksSelected switch
            {
                true => interopService.GetInternetConnectionState(),
                false => !syncService.IsSyncInProgress
            };

        /// <summary>
        /// This single no-op delegate is shared and returned whenever no assignee action applies,
        /// so callers can always invoke the result.
        /// </summary>
        private static Action _emptyAction = () => { };

        /// <summary>
        /// Runs the bulk action on the task; true once it has completed. A cancelled run throws
        /// AggregateException, which the bulk actions processor counts as cancelled.
        /// </summary>
        public static async Task<bool> PerformTask(this ITaskViewModel task, BulkAction action, CancellationToken cancellationToken)
        {
            try
            {
                // A token that is already cancelled stops the run before the action starts.
                cancellationToken.ThrowIfCancellationRequested();
                await action(task, cancellationToken);
                return true;
            }
            catch (OperationCanceledException e)
            {
                // Cancellation, including a TaskCanceledException thrown by the action, is
                // rethrown wrapped in an AggregateException. Any other exception escapes
                // unchanged.
                throw new AggregateException(e);
            }
        }

        /// <summary>
        /// Visibility is read when this method is called, not when the returned delegate runs. If
        /// any one of the three assignee buttons is visible, the delegate publishes the popup
        /// request through the task's event bus.
        /// </summary>
        public static Action GetChangeAssigneeAction(this ITaskViewModel taskViewModel) => (taskViewModel.UnassignVisible, taskViewModel.ReassignVisible, taskViewModel.AssignToMeVisible) switch
        {
            (true, _, _) or (_, true, _) or (_, _, true) => () => taskViewModel.EventBus.Publish(new TaskDetailsChangeAssigneePopupRequested()),
            _ => _emptyAction
        };
    }
}
