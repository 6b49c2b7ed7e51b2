/*
 * Partial WpfWebView members that answer web-page requests about markup attachments, extended
 * response info, PDF export and download cancellation, and that handle leaving the voting screen.
 * Page-facing methods take a success and a failure callback id and reply through
 * NotifyDataModelAsync with a method name and a JSON payload, in some cases after queuing the work
 * on the thread pool without awaiting it. Attachment lookups read the attachment repository for
 * the response and take the first entry that matches the question and answer and is not deleted.
 * File content moves through the temporary file manager. Going back either asks the user through a
 * dialog when the response has changes or tears the view down directly.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using LanguageExt;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Voting;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Views.Dialogs;

namespace TelvoLia.SDK.UI.Voting
{
    public partial class WpfWebView : WebEngineBase, IVotingManager, IWebView, IViewModelBase, IContextlessViewModelBase, IAbstractViewModel, INotifyPropertyChanged, ILifetimeScope
    {
        /// <summary>
        /// Gets the markup data for one question and answer and turns it into a string. It then
        /// calls success with that text, or noCachedFile when there is nothing to return. The task
        /// from MatchAsync is not awaited, so the callbacks can run after this method has returned.
        /// </summary>
        private void DownloadAllMarkupAttachments(long formId, string responseOfflineId, long questionId, long answerId, Action<string> success, Action noCachedFile)
        {
            GetStringContent(GetMarkupData(formId, responseOfflineId, questionId, answerId), true).MatchAsync(Some: success, None: noCachedFile);
        }

        /// <summary>
        /// Reads the attachment's local file from the temporary file manager. When the file exists,
        /// it converts the data to a string and passes it to success, or calls noCachedFile if the
        /// conversion yields nothing. A missing file calls noCachedFile directly.
        /// </summary>
        private void MarkupForAttachment(long formId, string responseOfflineId, FormAttachment attachment,
            Action<string> success, Action noCachedFile)
        {
            try
            {
                _temporaryFileManager.GetContent(attachment.LocalFileName).Match(
                    Some: async data =>
                    {
                        var content = await GetStringContent(data, true);
                        content.Match(success, noCachedFile);
                    },
                    None: noCachedFile);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so in that case neither callback is called.
                Logger.Local.Error($"Markup file {attachment.LocalFileName} download failed.", ex);
            }
        }

        /// <summary>
        /// Stores the raw bytes in the temporary file manager under the given markup file name.
        /// </summary>
        private async Task SaveMarkupContent(string markupFilename, byte[] data)
        {
            await _temporaryFileManager.AddFileFrom(markupFilename, data);
        }

        public async override Task DownloadAllMarkupAttachmentsAsync(long formId, string responseOfflineId, long questionId, long answerId, int successCallbackId, int failureCallbackId)
        {
            // The work is queued and not awaited, so the returned task completes at once. The page
            // learns the outcome only through the callback ids passed to NotifyDataModelAsync.
            Task.Run(() =>
            {
                DownloadAllMarkupAttachments(formId, responseOfflineId, questionId, answerId,
                    async markupContent =>
                    {
                        // The predicate matches on question id, answer id and any state other than
                        // Deleted.
                        [MethodImpl(MethodImplOptions.AggressiveInlining)]
                        bool NotDeletedOrNotSigned(FormAttachment formAttachment)
                           => formAttachment.QuestionId == questionId &&
                           formAttachment.AnswerId == answerId &&
                           formAttachment.State != AttachmentState.Deleted;

                        // The lookup runs when the markup callback fires, not earlier, so it sees
                        // the repository as it is after the markup has been read.
                        var attachment = _attachmentRepository.GetAllForResponse(responseOfflineId).Find(NotDeletedOrNotSigned);
                        if (attachment == null)
                        {
                            // The payload is quoted so that the page receives a valid JSON string
                            // literal, not a bare word.
                            NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
                            return;
                        }

                        // Null markup content means the stored markup is removed. Any other
                        // content is saved against the found attachment.
                        await (markupContent == null ?
                                    RemoveMarkupContent(attachment, successCallbackId, failureCallbackId) :
                                    SaveMarkupContent(attachment, markupContent, successCallbackId, failureCallbackId));
                    },
                    () =>
                    {
                        // Reports NOT_FOUND when no markup data could be produced, the same way as
                        // when no attachment matches.
                        NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
                    }
                );
            }).SafeFireAndForget();
        }

        public override async Task LoadMarkupAttachment(long formId, string responseOfflineId, long questionId, long answerId, int successCallbackId, int failureCallbackId)
        {
            Task.Run(() =>
            {
                // Uses the same match rule as the download path: same question and answer, and not
                // deleted.
                var attachment = _attachmentRepository.GetAllForResponse(responseOfflineId).Find(formAttachment =>
                    formAttachment.QuestionId == questionId &&
                    formAttachment.AnswerId == answerId &&
                    formAttachment.State != AttachmentState.Deleted);

                if (attachment == null)
                {
                    NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
                    return;
                }

                // Both callbacks build the same AttachmentDownloadData and report success. The
                // reply therefore does not depend on whether the markup content was found, and the
                // content string itself is not sent.
                MarkupForAttachment(formId, responseOfflineId, attachment, content =>
                {
                    var attachmentData = new AttachmentDownloadData(
                        GenerateAttachmentDownloadUrl(formId, responseOfflineId, questionId, answerId, attachment.LocalFileName),
                        GetMarkupDownloadUrl(formId, responseOfflineId, attachment),
                        GetThumbnailDownloadUrl(formId, responseOfflineId, attachment));

                    // The three URLs are serialized with the class's shared serializer settings
                    // before they go to the page.
                    NotifyDataModelAsync("_notifySuccess", JsonConvert.SerializeObject(attachmentData, _serializerSettings), successCallbackId, failureCallbackId);
                }, () =>
                {
                    var attachmentData = new AttachmentDownloadData(
                        GenerateAttachmentDownloadUrl(formId, responseOfflineId, questionId, answerId, attachment.LocalFileName),
                        GetMarkupDownloadUrl(formId, responseOfflineId, attachment),
                        GetThumbnailDownloadUrl(formId, responseOfflineId, attachment));

                    NotifyDataModelAsync("_notifySuccess", JsonConvert.SerializeObject(attachmentData, _serializerSettings), successCallbackId, failureCallbackId);
                });
            }).SafeFireAndForget();
        }

        /// <summary>
        /// Checks that the form exists, then loads the response with all its metadata, then builds
        /// the extended info. A missing form and a missing response both report the same "No
        /// response" failure.
        /// </summary>
        public override void LoadExtendedResponseInfo(long formId, string responseOfflineId, int successCallbackId, int failureCallbackId)
        {
            _formsService.GetForm(formId).Match(async form =>
            {
                var responseOpt = await _responsesService.GetResponseWithAllMetadata(formId, responseOfflineId);

                responseOpt.Match(async (response) =>
                {
                    try
                    {
                        var info = await GetExtendedResponseInfo(response);
                        NotifyDataModelAsync("_notifySuccess", JsonConvert.SerializeObject(info, _serializerSettings), successCallbackId, failureCallbackId);
                    }
                    catch (Exception ex)
                    {
                        // The exception message is wrapped in quotes to form a JSON string. For
                        // example, a message of timeout is sent as "timeout".
                        var message = ex.Message;
                        NotifyDataModelAsync("_notifyFailure", $"\"{message}\"", successCallbackId, failureCallbackId);
                    }
                }, () =>
                {
                    NotifyDataModelAsync("_notifyFailure", "\"No response\"", successCallbackId, failureCallbackId);
                });
            }, () =>
            {
                NotifyDataModelAsync("_notifyFailure", "\"No response\"", successCallbackId, failureCallbackId);
            });
        }

        public override void DoVotingGoBack(bool resetPageIndex)
        {
            // The settings are read before branching, but they are used only on the direct-exit
            // path.
            var settingsService = _settingsService.GetSettings();

            // With unsaved changes the dialog decides what happens. OK saves and clears
            // _needCloseWithoutSave, Extra returns the close-without-save task, and Cancel leaves
            // the view open.
            if (IsChanged())
            {
                new CustomDialog(
                    EventBus,
                    GetVotingGoBackDialogRequest(),
                    kind =>
                    {
                        switch (kind)
                        {
                            case CustomDialogButtonKind.OK:
                                CloseWithSave();
                                _needCloseWithoutSave = false;
                                break;

                            case CustomDialogButtonKind.Extra:
                                return CloseWithoutSave();

                            case CustomDialogButtonKind.Cancel:
                                break;
                        }

                        return Task.CompletedTask;
                    }).ShowDialogEx();
            }
            else
            {
                if (ResponseModel.TaskViewModel is not null)
                {
                    Logger.Verbose($"Task id: {ResponseModel.TaskViewModel.TaskId} Form: {FormModel.Model.FormId} version: {FormModel.Model.Version} => Exit from voting without saving changes on response with id: {ResponseModel.Model.OfflineId}");
                }
                else
                {
                    Logger.Verbose($"Form: {FormModel.Model.FormId} version: {FormModel.Model.Version} => Exit from voting without saving changes on response with id: {ResponseModel.Model.OfflineId}");
                }

                // PostCloseAction is copied to a local and then cleared after it runs, so the
                // action runs at most once even if this path is entered again.
                Option<Action> ea = PostCloseAction;
                ea.IfSome(action =>
                {
                    action.Invoke();
                    PostCloseAction = Option<Action>.None;
                });

                // An upload of everything is requested only when the UploadWhenOnline setting is
                // on and _uploadWhenOnlineForcedByJsAPICall is set.
                if (settingsService.UploadWhenOnline && _uploadWhenOnlineForcedByJsAPICall)
                {
                    EventBus.Publish(new UploadAllRequested());
                }

                // Unsubscribes from events before leaving and disposing, so that bus events cannot
                // reach a view that is being torn down.
                UnsubscribeEvents();
                LeaveVoting(SubVotingReturnReason.Unknown);

                Dispose();
            }
        }

        private async Task CloseWithoutSave()
        {
            // Asks the page's script to handle the back button and inspects the value it returns.
            var result = await _webEngine.EvaluateScriptAsync("javascript:waSurvey.notifyBackButtonPressed();");

            result.Match(Some: r =>
            {
                var thrownOut = JsonConvert.DeserializeObject<JObject>(r);
                // When the page answers exactly status "ok" with action -1, nothing more happens
                // here. Any other reply runs VotingGoBackCommand.
                if (!JToken.DeepEquals(thrownOut, JObject.FromObject(new
                    {
                        status = "ok",
                        action = -1
                    })))
                {
                    VotingGoBackCommand.Execute(this);
                }
            }, async () =>
            {
                // When the script returned no result, the native back command runs instead.
                Log("VERBOSE", "waSurvey was not loaded, exiting by default method");
                VotingGoBackCommand.Execute(this);
            });
        }

        public override void CancelExportToPdf(int successCallbackId, int failureCallbackId)
        {
            // The token may be null when no export is running. Success is reported either way,
            // with an empty JSON string.
            _exportToPdfCancellationToken?.Cancel();

            NotifyDataModelAsync("_notifySuccess", "\"\"", successCallbackId, failureCallbackId);
        }
        
        public override void FinishVotingAndReturnToMainMenu(int successCallbackId, int failureCallbackId)
        {
            // The state is set before OnNavigationCompleted so that the navigation handler sees
            // ReturningToMainMenu.
            VotingState = VotingState.ReturningToMainMenu;
            OnNavigationCompleted();
        }

        public override bool SafeVersion(PageIndex pageIndex)
        {
            var response = ResponseModel.Model;

            // CurrentPageIndex was not set yet; it is 0 by default.
            if (response.PageIndex == 0)
            {
                // Only a response whose PageIndex is 0 takes the given index. A null pageIndex
                // keeps 0. The page load and save that follow are not awaited.
                response.PageIndex = pageIndex != null ? pageIndex.Index : response.PageIndex;

                LoadResponsePage(response.PageIndex, ResponseModel.Attachments)
                    .MatchAsync(Some: (form) => SaveSurveyResponseModelAsync(ResponseModel, form), None: () => { });
            }

            // Temporary files are cleaned before Edit runs, whatever the page index was.
            _temporaryFileManager.Clean();

            return Edit(ResponseModel, ResponseModel.Status, response.PageIndex);
        }

        public override int GetCurrentPageIndex(bool resetPageIndex)
        {
            // The whole boolean test picks the branch. With PageIndex 4 and no reset, a draft
            // returns 4, but the same response with status Sent returns 1. A PageIndex of 0 or a
            // reset also gives 1.
            return resetPageIndex || ResponseModel.Model.PageIndex == 0 ||
                   ResponseModel.Status == ResponseStatus.Sent ? 1 : ResponseModel.Model.PageIndex;
        }
        
        public override void CancelDownloadingVoting(int successCallbackId, int failureCallbackId)
        {
            // Hides the progress bar and clears _downloadAllStarted. Every download for the
            // current response is then cancelled, and each item returned is also cancelled by its
            // minified thumbnail URL.
            DownloadProgressVisible = false;
            _downloadAllStarted = false;
            _attachmentDownloader.CancelAllForResponse(ResponseModel.Model.OfflineId).Iter(async _ => _attachmentDownloader.CancelDownload(_.MinifiedThumbnailDownloadUrl));
        }

        private void SaveAndExit(VotingSaveAndExitRequested @event)
        {
            SaveAndExit();
        }

        private void LogoutToLogin(LogoutByUnauthorizedRequested @event)
        {
            // All attachment downloads are cancelled before the logout notification is shown.
            _attachmentDownloader.CancelAll();

            NegativeNotification(NotificationTypes.LogoutByUnauthorized);
        }

        private async Task OpenOutdatedOfflineVotingAttachment(VotingOpenAttachRequested @event)
        {
            // The event's attachment id is cast to long to match AttachmentId. Nothing happens
            // when no attachment in the response has that id.
            await ResponseModel.Attachments.Find(a => a.AttachmentId == (long)@event.AttachmentID).IfSomeAsync(this.OpenOutdatedOfflineVotingAttachment);
        }

        private async Task OpenOutdatedOfflineVotingAttachment(FormAttachment attachment)
        {
            // Adds the attachment's local file to the temporary file manager under its complete
            // file name.
            await _temporaryFileManager.AddFileFrom(attachment.CompleteFilename, attachment.LocalFileName);
        }
    }
}
