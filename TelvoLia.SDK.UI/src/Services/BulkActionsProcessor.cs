/*
 * Runs one action over a set of tasks on a background thread, limits how many such runs execute at
 * once, and reports progress and results through event-bus notifications. StartBulkAction marks
 * every task as in progress in a shared dictionary, opens a progress toast fed by a channel, runs
 * PerformTask on all tasks concurrently with one shared cancellation token, and sorts each outcome
 * into success, failure or cancel. Successful tasks leave the dictionary at once. Failed tasks
 * stay in it until the user retries them or dismisses the failure notification, and a
 * PermanentNotificationsRemovalRequested event clears the whole dictionary. The same dictionary
 * answers ActionsInProgress and TaskAvailableForProcessing.
 */
using System.Collections.Concurrent;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Extensions;
using static LanguageExt.Prelude;
using static TelvoLia.SDK.UI.Extensions.NotificationsExtensions;
using TelvoLia.Common.Extensions;
using System.Threading.Channels;
using System.Threading;

namespace TelvoLia.SDK.UI.Services;

public class BulkActionsProcessor : IBulkActionsProcessor
{
    private readonly IEventBus _eventBus;

    private readonly Serilog.ILogger _logger;

    private readonly GetTasksTabName _getTasksTabName;

    private readonly IResourceHandler _resourceHandler;

    private readonly IInteropService _interopService;

    /// <summary>
    /// True while at least one task id is still tracked, which includes failed tasks waiting for
    /// retry or dismissal.
    /// </summary>
    public bool ActionsInProgress
    {
        get
        {
            return _tasksInProgress.Any();
        }
    }

    /// <summary>
    /// Caps how many bulk runs execute at once; a run that finds no free slot waits before it
    /// touches any task.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new (Constants.Tasks.BulkActionsDefaultConcurrency, Constants.Tasks.BulkActionsDefaultConcurrency);

    /// <summary>
    /// Keyed by task UniqueId, so adding a task that is already tracked replaces the entry rather
    /// than duplicating it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ITaskViewModel> _tasksInProgress = new();

    public BulkActionsProcessor(IEventBus eventBus, Serilog.ILogger logger, GetTasksTabName getTasksTabName, ILifetimeScope lifetimeScope, IInteropService interopService, IResourceHandler resourceHandler)
    {
        _eventBus = eventBus;
        _logger = logger;
        _getTasksTabName = getTasksTabName;
        _interopService = interopService;
        _resourceHandler = resourceHandler;

        // When permanent notifications are removed, no retry or dismiss action can still run, so
        // all tracking is dropped and the task list is asked to refresh; the subscription ends
        // with the lifetime scope.
        _eventBus.Subscribe<PermanentNotificationsRemovalRequested>(@event =>
        {
            _tasksInProgress.Clear();

            _eventBus.Publish(new TasksInvalidationRequested());
        }, SubscriptionLifetime.Scoped, lifetimeScope);
    }

    /// <summary>
    /// Start bulk action in background.
    /// </summary>
    /// <param name="tasks">tasks</param>
    /// <param name="action">Action to execute</param>
    /// <param name="message">Message of the progress notification</param>
    /// <param name="cancellationMessage">Text inserted into the cancellation confirmation dialog</param>
    /// <param name="notificationType">Notifications surface, which toast notification will be assigned to</param>
    /// <param name="onActionCompleted">Callback to call when process is finished</param>
    public void StartBulkAction(IEnumerable<ITaskViewModel> tasks, BulkAction action, string message, string cancellationMessage, NotificationTypes notificationType, Action onActionCompleted)
    {
        Task.Run(async () =>
        {
            var failedActions = new ConcurrentQueue<ITaskViewModel>();
            var canceledActions = new ConcurrentQueue<ITaskViewModel>();
            // One token for the whole run: the cancel dialog cancels it, and every PerformTask
            // call observes it.
            var cts = new CancellationTokenSource();

            var total = tasks.Count();

            // Unbounded, so TryWrite never fails for lack of space; the toast reads progress from
            // this channel until it is completed in the finally block.
            var progress = Channel.CreateUnbounded<ProgressInfo>();

            // Shared by all concurrent task callbacks and by the cancel dialog, which reports
            // total minus this value as the number of tasks still pending.
            var currentProgress = 0;

            try
            {
                await _semaphore.WaitAsync();

                _logger.Verbose($"Bulk action started on {total} tasks.");

                _eventBus.Publish(new RootVMInvalidationRequested());

                // Marks the tasks before any work starts, so TaskAvailableForProcessing already
                // returns false for them while the run waits or proceeds.
                tasks.Iter(task => _tasksInProgress[task.UniqueId] = task);

                // The toast's action opens a confirmation dialog, and only its stop button calls
                // cts.Cancel, so a dismissed dialog leaves the run going.
                _eventBus.Publish(new PositiveNotificationWithActionAndProgressRequested(notificationType, () =>
                {
                    _eventBus.Publish(new CustomCancelDialogRequested(
                        string.Format(_resourceHandler.GetResource<string>("Toast.BulkTasksActionCancellation"), cancellationMessage, total - currentProgress, _getTasksTabName?.Invoke()),
                        _resourceHandler.GetResource<string>("Tasks.BulkActions.CancellationDialogTitle"),
                        _resourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel"),
                        _resourceHandler.GetResource<string>("CustomDialog.CancelButtonLabel"),
                        () => cts.Cancel()));
                }, () => true, None, message, progress));

                var progressMessageTemplate = _resourceHandler.GetResource<string>("Toast.ProgressMessageTemplate");

                progress.Writer.TryWrite(new ProgressInfo(0, total, string.Format(progressMessageTemplate, currentProgress, total)));

                await Task.Delay(500); // ui posts toast after delay. This fixes progress label

                // All tasks start together and run concurrently, and the run waits for every one
                // of them to finish; an exception from one task is caught inside its own callback
                // and never stops the others.
                await tasks.Map(async task =>
                {
                    try
                    {
                        if (await task.PerformTask(action, cts.Token))
                        {
                            OnItemProcessed(task);
                        }
                        else
                        {
                            failedActions.Enqueue(task);

                            // Failed tasks stay selected for automatic task types; for other types
                            // the failure is deselected, like a success.
                            if (!notificationType.IsAutomaticTask())
                            {
                                task.IsSelected = false;
                            }
                        }
                    }
                    catch (AggregateException)
                    {
                        canceledActions.Enqueue(task);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error when running bulk action on {0}", task.UniqueId);

                        failedActions.Enqueue(task);

                        if (!notificationType.IsAutomaticTask())
                        {
                            task.IsSelected = false;
                        }
                    }
                    finally
                    {
                        // Interlocked keeps the count exact when several tasks finish at the same
                        // moment.
                        Interlocked.Increment(ref currentProgress);

                        // The channel is completed in the outer finally block, so this check keeps
                        // a write from landing on a reader that has already finished.
                        if (!progress.Reader.Completion.IsCompleted)
                        {
                            progress.Writer.TryWrite(new ProgressInfo(currentProgress, total, string.Format(progressMessageTemplate, currentProgress, total)));
                        }
                    }
                }).WhenAll();
            }
            finally
            {
                // Release, channel completion, the callback and the usage counter all run even
                // when the run throws, so a failing run still frees its concurrency slot.
                _semaphore.Release();

                progress.Writer.Complete();

                onActionCompleted?.Invoke();

                _eventBus.Publish(new RootVMInvalidationRequested());

                if (!_interopService.IsBulkActionsFeedbackNotificationShown())
                {
                    // The persisted counter counts finished bulk runs until the feedback flag is
                    // set. For example, a stored 2 becomes 3, which sets the flag and publishes
                    // the feedback notification; after that, the counter is never read again.
                    var bulkActionsCount = _interopService.GetBulkActionsUsageCount() + 1;

                    _interopService.SetBulkActionsUsageCount(bulkActionsCount);

                    if (bulkActionsCount == 3)
                    {
                        _interopService.SetBulkActionsFeedbackNotificationShown();

                        _eventBus.Publish(new PositiveNotificationWithHyperlinkRequested(NotificationTypes.UserFeedbackRequested,
                            _resourceHandler.GetResource<string>("BulkActionsFeeadbackHeader"),
                            _resourceHandler.GetResource<string>("BulkActionsFeeadbackText"),
                            _resourceHandler.GetResource<string>("BulkActionsFeeadbackHyperlinkText"),
                            "https://feedback.example/f/survey/"));
                    }
                }
            }

            // Worked example: total 10 with 2 failed and 1 canceled gives 7 successes.
            var successCount = total - failedActions.Count - canceledActions.Count;

            if (successCount > 0)
            {
                NotifySuccess(notificationType, successCount);
            }

            if (canceledActions.Any())
            {
                NotifyCancel(notificationType, canceledActions.Count);
            }

            // A retry is offered only when the user did not cancel, so a cancelled run never
            // prompts to rerun its failures.
            if (failedActions.Any() && !cts.IsCancellationRequested)
            {
                PrepareRetry(notificationType, failedActions, action, message, cancellationMessage, onActionCompleted);
            }
        });
    }

    /// <summary>
    /// Publishes a notification only when the result notification type exists and has a success
    /// format; otherwise nothing is shown.
    /// </summary>
    private void NotifySuccess(NotificationTypes notificationType, int successCount)
    {
        GetResultNotificationType(notificationType, true)
            .IfSome(succesNotification => succesNotification.SuccessMessageFormat
                .IfSome(format => _eventBus.Publish(new PositiveNotificationWithCustomTextRequested(succesNotification, FormatResultMessage(successCount, format)))));
    }

    private void NotifyCancel(NotificationTypes notificationType, int count)
    {
        GetResultNotificationType(notificationType, false)
            .IfSome(cancelNotification => cancelNotification.CancelMessageFormat
                .IfSome(format => _eventBus.Publish(new NegativeNotificationWithCustomTextRequested(cancelNotification, FormatResultMessage(count, format)))));
    }

    /// <summary>
    /// The format receives the count as {0} and the current tab name as {1}; with no tab-name
    /// delegate, {1} gets null.
    /// </summary>
    private string FormatResultMessage(int successCount, string format)
    {
        return string.Format(format, successCount, _getTasksTabName?.Invoke());
    }

    /// <summary>
    /// False for any task that is still tracked, including failed tasks that have not been retried
    /// or dismissed.
    /// </summary>
    public bool TaskAvailableForProcessing(ITaskViewModel task)
    {
        return !_tasksInProgress.ContainsKey(task.UniqueId);
    }

    /// <summary>
    /// Untracks the task, clears its selection and refreshes its view state; successes and
    /// dismissed failures both go through here.
    /// </summary>
    private void OnItemProcessed(ITaskViewModel task)
    {
        _tasksInProgress.TryRemove(task.UniqueId, out _);

        task.IsSelected = false;

        task.InvalidateAll();
    }

    /// <param name="operationMessage">Message of the progress notification</param>
    private void PrepareRetry(NotificationTypes notificationType, ConcurrentQueue<ITaskViewModel> failedActions, BulkAction action, string operationMessage, string cancellationMessage, Action onActionCompleted)
    {
        // The retry action reruns StartBulkAction on only the failed tasks, with the same action
        // and callbacks. The optional dismiss action releases those tasks through OnItemProcessed
        // and refreshes the task list, so they become available for processing again.
        GetResultNotificationType(notificationType, false)
            .IfSome(failureNotification => failureNotification.FailureMessageFormat
                .IfSome(format => _eventBus.Publish(new NegativeNotificationWithActionAndCustomTextRequested(
                    failureNotification,
                    FormatResultMessage(failedActions.Count, format),
                    () => StartBulkAction(failedActions, action, operationMessage, cancellationMessage, notificationType, onActionCompleted),
                    () => true,
                    Some(() =>
                    {
                        failedActions.Iter(OnItemProcessed);

                        _eventBus.Publish(new TasksInvalidationRequested());
                    })))));
    }
}
