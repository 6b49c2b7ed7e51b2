/*
 * Serves requests from the voting web page. Each handler replies by calling NotifyDataModelAsync
 * with "_notifySuccess" or "_notifyFailure" and the caller's two callback ids, and the
 * feature-toggle methods instead return their JSON directly. The code looks up forms, responses
 * and attachments, and runs a key/value file store under the "fcstorage" key whose entries are
 * scoped by a context, the form id and the response offline id. It also counts down the
 * attachments still to be shown on the page and releases a semaphore once none are left. The close
 * and notification helpers publish EventBus events and then run ExecuteResponseCloseAction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Autofac;
using LanguageExt;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.DTO.Voting;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Utils;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Voting
{
    /// <summary>
    /// WebView2-based voting engine.
    /// </summary>
    public partial class WpfWebView : WebEngineBase
    {
        #region voting api
        /// <summary>
        /// Builds the payload for a stored attachment: the first URL points at the attachment's own
        /// file. The second URL points at its markup file, named through GetMarkupFilename, and is
        /// null when hasMarkup is false. The third field is always null. All of them use the
        /// current response's form id and offline id.
        /// </summary>
        private void NotifyMarkupContentStored(FormAttachment attachment, bool hasMarkup, int successCallbackId, int failureCallbackId)
        {
            var data = new AttachmentDownloadData(
                GenerateAttachmentDownloadUrl(ResponseModel.Model.FormId, ResponseModel.Model.OfflineId, attachment.QuestionId, attachment.AnswerId, attachment.LocalFileName),
                hasMarkup
                    ? GenerateAttachmentDownloadUrl(ResponseModel.Model.FormId, ResponseModel.Model.OfflineId, attachment.QuestionId, attachment.AnswerId, GetMarkupFilename(attachment.LocalFileName))
                    : null,
                null);

            NotifyDataModelAsync("_notifySuccess", JsonConvert.SerializeObject(data, _serializerSettings), successCallbackId, failureCallbackId);
        }

        private async Task<byte[]> GetAttachmentImage(FormAttachment attachment)
        {
            // The file is read through both the permanent and the temporary file manager. A
            // missing file becomes an empty array, so callers cannot tell it apart from an empty
            // file.
            var image = await FileUtils.GetFileAsArray(_fileManager, _temporaryFileManager, attachment.ResponseOfflineId, attachment.LocalFileName);
            return image.IfNone(System.Array.Empty<byte>());
        }

        /// <summary>
        /// Calls by webBrowser from client side.
        /// Allows to get external(file downloaded from server) response json.
        /// </summary>
        public async void GetExternalResponse(long formId, string responseOfflineId, int successCallbackId, int failureCallbackId)
        {
            // Failure payloads are JSON string literals, hence the escaped quotes: the page
            // receives "NO_FORM", not a bare word.
            if ((await _formsService.GetForm(formId)).IsNone)
            {
                NotifyDataModelAsync("_notifyFailure", "\"NO_FORM\"", successCallbackId, failureCallbackId);
                return;
            }

            var response = await _responsesService.GetResponseWithAllMetadata(formId, responseOfflineId, CancellationToken);
            if (response.IsNone)
            {
                NotifyDataModelAsync("_notifyFailure", "\"NO_RESPONSE\"", successCallbackId, failureCallbackId);
                return;
            }

            // The null fallback is never used, because the IsNone check above has already returned
            // on an empty option.
            var info = await GetResponseInfo(response.IfNoneUnsafe((FormResponse)null));
            NotifyDataModelAsync("_notifySuccess", JsonConvert.SerializeObject(info, _serializerSettings), successCallbackId, failureCallbackId);
        }

        public async void GetResponsesForForm(long formId, int successCallbackId, int failureCallbackId)
        {
            var form = await _formsService.GetForm(formId);
            if (form.IsNone)
            {
                NotifyDataModelAsync("_notifyFailure", "\"NO_FORM\"", successCallbackId, failureCallbackId);
                return;
            }

            // Any exception while loading or converting the responses is logged and sent to the
            // page as a JSON-serialized message, instead of escaping this async void method.
            try
            {
                var responses = await _responsesService.GetResponses(formId, CancellationToken);
                var dtos = new List<ExtendedResponseInfo>();
                // Deleted responses are skipped. Each remaining one is awaited in turn, so the
                // list keeps the order returned by the service.
                foreach (var response in responses.Filter(a => !a.Deleted))
                {
                    dtos.Add(await GetExtendedResponseInfo(response));
                }

                NotifyDataModelAsync("_notifySuccess", JsonConvert.SerializeObject(dtos, _serializerSettings), successCallbackId, failureCallbackId);
            }
            catch (Exception ex)
            {
                Logger.Error($"getResponsesForForm({formId}) failed: {ex.Message}");
                NotifyDataModelAsync("_notifyFailure", JsonConvert.SerializeObject(ex.Message), successCallbackId, failureCallbackId);
            }
        }

        /// <summary>
        /// A straight alias, so the list payload uses the same shape as a single external response.
        /// </summary>
        private Task<ExtendedResponseInfo> GetExtendedResponseInfo(FormResponse response) => GetResponseInfo(response);

        /// <summary>
        /// A non-blank stored path wins. Otherwise a positive online id builds a path, e.g.
        /// onlineId 42 and resource "pdf" give "/v3/responses/42/pdf". An id of zero or below gives
        /// null.
        /// </summary>
        private static string GetResponseApiPath(string storedPath, long onlineId, string resource)
        {
            if (!string.IsNullOrWhiteSpace(storedPath))
            {
                return storedPath;
            }

            return onlineId > 0 ? $"/v3/responses/{onlineId}/{resource}" : null;
        }

        public void FileStorageList(string context, int successCallbackId, int failureCallbackId)
        {
            // Enum.TryParse is case-sensitive and also accepts numeric strings. Any text that
            // fails to parse ends the call with INVALID_FILE_STORAGE_CONTEXT.
            if (!Enum.TryParse(context, out FileStorageContext fsContext))
            {
                NotifyDataModelAsync("_notifyFailure", "\"INVALID_FILE_STORAGE_CONTEXT\"", successCallbackId, failureCallbackId);
                return;
            }

            // The prefix ties the listing to this context, form and response, so entries of other
            // responses are not returned.
            var prefix = fsContext.GetPrefixForFileStorage(FormId, ResponseModel.Model.OfflineId);

            // Stored keys carry a "fcstorage_" prefix, and metadata is read with that full key.
            // Each metadata string is deserialized to OfflineFile. Keys without metadata are
            // dropped by Somes, so an empty store or no match yields an empty JSON array.
            var rtn = _fileManager.GetAllFilesForKey("fcstorage")
                .Filter(a => a.StartsWith("fcstorage_" + prefix))
                .Map(key => _fileManager.GetFileMetadata("fcstorage", key)
                    .Match(
                        _ => Some(JsonConvert.DeserializeObject<OfflineFile>(_)),
                        () => Option<OfflineFile>.None
                    ))
                .Somes()
                .ToArray()
                .ToJson();

            NotifyDataModelAsync("_notifySuccess", rtn, successCallbackId, failureCallbackId);
        }

        public async void FileStorageGet(string key, string context, int successCallbackId, int failureCallbackId)
        {
            if (!Enum.TryParse(context, out FileStorageContext fsContext))
            {
                NotifyDataModelAsync("_notifyFailure", "\"INVALID_FILE_STORAGE_CONTEXT\"", successCallbackId, failureCallbackId);
                return;
            }
            // Derives the storage file name from the page's key plus the context, form id and
            // response offline id.
            var fileName = fsContext.GetFilenameForFileStorage(key, FormId, ResponseModel.Model.OfflineId);

            // Existence is checked with the bare file name, while the metadata read below adds the
            // "fcstorage_" prefix.
            if (!_fileManager.FileExists("fcstorage", fileName))
            {
                NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
                return;
            }

            // The stored metadata JSON is forwarded as-is, without deserializing or re-serializing
            // it.
            _fileManager.GetFileMetadata("fcstorage", "fcstorage_" + fileName).Match(
                _ =>
                {
                    NotifyDataModelAsync("_notifySuccess", _, successCallbackId, failureCallbackId);
                },
                () =>
                {
                    NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
                }
            );
        }

        public async void FileStorageUpdate(string key, string context, string parameters, int successCallbackId, int failureCallbackId)
        {
            try
            {
                if (!Enum.TryParse(context, out FileStorageContext fsContext))
                {
                    NotifyDataModelAsync("_notifyFailure", "\"INVALID_FILE_STORAGE_CONTEXT\"", successCallbackId, failureCallbackId);
                    return;
                }

                // The parameters are parsed before the lookup. Null or malformed JSON throws and
                // is reported by the catch block below.
                var parsedParams = JsonConvert.DeserializeObject<OfflineFileUpdateParameters>(parameters);
                var fileName = fsContext.GetFilenameForFileStorage(key, FormId, ResponseModel.Model.OfflineId);

                await _fileManager.GetFileMetadata("fcstorage", "fcstorage_" + fileName).MatchAsync(
                    async _ =>
                    {
                        // The record is copied with a with-expression. Only the last-access time,
                        // in Unix milliseconds, and the Ttl taken from the parameters change, and
                        // every other field is kept.
                        var fileMetadata = JsonConvert.DeserializeObject<OfflineFile>(_);
                        fileMetadata = fileMetadata with { LastAccessedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Ttl = parsedParams.Ttl };
                        // The metadata is read with the "fcstorage_"-prefixed name but written
                        // back with the bare file name.
                        await _fileManager.UpdateFileMetadata("fcstorage", fileName, fileMetadata.ToJson());
                        NotifyDataModelAsync("_notifySuccess", "true", successCallbackId, failureCallbackId);
                    },
                    async () =>
                    {
                        // file doesn't exist?
                        NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
                        return Task.CompletedTask;
                    }
                );
            }
            catch (Exception ex)
            {
                // The exception text is wrapped in quotes so the page receives it as a string
                // value.
                NotifyDataModelAsync("_notifyFailure", $"\"{ex.Message}\"", successCallbackId, failureCallbackId);
            }
        }

        public async void FileStorageDeleteAll(string context, int successCallbackId, int failureCallbackId)
        {
            try
            {
                if (!Enum.TryParse(context, out FileStorageContext fsContext))
                {
                    NotifyDataModelAsync("_notifyFailure", "\"INVALID_FILE_STORAGE_CONTEXT\"", successCallbackId, failureCallbackId);
                    return;
                }

                var prefix = fsContext.GetPrefixForFileStorage(FormId, ResponseModel.Model.OfflineId);

                // The matching keys are copied into an array before any deletion, so deleting does
                // not change the sequence being enumerated. Replace removes every occurrence of
                // "fcstorage_" in a key, not only the leading one.
                var keys = _fileManager.GetAllFilesForKey("fcstorage")
                    .Filter(a => a.StartsWith($"fcstorage_{prefix}"))
                    .Map(a => a.Replace("fcstorage_", string.Empty))
                    .ToArray();

                // Deletions run one after another. Their results are not checked, so success is
                // reported even when some files were not deleted, and also when nothing matched.
                foreach (var key in keys)
                    await _fileManager.DeleteFile("fcstorage", key);

                NotifyDataModelAsync("_notifySuccess", "true", successCallbackId, failureCallbackId);
            }
            catch (Exception ex)
            {
                NotifyDataModelAsync("_notifyFailure", $"\"{ex.Message}\"", successCallbackId, failureCallbackId);
            }
        }

        public async void FileStorageDelete(string key, string context, int successCallbackId, int failureCallbackId)
        {
            if (!Enum.TryParse(context, out FileStorageContext fsContext))
            {
                NotifyDataModelAsync("_notifyFailure", "\"INVALID_FILE_STORAGE_CONTEXT\"", successCallbackId, failureCallbackId);
                return;
            }

            var fileName = fsContext.GetFilenameForFileStorage(key, FormId, ResponseModel.Model.OfflineId);
            // The boolean returned by DeleteFile alone decides the reply: false is reported as
            // NOT_FOUND.
            if (await _fileManager.DeleteFile("fcstorage", fileName))
            {
                NotifyDataModelAsync("_notifySuccess", "true", successCallbackId, failureCallbackId);
                return;
            }

            NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
        }

        public string FeatureToggleGetFeature(string featureName)
        {
            // Feature ids are compared by their "g" format, i.e. the enum name or, for undefined
            // values, the number. An unknown name is not an error: it is returned with enabled set
            // to false.
            return _featureService.GetFeatures().Find(a => a.Item1.ToString("g") == featureName).Match(
                feature => FormatFeatureJson(feature.Item1.ToString("g"), feature.Item2),
                () => FormatFeatureJson(featureName, false)

            );
        }

        public string FeatureToggleGetFeatures()
        {
            // Joins the feature objects into a JSON array by hand. With no features the result is
            // "[]".
            return $"[{_featureService.GetFeatures().Map(a => FormatFeatureJson(a.Item1.ToString("g"), a.Item2)).Join(",")}]";
        }

        private static string FormatFeatureJson(string feature, bool enabled)
        {
            // For example, ("Maps", true) becomes { "name": "Maps", "enabled": true }. The boolean
            // is lower-cased to match JSON literals, and the name is inserted without escaping.
            return $"{{ \"name\": \"{feature}\", \"enabled\": {enabled.ToString().ToLower()} }}";
        }

        private void OnImageLoadedFromDatamodel(string url)
        {
            // Takes the part after the last "/thumb_" and drops the extension, e.g.
            // ".../thumb_abc123.jpg" gives "abc123". If "/thumb_" is absent, LastIndexOf returns
            // -1 and the slice starts at index 6.
            var name = Path.GetFileNameWithoutExtension(url[(url.LastIndexOf("/thumb_", StringComparison.Ordinal) + "/thumb_".Length)..]);

            // Only the first attachment with that local file name is removed. A name with no match
            // leaves the list unchanged.
            AttachmentsInCurrentPage.Find(a => a.LocalFileName == name).IfSome(a => AttachmentsInCurrentPage.Remove(a));

            // Signal semaphore only when ALL attachments have been processed
            if (AttachmentsInCurrentPage.Count == 0)
            {
                // Any call that finds the list empty releases once, including calls made after the
                // list had already emptied.
                AllAttachmentLoadedSemaphore.Release();
            }
        }

        private void CloseResponse()
        {
            // A task whose definition has no status question is flagged for a status change before
            // the voting is left.
            var taskDefinition = ResponseModel.TaskViewModel?.TaskDefinition.Model;
            if (taskDefinition is not null && taskDefinition.StatusQuestionId is null)
            {
                ResponseModel.TaskViewModel.StatusChangeRequested = true;
            }
            // _closed makes the unsubscribe and LeaveVoting run only on the first call. Events are
            // unsubscribed before leaving, so no handler of this view reacts to the leave.
            if (!_closed)
            {
                _closed = true;
                _needCloseWithoutSave = false;
                UnsubscribeEvents();
                LeaveVoting(SubVotingReturnReason.BACK);
            }

            // The form view model is notified and invalidated on every call, including repeated
            // ones after the first close.
            ResponseModel.NotifyFormViewModel();
            ResponseModel.FormViewModel.InvalidateAll();
        }

        /// <summary>
        /// Used after a successful finalize. The notification is always shown, its action opens the
        /// recent responses page and highlights this response, and there is no dismiss handler. The
        /// close action runs right after the notification is queued.
        /// </summary>
        private void ActionWithPositiveNotificationResponseFinalize()
        {
            var type = NotificationTypes.ResponseSuccessfullySubmitted;
            System.Action action = () =>
            {
                ShowRecentResponsesPage();
                EventBus.Publish(new ResponseHighlightingRequested(ResponseModel.Model.OfflineId));
            };
            Func<bool> shouldShow = () => true;
            PositiveNotificationWithAction(type, action, shouldShow, None);
            ExecuteResponseCloseAction();
        }

        private void ActionWithPositiveNotificationResponseUploaded()
        {
            // The highlight is published at once, not only when the notification action runs.
            // Dismissing the notification publishes the matching dismiss event.
            EventBus.Publish(new ResponseHighlightingRequested(ResponseModel.Model.OfflineId));
            // The action retries the upload, and the notification's condition follows the current
            // internet connection state.
            PositiveNotificationWithAction(
                NotificationTypes.ResponseSuccessfullyUploaded,
                () => ResponseModel.UploadCommand.Execute(ResponseModel),
                () => _interopService.GetInternetConnectionState(),
                Some<System.Action>(() => EventBus.Publish(new ResponseHighlightingDismissRequested(ResponseModel.Model.OfflineId)))
            );
            ExecuteResponseCloseAction();
        }

        private void ActionWithNegativeNotificationResponseFinalize()
        {
            // The failure notice goes through the same notification helper as the success paths,
            // with ChangeFailedToApply as its type, and offers only a way back to the recent
            // responses page.
            var type = NotificationTypes.ChangeFailedToApply;
            System.Action action = () => ShowRecentResponsesPage();
            Func<bool> shouldShow = () => true;
            PositiveNotificationWithAction(type, action, shouldShow, None);
            ExecuteResponseCloseAction();
        }

        private void ActionWithNegativeNotificationResponseUploaded()
        {
            // An upload failure offers the same retry-upload action. It is gated on connectivity
            // and has no dismiss handler.
            PositiveNotificationWithAction(
                NotificationTypes.ResponseUploadFailed,
                () => ResponseModel.UploadCommand.Execute(ResponseModel),
                () => _interopService.GetInternetConnectionState(), None
            );
            ExecuteResponseCloseAction();
        }

        /// <summary>
        /// This is the task counterpart of the response finalize path: it opens the recent tasks
        /// page and highlights the task by its id.
        /// </summary>
        private void ActionWithPositiveNotificationTaskFinalize()
        {
            var type = NotificationTypes.ResponseSuccessfullySubmitted;
            System.Action action = () =>
            {
                ShowRecentTasksPage();
                EventBus.Publish(new TaskHighlightingRequested(ResponseModel.TaskViewModel!.Id));
            };
            Func<bool> func = () => true;
            PositiveNotificationWithAction(type, action, func, None);
            ExecuteResponseCloseAction();
        }

        private void ActionWithPositiveNotificationTaskUploaded()
        {
            // The null-forgiving operator assumes a task view model is present here, while the
            // upload action below tolerates a missing one through ?..
            EventBus.Publish(new TaskHighlightingRequested(ResponseModel.TaskViewModel!.Id));
            PositiveNotificationWithAction(
                NotificationTypes.ResponseSuccessfullyUploaded,
                () =>
                {
                    ResponseModel.TaskViewModel?.UploadTaskCommand.Execute(ResponseModel.TaskViewModel);
                },
                () => _interopService.GetInternetConnectionState(),
                Some((System.Action)(() => EventBus.Publish(new TaskHighlightingDismissRequested(ResponseModel.TaskViewModel.Id))))
            );
            ExecuteResponseCloseAction();
        }

        /// <summary>
        /// A failed task change only offers navigation to the recent tasks page.
        /// </summary>
        private void ActionWithNegativeNotificationTaskFinalize()
        {
            var type = NotificationTypes.ChangeFailedToApply;
            System.Action action = () => ShowRecentTasksPage();
            Func<bool> func = () => true;
            PositiveNotificationWithAction(type, action, func, None);
            ExecuteResponseCloseAction();
        }

        /// <summary>
        /// A task upload failure offers a retry of the task upload that is gated on connectivity,
        /// and has no dismiss handler.
        /// </summary>
        private void ActionWithNegativeNotificationTaskUploaded()
        {
            PositiveNotificationWithAction(
                NotificationTypes.ResponseUploadFailed,
                () => ResponseModel.TaskViewModel?.UploadTaskCommand.Execute(ResponseModel.TaskViewModel),
                () => _interopService.GetInternetConnectionState(), None
            );
            ExecuteResponseCloseAction();
        }

        /// <summary>
        /// Opens the recent responses list and highlights the current response by its offline id.
        /// </summary>
        private void OnShowRecentResponses()
        {
            ShowRecentResponsesPage();
            EventBus.Publish(new ResponseHighlightingRequested(ResponseModel.Model.OfflineId));
        }

        private void OnRecentResponsesOpenResponseUpload() => ResponseModel.UploadCommand.Execute(ResponseModel);

        /// <summary>
        /// Each CanRun companion below makes its upload action available only while the internet
        /// connection state reports true.
        /// </summary>
        private bool OnRecentResponsesOpenResponseUploadCanRun() => _interopService.GetInternetConnectionState();

        private void OnRecentResponsesHighlightingDismiss() => EventBus.Publish(new ResponseHighlightingDismissRequested(ResponseModel.Model.OfflineId));

        private void OnShowRecentResponsesPage() => ShowRecentResponsesPage();

        private void OnRecentTasksTaskUpload() => ResponseModel.TaskViewModel?.UploadTaskCommand.Execute(ResponseModel.TaskViewModel);

        private bool OnRecentTasksTaskUploadCanRun() => _interopService.GetInternetConnectionState();

        private void OnRecentTasksOpenTaskUpload()
        {
            ResponseModel.TaskViewModel?.UploadTaskCommand.Execute(ResponseModel.TaskViewModel);
        }

        private bool OnRecentTasksOpenTaskUploadCanRun() => _interopService.GetInternetConnectionState();

        /// <summary>
        /// Unlike the upload actions, the dismiss handlers dereference TaskViewModel directly and
        /// so need it to be non-null.
        /// </summary>
        private void OnRecentTasksHighlightingDismiss() => EventBus.Publish(new TaskHighlightingDismissRequested(ResponseModel.TaskViewModel.Id));

        private void OnTaskOpenTaskUpload()
        {
            ResponseModel.TaskViewModel?.UploadTaskCommand.Execute(ResponseModel.TaskViewModel);
        }

        private bool OnTaskOpenTaskUploadCanRun() => _interopService.GetInternetConnectionState();

        private void OnTaskOpenHighlightingDismiss() => EventBus.Publish(new TaskHighlightingDismissRequested(ResponseModel.TaskViewModel.Id));

        private void OnShowRecentTasks()
        {
            ShowRecentTasksPage();
            // The task is highlighted only in New voting mode.
            if (VotingMode == VotingMode.New)
            {
                EventBus.Publish(new TaskHighlightingRequested(ResponseModel.TaskViewModel.Id));
            }
        }

        private void OnResponseOpenTaskTaskUpload()
        {
            ResponseModel.TaskViewModel?.UploadTaskCommand.Execute(ResponseModel.TaskViewModel);
        }

        private bool OnResponseOpenTaskTaskUploadCanRun() => _interopService.GetInternetConnectionState();

        private void OnResponseOpenTaskHighlightingDismiss() => EventBus.Publish(new TaskHighlightingDismissRequested(ResponseModel.TaskViewModel.Id));

        /// <summary>
        /// PostCloseAction is cleared only after the action returns, so an action that throws
        /// leaves it set.
        /// </summary>
        private void RunPostCloseAction(System.Action action)
        {
            action.Invoke();
            PostCloseAction = None;
        }

        /// <summary>
        /// Navigation is requested through the event bus rather than performed here.
        /// </summary>
        private void ShowRecentResponsesPage() => EventBus.Publish(new ShowRecentResponsesRequested());

        private void ShowRecentTasksPage() => EventBus.Publish(new ShowRecentTasksRequested());
        #endregion
    }
}
