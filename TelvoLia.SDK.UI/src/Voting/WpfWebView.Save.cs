/*
 * Saves the current voting response and then, depending on the response status, the voting mode
 * and whether a task is attached, either shows success notifications at once or stores them in
 * PostCloseAction to run when the form closes. A completed response also leaves voting on the UI
 * thread, and the first save of a new item switches the view to Edit mode and records a
 * usage-history entry. Afterwards the page script is told that saving finished, and the app or
 * form is closed if that was requested. SaveSemaphore allows one save at a time, and the fields
 * _closed, _needCloseWithoutSave, PostCloseAction and VotingState are shared with the closing
 * logic.
 */
#region

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Stats;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using LanguageExt;
using LanguageExt.Common;
using TelvoLia.SDK.Core;
using static LanguageExt.Prelude;

#endregion

namespace TelvoLia.SDK.UI.Voting
{
    public partial class WpfWebView : WebEngineBase, IVotingManager
    {
        /// <summary>
        /// Declared async void, so callers cannot await it and every exception is caught below.
        /// callBack is inserted verbatim into the script call at the end, and a null value produces
        /// an empty argument list.
        /// </summary>
        public async void Save(string? callBack)
        {
            // Serialises saves; the semaphore is released in the finally block, so a failing save
            // does not block later ones.
            await SaveSemaphore.WaitAsync();

            try
            {
                // In View mode nothing is stored and no notification is prepared, but the script
                // callback, usage history and close handling below still run.
                if (VotingMode != VotingMode.View)
                {
                    // This label is used only in the log text below.
                    var responseStatus = ResponseModel.Status == ResponseStatus.IN_PROGRESS ? "Save" : "Submit";
                    
                    if (ResponseModel.TaskViewModel is { } responseTVM)
                        Logger.Verbose(
                            $"Task id: {responseTVM.TaskId} Form: {FormModel.Model.FormId} " +
                            $"version: {FormModel.Model.Version} => {responseStatus} response " +
                            $"with id: {ResponseModel.Model.OfflineId}");
                    else
                        Logger.Verbose(
                            $"Form: {FormModel.Model.FormId} version: {FormModel.Model.Version} => {responseStatus} " +
                            $" response with id: {ResponseModel.Model.OfflineId}");

                    // The response is stored before the form is closed or the state is changed.
                    await Save();
                    
                    //Dashboard refreshing
                    if (ResponseModel.Status == ResponseStatus.COMPLETED)
                    {
                        // The rest of the completion work touches view models and closes the form,
                        // so it is marshalled to the UI thread.
                        await UIInvokeAsync(() =>
                        {
                            // When the task definition has no status question,
                            // StatusChangeRequested is set, and the COMPLETED branch below then
                            // defers the upload into PostStatusChangeRequestedAction instead of
                            // showing a notification.
                            if (ResponseModel.TaskViewModel?.TaskDefinition.Model is { StatusQuestionId: null })
                            {
                                ResponseModel.TaskViewModel.StatusChangeRequested = true;
                            }

                            // _closed guards against leaving voting twice; because it is now true,
                            // Dispose runs at the end of this method.
                            if (!_closed)
                            {
                                _closed = true;
                                _needCloseWithoutSave = false; // Since we already saved response
                                UnsubscribeEvents();
                                LeaveVoting(SubVotingReturnReason.SUBMIT);
                            }

                            // Refreshes the form view model after the submit so that its bindings
                            // reflect the new status.
                            ResponseModel.NotifyFormViewModel();

                            ResponseModel.FormViewModel.InvalidateAll();
                        });
                    }
                    
                    
                    else if (ResponseModel.Status == ResponseStatus.IN_PROGRESS
                             && (int)ResponseModel.Model.RawStatus == 300)
                    {
                        // A raw status of 300 that reads as IN_PROGRESS is stored back as
                        // IN_PROGRESS.
                        ResponseModel.Model.RawStatus = ResponseStatus.IN_PROGRESS;
                    }

                    // Clears actions left by an earlier save, so a stale notification cannot run
                    // when this form closes.
                    PostCloseAction = None;
                    ResponseModel.TaskViewModel?.PostStatusChangeRequestedAction = None;

                    // For IN_PROGRESS, notifications are wrapped in PostCloseAction and shown only
                    // once the form closes; for COMPLETED, voting has already been left above, so
                    // they are shown and the close action runs immediately.
                    switch (ResponseModel.Status)
                    {
                        case ResponseStatus.IN_PROGRESS:
                            // Four cases: New or Edit mode, each with or without a task. After the
                            // first save, VotingMode becomes Edit, so a later save of the same
                            // item takes an Edit branch.
                            if (VotingMode is VotingMode.New && TaskDTO.IsNull())
                            {
                                // A filtered-out response does not appear in the current list, so
                                // the notification action opens the recent responses page and then
                                // highlights it there.
                                if (ResponseModel.IsFilteredOut)
                                    PostCloseAction = Some<Action>(() =>
                                    {
                                        PositiveNotificationWithAction(
                                            NotificationTypes.ResponseSuccessfullyCreatedButFilteredOut,
                                            () =>
                                            {
                                                ShowRecentResponsesPage();
                                                EventBus.Publish(
                                                    new ResponseHighlightingRequested(ResponseModel.Model.OfflineId));
                                            }, () => true, None);
                                        ExecuteResponseCloseAction();
                                    });
                                else
                                    PostCloseAction = Some<Action>(() =>
                                    {
                                        EventBus.Publish(
                                            new ResponseHighlightingRequested(ResponseModel.Model.OfflineId));
                                        // The upload action is paired with the internet-connection
                                        // check, and the optional last action publishes the
                                        // dismissal of the highlight raised just before.
                                        PositiveNotificationWithAction(
                                            NotificationTypes.ResponseSuccessfullyCreated,
                                            () => ResponseModel.UploadCommand.Execute(ResponseModel),
                                            () =>
                                                _interopService.GetInternetConnectionState(),
                                            Some<Action>(() => EventBus.Publish(
                                                new ResponseHighlightingDismissRequested(
                                                    ResponseModel.Model.OfflineId))));
                                        ExecuteResponseCloseAction();
                                    });
                            }
                            else if (VotingMode is VotingMode.Edit && TaskDTO.IsNull())
                            {
                                if (ResponseModel.IsFilteredOut)
                                    PostCloseAction = Some<Action>(() =>
                                    {
                                        PositiveNotificationWithAction(
                                            NotificationTypes.ResponseSuccessfullyChangedButFilteredOutMessage,
                                            () => ShowRecentResponsesPage(), () => true, None);
                                        ExecuteResponseCloseAction();
                                    });
                                else
                                    PostCloseAction = Some<Action>(() =>
                                    {
                                        PositiveNotificationWithAction(
                                            NotificationTypes.ResponseSuccessfullyChangedMessage, () =>
                                                ResponseModel.UploadCommand.Execute(ResponseModel),
                                            () =>
                                                _interopService.GetInternetConnectionState(), None);
                                        ExecuteResponseCloseAction();
                                    });
                            }
                            else if (VotingMode == VotingMode.New && !TaskDTO.IsNull())
                            {
                                // For tasks the filter flag comes from the task view model rather
                                // than from the response.
                                if (ResponseModel.TaskViewModel.IsFilteredOut)
                                    PostCloseAction = Some<Action>(() =>
                                    {
                                        PositiveNotificationWithAction(
                                            NotificationTypes.RecentItemSuccessfullyCreatedButFilteredOut,
                                            () =>
                                            {
                                                ShowRecentTasksPage();
                                                EventBus.Publish(
                                                    new TaskHighlightingRequested(ResponseModel.TaskViewModel.Id));
                                            }, () => true, None);
                                        ExecuteResponseCloseAction();
                                    });
                                else
                                    PostCloseAction = Some<Action>(() =>
                                    {
                                        EventBus
                                            .Publish(
                                                new TaskHighlightingRequested(ResponseModel.TaskViewModel.Id));
                                        PositiveNotificationWithAction(
                                            NotificationTypes.ResponseSuccessfullyCreated, () =>
                                            {
                                                ResponseModel.TaskViewModel?.UploadTaskCommand.Execute(
                                                    ResponseModel
                                                        .TaskViewModel);
                                            }, () =>
                                                _interopService.GetInternetConnectionState(), Some<Action>(() =>
                                                EventBus.Publish(
                                                    new TaskHighlightingDismissRequested(
                                                        ResponseModel.TaskViewModel.Id))));
                                        ExecuteResponseCloseAction();
                                    });
                            }
                            else if (VotingMode == VotingMode.Edit && !TaskDTO.IsNull())
                            {
                                if (ResponseModel.TaskViewModel.IsFilteredOut)
                                    PostCloseAction = Some<Action>(() =>
                                    {
                                        PositiveNotificationWithAction(
                                            NotificationTypes.ResponseTaskSuccessfullyChangedButFilteredOutMessage,
                                            () => ShowRecentTasksPage(), () => true, None);
                                        ExecuteResponseCloseAction();
                                    });
                                else
                                    PostCloseAction = Some<Action>(() =>
                                    {
                                        PositiveNotificationWithAction(
                                            NotificationTypes.ResponseSuccessfullyChangedMessage, () =>
                                            {
                                                ResponseModel.TaskViewModel?.UploadTaskCommand.Execute(
                                                    ResponseModel
                                                        .TaskViewModel);
                                            }, () =>
                                                _interopService.GetInternetConnectionState(), None);
                                        ExecuteResponseCloseAction();
                                    });
                            }

                            break;
                        // Completed responses show their notification right away and then call
                        // ExecuteResponseCloseAction directly, instead of storing a
                        // PostCloseAction.
                        case ResponseStatus.COMPLETED:
                            if (VotingMode == VotingMode.New && TaskDTO.IsNull())
                            {
                                if (ResponseModel.IsFilteredOut)
                                {
                                    PositiveNotificationWithAction(
                                        NotificationTypes.ResponseSuccessfullySubmittedButFilteredOut,
                                        () =>
                                        {
                                            ShowRecentResponsesPage();
                                            EventBus.Publish(
                                                new ResponseHighlightingRequested(ResponseModel.Model.OfflineId));
                                        }, () => true, None);
                                }
                                else
                                {
                                    EventBus.Publish(
                                        new ResponseHighlightingRequested(ResponseModel.Model.OfflineId));

                                    PositiveNotificationWithAction(
                                        NotificationTypes.ResponseSuccessfullySubmitted,
                                        () => ResponseModel.UploadCommand.Execute(ResponseModel),
                                        () => _interopService.GetInternetConnectionState(),
                                        Some<Action>(() => EventBus.Publish(
                                            new ResponseHighlightingDismissRequested(ResponseModel.Model.OfflineId))));
                                }

                                ExecuteResponseCloseAction();
                            }
                            else if (VotingMode == VotingMode.Edit && TaskDTO.IsNull())
                            {
                                if (ResponseModel.IsFilteredOut)
                                {
                                    PositiveNotificationWithAction(
                                        NotificationTypes.ResponseSuccessfullySubmittedButFilteredOut,
                                        () => ShowRecentResponsesPage(), () => true, None);
                                }
                                else
                                {
                                    PositiveNotificationWithAction(
                                        NotificationTypes.ResponseSuccessfullySubmitted,
                                        () => ResponseModel.UploadCommand.Execute(ResponseModel),
                                        () => _interopService.GetInternetConnectionState(), None);
                                }

                                ExecuteResponseCloseAction();
                            }
                            else if ((VotingMode == VotingMode.New ||
                                      VotingMode == VotingMode.Edit) && !TaskDTO.IsNull())
                            {
                                // This flag is set on the UI thread above when the task definition
                                // has no status question. In that case only the upload is deferred
                                // into PostStatusChangeRequestedAction, with no notification and
                                // no close action here.
                                if (ResponseModel.TaskViewModel.StatusChangeRequested)
                                {
                                    // The mode is copied now because the New-mode block below
                                    // switches VotingMode to Edit before the deferred action can
                                    // run.
                                    var votingMode = VotingMode;
                                    ResponseModel.TaskViewModel.PostStatusChangeRequestedAction = Some<Action<ITaskViewModel>>(ntvm => 
                                    {
                                        if (votingMode is VotingMode.New)
                                        {
                                            // A new item uploads the response, while an edited one
                                            // uploads the task view model passed to the action.
                                            ResponseModel.UploadCommand.Execute(ResponseModel);
                                        }

                                        else if (votingMode is VotingMode.Edit)
                                        {
                                            ntvm.UploadTaskCommand.Execute(ntvm);
                                        }
                                    });
                                }

                                else
                                {
                                    if (ResponseModel.TaskViewModel.IsFilteredOut)
                                    {
                                        PositiveNotificationWithAction(
                                            NotificationTypes.ResponseTaskSuccessfullyChangedButFilteredOutMessage, () =>
                                            {
                                                ShowRecentTasksPage();
                                                // Highlighting is requested only for newly created
                                                // tasks, since an edited task is already in the
                                                // list.
                                                if (VotingMode == VotingMode.New)
                                                    EventBus.Publish(new TaskHighlightingRequested(
                                                        ResponseModel.TaskViewModel.Id));
                                            }, () => true, None);
                                    }

                                    else
                                    {
                                        if (VotingMode == VotingMode.New)
                                            EventBus.Publish(
                                                new TaskHighlightingRequested(ResponseModel.TaskViewModel.Id));

                                        PositiveNotificationWithAction(
                                            NotificationTypes.ResponseSuccessfullySubmitted, () =>
                                            {
                                                ResponseModel.TaskViewModel?.UploadTaskCommand.Execute(
                                                    ResponseModel.TaskViewModel);
                                            }, () => _interopService.GetInternetConnectionState(), Some<Action>(() =>
                                                EventBus.Publish(
                                                    new TaskHighlightingDismissRequested(ResponseModel.TaskViewModel.Id))));
                                    }

                                    ExecuteResponseCloseAction();
                                }
                            }

                            break;
                    }
                }

                // After the first save, the item exists, so later saves are handled as edits. The
                // usage history gets one entry carrying today's date without a time.
                if (VotingMode == VotingMode.New)
                {
                    VotingMode = VotingMode.Edit;
                    var taskDTO = TaskDTO;

                    // For a form, the form id and form title are recorded; for a task, the task
                    // definition id and its title are recorded, with an empty title when the
                    // definition lookup returns nothing.
                    var (itemType, counter, title) = taskDTO is null
                        ? (UsageHistoryItemType.Form, ResponseModel.FormViewModel.Model.FormId,
                            ResponseModel.FormViewModel.Model.Title)
                        : (UsageHistoryItemType.TaskDefinition, TaskDTO.TaskDefinition.Id,
                            (await _tasksService.GetTaskDefinition(TaskDTO.TaskDefinition.Id, CancellationToken))
                                .Match(td => td.Title, () => string.Empty));

                    await _settingsService.UpdateUsageHistory(new UsageHistoryItem(DateTime.Now.Date,
                        itemType, title, counter));
                }

                // Tells the page script that the save finished, passing the callback text through
                // unchanged.
                await _webEngine.EvaluateScriptAsync($"_notifySaveCallback({callBack});");

                EventBus.Publish(new RootVMInvalidationRequested());

                // An app close request takes priority; otherwise a closed form runs its pending
                // notification, and a save-and-exit request closes the voting state.
                if (AppCloseRequested)
                {
                    EventBus.Publish(new AppCloseRequested());
                }

                else if (VotingState == VotingState.Closed)
                {
                    _needCloseWithoutSave = false;
                    UnsubscribeEvents();

                    // The pending action runs at most once, because it is cleared right after it
                    // is invoked.
                    PostCloseAction.IfSome(action =>
                    {
                        action.Invoke();
                        PostCloseAction = None;
                    });
                }

                else if (_saveAndExitTriggered)
                {
                    UnsubscribeEvents();
                    VotingState = VotingState.Closed;
                }

                // The internal post-save hook runs on every save that reaches this point, whatever
                // the mode.
                _postSaveInternal.IfSome(a => a());

                // _closed is set when a completed response has left voting, so the view is
                // disposed only after all of the work above.
                if (_closed) Dispose();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; because the method is async void, an
                // uncaught exception would not reach any caller.
                Logger.Error($"An exception occured during voting save " +
                             $"process: {ex.Message} {ex.StackTrace}");
            }
            finally
            {
                // Released in every case, including failures, so the next save can proceed.
                SaveSemaphore.Release();
            }
        }
    }
}
