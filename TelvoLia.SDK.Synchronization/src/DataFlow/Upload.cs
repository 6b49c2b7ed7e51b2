/*
 * Uploads locally changed form responses, tasks and their attachment files to the server through
 * the API gateway, and removes responses marked deleted. UploadNonSyncedResponses and
 * UploadNonSyncedTasks build sync stages that take and return an ISyncContext. They query the
 * local data layer and pass each item to an uploader, which runs UploadNonSyncedResponse or
 * UploadNonSyncedTask. Those upload each pending attachment, send the response or task, and then
 * write back online ids, file versions and upload flags. Server replies of 403 or 404 are handled
 * by setting local flags, and a 404 marks a response deleted so that
 * RemoveDeletedResponsesFromDbAndStorage picks it up later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using static TelvoLia.SDK.Synchronization.DataFlow.Core;
using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.ApiGW;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow
{
    /// <summary>
    /// Stateless helpers only: every method gets its data layer, gateway, file manager and logger
    /// as arguments or from the context it is given.
    /// </summary>
    public static class Upload
    {
        /// <summary>
        /// Asks the server to delete each locally deleted response, then removes from the database
        /// the ones it accepted; responses the server rejected with 404, 403 or 400 stay in the
        /// database with their Deleted flag.
        /// </summary>
        internal static async Task RemoveDeletedResponsesFromDbAndStorage(ISyncContext syncContext, ILogger logger, CancellationToken cancellationToken)
        {
            // Only rows with Deleted set are taken; MarkResponseAsUploadedAndDeleted sets this
            // flag when the server answers 404 to an upload.
            var deletedResponses = (await syncContext.DAL.FormsResponses.GetManyAsync(e => e.Deleted, cancellationToken)).ToList();
            var clearedDeletionMark = new List<FormResponse>();

            logger.Information($"Count of to delete Responses: {deletedResponses.Count}");

            // All deletions run together; any server error other than 404, 403 or 400 is rethrown
            // and fails the whole call, so the local delete below is never reached and no row is
            // removed.
            await deletedResponses.Map(async response =>
            {
                var attachments = await syncContext.DAL.FormsAttachments.GetManyAsync(attachment => attachment.ResponseOfflineId == response.OfflineId, syncContext.CancellationTokenSource.Token);

                try
                {
                    logger.Information($"try on response {response.OfflineId}");
                    // Sends the response's FormId and OnlineId, so the server sees the online
                    // copy, not the local OfflineId.
                    await syncContext.ApiGW.DeleteFormResponseAsync(logger, response.FormId, response.OnlineId, syncContext.CancellationTokenSource.Token);
                    logger.Information("delete succeeded");
                }
                catch (ApiGWServerException apiGWServerException)
                when (apiGWServerException
                        .ServerResponse
                        .StatusCode == 404
              ||apiGWServerException
                        .ServerResponse
                        .StatusCode == 403
              ||apiGWServerException
                    .ServerResponse
                    .StatusCode == 400)
                {
                    // The response is kept in a side list, with no rethrow, so that the other
                    // deletions continue.
                    logger.Information("EXCEPTION WAS THROWN WITH EXIT CODE 404, 403 or 400");
                    clearedDeletionMark.Add(response);
                }
                catch
                {
                    throw;
                }
            }).WhenAll(syncContext.CancellationTokenSource.Token);

            // Matches by OfflineId. With 5 deleted rows, of which 2 got a 400, the 3 accepted rows
            // remain in the list and are deleted locally.
            deletedResponses.RemoveAll(_ => clearedDeletionMark.Any(cleared => cleared.OfflineId == _.OfflineId));
            await syncContext.DAL.FormsResponses.DeleteManyAsync(deletedResponses, cancellationToken);

            logger.Information("Removing deleted responses successfully finished");
        }

        /// <summary>
        /// Passes each item to the uploader's queue with a context built by contextFactory and
        /// awaits all of them; onItemUploaded goes to the uploader unchanged, to be called per
        /// item.
        /// </summary>
        public static async Task UploadNonSyncedItems<TEntity, TContext>(IUploader<TContext, TEntity> uploader,
                                                                         IEnumerable<TEntity> items,
                                                                         Func<TEntity, TContext> contextFactory,
                                                                         Action<TEntity, bool> onItemUploaded,
                                                                         CancellationToken cancellationToken)
            where TContext : IUploadContext<TEntity>
        {
            // One task starts per item and all are awaited together; the token is given to WhenAll
            // and not to the uploader, so it does not reach an Enqueue call already in progress.
            await items
                .Map(async item =>
                {
                    try
                    {
                        // A cancelled item is dropped without failing its siblings; any other
                        // exception ends this await and reaches the calling stage.
                        await uploader.Enqueue(contextFactory(item), onItemUploaded);
                    }
                    catch (OperationCanceledException)
                    {
                        // Swallow exception. Just stop processing this item
                    }
                })
                .WhenAll(cancellationToken);
        }

        /// <summary>
        /// Builds the stage that uploads responses not yet uploaded. Responses whose OfflineId is a
        /// key in taskBoundResponseIds are left out, because UploadNonSyncedTask sends them as part
        /// of their task.
        /// </summary>
        public static Func<ISyncContext, Task<ISyncContext>> UploadNonSyncedResponses(ILogger logger, IDictionary<string, string> taskBoundResponseIds) =>
            async context =>
            {
                try
                {
                    context.EventBus.Publish(new SyncSubstageChanged(ResourceHandler.GetResource<string>("Upload.UploadingResponsesStage")));
                    var cancellationToken = context.CancellationTokenSource.Token;

                    // Uploaded is set only by MarkResponseAsUploaded or
                    // MarkResponseAsUploadedAndDeleted, so a response stays in this query until
                    // one of those runs.
                    var nonSyncedResponses = await context.DAL.FormsResponses.GetManyAsync(response => !response.Uploaded
                                                                                                    && !taskBoundResponseIds.ContainsKey(response.OfflineId));

                    logger.Information($"Count of non synced responses: {nonSyncedResponses.Count()}");
                    // Each response gets its own new CancellationTokenSource, so the sync-wide
                    // source does not reach the per-response upload. The per-item callback does
                    // nothing; completion is reported through onUploadSuccess instead.
                    await UploadNonSyncedItems(context.ResponseUploader,
                                               nonSyncedResponses,
                                               response => new FormResponseUploadContext(context.EventBus,
                                                                                         context.DAL,
                                                                                         context.FileManager,
                                                                                         context.ApiGW,
                                                                                         context.SettingsService,
                                                                                         context.SyncSettings,
                                                                                         context.DeviceUUID,
                                                                                         response,
                                                                                         context.SyncType,
                                                                                         context.AnswersService,
                                                                                         new CancellationTokenSource (),
                                                                                         _ => {},
                                                                                         OnUploadFailed: () => context.EventBus.Publish(new ResponseUploadCancelled(response.OfflineId)),
                                                                                         OnUploadCancelled: () => context.EventBus.Publish(new ResponseUploadCancelled(response.OfflineId)),
                                                                                         onUploadSuccess: _ => context.NotifyItemUploaded()),
                                               (_, __) => {},
                                               context.CancellationTokenSource.Token);
                    logger.Information("Upload non-synced responses completed.");
                    return context;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the sync as cancelled at the Upload stage and is still
                    // rethrown, so the caller's pipeline stops. This catch must come before the
                    // general one, which would otherwise handle it as a failure.
                    context.CancelSync(SyncStagesInternal.Upload);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error is logged as fatal and recorded as a failed Upload stage
                    // before it is rethrown.
                    logger.Fatal(ex, $"{context.SyncType} sync. An exception occured");
                    context.FailSync(SyncStagesInternal.Upload, ex);
                    throw;
                }
            };

        /// <summary>
        /// Builds the stage that uploads tasks flagged IsModified. When it finishes, it publishes
        /// SyncStages.Upload as the stage.
        /// </summary>
        public static Func<ISyncContext, Task<ISyncContext>> UploadNonSyncedTasks(ILogger logger) =>
            async context =>
            {
                try
                {
                    context.EventBus.Publish(new SyncSubstageChanged(ResourceHandler.GetResource<string>("Upload.UploadingTasksStage")));

                    // IsModified is cleared by MarkTaskAsUploaded, so a task is sent again on each
                    // sync until its upload completes.
                    var nonSyncedTasks = await context.DAL.MyTasks.GetManyAsync(task => task.IsModified);
                    logger.Information($"Count of non-synced tasks: {nonSyncedTasks.Count()}");

                    // Unlike the response stage, each task context shares the sync-wide
                    // CancellationTokenSource, and the per-item callback reports progress to the
                    // sync context.
                    await UploadNonSyncedItems(context.TaskUploader,
                                               nonSyncedTasks,
                                               task => new TaskUploadContext(context.EventBus,
                                                                             context.DAL,
                                                                             context.FileManager,
                                                                             context.ApiGW,
                                                                             context.SettingsService,
                                                                             context.SyncSettings,
                                                                             context.DeviceUUID,
                                                                             task,
                                                                             context.SyncType,
                                                                             context.ServerTimeZoneOffset,
                                                                             context.AnswersService,
                                                                             context.CancellationTokenSource,
                                                                             _ => {}),
                                               (_, __) => context.NotifyItemUploaded(),
                                               context.CancellationTokenSource.Token);

                    logger.Information("Upload non-synced tasks completed.");
                    context.EventBus.Publish(new SyncStageChanged(SyncStages.Upload));
                    return context;
                }
                catch (OperationCanceledException)
                {
                    context.CancelSync(SyncStagesInternal.Upload);
                    throw;
                }
                catch (Exception ex)
                {
                    logger.Fatal(ex, $"{context.SyncType} sync. An exception occured");
                    context.FailSync(SyncStagesInternal.Upload, ex);
                    throw;
                }
            };

        /// <summary>
        /// Uploads one response in order: its pending attachments with a progress range of 0 to 80,
        /// then the response body, then local fixes to attachments and settings. onResponseUploaded
        /// runs only when the server accepted the body.
        /// </summary>
        internal static Func<FormResponse, Task> UploadNonSyncedResponse(ILogger logger, IFormResponseUploadContext context, Action<int> onUploadProgressChanged, Action onResponseUploaded, CancellationToken cancellationToken) =>
            async response =>
            {
                logger.Information($"Fetching {response.OfflineId} response attachments");

                // OnlyServer and BothServerAndClient attachments are skipped because the server
                // already has their files; only attachments that still need uploading are kept.
                var attachments = (await context.DAL.FormsAttachments
                                                     .GetManyAsync(attachment => attachment.ResponseOfflineId == response.OfflineId
                                                                                       && attachment.State != AttachmentState.OnlyServer
                                                                                       && attachment.State != AttachmentState.BothServerAndClient))
                                                     .ToArray();

                logger.Information($"Fetched {attachments.Length} response attachments");

                // Allows at most 30 attachment uploads to run at once for this response.
                var semaphore = new SemaphoreSlim(30);

                // Integer division. With 3 attachments each one adds 80 / 3 = 26, so progress goes
                // 26, 52, 78, and the call with 80 below closes the gap; with none, the divisor 1
                // avoids a division by zero.
                var progressPercentBySingleAttachment = 80 / (attachments.Length == 0 ? 1 : attachments.Length);
                var currentProgress = 0;

                try
                {
                    // Each attachment waits for a semaphore slot, uploads, logs and rethrows on
                    // error, and frees its slot in finally, so a failure cannot leave a slot
                    // taken.
                    await attachments
                        .Select(async attachment =>
                        {
                            await semaphore.WaitAsync();
                            try
                            {
                                await UploadAttachmentAndUpdateVersion(logger, context.FileManager, context.DAL, context.ApiGW, context.DeviceUUID, attachment, cancellationToken);
                            }
                            catch (Exception ex)
                            {
                                logger.Error($"Attachment upload for Response => {response.OfflineId}; FormId => {response.FormId}; Filename={attachment.FileName};  failed with: {ex.Message}");
                                throw;
                            }
                            finally
                            {
                                semaphore.Release();
                            }

                            // Interlocked keeps the shared counter right while several uploads
                            // finish at once; the value passed on is read after the add and may
                            // already include other uploads.
                            Interlocked.Add(ref currentProgress, progressPercentBySingleAttachment);
                            onUploadProgressChanged?.Invoke(currentProgress);
                        })
                        .WhenAll(cancellationToken);
                }
                catch (Exception)
                {
                    // Any attachment failure marks the whole response Failed in the database and
                    // rethrows, so the body is not sent.
                    response.UploadStatus = UploadStatus.Failed;
                    await context.DAL.FormsResponses.UpdateAsync(response);
                    throw;
                }

                logger.Information($"Attachments of {response.OfflineId} response uploaded");

                onUploadProgressChanged?.Invoke(80);

                // Creates or updates the response on the server and stores its OnlineId. False
                // means the server answered 403 or 404, and then the attachment fixes, the event
                // and onResponseUploaded are skipped.
                var notifyUploadResult = await UploadResponseResultsAndUpdateOnlineId(logger, context, response);

                if (notifyUploadResult)
                {
                    logger.Information($"Response {response.OfflineId} uploaded");


                    // Reads every attachment of the response, including ones that were already on
                    // the server, for the updates below.
                    var attachmentsFromDb = await context.DAL.FormsAttachments.GetManyAsync(e => e.ResponseOfflineId == response.OfflineId);

                    // Clean up logic
                    if (context.SyncSettings.CleanUpRule == CleanupRules.DELETE_AFTER_UPLOAD
                        && response.Status == ResponseStatus.COMPLETED
                        && !response.Pinned)
                    {
                        // Passes the attachments uploaded in this run, not every stored one, so
                        // only those are set to OnlyServer before the local files are deleted.
                        await ApplyDeleteAfterUploadCleanupRule(context.DAL, context.FileManager, context.AnswersService, response, attachments);
                        // Reads again so that the online-id update below works on the states the
                        // cleanup just saved.
                        attachmentsFromDb = await context.DAL.FormsAttachments.GetManyAsync(e => e.ResponseOfflineId == response.OfflineId);
                    }
                    else
                    {
                        // With no cleanup, attachments removed on the client become Deleted now
                        // that the server has the new body.
                        await attachmentsFromDb
                            .Filter(e => e.State == AttachmentState.DeletedOnClient)
                            .Map(async a =>
                            {
                                a.State = AttachmentState.Deleted;
                                await context.DAL.FormsAttachments.UpdateAsync(a);
                            })
                            .WhenAll();
                    }

                    // Update response nad attachments states in db

                    await attachmentsFromDb.Map(async (a) =>
                                   {
                                       // The updates are awaited before the ResponseUploaded
                                       // event is published.
                                       a.ResponseOnlineId = response.OnlineId;
                                       // Runs after ResponseOnlineId is set on the line above,
                                       // because GenerateAttachmentUrl builds the path from it.
                                       a.FileName = GenerateAttachmentUrl(a);
                                       await context.DAL.FormsAttachments.UpdateAsync(a);
                                   }).WhenAll();

                    context.EventBus.Publish(new ResponseUploaded(response.OfflineId, response.OnlineId));
                    onUploadProgressChanged?.Invoke(100);
                    onResponseUploaded?.Invoke();
                }

                // Updating last upload field in settings
                var settings = await context.SettingsService.GetSettingsAsync();
                // The settings record is copied with LastUpload set to the current UTC ticks. This
                // runs even when the server refused the body with 403 or 404, but not when an
                // exception left the method earlier.
                await context.SettingsService.UpdateSettings(settings with { LastUpload = DateTimeOffset.UtcNow.Ticks });
            };

        /// <summary>
        /// Uploads one modified task: the attachments of its bound response, then the task itself
        /// with that response in its body, then marks it uploaded. Progress jumps to 80 after the
        /// attachments and to 100 at the end.
        /// </summary>
        internal static Func<MyTask, Task> UploadNonSyncedTask(ILogger logger, ITaskUploadContext context, Action<int> onUploadProgressChanged, CancellationToken cancellationToken) =>
            async task =>
            {
                // Read before any awaits; attachments of the bound response get this server
                // response id below.
                var responseOnlineId = task.ResponseId;
                var attachments = (await context.DAL.FormsAttachments
                                                    .GetManyAsync(attachment => attachment.ResponseOfflineId == task.ResponseOfflineId
                                                                                    && attachment.State != AttachmentState.OnlyServer
                                                                                    && attachment.State != AttachmentState.BothServerAndClient,
                                                                    cancellationToken))
                                                    .ToArray();

                var semaphore = new SemaphoreSlim(30);

                // Same limit of 30 parallel uploads as for responses, but without progress per
                // attachment. A failure is logged and rethrown, and the task keeps IsModified, so
                // it is tried again next sync.
                await attachments
                    .Select(async attachment =>
                    {
                        await semaphore.WaitAsync();
                        try
                        {
                            await UploadAttachmentAndUpdateVersion(logger, context.FileManager, context.DAL, context.ApiGW, context.DeviceUUID, attachment, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            logger.Error($"Attachment upload for Task => {task.TaskId}; TD => {task.TaskDefinitionId}; Response => {task.ResponseOfflineId}; Filename={attachment.FileName};  failed with: {ex.Message}");
                            throw;
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    })
                    .WhenAll(cancellationToken);

                // Reads every attachment of the bound response again, since the uploads above
                // changed FileId, Version and LocalFileName.
                var attachmentsFromDb = await context.DAL.FormsAttachments.GetManyAsync(e => e.ResponseOfflineId == task.ResponseOfflineId, cancellationToken);

                // The updates are awaited, the same as in the response upload.
                await attachmentsFromDb.Map(async (a) =>
                               {
                                   // Assigned before the file name is built, because
                                   // GenerateAttachmentUrl reads ResponseOnlineId.
                                   a.ResponseOnlineId = responseOnlineId;
                                   a.FileName = GenerateAttachmentUrl(a);
                                   await context.DAL.FormsAttachments.UpdateAsync(a);
                               }).WhenAll();

                logger.Information($"Attachments of {task.ResponseOfflineId} response uploaded");

                onUploadProgressChanged?.Invoke(80);

                // Property values are used only in the full DTO; the partial DTO for existing
                // tasks ignores them.
                var taskPropertyValues = (await context.DAL.MyTaskPropertyValues.GetManyAsync(e => e.TaskId == task.Id, cancellationToken)).ToArray();
                var statuses = await context.DAL.MyTaskStatuses.GetManyAsync(e => e.TaskDefinitionId == task.TaskDefinitionId && e.StatusId == task.StatusId, cancellationToken);
                // First() throws if no status matches both the task definition and the status id,
                // and the line below does the same for the task definition; either way the task is
                // not uploaded.
                var status = statuses.First();
                var taskDefinitions = await context.DAL.TaskDefinitions.GetManyAsync(e => e.TaskDefinitionId == task.TaskDefinitionId, cancellationToken);
                var taskDefinition = taskDefinitions.First();

                // The bound response, read from the local database with its answers and uploaded
                // attachments, is sent with the task; a task without one sends none.
                var boundResponse = (await context.DAL.FormsResponses.GetManyAsync(e => e.OfflineId == task.ResponseOfflineId, cancellationToken)).FirstOrDefault();
                var responseDTO = boundResponse is null ? null : await GetClientResponseDTO(context.DAL, context.AnswersService, context.DeviceUUID, boundResponse);

                // A create DTO is built only for a new task (TaskId 0); for existing tasks it
                // stays null and only the update request is used.
                var dto = task.TaskId == 0 ? DTOTransformations.TaskToTaskCreateDTO(task, taskDefinition, responseDTO, context.ServerTimeZoneOffset) : null;

            // Transform to get modified fields and request type depending on them
            var taskDTO = task.TaskId == 0
                              ? GetTaskDTO(task, responseDTO, null, taskPropertyValues, context.ServerTimeZoneOffset)
                              : GetTaskDTO(task, responseDTO, task.ChangedFields.Split(','), taskPropertyValues, context.ServerTimeZoneOffset);

            // A new task, with TaskId 0, is sent in full. An existing task sends only the fields
            // in its comma-separated ChangedFields.
            var onlineId = await TryCreateOrUpdateTask(dto, taskDTO, taskDefinition.TaskDefinitionId, context.ApiGW, logger, cancellationToken);
            
            // Logs TaskId before the online id is assigned on the next line.
            logger.Information($"Task {task.TaskId} uploaded");

            // The returned DTO holds the online id: for a new task it is the id the server
            // created, for an existing one the id it already had.
            task.TaskId = onlineId.Id;

            // Done last, so if any request above fails the task stays modified and is sent again
            // next sync.
            await MarkTaskAsUploaded(context.DAL, task);

            onUploadProgressChanged?.Invoke(100);
        };

        /// <summary>
        /// When taskDTO has no id, creates the task, puts the new id into taskDTO and then sends
        /// the full update with it; otherwise only updates. The created task's id is set on taskDTO
        /// and returned.
        /// </summary>
        private static async Task<TaskDTO> TryCreateOrUpdateTask(TaskCreateDTO dto,
                                                                 TaskDTO taskDTO,
                                                                 long taskDefinitionId,
                                                                 IApiGW apiGW,
                                                                 ILogger logger,
                                                                 CancellationToken cancellationToken)
        {
            if (taskDTO.Id == 0)
            {
                Option<long> taskOnlineId;

                try
                {
                    // Only 403 is turned into None here; any other exception from the create call
                    // goes straight to the caller.
                    taskOnlineId = (await apiGW.CreateTaskAsync(logger, dto, taskDefinitionId, cancellationToken)).Id;
                }
                catch (ApiGWServerException ex) when (ex.ServerResponse.StatusCode == 403)
                {
                    taskOnlineId = Option<long>.None;
                }
                catch
                {
                    throw;
                }

                // Some continues with the update; None throws a newly built 403
                // ApiGWServerException, so a forbidden create still ends the upload with an error.
                return await taskOnlineId.Match<Task<TaskDTO>>(
                    Some: async taskOnlineId =>
                    {
                        // The update request uses this id to address the task just created.
                        taskDTO.Id = taskOnlineId;

                        await apiGW.UpdateTaskAsync(logger, taskDTO, cancellationToken);

                        return taskDTO;
                    },
                    None: () => throw new ApiGWServerException(new ServerResponseDTO(403, "FORBIDDEN", "403 Forbidden Due to unsufficient permissions to create task", null, string.Empty, 403), "403 Forbidden Due to unsufficient permissions to create task"));
            }

            // Existing tasks need only this single update request.
            await apiGW.UpdateTaskAsync(logger, taskDTO, cancellationToken);
            return taskDTO;
        }

        /// <summary>
        /// Deletes the task, its property values, its bound response and that response's attachment
        /// rows from the local database only; no server call is made and no files are removed.
        /// </summary>
        public static async Task DeleteTaskAndItsDependencies(IDataLayer dal, MyTask task)
        {
            await dal.MyTasks.DeleteAsync(task);
            await dal.MyTaskPropertyValues.DeleteManyAsync(e => e.TaskId == task.Id);
            await dal.FormsResponses.DeleteManyAsync(e => e.OfflineId == task.ResponseOfflineId);
            await dal.FormsAttachments.DeleteManyAsync(e => e.ResponseOfflineId == task.ResponseOfflineId);
        }

        /// <summary>
        /// Reads the task definition from the server and reports whether the responsible parties
        /// may create tasks.
        /// </summary>
        public static async Task<bool> GetTaskCreationPermission(ILogger logger, IApiGW apiGW, long tdId, CancellationToken cancellationToken)
        {
            try
            {
                var td = await apiGW.GetTaskDefinitionAsync(logger, tdId, cancellationToken);
                // A null definition, null permissions or a null CreateTask flag all give false.
                return td?.ResponsiblePartiesPermissions?.CreateTask ?? false;
            }
            catch (ApiGWServerException ex) when (ex.ServerResponse.StatusCode is (403 or 404))
            {
                // 403 or 404 means no permission; every other error is rethrown.
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Resets the task's change tracking after a good upload and saves it.
        /// </summary>
        private static async Task MarkTaskAsUploaded(IDataLayer dal, MyTask task)
        {
            // Clearing IsModified removes the task from the query in UploadNonSyncedTasks, and an
            // empty ChangedFields starts the next partial update with no fields.
            task.IsModified = false;
            task.ChangedFields = string.Empty;
            task.UploadStatus = UploadStatus.Yes;

            await dal.MyTasks.UpdateAsync(task);
        }

        /// <summary>
        /// A null modifiedFields gives the full DTO with property values; any list, even an empty
        /// one, gives the partial DTO with only those fields.
        /// </summary>
        public static TaskDTO GetTaskDTO(MyTask task, ClientResponseDTO? clientResponseDTO, IEnumerable<string> modifiedFields, MyTaskPropertyValue[] taskPropertyValues, TimeSpan serverTimeZoneOffset) =>
            modifiedFields is null
                ? DTOTransformations.TaskToDTO(task, clientResponseDTO, taskPropertyValues, serverTimeZoneOffset)
                : DTOTransformations.TaskToDTOPartial(task, clientResponseDTO, modifiedFields, serverTimeZoneOffset);

        /// <summary>
        /// Frees local space after a completed, unpinned response is uploaded. The given
        /// attachments become server-only, the local files of the response are deleted, and its
        /// stored answers are cleared.
        /// </summary>
        private static async Task ApplyDeleteAfterUploadCleanupRule(IDataLayer dal,
                                                                    IFileManager fileManager,
                                                                    IAnswersService answersService,
                                                                    FormResponse response,
                                                                    IEnumerable<FormAttachment> attachments)
        {
            // OnlyServer keeps these attachments out of later upload and absent-file queries,
            // which skip that state.
            attachments.Iter(e => e.State = AttachmentState.OnlyServer);
            await dal.FormsAttachments.UpdateManyAsync(attachments);
            // Removes every file stored under the response's OfflineId, including thumbnails and
            // markup files.
            fileManager.DeleteAllForStorageKey(response.OfflineId);

            // Stored answers become an empty string, which GetClientResponseDTO turns into a null
            // result.
            await answersService.SetResponseAnswers(response.OfflineId, string.Empty);
            await dal.FormsResponses.UpdateAsync(response);
        }

        /// <summary>
        /// Uploads one attachment file and its markup file, if there is one, as temporary result
        /// files. It then stores the server file id and version and renames the local files to a
        /// name that includes the new version.
        /// </summary>
        private static async Task UploadAttachmentAndUpdateVersion(ILogger logger, IFileManager fileManager,
                                                                   IDataLayer dal,
                                                                   IApiGW apiGW,
                                                                   string deviceId,
                                                                   FormAttachment attachment,
                                                                   CancellationToken cancellationToken)
        {
            // None means the file is not on the device; the attachment is then only logged and
            // left unchanged, without FileId, so it is not sent with the response body.
            var file = await fileManager.GetFileAsByteArray(attachment.ResponseOfflineId, attachment.LocalFileName, cancellationToken);

            await file.Match(
                Some: async _ =>
                {
                    // An attachment with no MimeType is sent as application/octet-stream.
                    var uploadResult = await apiGW.UploadResultsTemporaryFilesAsync(logger, attachment.AnswerId, attachment.QuestionId, attachment.ResponseOfflineId, string.Empty, deviceId, attachment.FileName, _, string.IsNullOrEmpty(attachment.MimeType) ? "application/octet-stream" : attachment.MimeType, cancellationToken);

                    // A markup file is found by adding the prefix to the current local name,
                    // before the rename below changes it.
                    var markupFilename = "markup_" + attachment.LocalFileName;
                    var markup = await fileManager.GetFileAsByteArray(attachment.ResponseOfflineId, markupFilename, cancellationToken);

                    await markup.IfSomeAsync(async data =>
                    {
                        var markupUploadResult = await apiGW.UploadResultsTemporaryFilesAsync(logger, attachment.AnswerId, attachment.QuestionId, attachment.ResponseOfflineId, string.Empty, deviceId, markupFilename, data, "image/png", cancellationToken);
                        attachment.MarkupId = markupUploadResult.Id;
                    });

                    // A FileId above zero is what makes GetClientResponseDTO include this
                    // attachment in the upload body.
                    attachment.FileId = uploadResult.Id;
                    attachment.Version = uploadResult.Version;

                    // The old name is kept because the renames need both names; the new name comes
                    // from name, question id, answer id and the new version.
                    var oldLocalfilename = attachment.LocalFileName;
                    attachment.LocalFileName = DTOTransformations.GenerateFormAttachmentSignature(attachment.Name, attachment.QuestionId, attachment.AnswerId, attachment.Version);

                    // The main file, its thumbnail and its markup file are renamed with the same
                    // prefixes, so they stay paired under the new name.
                    await fileManager.RenameFile(attachment.ResponseOfflineId, oldLocalfilename, attachment.LocalFileName);
                    await fileManager.RenameFile(attachment.ResponseOfflineId, "thumb_" + oldLocalfilename, "thumb_" + attachment.LocalFileName);
                    await fileManager.RenameFile(attachment.ResponseOfflineId, "markup_" + oldLocalfilename, "markup_" + attachment.LocalFileName);

                    await dal.FormsAttachments.UpdateAsync(attachment);

                    logger.Information($"Attachment uploaded: RID => {attachment.ResponseOfflineId}; QID => {attachment.QuestionId}; AID => {attachment.AnswerId}; Filename => {attachment.FileName}");
                },
                None: () =>
                {
                    // Returns a finished task so that a missing file does not fail the upload of
                    // the other attachments.
                    logger.Information($"Attachment not found: RID => {attachment.ResponseOfflineId}; QID => {attachment.QuestionId}; AID => {attachment.AnswerId}; Filename => {attachment.FileName}");
                    return Task.CompletedTask;
                });
        }

        /// <summary>
        /// Builds the server path for an attachment file: ResponseOnlineId in the path, question id
        /// and answer id in the query string. A zero ResponseOnlineId gives a path with 0.
        /// </summary>
        public static string GenerateAttachmentUrl(FormAttachment attachment) => $"/v1/responses/{attachment.ResponseOnlineId}/file?questionId={attachment.QuestionId}&answerId={attachment.AnswerId}";

        /// <summary>
        /// Sends the response body and records the result locally. Returns true when the server
        /// accepted it; 403 and 404 return false but still mark the response uploaded, and other
        /// errors propagate with the response left unchanged.
        /// </summary>
        private static async Task<bool> UploadResponseResultsAndUpdateOnlineId(ILogger logger, IFormResponseUploadContext context, FormResponse response)
        {
            var notifyUploadResult = true;

            // Report attachments of the response that are absent in storage

            var absentAttachments = await context.DAL.FormsAttachments
                                                     .GetManyAsync(e => e.ResponseOfflineId == response.OfflineId
                                                                          && e.State != AttachmentState.OnlyServer
                                                                          && !context.FileManager.FileExists(response.OfflineId, e.LocalFileName));

            // Missing files are only logged; the upload goes on, and such attachments are left out
            // of the body because they have no FileId.
            absentAttachments.Iter(e => logger.Error($"Attachment {e.FileName} of response {response.OfflineId} is absent in storage"));

            // Upload or update result

            var clientResponseDTO = await GetClientResponseDTO(context.DAL, context.AnswersService, context.DeviceUUID, response);

            try
            {
                // A response without an online id (a new one has -1) is created; one the server
                // already holds is updated under its id. Either way the online id and the uploaded
                // state are stored, so the next sync does not send it again.
                if (response.OnlineId <= 0)
                {
                    response.OnlineId = (await context.ApiGW.UploadFormResultsAsync(logger, response.FormId, clientResponseDTO, context.CancellationTokenSource.Token)).Id;
                }
                else
                {
                    await context.ApiGW.UpdateFormResponseAsync(logger, response.OnlineId, clientResponseDTO, context.CancellationTokenSource.Token);
                }

                // Runs only when the create or update call succeeds.
                await MarkResponseAsUploaded(context.DAL, response);
            }
            catch (ApiGWServerException e) when (e.ServerResponse.StatusCode == 403)
            {
                // Forbidden: the response is marked uploaded so that it is not retried, but the
                // caller skips its post-upload steps.
                notifyUploadResult = false;
                await MarkResponseAsUploaded(context.DAL, response);
            }
            catch (ApiGWServerException e) when (e.ServerResponse.StatusCode == 404)
            {
                // Not found on the server: the response is also marked Deleted, so
                // RemoveDeletedResponsesFromDbAndStorage handles it in a later run.
                notifyUploadResult = false;
                await MarkResponseAsUploadedAndDeleted(context.DAL, response);
            }

            return notifyUploadResult;
        }

        /// <summary>
        /// The upload body of a response: its answers from the answers store and every attachment
        /// that has a FileId. Dates are sent as UTC in round-trip format.
        /// </summary>
        private static async Task<ClientResponseDTO?> GetClientResponseDTO(IDataLayer dal, IAnswersService answersService, string deviceUUID, FormResponse response)
        {
            // Only attachments whose files were uploaded, which have FileId above zero, go into
            // the body.
            var uploadedAttachments = await dal.FormsAttachments
                                                       .GetManyAsync(e => e.ResponseOfflineId == response.OfflineId
                                                                            && e.FileId > 0);

            // Zero AnswerId or MarkupId is sent as null. DateTimeOffset.UtcNow.Offset is always
            // zero, so Timestamp ticks are read as UTC, and a zero Timestamp is sent as null.
            var attachmentsDTO = uploadedAttachments.Map(e => new AttachmentDTO(
                                                                  e.QuestionId,
                                                                  e.AnswerId == 0
                                                                  ? null as long?
                                                                  : e.AnswerId,
                                                                  e.FileId,
                                                                  e.MarkupId == 0
                                                                  ? null as long?
                                                                  : e.MarkupId,
                                                                  e.Timestamp != 0
                                                                  ? new DateTimeOffset(e.Timestamp, DateTimeOffset.UtcNow.Offset).ToString("o")
                                                                  : null
                                                              )).ToArray();

            // Missing or empty answers give a null result array; otherwise the stored JSON is read
            // as an array of ResultDTO.
            var answers = (await answersService.GetResponseAnswers(response.OfflineId)).IfNone(string.Empty);
            var result = string.IsNullOrEmpty(answers)
                            ? null
                            : JsonConvert.DeserializeObject<ResultDTO[]>(answers);

            // CreateDate and UpdateDate are ticks read as UTC; for example, ticks for noon on a
            // given day become that day at noon with a +00:00 offset.
            return DTOTransformations.ResponseToUploadDTO(deviceUUID,
                                                          response,
                                                          result,
                                                          attachmentsDTO,
                                                          new DateTimeOffset(response.CreateDate, TimeSpan.Zero).ToString("o"),
                                                          new DateTimeOffset(response.UpdateDate, TimeSpan.Zero).ToString("o"));
        }

        /// <summary>
        /// Changes the upload flags and saves them; the caller still holds the same response
        /// object, whose OnlineId set earlier is saved with it.
        /// </summary>
        internal static async Task MarkResponseAsUploaded(IDataLayer dal, FormResponse response)
        {
            // Uploaded true removes the response from the query in UploadNonSyncedResponses.
            response.Uploaded = true;
            response.UploadStatus = UploadStatus.Yes;
            response.Changed = false;

            await dal.FormsResponses.UpdateAsync(response);
        }

        /// <summary>
        /// Same as MarkResponseAsUploaded, plus the Deleted flag, in a single update.
        /// </summary>
        internal static async Task MarkResponseAsUploadedAndDeleted(IDataLayer dal, FormResponse response)
        {
            response.Uploaded = true;
            response.UploadStatus = UploadStatus.Yes;
            response.Changed = false;
            // Deleted makes RemoveDeletedResponsesFromDbAndStorage select this response; its
            // server delete call then uses the stored OnlineId.
            response.Deleted = true;

            await dal.FormsResponses.UpdateAsync(response);
        }
    }
}
