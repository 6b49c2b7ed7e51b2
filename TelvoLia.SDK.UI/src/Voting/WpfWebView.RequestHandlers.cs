/*
 * Answers requests from the hosted web page. They load a form's saved answers, delete an offline
 * response, return attachment content and build attachment download URLs, and each result goes
 * back through a success or failure callback id. Every handler chains service lookups that return
 * optional values and branches on them with Match, so a missing form, response or attachment ends
 * in a failure notification. Failure messages are quoted JSON string literals. Save requests are
 * passed to the page script, and the post-save action is kept in a shared field.
 */
using System;
using System.Threading.Tasks;
using LanguageExt;
using Newtonsoft.Json;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Voting;
using TelvoLia.SDK.Interfaces.UI;

#pragma warning disable CS1998

namespace TelvoLia.SDK.UI.Voting
{
    public partial class WpfWebView : WebEngineBase, IVotingManager
    {
        #region private and helper methods

        private async Task PerformPreSaveActions(CustomDialogButtonKind kind, Action postSaveAction)
        {
            // Only the positive button starts a save; any other kind does nothing.
            if (kind == CustomDialogButtonKind.POSITIVE)
            {
                // The action is stored before the script runs, so it is already set when the page
                // handles pressedSave.
                _postSaveInternal = postSaveAction;
                await _webEngine.ExecuteScriptAsync("window.pressedSave();");
            }
        }

        /// <summary>
        /// The form lookup only gates the request: the Form value is not used, and a missing form
        /// fails with "Form {formId} not found" before the response is looked up.
        /// </summary>
        private async Task ProcessGetFormByOfflineRespondentIdRequest(string offlineRespondentId, long formId,
            int successCallbackId, int failureCallbackId)
        {
            (await _formsService.GetForm(formId)).Match(FormSuccessAction, FormFailAction);
            return;

            // Because this is async void, the task returned by the enclosing method can complete
            // before the answers are fetched and the page is notified.
            async void SuccessAction(FormResponse response)
            {
                // Answers are keyed by the response's OfflineId, not by the requested id.
                var answers = (await _answersService.GetResponseAnswers(response.OfflineId))
                    .Match(content => content, () => "[]");
                ExecuteNotifySuccessWithJsonResult(answers, successCallbackId, failureCallbackId);
            }

            void FailAction()
            {
                // The message is wrapped in double quotes so the payload is a valid JSON string.
                ExecuteNotifyFailure($"\"Response {offlineRespondentId} not found\"", successCallbackId, failureCallbackId);
            }


            void FormFailAction()
            {
                ExecuteNotifyFailure($"\"Form {formId} not found\"", successCallbackId, failureCallbackId);
            }

            async void FormSuccessAction(Form form)
            {
                (await _responsesService.GetResponse(offlineRespondentId)).Match(SuccessAction, FailAction);
            }
        }

        /// <summary>
        /// Resolves the response, then its form, then deletes it. Each missing step reports its own
        /// failure, and a lookup failure for the form gives the same "Cannot delete response"
        /// message as a failed delete.
        /// </summary>
        private async Task ProcessDeleteFormByOfflineRespondentIdRequest(string offlineRespondentId,
            int successCallbackId, int failureCallbackId)
        {
            (await _responsesService.GetResponse(offlineRespondentId))
                .Match(
                    async (response) =>
                    {
                        (await _formsService.GetForm(response.FormId))
                            .Match(
                                async (form) =>
                                {
                                    // Responses whose form is bound to a task definition are
                                    // refused before any deletion is attempted.
                                    if (form.TaskDefinitionBound)
                                    {
                                        ExecuteNotifyFailure($"\"Cannot delete task-bound response\"", successCallbackId, failureCallbackId);
                                        return;
                                    }
                                    try
                                    {
                                        await _responsesService.DeleteResponse(response, CancellationToken, true);
                                        // The upload flag is raised only after a delete that did
                                        // not throw.
                                        TriggerUploadWhenOnlineFlag();
                                        // The deleted id is echoed back as a quoted JSON string.
                                        ExecuteNotifySuccess($@"""{offlineRespondentId}""", successCallbackId, failureCallbackId);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Only the exception message is logged; the page gets a
                                        // generic failure.
                                        Logger.Error($"An exception occured during response deletion: {ex.Message}");
                                        ExecuteNotifyFailure($"\"Cannot delete response\"", successCallbackId, failureCallbackId);
                                    }
                                }, () =>
                                {
                                    ExecuteNotifyFailure($"\"Cannot delete response\"", successCallbackId, failureCallbackId);
                                }
                            );
                    }, () =>
                    {
                        ExecuteNotifyFailure($"\"No response\"", successCallbackId, failureCallbackId);
                    }
                );
        }


        private async Task ProcessGetAttachmentContentRequest(long questionId, long answerId, int successCallbackId,
            int failureCallbackId, bool binary = false)
        {
            // Matches on both question and answer id and skips deleted attachments; if none
            // matches, the NotifyFailure local function reports "NOT_FOUND".
            await ResponseModel.Attachments.Find(a => a.QuestionId == questionId && a.AnswerId == answerId && a.State != AttachmentState.Deleted)
                .Match(async attachment =>
                    {
                        // Attachments known only to the server are downloaded; any other state is
                        // read from local storage.
                        var attachmentContent = attachment.State switch
                        {
                            AttachmentState.OnlyServer
                            => await DownloadAttachment(attachment),
                            _ => await GetAttachmentFromStorage(attachment),
                        };
                        (await GetStringContent(attachmentContent, binary))
                            .Match(
                                (result) =>
                                {
                                    // The converted content is sent as it is; binary selects how
                                    // GetStringContent converts it.
                                    NotifyDataModelAsync("_notifySuccess", result, successCallbackId, failureCallbackId);
                                },
                                () =>
                                {
                                    NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
                                }
                            );
                    },
                    NotifyFailure);
            return;

            async Task NotifyFailure()=>
                    NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
        }

        private async Task ProcessGetAttachmentDownloadInfoRequest(long questionId, long answerId, int successCallbackId, int failureCallbackId)
        {
            await ResponseModel.Attachments.Find(a => a.QuestionId == questionId && a.AnswerId == answerId && a.State != AttachmentState.Deleted)
                .Match(async attachment =>
                    {
                        var attachmentContent = attachment.State switch
                        {
                            AttachmentState.OnlyServer
                                => await DownloadAttachment(attachment),
                            _ => await GetAttachmentFromStorage(attachment)
                        };
                        // Both URLs are built from the current response's form and offline ids;
                        // the main URL also uses the question id, answer id and local file name.
                        var dto = new AttachmentDownloadData(
                            GenerateAttachmentDownloadUrl(ResponseModel.Model.FormId, ResponseModel.Model.OfflineId, questionId, answerId,
                                attachment.LocalFileName),
                            GetMarkupDownloadUrl(ResponseModel.Model.FormId,ResponseModel.Model.OfflineId,attachment));
                        // The loaded content is used only to confirm that the attachment exists;
                        // the reply is the serialized dto.
                        attachmentContent.Match(
                            content =>
                            {
                                NotifyDataModelAsync("_notifySuccess", JsonConvert.SerializeObject(dto, _serializerSettings), successCallbackId, failureCallbackId);
                            },
                            () =>
                            {
                                NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
                            });
                    },
                    NotifyFailure);
            return;

            // Used as the Match branch for no matching attachment.
            async Task NotifyFailure() =>
                NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
        }

        #endregion
    }
}
