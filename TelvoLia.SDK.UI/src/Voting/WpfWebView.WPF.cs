/*
 * Bridges a scripted voting page hosted in a WPF web view to the app's response, task, form and
 * attachment services. The page calls the public methods and gets answers back as JSON strings, or
 * through "_notifySuccess", "_notifyFailure" and "_notifyTasksLoaded" callbacks keyed by the
 * callback ids it passed in. Attachment reads and writes take SaveSemaphore first, so they do not
 * overlap a save of the response. PDF export first asks the page for a page selection, saves the
 * response first if it has changed, and then hands ResponseModel and the services to the export
 * service, restoring the UI state in the completion callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.ViewModels;
using TelvoLia.SDK.UI.Views.Dialogs;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.DTO.Analytics;
using TelvoLia.SDK.Interfaces.Services;
using System.Windows;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using TelvoLia.SDK.UI.Utils;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.DTO.Attachments;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Synchronization;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Voting
{
    public partial class WpfWebView :
        WebEngineBase,
        IVotingManager
    {
        /// <summary>
        /// Uses the response's own master offline id when it is non-empty, otherwise the sub-voting
        /// master id, otherwise null; for example an empty MasterOfflineId falls through to
        /// SubVotingMasterResponseOfflineId.
        /// </summary>
        private string GetMasterResponseOfflineId() =>
            (Optional(ResponseModel.Model.MasterOfflineId)
                .Filter(masterOfflineId => !string.IsNullOrEmpty(masterOfflineId))
                | SubVotingMasterResponseOfflineId)
            .Fold(default(string), (_, masterOfflineId) => masterOfflineId);
            
        /// <summary>
        /// With no TaskDTO the serializer receives null and the page gets the JSON text null.
        /// </summary>
        public string GetTask() => JsonConvert.SerializeObject(GetTaskDTO(), _serializerSettings);

        /// <summary>
        /// The record copy keeps every task field but replaces Response with the ids of the
        /// response being edited now, so the page always sees the current response rather than
        /// whatever the task held.
        /// </summary>
        private VotingTaskDTO GetTaskDTO() =>
            TaskDTO != null
                ? TaskDTO with
                {
                    Response = new ResponseDTO(
                        ResponseModel.Model.OnlineId,
                        ResponseModel.Model.OfflineId
                    )
                }
                : null;

        /// <summary>
        /// The update is only stored on ResponseModel here; nothing in this method applies it.
        /// </summary>
        public void UpdateTask(string taskDTO) =>
            ResponseModel.TaskUpdateDTO = JsonConvert.DeserializeObject<TaskUpdateDTO>(taskDTO);

        public bool CheckResponseExistence(long formId, string responseOfflineId) =>
            _viewModelService.CheckResponseExistence(formId, responseOfflineId);

        public void SetVotingData(string key, string value) => _storage[key] = value;

        /// <summary>
        /// A missing key yields an empty string, so callers cannot tell an absent key from one
        /// stored with an empty value.
        /// </summary>
        public string GetVotingData(string key) =>
            _storage
                .Find(a => a.Key == key)
                .Match(
                    pair => pair.Value,
                    () => string.Empty
                );

        public void SaveAndExit()
        {
            // While a sub-voting is open and this view is hidden, the request is only remembered
            // in _saveAndExitPostponed instead of being sent to a page the user cannot see.
            if (_subVotingOpened && !IsDisplayed())
            {
                _saveAndExitPostponed = true;
                return;
            }
            // The flag is set before the script runs so that code reacting to the page's save can
            // tell it came from save-and-exit.
            _saveAndExitTriggered = true;
            // The script call is marshalled to the UI thread because the web engine must be driven
            // from there.
            this.UIInvoke(() => _webEngine.ExecuteScriptAsync("javascript:appRoot.onSaveAndClose()"));
        }

        public bool IsFormGalleryUsed() => false;

        /// <summary>
        /// Counts pages by probing page URLs 1, 2, 3 and so on against the form's resources and
        /// stopping at the first URL that is absent. Example: resources holding pages 1 to 3 make
        /// the probe for 4 fail, giving 3; if page 1 is absent the result is 0, and a gap stops the
        /// count at the page before it.
        /// </summary>
        private async Task<int> GetPageCount()
        {
            var resources = await _formsService.GetFormResources(ResponseModel.FormViewModel.Model.FormId, CancellationToken);
            var pageIndex = 1;
            while (true)
            {
                var pageUrl = ResponseModel.FormViewModel.GetPageUrl(pageIndex, Query, false);
                if (resources.Find(a => a.Path == pageUrl).IsNone)
                {
                    return pageIndex - 1;
                }
                pageIndex++;
            }
        }

        private async Task ExportToPdf(bool allowCancel)
        {
            Analytics.TrackEvent("Export to PDF requested");
            var pageCount = await GetPageCount();
            // Both branches produce Some, so an export always starts; the feature flag only
            // decides whether the page is asked which pages to include.
            var selection = _featureService.IsFeatureAvaiable(AppFeatures.export_to_pdf_page_selection_idea913)
                ? Some(await GetPagesToExport(pageCount))
                : Some(PageRangeUtils.GetAllPages(pageCount));
            selection.IfSome(a => StartExportToPDF(allowCancel, a));
        }

        private async Task<IEnumerable<int>> GetPagesToExport(int pageCount)
        {
            // If the page does not define the selection function, the script returns an empty
            // string, which leads to all pages.
            var range = await _webEngine.EvaluateScriptAsync(
                $"typeof window.getPagesForOfflineExportToPDF === \"function\" ? window.getPagesForOfflineExportToPDF() : \"\";");
            return range.Match(
                r =>
                {
                    try
                    {
                        // The script result arrives as a quoted JSON string, so the quotes are
                        // stripped before parsing.
                        var cleanString = r.Replace("\"", string.Empty);
                        // Numbers outside 1 to pageCount are dropped and order and duplicates are
                        // kept. Example with pageCount 6: "2,9,5" gives [2, 5], "9" gives an empty
                        // list and therefore all pages, and "a" makes int.Parse throw, which also
                        // gives all pages.
                        var parsedRange =
                        (cleanString switch
                        {
                            string a when a.IsNullOrEmpty()
                                => PageRangeUtils.GetAllPages(pageCount),
                            _
                                => cleanString.Split(",", StringSplitOptions.RemoveEmptyEntries)
                                        .Map(a => int.Parse(a))
                                        .Filter(a => a >= 1 && a <= pageCount)
                                    .ToArray()
                        })
                        as IEnumerable<int>;
                        return parsedRange.Any() ? parsedRange : PageRangeUtils.GetAllPages(pageCount);
                    }
                    catch (Exception exception)
                    {
                        Logger.Error($"[Export to PDF] An exception occured during parsing page range: {exception.Message}");
                        return PageRangeUtils.GetAllPages(pageCount);
                    }
                },
                () => PageRangeUtils.GetAllPages(pageCount));
        }

        private void StartExportToPDF(bool allowCancel, IEnumerable<int> selection)
        {
            // An unchanged response can be exported as it stands; a changed one needs a save first
            // so the PDF matches what is stored.
            if (!IsChanged())
            {
                ExportToPdfInViewMode(allowCancel, selection);
            }
            else
            {
                // PdfExportState carries allowCancel and the selection into the callback that runs
                // after the save.
                new CustomDialog(
                        EventBus,
                        GetExportToPdfDialogRequest(),
                        async buttonKind =>
                        {
                            // The page is asked to save, and the export runs once the save has
                            // finished, so it reflects the stored response. If the save fails,
                            // nothing is exported.
                            await PerformPreSaveActions(buttonKind, new PdfExportState { Owner = this, allowCancel = allowCancel, selection = selection }.ExportAfterSave);
                        })
                    .ShowDialogEx();
            }
        }

        private void ExportToPdfInViewMode(bool allowCancel, IEnumerable<int> selectedPages)
        {
            // The UI is locked with voting disabled and the spinner shown until the export service
            // calls back, and the cancel button appears only when allowCancel is set.
            CancelExportToPdfVisible = allowCancel;
            VotingEnabled = false;
            IsLoading = true;
            // The source is kept in a field so that a cancel request from outside this method can
            // reach the running export.
            _exportToPdfCancellationToken = new CancellationTokenSource();
            var startTime = DateTime.Now;
            // The callback receives either the written file name or an exception; the duration
            // reported to analytics is measured from startTime in both cases.
            _exportService.ExportToPdf(selectedPages, this, ResponseModel, _answersService, _taskService, _responsesService, _responseFactory, exportStatus =>
            {
                // The UI state is restored before the result is inspected, so the view unlocks
                // whether the export succeeded, failed or was cancelled.
                CancelExportToPdfVisible = false;
                VotingEnabled = true;
                IsLoading = false;
                InvalidateAll();
                exportStatus.Match(
                    fileName =>
                    {
                        _analyticsService.TrackExportToPDF(EventStatus.Success, DateTime.Now - startTime);
                        var msg = GetResource("Toast.ExportToPdfSuccessfully");
                        Logger.Verbose($"!!!! {string.Format(msg, Path.GetFileName(fileName))}");
                        // The success notice offers an action that opens the PDF through the
                        // shell.
                        PositiveNotificationWithAction(
                            NotificationTypes.ExportToPdfSuccessfully,
                            () => fileName.StartProcessUsingShellExecute(),
                            () => true,
                            None,
                            message: string.Format(msg, Path.GetFileName(fileName))
                        );
                    },
                    exception =>
                    {
                        // A cancellation is reported as a positive notice and tracked as
                        // Cancelled; every other exception is logged and shown as a failure.
                        if (exception is OperationCanceledException)
                        {
                            _analyticsService.TrackExportToPDF(EventStatus.Cancelled, DateTime.Now - startTime);
                            PositiveNotification(NotificationTypes.ExportToPdfCancelled);
                        }
                        else
                        {
                            _analyticsService.TrackExportToPDF(EventStatus.Failed, DateTime.Now - startTime);
                            Logger.Error(exception, "Cannot export to pdf.");
                            NegativeNotification(NotificationTypes.ExportToPdfFailed);
                        }
                    });
            }, _exportToPdfCancellationToken, ExportToPDFDebugMode);
        }

        /// <summary>
        /// The page calls this when its content is laid out and ready to be captured by the export
        /// service.
        /// </summary>
        public void PrepareForExportToPdfCallback() => _exportService.ReadyForExport();

        public void SetBackButtonEnabled(bool isEnabled) => BackButtonEnabled = isEnabled;

        public void HideNativeSpinner()
        {
            IsLoading = false;
        }

        public void HideNativeToolbar() =>
            IsToolbarVisible = false;

        public bool IsToolbarVisible
        {
            get => _isToolbarVisible;
            set
            {
                _isToolbarVisible = value;
                OnPropertyChanged();
            }
        }

        public bool ExportToPDFDebugMode
        {
            get => _exportToPDFDebugMode;
            set
            {
                _exportToPDFDebugMode = value;
                OnPropertyChanged();
            }
        }

        public bool IsDownloadAllButtonVisible() => DownloadAllButtonVisible;

        /// <summary>
        /// Besides the normal change event, the page's top bar callback runs for the properties
        /// listed in _observedPropertiesForToolbarListener, and only when the page defines that
        /// callback.
        /// </summary>
        public override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (_observedPropertiesForToolbarListener.Contains(propertyName))
            {
                ExecuteScript($@"if (typeof waSurvey.topBarCallBack === ""function"") {{ waSurvey.topBarCallBack(); }}");
            }
        }

        /// <summary>
        /// The result goes back asynchronously through "_notifyTasksLoaded" with the page's
        /// callbackId rather than as a return value.
        /// </summary>
        public void GetTaskDefinition(long formId, int callbackId) =>
            NotifyTasksAsync(
                "_notifyTasksLoaded",
                _viewModelService.GetTaskDefinition(formId),
                callbackId
            );

        public void GetTasksByFormId(long formId, long limit, long offset, int callbackId) =>
            NotifyTasksAsync(
                "_notifyTasksLoaded",
                _viewModelService.GetTasksByFormId(formId, limit, offset),
                callbackId
            );

        public string GetServerUrl()
        {
            // Returns null when no account is set.
            return _account?.ServerUrl;
        }

        public async void GetRespondentResults(
            long formId,
            string offlineRespondentId,
            int successCallbackId,
            int failureCallbackId
        )
        {
            // The respondent's stored answers are sent; a missing form or response is reported
            // through failureCallbackId.
            await ProcessGetFormByOfflineRespondentIdRequest(offlineRespondentId, formId, successCallbackId, failureCallbackId);
        }

        public async void DeleteResponse(long formId, string offlineRespondentId, int successCallbackId, int failureCallbackId)
        {
            // The response being edited cannot be deleted; the page gets a failure with this
            // message instead.
            if (offlineRespondentId == ResponseModel.Model.OfflineId)
            {
                ExecuteNotifyFailure("\"Cannot delete current response\"", successCallbackId, failureCallbackId);
                return;
            }
            await ProcessDeleteFormByOfflineRespondentIdRequest(offlineRespondentId, successCallbackId, failureCallbackId);
        }

        public bool IsPDFExport() => _isExportMode;

        public async void GetAttachmentContent(
            long questionId,
            long answerId,
            bool binary,
            bool downloadIfAbsent,
            int successCallbackId,
            int failureCallbackId)
        {
            // Held for the whole lookup and download so the attachment lists do not change during
            // a save.
            await SaveSemaphore.WaitAsync();
            try
            {
                // Attachments added in this session are searched before the response's stored
                // ones, so for the same question and answer the newly added one wins.
                var attachments = AddedAttachments.Append(ResponseModel.Attachments);
                // Each step (download, gallery image bytes, conversion to a string) can yield
                // None, and any None ends in a "NOT_FOUND" failure; an attachment that is not in
                // either list fails the same way.
                await attachments.Find(a => a.QuestionId == questionId && a.AnswerId == answerId)
                    .Match(
                        async attachment => await DownloadAttachment(attachment).ToAsync()
                            .Bind(data => GetGalleryImageAsByteArray(questionId, answerId, data).ToAsync())
                            .Bind(data => GetStringContent(Some(data), binary).ToAsync())
                            .Match(
                                content =>
                                {
                                    NotifyDataModel("_notifySuccess", content, successCallbackId);
                                },
                                () => ExecuteNotifyFailure("NOT_FOUND", successCallbackId, failureCallbackId)),
                        () => Task.FromResult(ExecuteNotifyFailureUnit("NOT_FOUND", successCallbackId, failureCallbackId))
                    );
            }
            finally
            {
                // Released in finally so that an exception in any step leaves the semaphore free
                // for the next save or read.
                SaveSemaphore.Release();
            }
        }

        public async void GetAttachmentContentFromUrl(
            long questionId,
            long answerId,
            bool binary,
            bool downloadIfAbsent,
            int successCallbackId,
            int failureCallbackId)
        {
            await SaveSemaphore.WaitAsync();
            try
            {
                // Same lookup and download as GetAttachmentContent, but the bytes are returned as
                // a data URL labelled image/png regardless of the file's actual type.
                var attachments = AddedAttachments.Append(ResponseModel.Attachments);
                await attachments.Find(a => a.QuestionId == questionId && a.AnswerId == answerId)
                    .Match(
                        async attachment => await DownloadAttachment(attachment).ToAsync()
                            .Bind(data => GetGalleryImageAsByteArray(questionId, answerId, data).ToAsync())
                            .Match(
                                content => NotifyDataModel("_notifySuccess", $"data:image/png;base64,{Convert.ToBase64String(content)}", successCallbackId),
                                () => ExecuteNotifyFailure("NOT_FOUND", successCallbackId, failureCallbackId)),
                        () => Task.FromResult(ExecuteNotifyFailureUnit("NOT_FOUND", successCallbackId, failureCallbackId))
                    );
            }
            finally
            {
                SaveSemaphore.Release();
            }

        }

        /// <summary>
        /// A new Guid ends every URL, so two calls for the same file never produce the same
        /// address.
        /// </summary>
        public static string GenerateAttachmentDownloadUrl(
            long formId,
            string responseOfllineId,
            long questionId,
            long answerId,
            string localFilename) =>
            $@"http://fcattachment/{formId}/{responseOfllineId}/{questionId}/{answerId}/{localFilename}/{Guid.NewGuid()}";

        /// <summary>
        /// Returns null when the attachment has no markup file, so the page can tell annotated
        /// images from plain ones.
        /// </summary>
        private string GetMarkupDownloadUrl(long formId, string responseOfflineId, FormAttachment attachment) =>
            MarkupExists(responseOfflineId, attachment.LocalFileName)
                ? GenerateAttachmentDownloadUrl(
                    formId,
                    responseOfflineId,
                    attachment.QuestionId,
                    attachment.AnswerId,
                    GetMarkupFilename(attachment.LocalFileName))
                : null;

        private static string GetThumbnailDownloadUrl(long formId, string responseOfflineId, FormAttachment attachment) =>
            GenerateAttachmentDownloadUrl(formId, responseOfflineId, attachment.QuestionId, attachment.AnswerId, $"thumb_{attachment.LocalFileName}");

        /// <summary>
        /// The temporary store is checked first, then the store kept for the response.
        /// </summary>
        private bool MarkupExists(string responseOfflineId, string localFilename) =>
            _temporaryFileManager.FileExists(GetMarkupFilename(localFilename)) ||
            _fileManager.FileExists(responseOfflineId, GetMarkupFilename(localFilename));

        /// <summary>
        /// Example: "photo.jpg" becomes "markup_photo.jpg"; the same prefix is used in both stores.
        /// </summary>
        private static string GetMarkupFilename(string localFilename) => $"markup_{localFilename}";

        /// <summary>
        /// Binary content becomes Base64 text; other content is read as text through a
        /// StreamReader. Both results are wrapped in double quotes, and any exception or missing
        /// data gives None.
        /// </summary>
        private static async Task<Option<string>> GetStringContent(Option<byte[]> data, bool binary)
        {
            return await data.MatchAsync(
                async _ =>
                {
                    try
                    {
                        using (var stream = new MemoryStream(_))
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                if (binary)
                                {
                                    var encodedData = Convert.ToBase64String(_);
                                    return Some($"\"{encodedData}\"");
                                }
                                return Some($"\"{await reader.ReadToEndAsync()}\"");
                            }
                        }
                    }
                    catch
                    {
                        return None;
                    }
                },
                () =>
                {
                    return None;
                });
        }

        public async void GetExternalAttachmentContent(
            long formId,
            string responseOfflineId,
            long questionId,
            long answerId,
            bool binary,
            bool downloadIfAbsent,
            int successCallbackId,
            int failureCallbackId)
        {
            // Resolves the requested response from storage so its attachments can be fetched even
            // when it is not the one open in this view.
            var response = await _responsesService.GetResponseWithAllMetadata(formId, responseOfflineId, default);
            await response.Match(
                async _ =>
                {
                    // For another response the attachment is downloaded on that response's behalf;
                    // for the current response the in-session lookup is used, so unsaved
                    // attachments are found.
                    if (ResponseModel?.Model?.OfflineId != responseOfflineId)
                    {
                        await DownloadExternalAttachment(_, questionId, answerId).ToAsync()
                                .Bind(data => GetGalleryImageAsByteArray(questionId, answerId, data).ToAsync())
                                .Bind(data => GetStringContent(Some(data), binary).ToAsync())
                                .Match(
                            content =>
                            {
                                NotifyDataModel("_notifySuccess", content, successCallbackId);
                            },
                            () => ExecuteNotifyFailure("NOT_FOUND", successCallbackId, failureCallbackId));
                    }
                    else
                    {
                        // The call is not awaited; GetAttachmentContent takes SaveSemaphore itself
                        // and answers the page on its own.
                        GetAttachmentContent(questionId, answerId, binary, downloadIfAbsent, successCallbackId, failureCallbackId);
                    }

                },
                () => Task.FromResult(ExecuteNotifyFailureUnit("NOT_FOUND", successCallbackId, failureCallbackId))
            );

        }

        public async void GetExternalAttachmentContentFromUrl(
            long formId,
            string responseOfflineId,
            long questionId,
            long answerId,
            bool binary,
            bool downloadIfAbsent,
            int successCallbackId,
            int failureCallbackId)
        {
            // A missing form answers with "NOT_FOUND"; otherwise the attachment is downloaded for
            // the given response and returned as an image/png data URL.
            var forms = await _formsService.GetForm(formId);
            forms.Match(
                async form =>
                {
                    await DownloadExternalAttachment(form, responseOfflineId, questionId, answerId).ToAsync()
                            .Bind(data => GetGalleryImageAsByteArray(form, questionId, answerId, data).ToAsync())
                            .Match(
                        content => NotifyDataModel("_notifySuccess", $"data:image/png;base64,{Convert.ToBase64String(content)}", successCallbackId),
                        () => ExecuteNotifyFailure("NOT_FOUND", successCallbackId, failureCallbackId));
                },
                () => ExecuteNotifyFailure("NOT_FOUND", successCallbackId, failureCallbackId));

        }

        /// <summary>
        /// When the single-attachment download does not succeed the result is None; otherwise the
        /// file is read from local storage.
        /// </summary>
        private async Task<Option<byte[]>> DownloadExternalAttachment(
            FormResponse response,
            FormAttachment attachment
        ) =>
            await _responsesService.StartSingleAttachmentDownload(response, attachment, new CancellationTokenSource()) == false
                    ? default
                    : await GetAttachmentFromStorage(attachment);

        /// <summary>
        /// The temporary store is tried first because files added or replaced in this session are
        /// written there; the store kept for the response is used only if the temporary one has
        /// nothing.
        /// </summary>
        private async Task<Option<byte[]>> GetAttachmentFromStorage(
            FormAttachment attachment
        ) =>
            await (await _temporaryFileManager.GetFileAsByteArray(attachment.LocalFileName))
                .MatchAsync(
                    data => Some(data),
                    async () =>
                    {
                        var file = await _fileManager.GetFileAsByteArray(attachment.ResponseOfflineId, attachment.LocalFileName, new CancellationTokenSource().Token);
                        return file.Match(
                            data => Some(data),
                            () => None
                        );
                    }
                );

        /// <summary>
        /// Reads from storage only after DownloadAttachmentInternal reports success for this
        /// question and answer; otherwise None.
        /// </summary>
        private async Task<Option<byte[]>> DownloadAttachment(FormAttachment attachment)
        {
            var downloadResult = await DownloadAttachmentInternal(attachment.QuestionId, attachment.AnswerId);
            return downloadResult
                    ? await GetAttachmentFromStorage(attachment)
                    : None;
        }

        public async void SetAttachmentContent(
            long questionId,
            long answerId,
            string extension,
            bool binary,
            string content,
            int successCallbackId,
            int failureCallbackId)
        {
            // In read-only mode the page gets "READ_ONLY_MODE" and nothing is written.
            if(!IsEditMode)
            {
                NotifyDataModelAsync("_notifyFailure", "\"READ_ONLY_MODE\"", successCallbackId, failureCallbackId);
                return;
            }
            await SaveSemaphore.WaitAsync();
            try
            {
                // The full temp path is used as a prefix for the containment check below.
                var tempFolder = Path.GetFullPath(Path.GetTempPath());
                // When extension starts with "*." the name is built from the question and answer
                // ids followed by that text; otherwise only the file-name part of the value is
                // kept, so any folders in it are dropped.
                var tempFile = Path.GetFullPath(extension.StartsWith($"*.")
                    ? $@"{tempFolder}Q{questionId}A{answerId}.{extension}"
                    : Path.Combine(tempFolder, Path.GetFileName(extension)));
                // Any resolved path that does not lie under the temp folder is refused; the
                // exception is caught below and reported to the page as a failure with its
                // message.
                if (!tempFile.StartsWith(tempFolder, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException("Attachment path is outside the temporary folder");
                }
                if (binary)
                {
                    // Invalid Base64 throws here and ends as a failure notice carrying the
                    // exception message.
                    var data = Convert.FromBase64String(content);
                    await File.WriteAllBytesAsync(tempFile, data);
                }
                else
                {
                    await File.WriteAllTextAsync(tempFile, content);
                }
                // The written file is added as a gallery attachment, and the page receives the
                // temp file path in quotes on success.
                await AddAttachmentFromFile(tempFile, "GALLERY", questionId, answerId, new AttachmentOptionsDTO(null, null, null, null, false, null, null, null, null, null, null, null));
                NotifyDataModelAsync("_notifySuccess", $"\"{tempFile}\"", successCallbackId, failureCallbackId);
            }
            catch (Exception ex)
            {
                NotifyDataModelAsync("_notifyFailure", $"\"{ex.Message}\"", successCallbackId, failureCallbackId);
            }
            finally
            {
                SaveSemaphore.Release();
            }
        }

        public async void SetAttachmentMarkupContent(
            long questionId,
            long answerId,
            string markupContent,
            int successCallbackId,
            int failureCallbackId)
        {
            // Markup changes are refused in read-only mode before the semaphore is taken.
            if (!IsEditMode)
            {
                NotifyDataModelAsync("_notifyFailure", "\"READ_ONLY_MODE\"", successCallbackId, failureCallbackId);
                return;
            }

            await SaveSemaphore.WaitAsync();
            try
            {
                // A found attachment gets the new markup; when none matches, markup removal runs
                // for a placeholder attachment carrying only the question, the answer and the
                // current response id.
                await AddedAttachments.Append(ResponseModel.Attachments)
                                           .Find(a => a.QuestionId == questionId && a.AnswerId == answerId)
                                           .Match(
                                                async _ => await SaveMarkupContent(_, markupContent, successCallbackId, failureCallbackId),
                                                async () => await RemoveMarkupContent(
                                                                        new FormAttachment { QuestionId = questionId, AnswerId = answerId, ResponseOfflineId = ResponseModel.Model.OfflineId },
                                                                        successCallbackId,
                                                                        failureCallbackId)
                                              );
            }
            catch (Exception ex)
            {
                // Any failure while saving or removing is logged with the ids and reported to the
                // page as "CANNOT_SAVE_MARKUP".
                Logger.Error($"An exception occured when saving attachment markup Q:{questionId} A:{answerId}: {ex.Message}");
                NotifyDataModelAsync("_notifyFailure", "\"CANNOT_SAVE_MARKUP\"", successCallbackId, failureCallbackId);
            }
            finally
            {
                SaveSemaphore.Release();
            }
        }

        private async Task SaveMarkupContent(FormAttachment attachment, string markupContent, int successCallbackId, int failureCallbackId)
        {
            // try to decode and load markup content.
            if(!TryDecodeMarkupContent(markupContent, out var markupData))
            {
                NotifyDataModelAsync("_notifyFailure", "\"INVALID_MARKUP_CONTENT\"", successCallbackId, failureCallbackId);
                return;
            }
            // The limit is 100 MiB, that is 104,857,600 bytes of decoded markup; anything larger
            // is rejected before the image is read.
            if(markupData.Length > 100 * 1024 * 1024)
            {
                NotifyDataModelAsync("_notifyFailure", "\"MARKUP_TOO_LARGE\"", successCallbackId, failureCallbackId);
                return;
            }
            
            // get attachment image
            var imageData = await GetAttachmentImage(attachment);
            // An empty image means there is nothing to annotate, and the page gets "NOT_FOUND".
            if (imageData.Length == 0)
            {
                NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
                return;
            }

            // A validation message from ValidateMarkupContent is passed through to the page as the
            // failure reason.
            var validationError = ValidateMarkupContent(markupData, imageData);
            if (validationError.IsSome)
            {
                NotifyDataModelAsync("_notifyFailure", $"\"{validationError.IfNone("INVALID_MARKUP_CONTENT")}\"", successCallbackId, failureCallbackId);
                return;
            }

            await StoreAttachmentMarkup(attachment, imageData, markupData, successCallbackId, failureCallbackId);
        }

        /// <summary>
        /// Removing markup that does not exist still reports success to the page, with the stored
        /// flag false.
        /// </summary>
        private async Task RemoveMarkupContent(FormAttachment attachment, int successCallbackId, int failureCallbackId)
        {
            if(!MarkupExists(attachment.ResponseOfflineId, attachment.LocalFileName))
            {
                NotifyMarkupContentStored(attachment, false, successCallbackId, failureCallbackId);
                return;
            }
            var imageData = await GetAttachmentImage(attachment);
            if (imageData.Length == 0)
            {
                NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId);
                return;
            }
            // Passing None stores a new version of the image without any markup file.
            await StoreAttachmentMarkup(attachment, imageData, None, successCallbackId, failureCallbackId);
        }

        /// <summary>
        /// Instead of editing the attachment in place, a new version is created and the original is
        /// moved to the deleted list, so the change is saved like any attachment replacement.
        /// </summary>
        private async Task StoreAttachmentMarkup(FormAttachment attachment, byte[] imageData, Option<byte[]> markupData, int successCallbackId, int failureCallbackId)
        {
            // create new version of the attachment
            var modified = attachment.Copy();
            // Id 0, state ReplacedOnClient and an empty version mark the copy as a new attachment
            // made on this client.
            modified.Id = 0;
            modified.State = AttachmentState.ReplacedOnClient;
            modified.Version = string.Empty;
            // The new local name is derived from name, question, answer and the empty version, so
            // the copy is stored apart from the original file.
            modified.LocalFileName = DTOTransformations.GenerateFormAttachmentSignature(
                modified.Name,
                modified.QuestionId,
                modified.AnswerId,
                modified.Version);
            //write image data to new source for modified attachment (copy)
            await _temporaryFileManager.AddFileFrom(modified.LocalFileName, imageData);

            var markupFilename = GetMarkupFilename(modified.LocalFileName);
            // Any old markup under the new name is deleted first, so a removal leaves no markup
            // and a save never keeps a stale file.
            await _temporaryFileManager.DeleteFile(markupFilename);
            await markupData.IfSomeAsync(data => _temporaryFileManager.AddFileFrom(markupFilename, data));
            // The original is retired before the replacement is added, so only one version remains
            // for the question and answer.
            MoveAttachmentToDeleted(attachment.QuestionId, attachment.AnswerId);
            await AddAttachment(
                modified.QuestionId,
                modified.AnswerId,
                $@"{_temporaryFileManager.GetTempPath()}\{modified.LocalFileName}",
                modified
            );
            // The page is told about the new version before the result callback below runs.
            await NotifyJsAttachmentChanged(modified, 100);

            var action = markupData.Match(_ => "content stored", () => "content removed");
            Logger.Information($"Attachment markup {action}:  RID => {ResponseModel.Model.OfflineId}; QID => {modified.QuestionId}; AID => {modified.AnswerId} Filename => {modified.FileName}");
            // The page learns whether markup now exists for the new version through the stored
            // flag.
            NotifyMarkupContentStored(modified, markupData.IsSome, successCallbackId, failureCallbackId);
        }
    }
}
