/*
 * Holds the state and small handler methods that WpfWebView hands to notifications, dialogs,
 * navigation and post-save hooks, so each callback runs later with the values captured when it was
 * set up. Each state class except StaticCallbacks and AddResponseState keeps an Owner reference
 * and reads or writes the view's services and fields directly, including _subVotingOpened,
 * _returnedToMasterVoting and _postSaveInternal. Copying a response filters its stored answers
 * through the copy mapping, saves the copy as completed, and only then navigates to it on the UI
 * thread. Sub-voting passes through three states: locating the form, launching the child voting,
 * and returning a result to the master voting.
 */
using LanguageExt;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Voting;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.ViewModels.Forms;

using static LanguageExt.Prelude;

#pragma warning disable CS8632

namespace TelvoLia.SDK.UI.Voting
{
    public partial class WpfWebView : WebEngineBase, IVotingManager, IWebView
    {
        private sealed partial class StaticCallbacks
        {
            /// <summary>
            /// Reports only the byte length of the new markup, never its content.
            /// </summary>
            internal string DescribeMarkupChange(byte[] data) => $"changed, markup size => {data.Length}";

            internal string DescribeMarkupRemoval() => "removed";

            /// <summary>
            /// Has no null fallback, unlike CopyResponseAsync, which replaces a null
            /// deserialization result with an empty array.
            /// </summary>
            internal ResultDTO[] DeserializeResults(string rawResults) => JsonConvert.DeserializeObject<ResultDTO[]>(rawResults);

            internal ResultDTO[] NoResults() => System.Array.Empty<ResultDTO>();

            /// <summary>
            /// Only the question id, answer id and file name are carried over; the last two
            /// AttachmentData arguments are passed as null.
            /// </summary>
            internal AttachmentData ToAttachmentData(FormAttachment a) => new AttachmentData(a.QuestionId, a.AnswerId, a.FileName, null, null);
        }

        /// <summary>
        /// Holds the voting mode of the update, which chooses whether the task is highlighted both
        /// on update and when a hidden task is shown again.
        /// </summary>
        private sealed class TaskNotificationState
        {
            public TelvoLia.SDK.DTO.VotingMode votingMode;
            public WpfWebView Owner;

            internal void OnTaskUpdated(ITaskViewModel task)
            {
                // A filtered-out task gets a notification whose action clears the filter; its
                // availability predicate returns true, so the action is offered regardless of
                // connection.
                if (task.IsFilteredOut)
                {
                    Owner.PositiveNotificationWithAction(NotificationTypes.ResponseTaskSuccessfullyChangedButFilteredOutMessage, ShowHiddenTask, () => true, Option<Action>.None, Option<string>.None);
                }
                else if (votingMode == TelvoLia.SDK.DTO.VotingMode.Edit)
                {
                    // In Edit mode the updated task is highlighted before the notification
                    // appears; apart from this publish, the Edit branch and the final branch pass
                    // the same arguments.
                    Owner.EventBus.Publish(new TaskHighlightingRequested(Owner.ResponseModel.TaskViewModel.Id));
                    // The action uploads the task and is gated on the internet connection state;
                    // the optional dismiss action removes the highlighting.
                    Owner.PositiveNotificationWithAction(NotificationTypes.ResponseSuccessfullyChangedMessage,
                        () => Owner.ResponseModel.TaskViewModel?.UploadTaskCommand.Execute(Owner.ResponseModel.TaskViewModel),
                        () => Owner._interopService.GetInternetConnectionState(),
                        Some<Action>(() => Owner.EventBus.Publish(new TaskHighlightingDismissRequested(Owner.ResponseModel.TaskViewModel.Id))),
                        Option<string>.None);
                }
                else
                {
                    Owner.PositiveNotificationWithAction(NotificationTypes.ResponseSuccessfullyChangedMessage,
                        () => Owner.ResponseModel.TaskViewModel?.UploadTaskCommand.Execute(Owner.ResponseModel.TaskViewModel),
                        () => Owner._interopService.GetInternetConnectionState(),
                        Some<Action>(() => Owner.EventBus.Publish(new TaskHighlightingDismissRequested(Owner.ResponseModel.TaskViewModel.Id))),
                        Option<string>.None);
                }

                // Runs after whichever of the three notifications was shown.
                Owner.ExecuteResponseCloseAction();
            }

            internal void ShowHiddenTask()
            {
                Owner.ClearTaskFilter();
                // The task is highlighted again after the filter is cleared, but only in
                // Edit mode.
                if (votingMode == TelvoLia.SDK.DTO.VotingMode.Edit)
                {
                    Owner.EventBus.Publish(new TaskHighlightingRequested(Owner.ResponseModel.TaskViewModel.Id));
                }
            }
        }

        /// <summary>
        /// dto supplies the result mappings, attachments lists the selected question and answer
        /// pairs, cts is cancelled if the dialog is declined, and copyDlg is closed with an accept
        /// result once the copy is open.
        /// </summary>
        private sealed class SubmitAndCopyState
        {
            public WpfWebView Owner;
            public SubmitAndCopyDTO dto;
            public ICopyResponseDialog copyDlg;
            public (string QuestionId, string AnswerId)[] attachments;
            public CancellationTokenSource cts;

            internal ICopyResponseDialog CreateCopyDialog() => Owner._domainDialogService.GetCopyResponseDialog();

            internal async Task CopyResponseAsync(FormResponse response)
            {
                ResultDTO[] results;
                // A response with no stored answers yields an empty string here.
                string rawResults = (await Owner._answersService.GetResponseAnswers(response.OfflineId)).Match(value => value, () => string.Empty);
                results = JsonConvert.DeserializeObject<ResultDTO[]>(rawResults) ?? System.Array.Empty<ResultDTO>();

                // Results whose Id matches no answer pattern pass unchanged; the rest must match a
                // mapping.
                ResultDTO[] allowedresults = results.Filter(IsResultAllowed).ToArray();

                // The filtered answers replace the stored ones, written with camelCase property
                // names and with null properties left out.
                await Owner._answersService.SetResponseAnswers(response.OfflineId, JsonConvert.SerializeObject(allowedresults, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, ContractResolver = new CamelCasePropertyNamesContractResolver() }));

                // The copy is marked complete and saved before the view model is built, so the
                // factory and the form list see the new status.
                response.RawStatus = TelvoLia.SDK.DTO.ResponseStatus.COMPLETED;
                await Owner._responsesService.UpdateResponse(response, Owner.CancellationToken);
                Owner.ResponseModel.NotifyFormViewModel();

                // The copy is opened with editing allowed.
                var copiedResponseViewModel = Owner._responseFactory(Owner.ResponseModel.FormViewModel, response, editAllowed: true);

                // Navigating to the root page first and then to voting runs on the UI thread; the
                // copy opens in Edit mode with its answers.
                await Owner.UIInvokeAsync(async () =>
                {
                    Owner._navigationService.NavigateTo<IRootPage>();
                    // Re-reads the answers saved above, since the view model wraps the same
                    // response.
                    string answers = (await Owner._answersService.GetResponseAnswers(copiedResponseViewModel.Model.OfflineId)).Match(a => a, () => string.Empty);
                    Owner._navigationService.NavigateToVoting(copiedResponseViewModel, new VotingStartupParameters(TelvoLia.SDK.DTO.VotingMode.Edit, answers, string.Empty, true, null), Option<Action>.None);
                    // update existing responses
                    copiedResponseViewModel.FormViewModel.FormsViewModel.InvalidateAll();

                    // load attachments
                    await copiedResponseViewModel.LoadAttachments(Option<List<FormAttachment>>.None, true);
                    copiedResponseViewModel.NotifyFormViewModel();

                    // update side menus
                    Owner.EventBus.Publish(new RootVMInvalidationRequested());
                    Owner.EventBus.Publish(new UpdateFiltering());

                    // Close dialog with accept result
                    copyDlg.DialogResult = true;
                });
            }

            /// <summary>
            /// For a result whose Id contains an answer pattern, a mapping matches when the Id
            /// contains From.QuestionId and either From.AnswerId is null, or the Id contains
            /// From.AnswerId and From.ColumnNum is null or ends the Id after an underscore. For
            /// example, ColumnNum 3 requires the Id to end with "_3".
            /// </summary>
            internal bool IsResultAllowed(ResultDTO result)
            {
                if (Owner.AnswerPattern.Any(pattern => result.Id.Contains(pattern)))
                {
                    return ListExtensions.Find(dto.ResultsMapping, mapping => result.Id.Contains(mapping.From.QuestionId)
                        && (mapping.From.AnswerId is null
                            || result.Id.Contains(mapping.From.AnswerId)
                            && (mapping.From.ColumnNum is null || result.Id.EndsWith("_" + mapping.From.ColumnNum))))
                        .Match(map => true, () =>
                        {
                            // Results dropped from the copy are logged at verbose level with their
                            // name and value.
                            Owner.Logger.Verbose($"{result.Name} - {result.Value}");
                            return false;
                        });
                }

                // Results that match no pattern are kept, so only pattern-matched answers depend
                // on the mapping.
                return true;
            }

            /// <summary>
            /// Ids are compared as strings; a filter with a blank AnswerId selects every attachment
            /// of its question.
            /// </summary>
            internal bool IsAttachmentSelected(FormAttachment attachment) =>
                attachments.Any(filter => attachment.QuestionId.ToString() == filter.QuestionId
                    && (string.IsNullOrWhiteSpace(filter.AnswerId) || attachment.AnswerId.ToString() == filter.AnswerId));

            internal void ShowCopyDialog()
            {
                // Declining the dialog signals cancellation on cts and shows a cancellation
                // notice; accepting does nothing more here.
                if (!copyDlg.ShowDialogEx())
                {
                    cts.Cancel();
                    Owner.NegativeNotification(NotificationTypes.ResponseCopyCancelled);
                }
            }
        }

        /// <summary>
        /// Captures the page and query so the new response opens at that position.
        /// </summary>
        private sealed class AddResponseState
        {
            public IFormViewModel formViewModel;
            public int pageIndex;
            public string query;

            internal void AddResponse()
            {
                // The prefill info must be set before the command runs, or the new response would
                // not see it.
                formViewModel.PrefillInfo = Some<IResponsePrefillInfo>(new ResponsePrefillInfo(pageIndex, query));
                formViewModel.AddResponseCommand.Execute(formViewModel);
            }
        }

        /// <summary>
        /// The readOnly flag selects which response command opens the existing response.
        /// </summary>
        private sealed class OpenResponseState
        {
            public IFormViewModel formViewModel;
            public int pageIndex;
            public string query;
            public WpfWebView Owner;
            public string responseOfflineId;
            public bool readOnly;

            internal void OpenResponse()
            {
                formViewModel.PrefillInfo = Some<IResponsePrefillInfo>(new ResponsePrefillInfo(pageIndex, query));
                // If no view model exists for the offline id, nothing is opened, though the
                // prefill info is still set.
                Owner._viewModelService.GetResponseViewModel(responseOfflineId)
                    .IfSome(response => GetResponseCommand(response, readOnly).Execute(response));
            }
        }

        /// <summary>
        /// Holds everything needed to open a sub-form once the form lookup finishes, or to report
        /// failure through both callback ids.
        /// </summary>
        private sealed class SubFormVotingState
        {
            public WpfWebView Owner;
            public int callbackId;
            public int failureCallbackId;
            public int formId;
            public string responseOfflineId;
            public string masterResponseOfflineId;
            public SubVotingSettings settings;
            public Option<IPage> masterPage;

            internal void OnFailed(string error) => Owner.NotifySubVotingFailure(callbackId, failureCallbackId, error);

            /// <summary>
            /// A null responseOfflineId becomes None through Optional.
            /// </summary>
            internal void OnFormFound(Form form) => Owner.OpenSubFormVoting(form, formId, Optional(responseOfflineId), masterResponseOfflineId, settings, masterPage.First(), callbackId, failureCallbackId);

            /// <summary>
            /// A missing form is reported with the fixed error code "NO_FORM".
            /// </summary>
            internal void OnFormMissing() => Owner.NotifySubVotingFailure(callbackId, failureCallbackId, "NO_FORM");
        }

        private sealed class SubVotingLaunchState
        {
            public WpfWebView Owner;
            public IPage masterPage;
            public int callbackId;
            public int failureCallbackId;
            public int formId;
            public Option<IResponseViewModel> responseViewModel;
            public SubVotingParameters subVoting;
            public IFormViewModel formViewModel;
            public SubVotingSettings settings;

            internal void OnReturned(SubVotingResult result) => Owner.OnSubVotingReturned(masterPage, callbackId, failureCallbackId, result);

            /// <summary>
            /// Marks the sub-voting as opened and requests it before any response command runs.
            /// </summary>
            internal void Launch()
            {
                Owner._subVotingOpened = true;
                Owner._navigationService.RequestSubVoting(new SubVotingRequest(masterPage, formId, responseViewModel.Map(response => response.Model.OfflineId), subVoting));

                // The child voting always starts at page 0; a null query becomes an empty string.
                formViewModel.PrefillInfo = Some<IResponsePrefillInfo>(new ResponsePrefillInfo(0, settings.Query ?? string.Empty));

                // An existing response is opened, read-only if the settings say so; otherwise a
                // new response is added.
                responseViewModel.Match(
                    response => GetResponseCommand(response, settings.ReadOnly).Execute(response),
                    () => formViewModel.AddResponseCommand.Execute(formViewModel));
            }
        }

        private sealed class SubVotingReturnState
        {
            public WpfWebView Owner;
            public SubVotingReturnReason reason;

            /// <summary>
            /// The flag on the owner lets only the first call return a result to the master voting;
            /// later calls do nothing but still return true.
            /// </summary>
            internal bool ReturnToMaster(SubVotingParameters subVoting)
            {
                if (!Owner._returnedToMasterVoting)
                {
                    Owner._returnedToMasterVoting = true;
                    // CUSTOM replaces the stored reason when a return to the master was explicitly
                    // requested.
                    subVoting.ReturnToMaster(new SubVotingResult(
                        Owner._backToMasterRequested ? SubVotingReturnReason.CUSTOM : reason,
                        Owner._subVotingCustomData,
                        Owner.ResponseModel.Model.OfflineId));
                }

                return true;
            }
        }

        private sealed partial class PdfExportState
        {
            public WpfWebView Owner;
            public bool allowCancel;
            public IEnumerable<int> selection;

            internal void ExportAfterSave()
            {
                // Clears the post-save hook before exporting so it fires only once, then exports
                // on the UI thread with the captured selection.
                Owner._postSaveInternal = Option<Action>.None;
                Owner.UIInvoke(() => Owner.ExportToPdfInViewMode(allowCancel, selection));
            }
        }
    }
}
#pragma warning restore CS8632
