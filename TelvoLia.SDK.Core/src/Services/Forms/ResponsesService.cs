/*
 * Manages locally stored form responses: reading, saving, soft and hard deletion, pinning,
 * copying, fetching their answers and attachments from the server, and queuing uploads. The data
 * layer holds response and attachment rows linked by the response OfflineId. The file manager
 * keeps attachment files under a storage key equal to that OfflineId, and the answers service
 * keeps the answer JSON under the same id. Copying runs in two stages: the callback overload makes
 * sure answers, attachment metadata and attachment files are local, then the token overload writes
 * the new response, its rows, answers and files, and rolls all of it back on failure.
 */
using LanguageExt;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using Serilog;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.Synchronization.DataFlow;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.Core.Services.Forms
{
    /// <summary>
    /// Holds only injected collaborators and the device id string, so every call works on the
    /// response and attachment objects passed in or loaded from the data layer.
    /// </summary>
    public class ResponsesService : IResponsesService
    {
        private readonly IDataLayer _dal;
        private readonly IFileManager _fileManager;
        private readonly IAttachmentDownloader _attachmentDownloader;
        private readonly ILogger _logger;
        private readonly IInteropService _interopService;
        private readonly IEventBus _eventBus;
        private readonly IApiGW _apiGW;
        private readonly IAnswersService _answersService;
        private readonly IUploader<IFormResponseUploadContext, FormResponse> _responseUploader;
        /// <summary>
        /// Read once from DeviceIdentifier.Value at construction and passed into every upload
        /// context.
        /// </summary>
        private readonly string _deviceId;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Invoked on each upload, so every queued upload gets the sync settings current when it is
        /// enqueued.
        /// </summary>
        private readonly Func<SyncSettings> _getSyncSettings;
        private readonly IResourceHandler _resourceHandler;

        public ResponsesService(IDataLayer dal,
            IFileManager fileManager,
            IAttachmentDownloader attachmentDownloader,
            ILogger logger,
            IInteropService interopService,
            IEventBus eventBus,
            IApiGW apiGW,
            IAnswersService answersService,
            IUploader<IFormResponseUploadContext, FormResponse> responseUploader,
            DeviceIdentifier deviceId,
            ISettingsService settingsService,
            Func<SyncSettings> getSyncSettings,
            IResourceHandler resourceHandler)
        {
            _dal = dal;
            _fileManager = fileManager;
            _attachmentDownloader = attachmentDownloader;
            _logger = logger;
            _interopService = interopService;
            _eventBus = eventBus;
            _apiGW = apiGW;
            _answersService = answersService;
            _responseUploader = responseUploader;
            _deviceId = deviceId.Value;
            _settingsService = settingsService;
            _getSyncSettings = getSyncSettings;
            _resourceHandler = resourceHandler;
        }
        public void CancelResponseUpload(FormResponse response)
        {
            _responseUploader.Cancel(response);
        }
        /// <summary>
        /// Returns true as soon as the background work has been started; the real outcome arrives
        /// only through onCopyFailed or onCopyCompleted. It returns false only when fetching
        /// answers or attachment metadata throws before that task starts.
        /// </summary>
        public async Task<bool> CopyResponse(FormResponse response, Func<string, Task> onCopyFailed, Func<FormResponse, Task> onCopyCompleted, Predicate<FormAttachment> attachmentFilter, CancellationTokenSource cts)
        {
            try
            {
                // When answers are already stored nothing is fetched. Otherwise the results are
                // fetched and saved, then attachment metadata is saved so that attachment rows
                // exist before files are looked for. The empty string only satisfies the value
                // type of IfNoneAsync.
                await (await _answersService.GetResponseAnswers(response.OfflineId))
              .IfNoneAsync(async () =>
              {
                  await _answersService.SetResponseAnswers(response.OfflineId, await GetResponseResults(response, cts));
                  await DownloadAndSaveAttachmentsMetadata(response, cts);
                  return string.Empty;
              });

                // Not awaited, so exceptions inside this task never reach the catch below;
                // failures are reported only through the callbacks in the Match branches.
                _ = Task.Run(async () =>
                {
                    await (await DownloadMissingAttachments(response, attachmentFilter, cts))
                      .Match(async downloadResults =>
                      {
                          // Each element is the result of one enqueued download, and a single
                          // false aborts the copy. When the device is still online the
                          // download-failed message is sent, otherwise the connection-lost
                          // message.
                          if (!downloadResults.All(c => c))
                          {
                              var errorMessage = _interopService.GetInternetConnectionState()
                              ? _resourceHandler.GetResource<string>("AttachmentDownloadFailedErrorMessage") : _resourceHandler.GetResource<string>("InternetConnectionLostErrorMessage");
                              await onCopyFailed(errorMessage);
                              return;
                          }

                          // The copy uses the token of the same cts, so cancelling it stops both
                          // the waiting on downloads and the copy itself. A None result, meaning
                          // the copy was rolled back, is reported with an empty message.
                          await (await CopyResponse(response, attachmentFilter, cts.Token))
                           .Match(async (_) => await onCopyCompleted(_), async () => await onCopyFailed(string.Empty));
                      },
                      async _ => await onCopyFailed(_));
                });

                return true;
            }
            catch (Exception e)
            {
                await onCopyFailed(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a new response with a fresh GUID OfflineId, OnlineId -1, IN_PROGRESS status and
        /// no sync or upload state, copying only FormId, Label and Traces from the source. Returns
        /// Some(copy) with its Id set, or None after rolling back.
        /// </summary>
        public async Task<Option<FormResponse>> CopyResponse(FormResponse response, Predicate<FormAttachment> attachmentFilter, CancellationToken cancellationToken)
        {
            var newOffilneId = Guid.NewGuid().ToString();
            // Stays -1 when a failure happens before the response insert, and that value is what
            // the rollback then receives.
            var newId = -1L;
            try
            {
                // CreateDate and UpdateDate get the same tick value.
                var copyTime = DateTime.UtcNow.Ticks;
                var copy = new FormResponse
                {
                    Changed = true,
                    CreateDate = copyTime,
                    Deleted = false,
                    FormId = response.FormId,
                    Label = response.Label,
                    LastSynced = 0,
                    OfflineId = newOffilneId,
                    OnlineId = -1,
                    PageIndex = 0,
                    Pinned = false,
                    Status = ResponseStatus.IN_PROGRESS,
                    RawStatus = ResponseStatus.IN_PROGRESS,
                    Traces = response.Traces,
                    UpdateDate = copyTime,
                    Uploaded = false,
                    UploadStatus = UploadStatus.No
                };

                // Only source attachments that pass attachmentFilter are copied, because the
                // filter is part of the query predicate.
                var attachments = await _dal.FormsAttachments.GetManyAsync(c => c.ResponseOfflineId == response.OfflineId && attachmentFilter(c), cancellationToken);
                // Copies get FileId 0, an empty Version, ResponseOnlineId -1 and state OnlyClient.
                // LocalFileName is kept so each file is written under the same name in the copy's
                // storage key.
                var copiedAttachments = attachments.Map(c => new FormAttachment
                {
                    AnswerId = c.AnswerId,
                    Checksum = c.Checksum,
                    FileId = 0,
                    FileName = c.FileName,
                    LastSynced = 0,
                    LocalFileName = c.LocalFileName,
                    MimeType = c.MimeType,
                    Name = c.Name,
                    QuestionId = c.QuestionId,
                    ResponseOfflineId = newOffilneId,
                    ResponseOnlineId = -1,
                    Size = c.Size,
                    State = AttachmentState.OnlyClient,
                    Version = string.Empty
                });
                // The response row is inserted before its attachments, answers and files, and the
                // generated id is written back onto the copy.
                newId = await _dal.FormsResponses.InsertAsync(copy, cancellationToken);
                copy.Id = newId;

                // A source without stored answers gives the copy an empty answer string.
                var answers = (await _answersService.GetResponseAnswers(response.OfflineId)).Match(val => val, () => string.Empty);
                await _answersService.SetResponseAnswers(copy.OfflineId, answers);

                // Registers the new storage key before any file is written; RollbackResponseCopy
                // removes it again.
                _fileManager.AddStorageKey(copy.OfflineId);
                var thumbnailResolver = new ThumbnailResolver();

                var pathToOriginalAttachments = $"{_fileManager.GetStorageRoot()}\\{response.OfflineId}\\";
                // The thumbnail resolver receives each attachment's path inside this folder of the
                // copy.
                var pathToAttachments = $"{_fileManager.GetStorageRoot()}\\{newOffilneId}\\";

                foreach (var item in copiedAttachments)
                {
                    // Checked before each attachment, so a cancellation between files raises
                    // OperationCanceledException and triggers the rollback below.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The row is inserted before its file is copied; if the file copy fails, the
                    // rollback removes the row.
                    await _dal.FormsAttachments.InsertAsync(item, cancellationToken);

                    // Markup files use the prefix markup_ and thumbnails the prefix thumb_ in
                    // front of the attachment's LocalFileName.
                    var markupFilename = $"markup_{item.LocalFileName}";

                    try
                    {
                        _logger.Error(
                            $"Started attachment ({item.QuestionId}:{item.AnswerId}) copy operation");

                        // A missing source file throws FileNotFoundException. It is rethrown below
                        // and reaches the general catch, which rolls back the whole copy.
                        await (await _fileManager.GetFileAsByteArray(response.OfflineId, item.LocalFileName, cancellationToken))
                            .Match(async data =>
                            {
                                await _fileManager.AddOrUpdateFile(
                                    copy.OfflineId,
                                    item.LocalFileName,
                                    data, string.Empty,
                                    cancellationToken);

                                // Set only when a markup file was copied. That copy is awaited
                                // before ResolveThumbnail, so the closure reads the final value.
                                var markupExist = false;
                                await (await _fileManager.GetFileAsByteArray(response.OfflineId, markupFilename, cancellationToken))
                                  .Match(async markup =>
                                  {
                                      await _fileManager.AddOrUpdateFile(copy.OfflineId, markupFilename, markup, string.Empty, cancellationToken);
                                      markupExist = true;
                                  }, () => Task.CompletedTask);

                                // Given the original bytes already loaded plus a separate read of
                                // the source markup file; any thumbnail it produces is written
                                // into the copy under the thumb_ name.
                                await thumbnailResolver.ResolveThumbnail(
                                    pathToAttachments + item.LocalFileName,
                                    item.MimeType,
                                    () => false,
                                    () => markupExist,
                                    Task.FromResult(Some(data)),
                                    _fileManager.GetFileAsByteArray(response.OfflineId, markupFilename, cancellationToken),
                                    async thumbData => await _fileManager.AddOrUpdateFile(copy.OfflineId, $"thumb_{item.LocalFileName}", thumbData, string.Empty, cancellationToken),
                                    item.LocalFileName);
                            },
                            () => throw new FileNotFoundException(item.LocalFileName));

                        _logger.Error(
                            $"Finished attachment ({item.QuestionId}:{item.AnswerId}) copy operation");
                    }
                    catch (Exception e)
                    {
                        _logger.Error(
                            $"Exception during attachment ({item.QuestionId}:{item.AnswerId}) copy operation: {e.Message}");
                        // Rethrown so one failed attachment rolls back the entire copy instead of
                        // leaving a partial one.
                        throw;
                    }
                }

                return Some(copy);
            }
            catch (OperationCanceledException)
            {
                _logger.Verbose("[Copy response] Operation cancelled. Rolling back.");
                _attachmentDownloader.CancelAllForResponse(response.OfflineId);
                await RollbackResponseCopy(newId, newOffilneId);
                return None;
            }
            catch (Exception e)
            {
                // Any other failure rolls back too, but leaves queued downloads for the source
                // response running.
                _logger.Verbose("[Copy response] Operation failed because of: " + e.Message + ". Rolling back.");
                await RollbackResponseCopy(newId, newOffilneId);
                return None;
            }
        }

        /// <summary>
        /// Removes every attachment row that points at the new OfflineId, the response row with the
        /// given id, and the storage key. It takes no cancellation token, so it still runs after a
        /// cancellation.
        /// </summary>
        private async Task RollbackResponseCopy(long id, string offlineId)
        {
            var attachmentsToDelete = await _dal.FormsAttachments.GetManyAsync(c => c.ResponseOfflineId == offlineId);
            await _dal.FormsAttachments.DeleteManyAsync(attachmentsToDelete);

            await _dal.FormsResponses.DeleteAsync(id);

            _fileManager.RemoveStorageKey(offlineId);
        }

        /// <summary>
        /// Right holds one download result for each attachment whose file is absent locally and
        /// which passes the filter. When nothing is missing the array is empty, All then returns
        /// true, and the copy proceeds. Any exception, including a cancelled wait, becomes Left
        /// with its message.
        /// </summary>
        private async Task<Either<string, bool[]>> DownloadMissingAttachments(FormResponse response, Predicate<FormAttachment> filter, CancellationTokenSource cts)
        {
            try
            {
                var attachments = await _dal.FormsAttachments.GetManyAsync(c => c.ResponseOfflineId == response.OfflineId);
                // Each download is started while ToArray enumerates the sequence; WhenAll only
                // waits for them.
                var missingAttachments = attachments
                      .Filter(c => !_fileManager.FileExists(response.OfflineId, c.LocalFileName) && filter(c))
                      .Map(async attachment => await StartSingleAttachmentDownload(response, attachment, cts))
                      .ToArray();

                return Right(await missingAttachments.WhenAll(cts.Token));
            }
            catch (Exception e)
            {
                return Left(e.Message);
            }
        }

        /// <summary>
        /// The response is first marked Deleted, persisted, and ResponseDeleted published and
        /// awaited. Only then is the row removed, either at once or in the background after the
        /// server delete. silentMode suppresses the success or failure notification.
        /// </summary>
        public async Task DeleteResponse(FormResponse response, CancellationToken cancellationToken, bool silentMode = false)
        {
            _logger.Verbose($"Form: {response.FormId} => Delete response with id: {response.OfflineId}");
            response.Deleted = true;

            await _dal.FormsResponses.UpdateAsync(response, cancellationToken);
            await _eventBus.PublishAndWait(new ResponseDeleted(response.OfflineId, response.FormId));

            // A negative OnlineId, such as the -1 given to copies, skips the server call, as does
            // being offline.
            if (_interopService.GetInternetConnectionState() && response.OnlineId >= 0)
                _ = Task.Run(() => TryToDeleteResponseOnServer(response, cancellationToken, silentMode));
            else
            {
                await _dal.FormsResponses.DeleteAsync(response, cancellationToken);

                if (!silentMode)
                {
                    _eventBus.Publish(new PositiveNotificationRequested(NotificationTypes.ResponseSuccessfullyDeleted));
                }
            }
        }

        /// <summary>
        /// The local row is removed only after the server delete succeeds. On failure it stays with
        /// Deleted set to true, and the error is logged.
        /// </summary>
        private async Task TryToDeleteResponseOnServer(FormResponse response, CancellationToken cancellationToken, bool silentMode)
        {
            try
            {
                await _apiGW.DeleteFormResponseAsync(_logger, response.FormId, response.OnlineId, cancellationToken);
                await _dal.FormsResponses.DeleteAsync(response, cancellationToken);

                if (!silentMode)
                {
                    _eventBus.Publish(new PositiveNotificationRequested(NotificationTypes.ResponseSuccessfullyDeleted));
                }
            }
            catch (Exception e)
            {
                _logger.Error("Could not delete response because of: " + e.Message + " " + e.StackTrace);

                if (!silentMode)
                {
                    _eventBus.Publish(new NegativeNotificationRequested(NotificationTypes.ResponseDeleteFailed));
                }
            }
        }

        /// <summary>
        /// Collects the OfflineIds of every response of the form, deleted ones included, and uses
        /// the dictionary as a lookup set. DistinctBy prevents ToDictionary from throwing on a
        /// repeated id.
        /// </summary>
        public async Task<IEnumerable<FormAttachment>> GetAllAttachments(long formId, CancellationToken cancellationToken)
        {
            var responses = await _dal.FormsResponses.GetManyAsync(response => response.FormId == formId, cancellationToken);
            var responseIds = responses.DistinctBy(response => response.OfflineId).ToDictionary(response => response.OfflineId, response => response.OfflineId);
            return await _dal.FormsAttachments.GetManyAsync(attachment => responseIds.ContainsKey(attachment.ResponseOfflineId), cancellationToken);
        }

        public Task<IEnumerable<FormResponse>> GetAllResponses(CancellationToken cancellationToken) => _dal.FormsResponses.GetAllAsync(cancellationToken);

        public Task<IEnumerable<FormAttachment>> GetAttachments(FormResponse response, CancellationToken cancellationToken) => _dal.FormsAttachments.GetManyAsync(attachment => attachment.ResponseOfflineId == response.OfflineId, cancellationToken);

        public Task<Option<FormAttachment>> GetAttachment(long attachmentId, CancellationToken cancellationToken)
            => _dal.FormsAttachments.GetById(attachmentId, cancellationToken);

        /// <summary>
        /// Returns the first row with this OfflineId, whether or not it is marked Deleted.
        /// </summary>
        public async Task<Option<FormResponse>> GetResponse(string offlineId, CancellationToken cancellationToken = default)
        {
            var response = await _dal.FormsResponses.GetManyAsync(response => response.OfflineId == offlineId, cancellationToken);
            return response.HeadOrNone();
        }

        /// <summary>
        /// Ignores deleted responses. When answers are already stored the response is returned at
        /// once; otherwise results and attachments are fetched, and None is returned if that fetch
        /// threw. The fetch uses a new CancellationTokenSource, so no caller token can stop it.
        /// </summary>
        public async Task<Option<FormResponse>> GetResponseWithAllMetadata(long formId, string offlineId, CancellationToken cancellationToken = default)
        {
            var result = (await _dal.FormsResponses.GetManyAsync(response => response.OfflineId == offlineId && response.FormId == formId && !response.Deleted, cancellationToken))
              .HeadOrNone();

            return await result.MatchAsync(async response =>
            {
                return await (await _answersService.GetResponseAnswers(response.OfflineId))
                  .MatchAsync(answers => Some(response),
                  async () => await GetResponseResultsAndAttachments(response, new CancellationTokenSource()) ? Some(response) : None);

            }, () => None);
        }

        /// <summary>
        /// true means only that no exception occurred. When offline, nothing is downloaded and the
        /// result is still true, and failed attachment downloads also leave it true.
        /// </summary>
        public async Task<bool> GetResponseResultsAndAttachments(FormResponse response, CancellationTokenSource cts)
        {
            try
            {
                var needToDonwloadResults = (await _answersService.GetResponseAnswers(response.OfflineId)).IsNone;
                var missingAttachments = await GetMissingAttachments(response);

                if (needToDonwloadResults || missingAttachments.Any())
                {
                    if (_interopService.GetInternetConnectionState())
                    {
                        if (needToDonwloadResults)
                        {
                            await _answersService.SetResponseAnswers(response.OfflineId, await GetResponseResults(response, cts));
                            await DownloadAndSaveAttachmentsMetadata(response, cts);
                            // Queried again because the metadata step may have inserted attachment
                            // rows whose files are not yet stored.
                            missingAttachments = await GetMissingAttachments(response);
                        }

                        if (missingAttachments.Any())
                        {
                            // Downloads already queued for this response are cancelled before
                            // fresh ones are enqueued below.
                            _attachmentDownloader.CancelAllForResponse(response.OfflineId);
                        }

                        // Each download gets its own new CancellationTokenSource. The call waits
                        // for all of them, and their individual results are discarded.
                        await missingAttachments.Map(c => StartSingleAttachmentDownload(response, c, new CancellationTokenSource()))
                          .WhenAll();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.Error("An exception occured when downloading response results/attachments: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// An attachment counts as missing when its row exists but no file with its LocalFileName
        /// is stored under the response's key.
        /// </summary>
        private Task<IEnumerable<FormAttachment>> GetMissingAttachments(FormResponse entity)
        {
            return _dal.FormsAttachments.GetManyAsync(c => c.ResponseOfflineId == entity.OfflineId && !_fileManager.FileExists(entity.OfflineId, c.LocalFileName));
        }

        /// <summary>
        /// Uses response.Url as the page URL when it is not blank. The result Items are serialized
        /// with camelCase property names, and an empty string is returned when the API gives null;
        /// callers store that string as the answers.
        /// </summary>
        public async Task<string> GetResponseResults(FormResponse response, CancellationTokenSource cts)
        {
            var pageUrl = string.IsNullOrWhiteSpace(response.Url) ? Option<string>.None : Some(response.Url);
            var reponse = await _apiGW.GetFormResponseResultsAsync(_logger, response.OnlineId, pageUrl, cts.Token);

            if (reponse != null)
            {
                return JsonConvert.SerializeObject(reponse.Items, new JsonSerializerSettings() { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            }

            return string.Empty;
        }

        /// <summary>
        /// Fetches the server's attachment list and matches each entry to an existing row by
        /// QuestionId, AnswerId and FileName, updating it on a match and inserting it otherwise.
        /// Every row is saved as OnlyServer, so its file counts as missing until it is downloaded.
        /// </summary>
        public async Task DownloadAndSaveAttachmentsMetadata(FormResponse response, CancellationTokenSource cts)
        {
            var pageUrl = string.IsNullOrWhiteSpace(response.AttachmentsUrl) ? Option<string>.None : Some(response.AttachmentsUrl);

            var remoteAttachmets = await _apiGW.GetResponseFilesMetadataAsync(_logger, response.OnlineId, pageUrl, cts.Token);
            var attachmentDTOs = remoteAttachmets.Items;

            var attachmentsFromDb = await _dal.FormsAttachments.GetManyAsync(c => c.ResponseOfflineId == response.OfflineId);
            // Copies the outer QuestionId (-1 when absent) and AnswerId into the nested File
            // record before conversion.
            attachmentDTOs = attachmentDTOs
            .Map(dto => dto with { File = dto.File with { QuestionId = dto.QuestionId.GetValueOrDefault(-1), AnswerId = dto.AnswerId } })
            .ToArray();
            attachmentDTOs = attachmentDTOs
                .Map(dto => dto with { File = dto.File with { QuestionId = dto.QuestionId.GetValueOrDefault(-1), AnswerId = dto.AnswerId } })
                .ToArray();

            // All entries are processed concurrently, and WhenAll observes the same token as the
            // API call.
            await attachmentDTOs.Map(async dto =>
            {
                var attachment = DTOTransformations.DTOToFormAttachment(dto.File, response);
                // A missing QuestionId or AnswerId becomes 0 on the saved row, and the match
                // against existing rows uses these values.
                attachment.QuestionId = dto.QuestionId.GetValueOrDefault();
                attachment.AnswerId = dto.AnswerId.GetValueOrDefault();
                // Null when there is no markup; StartSingleAttachmentDownload turns a null or
                // empty value into None.
                attachment.MarkupUrl = dto.Markup?.DownloadUrl;
                attachment.State = AttachmentState.OnlyServer;

                await
                attachmentsFromDb.Find(c => c.QuestionId == attachment.QuestionId && c.AnswerId == attachment.AnswerId && c.FileName == attachment.FileName)
                 .Match(async attachmentFromDb =>
                {
                    attachment.Id = attachmentFromDb.Id;
                    await _dal.FormsAttachments.UpdateAsync(attachment, cts.Token);
                }, async () =>
                {
                    attachment.Id = await _dal.FormsAttachments.InsertAsync(attachment, cts.Token);
                });

            }).WhenAll(cts.Token);
        }

        public Task<IEnumerable<FormResponse>> GetResponses(long formId, CancellationToken cancellationToken)
            => _dal.FormsResponses.GetManyAsync(response => response.FormId == formId, cancellationToken);

        /// <summary>
        /// Changes only the object in memory; nothing is persisted until UpdateResponse or another
        /// update is called.
        /// </summary>
        public void MarkResponseAsChanged(FormResponse response)
        {
            response.Changed = true;
        }

        /// <summary>
        /// Returns false when no response has this OfflineId; otherwise it returns the result of
        /// the update, with Changed cleared.
        /// </summary>
        public async Task<bool> MarkResponseAsUploaded(string offlineId, CancellationToken cancellationToken)
        {
            return await (await GetResponse(offlineId, cancellationToken))
              .MatchAsync(async response =>
              {
                  response.Uploaded = true;
                  response.UploadStatus = UploadStatus.Yes;
                  response.Changed = false;

                  return await _dal.FormsResponses.UpdateAsync(response, cancellationToken);
              },
               () => false);
        }

        /// <summary>
        /// The pinned flag is persisted first. Failures while downloading results and attachments
        /// are logged inside GetResponseResultsAndAttachments and are not surfaced here.
        /// </summary>
        public async Task PinResponse(FormResponse response, CancellationToken cancellationToken)
        {
            response.Pinned = true;
            await _dal.FormsResponses.UpdateAsync(response, cancellationToken);
            await GetResponseResultsAndAttachments(response, new CancellationTokenSource());
        }

        /// <summary>
        /// Both status fields always receive the same value.
        /// </summary>
        public void SetResponseStatus(FormResponse response, ResponseStatus status)
        {
            response.Status = status;
            response.RawStatus = status;
        }
        /// <summary>
        /// Pending downloads are cancelled before the unpinned state is persisted.
        /// </summary>
        public async Task UnPinResponse(FormResponse response, CancellationToken cancellationToken)
        {
            response.Pinned = false;
            _attachmentDownloader.CancelAllForResponse(response.OfflineId);

            await _dal.FormsResponses.UpdateAsync(response, cancellationToken);
        }

        /// <summary>
        /// The download URL is the gateway server URL followed by /gw and the attachment's
        /// FileName. The file is stored under the response's OfflineId key with its LocalFileName,
        /// and the returned task gives the downloader's result.
        /// </summary>
        public Task<bool> StartSingleAttachmentDownload(
            FormResponse response,
            FormAttachment attachment,
            CancellationTokenSource cts)
        => _attachmentDownloader.Enqueue(new FormAttachmentSyncContext
        {
            Attachment = attachment,
            Url = $"{_apiGW.ServerUrl}/gw{attachment.FileName}",
            MarkupUrl = string.IsNullOrEmpty(attachment.MarkupUrl) ? Option<string>.None : Some(attachment.MarkupUrl),
            ResreshFilesMetadata = true,
            Filename = attachment.LocalFileName,
            StorageKey = attachment.ResponseOfflineId,
            CancellationTokenSource = cts,
            Response = response
        });

        /// <summary>
        /// A new upload context is built for each call, with a fresh CancellationTokenSource, the
        /// current sync settings and SyncType.UploadOnly. The caller's callbacks are passed
        /// through, and the second argument to Enqueue is a no-op.
        /// </summary>
        public Task<bool> UploadResponse(FormResponse response, Action<int> uploadProgressChanged, Action uploadFailed, Action uploadCancelled, Action<FormResponse> uploadSuccess)
        {
            return _responseUploader.Enqueue(new FormResponseUploadContext(
                _eventBus,
                _dal,
                _fileManager,
                _apiGW,
                _settingsService,
                _getSyncSettings(),
                _deviceId,
                response,
                SyncType.UploadOnly,
                _answersService,
                new CancellationTokenSource(),
                 uploadProgressChanged,
                 uploadFailed,
                 uploadCancelled,
                 uploadSuccess),
                 (_, _) => { });
        }


        /// <summary>
        /// Returns the id generated by the insert; answers and files are not touched.
        /// </summary>
        public async Task<long> SaveNewResponse(FormResponse response, CancellationToken cancellationToken)
        {
            return await _dal.FormsResponses.InsertAsync(response, cancellationToken);
        }

        public async Task<bool> UpdateResponse(FormResponse response, CancellationToken cancellationToken)
        {
            return await _dal.FormsResponses.UpdateAsync(response, cancellationToken);
        }

        public async Task<long> SaveNewAttachment(FormAttachment attachment, CancellationToken cancellationToken)
        {
            return await _dal.FormsAttachments.InsertAsync(attachment, cancellationToken);
        }

        public async Task<bool> DeleteAttachment(FormAttachment attachment, CancellationToken cancellationToken)
        {
            return await _dal.FormsAttachments.DeleteAsync(attachment, cancellationToken);
        }

        /// <summary>
        /// Returns attachments of every response across all forms, unlike the overload that takes a
        /// formId.
        /// </summary>
        public async Task<IEnumerable<FormAttachment>> GetAllAttachments(CancellationToken cancellationToken)
        {
            return await _dal.FormsAttachments.GetAllAsync(cancellationToken);
        }
    }
}
