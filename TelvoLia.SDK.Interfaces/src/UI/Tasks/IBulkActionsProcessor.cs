/*
 * Runs a BulkAction over many tasks, with a progress message, a cancellation message and a
 * completion callback.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks
{
    public interface IBulkActionsProcessor
    {
        /// <summary>
        /// Lets callers check a task before passing it in.
        /// </summary>
        bool TaskAvailableForProcessing(ITaskViewModel task);
        void StartBulkAction(IEnumerable<ITaskViewModel> tasks, BulkAction action, string message, string cancellationMessage, NotificationTypes notificationType, Action onActionCompleted);

        bool ActionsInProgress { get; }
    }
}
