/*
 * Runs the device's sync with the server as chains of TPL Dataflow blocks that pass one shared
 * ISyncContext from step to step. The full or incremental sequence sends the context through the
 * upload, settings, data cleaning and main load stages, then prunes local storages and saves the
 * Sync record. The upload-only sequence runs just the upload and cleaning stages. Each stage logs,
 * marks the context as cancelled or failed under its own stage value, and rethrows, so the calling
 * block sees the error. Inside main load, shared resources run alongside task definitions and
 * tasks, and forms, data models and contact managers then load in parallel.
 */
using LanguageExt;
using Serilog;
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.ApiGW;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.SharedResources;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.SharedResources;
using TelvoLia.SDK.DTO.Settings;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Synchronization;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public static class Core
{
    /// <summary>
    /// Parallelism cap for the blocks built by GetBlockWithParallelOptions and for the parallel
    /// blocks in the forms substage.
    /// </summary>
    public const int DefaultMaxDegreeOfParallelism = 10;
    /// <summary>
    /// Looked up by key in the settings, data cleaning, task definition and tasks stages to get the
    /// text of SyncSubstageChanged events.
    /// </summary>
    public static IResourceHandler? ResourceHandler { get; set; }

    /// <summary>
    /// Works as a read-modify-write of the whole settings record. It copies the map, sets one entry
    /// and stores a `with` copy of the settings. Two concurrent callers could each write over the
    /// other's entry, so LoadTasksSubstage holds a semaphore around its calls. Id -1 holds the sum
    /// over all task definitions. Example: AvailableItems {5: 20} with id 7 and count 3 becomes {5:
    /// 20, 7: 3}.
    /// </summary>
    public static async Task UpdateAvailableItemsCount(ISettingsService settingsService, long id, long count)
    {
        var currentSettings = settingsService.GetSettings();
        // The entries are copied into a new dictionary, so the map held by the current settings
        // object is left unchanged. A null map starts the copy empty.
        var avaiableItems = new Dictionary<long, long>(currentSettings.AvailableItems ?? new Dictionary<long, long>());
        avaiableItems[id] = count;
        var updatedSettings = currentSettings with { AvailableItems = avaiableItems };
        await settingsService.UpdateSettings(updatedSettings);
    }

    /// <summary>
    /// Returns 0 both when the settings have no AvailableItems map and when the id has no entry.
    /// </summary>
    public static long GetAvailableItemsCount(ISettingsService settingsService, long id)
    {
        var settings = settingsService.GetSettings();
        if (settings.AvailableItems?.TryGetValue(id, out var count) ?? false)
        {
            return count;
        }

        return 0;
    }

    /// <summary>
    /// Upload.UploadNonSyncedResponse returns a function, which is applied here to the context's
    /// response. The empty lambda fills its fourth callback argument with a no-op, and the token
    /// comes from the context's own cancellation source.
    /// </summary>
    public static Task UploadSingleResponse(
        IFormResponseUploadContext context,
        ILogger logger,
        Action<int> onUploadProgressChanged)
    => Upload
        .UploadNonSyncedResponse(
            logger,
            context,
            onUploadProgressChanged,
            () => { },
            context.CancellationTokenSource.Token)(context.Response);

    /// <summary>
    /// Publishes a start event, then forwards each progress value to both the event bus and the
    /// context's callback. A non-cancellation failure marks the task Failed and stores it before
    /// rethrowing. TaskUploaded is published from the finally block, so it follows success, failure
    /// and cancellation alike.
    /// </summary>
    public static async Task UploadSingleTask(
        ITaskUploadContext context,
        ILogger logger)
    {
        try
        {
            context.EventBus.Publish(new TaskUploadStarted(context.Task.TaskId));
            await Upload
                .UploadNonSyncedTask(
                    logger,
                    context,
                    (progress)
                        => { context.EventBus.Publish(new TaskUploadProgressChanged(context.Task.TaskId, progress)); context.OnUploadProgressChanged.Invoke(progress); },
                    context.CancellationTokenSource.Token)(context.Task);
        }
        catch (TaskCanceledException)
        {
            // A cancelled upload is rethrown before the general handler below, so the task's
            // UploadStatus is not set to Failed and nothing is written to the database.
            throw;
        }
        catch (Exception)
        {
            context.Task.UploadStatus = UploadStatus.Failed;
            // Saved with the default token, so the Failed status is written even when the
            // context's cancellation source has already fired.
            _ = await context.DAL.MyTasks.UpdateAsync(context.Task, default);
            throw;
        }
        finally
        {
            context.EventBus.Publish(new TaskUploaded(context.Task.TaskId));
        }
    }

    /// <summary>
    /// The ActionBlock builds a new stage chain for each context posted to it. That context is the
    /// only message sent through the chain.
    /// </summary>
    internal static ActionBlock<ISyncContext> CreateBlockSequenceForFullorIncrementalSync() => new(async (context) =>
    {
        ILogger logger = context.Logger.ForContext("SyncType", context.SyncType);

        try
        {
            logger.Information("Started");

            // Because completion propagates along every link, completing the first block after its
            // single post ends every later block in turn and finally the result buffer. A fault or
            // cancellation in any stage reaches the buffer the same way.
            var linkOptions = new DataflowLinkOptions { PropagateCompletion = true };

            // Shared by the upload, data cleaning and main load blocks. The settings block and the
            // final block are created without it and take no block-level token.
            var blockOptions = new ExecutionDataflowBlockOptions
            {
                CancellationToken = context.CancellationTokenSource.Token
            };

            TransformBlock<ISyncContext, ISyncContext> uploadStageBlock = CreateBlockToUploadStage(logger, blockOptions);
            TransformBlock<ISyncContext, ISyncContext> syncSettingsStageBlock = CreateBlockToSyncSettingsStage(logger);
            TransformBlock<ISyncContext, ISyncContext> dataCleaningStageBlock = CreateBlockToDataCleaningStage(logger, blockOptions);
            TransformBlock<ISyncContext, ISyncContext> mainLoadStageBlock = new(MainLoadStage(logger), blockOptions);

            // Marks the sync as succeeded and publishes the Download stage change once the main
            // load stage has handed the context on.
            TransformBlock<ISyncContext, ISyncContext> finalBlock = new((contextToFinalize) =>
            {
                contextToFinalize.SucceedSync();
                context.EventBus.Publish(new SyncStageChanged(SyncStages.Download));
                return contextToFinalize;
            });

            // Holds the one finished context. Its completion is the end of the whole chain.
            BufferBlock<ISyncContext> resultBufferBlock = new();

            uploadStageBlock.LinkTo(syncSettingsStageBlock, linkOptions);
            syncSettingsStageBlock.LinkTo(dataCleaningStageBlock, linkOptions);
            dataCleaningStageBlock.LinkTo(mainLoadStageBlock, linkOptions);
            mainLoadStageBlock.LinkTo(finalBlock, linkOptions);
            finalBlock.LinkTo(resultBufferBlock, linkOptions);

            // One context is posted, then Complete is called at once, so the chain finishes after
            // that single item.
            _ = uploadStageBlock.Post(context);
            uploadStageBlock.Complete();
            // OutputAvailableAsync returns false instead of throwing when the chain ends by fault
            // or cancellation, so the buffer's completion is awaited then to rethrow a fault. After
            // a cancellation the code below finalizes based on the token state.
            if (!await resultBufferBlock.OutputAvailableAsync())
            {
                await resultBufferBlock.Completion;
            }

            // Storage pruning runs only after the chain yielded output or completed without
            // throwing. It depends on the task definitions, forms and data models that main load
            // has just stored.
            await FileStoragesCleanup(context);

            // The token is checked after the storage cleanup, so a cancel requested during that
            // cleanup still ends this run as cancelled.
            if (context.CancellationTokenSource.IsCancellationRequested)
            {
                context.CancelSync(SyncStagesInternal.MainSequence);
            }
            else
            {
                context.SucceedSync();
            }

            if (context.CurrentSync is not null)
            {
                // Only this path moves the record to the new sync version. The failure handlers
                // below save the state but keep the version the record already had.
                context.CurrentSync.SyncVersion = context.NewSyncVersion;
                // The state comes from the context after SucceedSync or CancelSync. FullSyncNeeded
                // is cleared only when that state is Succeeded.
                UpdateSyncState(context.CurrentSync, context.SyncState);
                await SaveCurrentSync(context.CurrentSync, context.DAL);
            }
        }
        catch (AggregateException agrEx)
        {
            logger.Fatal(agrEx);
            context.FailSync(SyncStagesInternal.MainSequence, agrEx);

            // CurrentSync is set during the upload stage. A failure before that point leaves it
            // null, and then no record is saved.
            if (context.CurrentSync is not null)
            {
                UpdateSyncState(context.CurrentSync, context.SyncState);
                await SaveCurrentSync(context.CurrentSync, context.DAL);
            }

            throw;
        }
        catch (OperationCanceledException)
        {
            context.CancelSync(SyncStagesInternal.MainSequence);

            if (context.CurrentSync is not null)
            {
                UpdateSyncState(context.CurrentSync, context.SyncState);
                await SaveCurrentSync(context.CurrentSync, context.DAL);
            }

            throw;
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, $"{context.SyncType} sync. An exception occured");
            context.FailSync(SyncStagesInternal.MainSequence, ex);

            if (context.CurrentSync is not null)
            {
                UpdateSyncState(context.CurrentSync, context.SyncState);
                await SaveCurrentSync(context.CurrentSync, context.DAL);
            }

            throw;
        }
    });

    /// <summary>
    /// Keeps a data model storage only if its key starts with a stored task definition id, a stored
    /// form id, or "ModelId_ModelVersion" of a stored data model. Every other key is removed.
    /// Example: with form 7 and model 42 version 3 stored, keys "7abc" and "42_3x" stay and "99_1"
    /// is removed. Matching is by plain string prefix, so an id of 1 also keeps a key such as
    /// "15_2".
    /// </summary>
    private static async Task FileStoragesCleanup(ISyncContext context)
    {
        IEnumerable<string> taskDefinitionFileStoragePrefixes = (await context.DAL.TaskDefinitions.GetAllAsync())
                .Map(td => td.TaskDefinitionId.ToString());

        IEnumerable<string> formFileStoragePrefixes = (await context.DAL.Forms.GetAllAsync())
            .Map(form => form.FormId.ToString());

        IEnumerable<string> storagePrefixes = taskDefinitionFileStoragePrefixes.Concat(formFileStoragePrefixes);

        IEnumerable<string> dmStoragePrefixes = (await context.DAL.DataModels.GetAllAsync())
            .Map(dm => $"{dm.ModelId}_{dm.ModelVersion}");
        
        storagePrefixes = storagePrefixes.Concat(dmStoragePrefixes);

        context
            .DataModelStorageManager
            .GetAllStorageKeys()
            .Filter(storageId => !storagePrefixes.Any(prefix => storageId.StartsWith(prefix)))
            .Iter(storageId => context.DataModelStorageManager.RemoveStorage(storageId));

        // After pruning, the file manager and each storage from the storage manager run their own
        // cleanup. The storages are cleaned concurrently and all are awaited.
        await context.FileManager.StorageCleanup();

        await context.StorageManager
            .GetAllStorages()
            .Map(async (storage) => await storage.StorageCleanup())
            .WhenAll();
    }

    /// <summary>
    /// Runs only the upload and data cleaning stages. It does not sync settings, does not run main
    /// load or storage pruning, and does not save a Sync record.
    /// </summary>
    internal static ActionBlock<ISyncContext> CreateBlockSequenceForUploadOnly() => new(async (context) =>
    {
        ILogger logger = context.Logger.ForContext("SyncType", context.SyncType);

        try
        {
            logger.Information("Started");

            var linkOptions = new DataflowLinkOptions() { PropagateCompletion = true };
            var blockOptions = new ExecutionDataflowBlockOptions { CancellationToken = context.CancellationTokenSource.Token };

            var uploadStageBlock = CreateBlockToUploadStage(logger, blockOptions);
            var dataCleaningBlock = CreateBlockToDataCleaningStage(logger, blockOptions);

            uploadStageBlock.LinkTo(dataCleaningBlock, linkOptions);
            _ = uploadStageBlock.Post(context);

            uploadStageBlock.Complete();

            // Takes the single context, then awaits completion so that a fault from either stage
            // is thrown here. If the chain completes without output, ReceiveAsync throws instead
            // of returning, and the general handler below records the failure.
            _ = await dataCleaningBlock.ReceiveAsync(context.CancellationTokenSource.Token);
            await dataCleaningBlock.Completion;

            // Success is marked only after both stages finished for the one posted context.
            context.SucceedSync();
            logger.Information("Finished");
        }
        catch (OperationCanceledException)
        {
            context.CancelSync(SyncStagesInternal.MainSequence);
            throw;
        }
        catch (AggregateException agrEx)
        {
            logger.Fatal(agrEx);
            context.FailSync(SyncStagesInternal.MainSequence, agrEx);
            throw;
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, $"{context.SyncType} sync. An exception occured");
            context.FailSync(SyncStagesInternal.MainSequence, ex);
            throw;
        }
    });

    /// <summary>
    /// Wraps UploadStage in a TransformBlock with the caller's options, so both sequences start
    /// with the same upload logic.
    /// </summary>
    internal static TransformBlock<ISyncContext, ISyncContext> CreateBlockToUploadStage(
        ILogger parrentLogger,
        ExecutionDataflowBlockOptions blockOptions) => new(UploadStage(parrentLogger), blockOptions);

    /// <summary>
    /// Counts what is pending, removes deleted responses, and collects the offline ids of responses
    /// that belong to tasks. It then loads or creates the sync settings and the Sync record and
    /// stores both on the context. Last, it uploads pending responses and modified tasks
    /// concurrently. Later stages read SyncSettings and CurrentSync from the context, so both must
    /// be set here.
    /// </summary>
    public static Func<ISyncContext, Task<ISyncContext>> UploadStage(
        ILogger parrentLogger) => async (context) =>
    {
        ILogger logger = parrentLogger.ForContext("Stage", "Upload");
        logger.Information("Started");

        try
        {
            int itemsCount = await GetCountOfItemsToUpload(context);
            // Set on the context before any upload starts, so the total is known while responses
            // and tasks are being sent.
            context.ItemsToUpload = itemsCount;
            logger.Information($"Count of Items to upload: {itemsCount}");

            var linkOptions = new DataflowLinkOptions() { PropagateCompletion = true };
            var blockOptions = new ExecutionDataflowBlockOptions { CancellationToken = context.CancellationTokenSource.Token };

            await Upload.RemoveDeletedResponsesFromDbAndStorage(context, logger, blockOptions.CancellationToken);

            // Maps each task-bound response offline id to itself. Distinct runs first because
            // several tasks can share one offline id, and ToDictionary throws on a duplicate key.
            // Tasks with a blank offline id are left out.
            Dictionary<string, string> taskBoundResponseIds =
                (await context.DAL.MyTasks.GetAllAsync())
                    .Filter(task => !string.IsNullOrWhiteSpace(task.ResponseOfflineId))
                    .Map(task => task.ResponseOfflineId)
                    .Distinct()
                    .ToDictionary(offlineId => offlineId);

            // With no stored settings row, a default SyncSettings object is used. It is not
            // written to the database here.
            var syncSettings = (await GetSyncSettings(logger, context)).IfNone(() => new SyncSettings());
            Option<Sync> currentSync = await GetSync(logger, context);
            // CreateNewSync runs only when no stored sync record exists.
            Sync sync = await currentSync.IfNoneAsync(() => CreateNewSync(logger, context));

            context.SetSyncSettings(syncSettings);
            context.SetCurrentSync(sync);

            // Response and task uploads run at the same time. The task-bound ids let the response
            // uploader tell responses linked to tasks apart from others.
            _ = await new[] { Upload.UploadNonSyncedResponses(logger, taskBoundResponseIds)(context), Upload.UploadNonSyncedTasks(logger)(context) }
                .WhenAll(context.CancellationTokenSource.Token);

            logger.Information("Upload stage finished");
            return context;
        }
        catch (OperationCanceledException)
        {
            context.CancelSync(SyncStagesInternal.Upload);
            throw;
        }
        catch (AggregateException agrEx)
        {
            logger.Fatal(agrEx);
            context.FailSync(SyncStagesInternal.Upload, agrEx);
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
    /// Counts modified tasks, plus unuploaded responses not linked to any modified task, plus one
    /// extra item for an incremental sync. Example: 3 modified tasks and 5 pending responses, 2 of
    /// them linked to those tasks, give 3 + 3 = 6, or 7 when the sync is incremental. A response
    /// linked to an unmodified task still counts.
    /// </summary>
    private static async Task<int> GetCountOfItemsToUpload(ISyncContext context)
    {
        var responses = (await context.DAL.FormsResponses.GetManyAsync(e => !e.Uploaded)).ToArray();
        var tasks = (await context.DAL.MyTasks.GetManyAsync(e => e.IsModified)).ToArray();
        var responsesWithoutBoundedTask = responses.Filter(@_ => !tasks.Any(task => task.ResponseOfflineId == @_.OfflineId)).ToArray();

        return tasks.Length + responsesWithoutBoundedTask.Length + (context.SyncType == SyncType.Incremental ? 1 : 0);
    }

    /// <summary>
    /// Fetches portal settings and user data from the API and sets the new sync version. It then
    /// converts the DTOs to entities, checks the language and saves the sync settings, each step a
    /// linked block. No block here is ever completed: the stage takes the single output with
    /// ReceiveAsync and leaves the chain idle. It reports progress value 45; the later stages
    /// report 66, 76 and 80.
    /// </summary>
    internal static TransformBlock<ISyncContext, ISyncContext> CreateBlockToSyncSettingsStage(
        ILogger parrentLogger) => new(async (context) =>
    {
        ILogger logger = parrentLogger.ForContext("Stage", "Sync settings");
        logger.Information("Started");
        try
        {
            context.EventBus.Publish(new SyncSubstageChanged(ResourceHandler.GetResource<string>("Tasks.SyncCallout.UpdatingSettingsStage")!));

            CancellationToken cancellationToken = context.CancellationTokenSource.Token;
            var blockOptions = new ExecutionDataflowBlockOptions { CancellationToken = cancellationToken };
            var linkOptions = new DataflowLinkOptions { PropagateCompletion = true };

            TransformBlock<ISyncContext, Tuple<PortalSettingsDTO, UserDTO>> getSettingsBlock =
                new(SyncSetting.GetSettingsFromApi(logger, cancellationToken), blockOptions);

            TransformBlock<Tuple<PortalSettingsDTO, UserDTO>, SettingsSyncContext> transformDTOsToEntityBlock =
                new(SyncSetting.TransformSeetingsDTOsToEntity(logger), blockOptions);

            // Runs before the DTO-to-entity conversion, so the new sync version is set on the
            // context from the raw settings first.
            TransformBlock<Tuple<PortalSettingsDTO, UserDTO>, Tuple<PortalSettingsDTO, UserDTO>> setNewSyncVersionBlock =
                new(SyncSetting.SetNewSyncVersion(logger, context), blockOptions);

            TransformBlock<SettingsSyncContext, SettingsSyncContext> languageCheckAndUpdateBlock =
                new(SyncSetting.CheckAndUpdateLanguage(context, cancellationToken), blockOptions);

            // The last block outputs a Task<SyncSettings> and does not await it itself, so the
            // caller below awaits it.
            TransformBlock<SettingsSyncContext, Task<SyncSettings>> saveSyncSettingsToDBBlock =
                new(SyncSetting.SaveSyncSettingsToDB(logger, context), blockOptions);

            getSettingsBlock.LinkTo(setNewSyncVersionBlock, linkOptions);
            setNewSyncVersionBlock.LinkTo(transformDTOsToEntityBlock, linkOptions);
            transformDTOsToEntityBlock.LinkTo(languageCheckAndUpdateBlock, linkOptions);
            languageCheckAndUpdateBlock.LinkTo(saveSyncSettingsToDBBlock, linkOptions);

            _ = getSettingsBlock.Post(context);

            // The outer await receives the pending save task from the block, and the inner await
            // gets the saved settings, which replace the ones from the upload stage.
            context.SetSyncSettings(await (await saveSyncSettingsToDBBlock.ReceiveAsync(context.CancellationTokenSource.Token)));
            context.EventBus.Publish(new TabsMetadataLoaded());

            logger.Information("Finished");
            context.NotifySyncProgressChanged(logger, 45);
            return context;
        }
        catch (OperationCanceledException)
        {
            context.CancelSync(SyncStagesInternal.Settings);
            throw;
        }
        catch (Exception e)
        {
            logger.Fatal("An exception occured");
            context.FailSync(SyncStagesInternal.Settings, e);
            throw;
        }
    });

    /// <summary>
    /// Picks one response cleanup from the sync settings. HideCompleted wins over CleanUpRule.
    /// ALWAYS and DELETE_AFTER_DAYS each have their own routine, and any other rule skips response
    /// cleanup. File storage cleanup, removal of old form versions and task filter set cleanup then
    /// run for every setting. At the end it publishes the Settings stage change.
    /// </summary>
    internal static TransformBlock<ISyncContext, ISyncContext> CreateBlockToDataCleaningStage(
        ILogger parrentLogger,
        ExecutionDataflowBlockOptions blockOptions) => new(async (context) =>
    {
        try
        {
            // The stage logger is created inside the try, so the error handler below logs through
            // context.Logger instead.
            ILogger logger = parrentLogger.ForContext("Stage", "Data cleaning");
            logger.Information("Started");
            context.EventBus.Publish(new SyncSubstageChanged(ResourceHandler.GetResource<string>("Tasks.SyncCallout.CleaningUpStage")!));

            // removes responses and attachments based cleanup settings
            if (context.SyncSettings.HideCompleted)
            {
                await DataCleaning.RemoveCompletedResponsesAndAttachments(
                    context.DAL.FormsResponses,
                    context.DAL.FormsAttachments,
                    context.DAL.MyTasks,
                    context.DAL.MyTaskStatuses,
                    context.FileManager);
            }
            else if (context.SyncSettings.CleanUpRule == CleanupRules.ALWAYS)
            {
                await DataCleaning.RemoveResultsAndAttachmentsFromCompletedResponsesAndClosedTasks(context.AnswersService,
                    context.DAL.FormsResponses,
                    context.DAL.FormsAttachments,
                    context.DAL.MyTasks,
                    context.DAL.MyTaskStatuses,
                    context.FileManager,
                    context.CancellationTokenSource.Token);
            }
            else if (context.SyncSettings.CleanUpRule == CleanupRules.DELETE_AFTER_DAYS)
            {
                // This rule alone receives the whole SyncSettings record as well as the answers
                // service and repositories.
                await DataCleaning.RemoveResultsAttachmentsForOutdatedResponses(
                    context.AnswersService, 
                    context.DAL.FormsResponses,
                    context.SyncSettings,
                    context.DAL.MyTasks,
                    context.DAL.MyTaskStatuses,
                    context.DAL.FormsAttachments,
                    context.FileManager);
            }

            // Runs after the response cleanup, so it sees the responses and attachments that
            // remain afterwards.
            await DataCleaning.FileStorageCleanup(
                context,
                context.DAL.FormsResponses,
                context.DAL.FormsResources,
                context.DAL.Forms,
                context.DAL.SharedResources,
                context.DAL.FormsAttachments,
                context.FileManager,
                context.StorageManager,
                logger);

            await DataCleaning.CleanOldFormVersions(
                context.DAL.Forms,
                context.DAL.FormsResources,
                context.StorageManager);

            await DataCleaning.TasksFilterSetsCleanup(context.DAL.TaskDefinitions, context.DAL.MyTasksFilterSets);

            logger.Information("Finished");
            context.NotifySyncProgressChanged(logger, 66);
            context.EventBus.Publish(new SyncStageChanged(SyncStages.Settings));
            return context;
        }
        catch (OperationCanceledException)
        {
            context.CancelSync(SyncStagesInternal.DataCleaning);
            throw;
        }
        catch (Exception ex)
        {
            context.Logger.Fatal(ex, $"{context.SyncType} sync. An exception occured");
            context.FailSync(SyncStagesInternal.DataCleaning, ex);
            throw;
        }
    }, blockOptions);

    /// <summary>
    /// Starts shared resources first and waits for them late, so they load while task definitions,
    /// tasks and forms are processed. Task definitions are awaited before tasks, because
    /// LoadTasksSubstage reads the definitions that this substage has stored. The forced model list
    /// is built, and for a full sync every model and contact manager is fetched. Forms, data models
    /// and contact managers then run concurrently, and all four remaining blocks are drained before
    /// returning.
    /// </summary>
    public static Func<ISyncContext, Task<ISyncContext>> MainLoadStage(
        ILogger parrentLogger) => async (context) =>
    {
        ILogger logger = parrentLogger.ForContext("Stage", "Main load stage");
        logger.Information("Started");

        try
        {
            // Created without block options, so this block has no block-level cancellation token.
            // The substage still reads the context token.
            TransformBlock<ISyncContext, ISyncContext> loadSharedResourcessSubstage = new(LoadSharedResourcessSubstage(logger));
            TransformBlock<ISyncContext, TaskDefinitionsSyncContext> loadTaskDefinitionsSubstage = new(LoadTaskDefinitionsSubstage(logger), new()
            {
                CancellationToken = context.CancellationTokenSource.Token
            });

            _ = loadSharedResourcessSubstage.Post(context);
            loadSharedResourcessSubstage.Complete();

            _ = loadTaskDefinitionsSubstage.Post(context);
            loadTaskDefinitionsSubstage.Complete();

            // Receiving the output gives the forms, models and contact managers derived from the
            // definitions. Awaiting Completion afterwards rethrows a fault from that block.
            TaskDefinitionsSyncContext taskDefinitionsSyncContext = await loadTaskDefinitionsSubstage.ReceiveAsync(context.CancellationTokenSource.Token);
            await loadTaskDefinitionsSubstage.Completion;

            // Tasks load only after task definitions are saved, since task loading walks the
            // stored definitions.
            TransformBlock<ISyncContext, ISyncContext> loadTasksSubstage = new(LoadTasksSubstage(logger));
            _ = loadTasksSubstage.Post(context);
            loadTasksSubstage.Complete();

            _ = await loadTasksSubstage.ReceiveAsync(context.CancellationTokenSource.Token);
            await loadTasksSubstage.Completion;

            // Sends an empty client form list and keeps the server's Modified items as
            // context.Forms. IfFailThrow turns a failed result into an exception, which the
            // handler below records as a main sequence failure.
            context.Forms = (await context.ApiGW.GetFormsModifiedAsync(
                    logger,
                    new ClientFormsDTO(System.Array.Empty<ClientFormDTO>()),
                    context.CancellationTokenSource.Token).IfFailThrow())
                .Modified.Items;

            // Read before the forms substage runs, so these rows still hold the form versions from
            // the previous sync.
            Form[] existingForms = (await context.DAL.Forms.GetAllAsync()).ToArray();

            // Joins three lists: models of modified forms whose stored version differs, models of
            // task-bound forms not yet stored, and models of task-bound forms stored with another
            // version. Duplicates across the three lists are kept. Example: a changed form that
            // appears in both context.Forms and the task definition forms adds its models twice.
            context.ForcedSyncModels =
                [.. GetForcedSyncModels(context, existingForms),
                .. GetNewTDModels(taskDefinitionsSyncContext.Forms, existingForms),
                .. GetModelsFormModifiedTDBoundForms(taskDefinitionsSyncContext.Forms, existingForms)];

            // Both services get the contact managers derived from the task definitions.
            var dataModelsAPIService = new DataModelApiService(context.ApiGW, taskDefinitionsSyncContext.ContactManagers);
            var contactManagerApiService = new ContactManagerApiService(context.ApiGW, taskDefinitionsSyncContext.ContactManagers);

            var blockOptions = new ExecutionDataflowBlockOptions { CancellationToken = context.CancellationTokenSource.Token };

            if (context.SyncType == SyncType.Full)
            {
                // On a full sync the complete model and contact manager lists are fetched up
                // front, with an empty string as the filter argument, and stored as Some.
                context.AllDataModels = Some((await DataModels.GetModelsFromServer(logger, context, string.Empty, dataModelsAPIService, blockOptions)))!;
                context.AllContactManagers = Some((await DataModels.GetModelsFromServer(logger, context, string.Empty, contactManagerApiService, blockOptions)))!;
            }

            // The forms block takes the task definition context. The data model and contact
            // manager blocks run the same substage with different API services.
            TransformBlock<TaskDefinitionsSyncContext, ISyncContext> loadFormsSubstage = new(LoadFormsSubstage(logger));
            TransformBlock<ISyncContext, ISyncContext> loadDataModelsSubstage = new(LoadDataModelsSubstage(logger, dataModelsAPIService));
            TransformBlock<ISyncContext, ISyncContext> loadContactManagersSubstage = new(LoadDataModelsSubstage(logger, contactManagerApiService));

            _ = loadFormsSubstage.Post(taskDefinitionsSyncContext);
            _ = loadDataModelsSubstage.Post(context);
            _ = loadContactManagersSubstage.Post(context);

            loadFormsSubstage.Complete();
            loadDataModelsSubstage.Complete();
            loadContactManagersSubstage.Complete();

            // Shared resources are awaited only now, after the three later blocks were started, so
            // their work overlaps.
            _ = await loadSharedResourcessSubstage.ReceiveAsync(context.CancellationTokenSource.Token);
            await loadSharedResourcessSubstage.Completion;

            // The three outputs are taken first, and the completions are awaited after that, so a
            // fault in any of the blocks is thrown here.
            _ = await loadFormsSubstage.ReceiveAsync(context.CancellationTokenSource.Token);
            _ = await loadDataModelsSubstage.ReceiveAsync(context.CancellationTokenSource.Token);
            _ = await loadContactManagersSubstage.ReceiveAsync(context.CancellationTokenSource.Token);

            await loadFormsSubstage.Completion;
            await loadDataModelsSubstage.Completion;
            await loadContactManagersSubstage.Completion;

            logger.Information("Finished");
            return context;
        }
        catch (OperationCanceledException)
        {
            context.CancelSync(SyncStagesInternal.MainSequence);
            throw;
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, $"{context.SyncType} sync. An exception occured");
            context.FailSync(SyncStagesInternal.MainSequence, ex);
            throw;
        }
    };

    /// <summary>
    /// Takes the server's modified forms that match a stored form with a different version and
    /// collects their models, deduplicated by ModelId and ViewId. A missing form id becomes -1 and
    /// a missing view id becomes 0. Example: server form 4 version 3 against stored form 4 version
    /// 2 adds its models; the same version adds nothing.
    /// </summary>
    private static ModelDTO[] GetForcedSyncModels(ISyncContext context, Form[] existingForms) => context
        .Forms
        .Filter(form => existingForms.Any(e => form.Id.GetValueOrDefault(-1) == e.FormId && e.Version != form.Version))
        .Bind(form => form.Models)
        .DistinctBy(model => new { model.ModelId, model.ViewId })
        .Map(model => new ModelDTO(model.ModelId, model.ViewId.Match(val => val, () => 0L), 0, string.Empty, 0))
        .ToArray();

    /// <summary>
    /// Models of task-bound forms that have no stored form with the same id. No deduplication is
    /// done here, so a model shared by two new forms appears twice.
    /// </summary>
    private static ModelDTO[] GetNewTDModels(
        FormDTO[] tdBoundForms,
        Form[] existingForms) => tdBoundForms
            .Filter(form => !existingForms.Any(e => e.FormId == form.Id))
            .Map(form => form.Models
                .Map(model => new ModelDTO(model.ModelId, model.ViewId.Match(val => val, () => 0L), 0, string.Empty, 0)))
            .Bind(e => e)
            .ToArray();

    /// <summary>
    /// Models of task-bound forms whose stored copy has another version. Unlike
    /// GetForcedSyncModels, the models are not deduplicated.
    /// </summary>
    private static ModelDTO[] GetModelsFormModifiedTDBoundForms(FormDTO[] tdBoundForms, Form[] existingForms) => tdBoundForms
        .Filter(form => existingForms.Any(e => e.FormId == form.Id && e.Version != form.Version))
        .Map(form => form.Models
            .Map(model => new ModelDTO(model.ModelId, model.ViewId.Match(val => val, () => 0L), 0, string.Empty, 0)))
        .Bind(e => e)
        .ToArray();

    /// <summary>
    /// Fetches up to 10,000 task definitions in one call and deletes stored definitions the server
    /// no longer lists. It loads management rules when any exist, converts each definition and then
    /// fetches its permissions concurrently. After the definitions are saved, it derives the
    /// distinct forms, data models and contact managers that the forms, data model and contact
    /// manager substages use. Only cancellation and AggregateException are handled here; any other
    /// exception passes on to the main load stage's handler.
    /// </summary>
    public static Func<ISyncContext, Task<TaskDefinitionsSyncContext>> LoadTaskDefinitionsSubstage(
        ILogger parentLogger) => async (context) =>
        {
            ILogger logger = parentLogger.ForContext("SubStage", "Task definitions load");
            logger.Information("Started");

            try
            {
                context.EventBus.Publish(new SyncSubstageChanged(ResourceHandler.GetResource<string>("Tasks.SyncCallout.TaskDefinitionsStage")!));

                var cancellationToken = context.CancellationTokenSource.Token;

                // The result is marked non-null with `!`, and later lines read TaskDefinitions
                // from it directly.
                var tdsDTO =
                    (await context.TryToCallAsync(logger, context.ApiGW.GetTaskDefinitionsAsync(logger, 10_000, 0, true, cancellationToken)))!;

                var existingTDs =
                    await context.DAL.TaskDefinitions.GetAllAsync();

                // The deletes are awaited here. The "== false" comparison means nothing
                // is deleted when the server list is null.
                await existingTDs
                    .Filter(td =>
                    tdsDTO.TaskDefinitions?.Any(newTD => newTD.Id == td.TaskDefinitionId) == false)
                    .Map(async (td) => await context.DAL.TaskDefinitions.DeleteAsync(td))
                    .WhenAll();

                // Stays null when the server lists no definitions. The conversion below then
                // receives None instead of an array.
                TaskDefinitionMetaDTO[]? taskManagementInfo = null;

                if (tdsDTO.TaskDefinitions.Any())
                {
                    taskManagementInfo = (await context.ApiGW.GetTaskDefinitionsManagementRulesAsync(logger,
                        new TaskDefinitionIdsDTO(tdsDTO.TaskDefinitions?.Map(td => td.Id).ToArray(), false),
                        cancellationToken)).Items;
                }

                logger.Information($"Task definitions count: {tdsDTO.TaskDefinitions.Length}");

                logger.Information("Task definitions metadata cleared.");

                // Each definition is converted first, then its permissions are fetched
                // concurrently. If the permission call throws, the reset and the FormId update are
                // skipped, and the definition keeps the values from the conversion. The error is
                // logged and the definition is still returned and saved.
                var taskDefinitions = (await tdsDTO.TaskDefinitions.Map(@as => TransformTaskDefinitionDTOToEntities(context, @as, taskManagementInfo is not null ? taskManagementInfo : None))
                    .Map(async (tdSyncContext) =>
                    {
                        try
                        {
                            var permissions = await context.ApiGW.GetTaskDefinitionPermissons(logger, tdSyncContext.TaskDefinition.TaskDefinitionId, cancellationToken);

                            // Permissions are reset to defaults before any are applied. Only
                            // ResponsibleParty-scope permissions are then turned into update
                            // actions and run on the definition.
                            DTOTransformations.ResetTaskDefinitionPermissionsToDefault(tdSyncContext.TaskDefinition);
                            permissions.Items
                            .Filter(permission => permission.Scope == TaskDefinitionPermissionScope.ResponsibleParty)
                            .Map(permission => DTOTransformations.GetTDPermissionUpdateAction(permission))
                            .Iter(action => action.Invoke(tdSyncContext.TaskDefinition));

                            // Keeps the form id only if the form is available for voting or
                            // CreateTask is set, and uses 0 otherwise or when the form is null.
                            // CreateTask is read after the permission actions ran. Example:
                            // CreateTask true with form 12 gives 12; both flags false give 0. If
                            // no server DTO matches, the current FormId stays.
                            tdSyncContext.TaskDefinition.FormId = tdsDTO.TaskDefinitions
                            .Find(e => e.Id == tdSyncContext.TaskDefinition.TaskDefinitionId)
                            .Match(tdDTO => tdDTO.FormAvailableForVoting || tdSyncContext.TaskDefinition.CreateTask ? tdDTO.Form?.Id ?? 0 : 0,
                            () => tdSyncContext.TaskDefinition.FormId);
                        }
                        catch (ApiGWServerException e) when (e.ServerResponse.StatusCode == 404)
                        {
                            // A 404 from the permissions endpoint is logged as unsupported, and
                            // the definition keeps going with its converted permissions.
                            logger.Error("TD permissions endpoint is not supported by server");
                        }
                        catch (Exception ex)
                        {
                            logger.Error($"An exception occured during getting TD (Id: {tdSyncContext.TaskDefinition.TaskDefinitionId}) permissions: {ex.Message}");
                        }

                        return tdSyncContext;
                    }).WhenAll())
                .ToArray();

                // The saves are awaited before this method continues.
                await taskDefinitions.Map(SaveTaskDefinition(logger, context)).WhenAll();

                // Keeps forms only of definitions whose saved FormId is above 0 and whose DTO
                // carries a form, deduplicated by form id. Example: a definition whose FormId
                // became 0 is left out even when its DTO has a form.
                var forms = tdsDTO
                    .TaskDefinitions
                    .Filter(td =>
                    taskDefinitions
                    .Find(e => e.TaskDefinition.TaskDefinitionId == td.Id)
                    .Match(e => e.TaskDefinition.FormId > 0, () => false))
                    .Filter(e => e.Form is not null)
                    .Map(e => e.Form)
                    .DistinctBy(e => e.Id)
                    .ToArray();

                logger.Information($"Forms count: {forms.Length}");

                // Models of those forms are deduplicated by the "ModelId_ViewId" string, so the
                // same model in two views is kept twice.
                var dataModels = forms
                    .Bind(e => e.Models)
                    .DistinctBy(model => $"{model.ModelId}_{model.ViewId}")
                    .ToArray();

                logger.Information($"Data Models count: {dataModels.Length}");

                // When a definition has an assigned view, its contact manager model is copied with
                // that view id. Otherwise the contact manager is used as sent. Example: ModelId 9
                // with AssignedViewId 3 becomes model 9 view 3, and duplicates by "ModelId_ViewId"
                // are dropped.
                var contactManagers = tdsDTO
                .TaskDefinitions
                .Map(@_ =>
                    _.ResponsiblePartiesPermissions.AssignedViewId
                    .Match(viewId => new ModelDTO(
                        _.ContactManager.ModelId,
                        viewId,
                        _.ContactManager.Amount,
                        _.ContactManager.NameFormula,
                        _.ContactManager.Snapshot),
                        () => _.ContactManager)
                )
                .DistinctBy(model => $"{model.ModelId}_{model.ViewId}")
                .ToArray();

                logger.Information($"Contact Managers count: {contactManagers.Length}");

                context.NotifySyncProgressChanged(logger, 76);

                logger.Information("Finished");
                context.EventBus.Publish(new TDMetadataLoaded());

                return new TaskDefinitionsSyncContext
                {
                    SyncContext = context,
                    Forms = forms,
                    DataModels = dataModels,
                    ContactManagers = contactManagers,
                };
            }
            catch (OperationCanceledException)
            {
                context.CancelSync(SyncStagesInternal.TasksDefinitions);
                throw;
            }
            catch (AggregateException agrEx)
            {
                logger.Fatal(agrEx);
                context.FailSync(SyncStagesInternal.TasksDefinitions, agrEx);
                throw;
            }
        };

    /// <summary>
    /// Keeps the pinned task ids and the tasks with a nonzero view date, then deletes every stored
    /// task and task property value. It reloads the tasks of all definitions concurrently, restores
    /// pinning and the later view date, and inserts tasks and their property values. The semaphore
    /// makes the per-definition updates of the available item counts run one at a time.
    /// </summary>
    public static Func<ISyncContext, Task<ISyncContext>> LoadTasksSubstage(
        ILogger parentLogger) => async (context) =>
    {
        ILogger logger = parentLogger.ForContext("SubStage", "Load tasks");
        logger.Information("Started");

        // Allows one holder at a time, because each definition writes the shared settings record
        // through a read-modify-write.
        var semaphore = new SemaphoreSlim(1, 1);

        try
        {
            context.EventBus.Publish(new SyncSubstageChanged(ResourceHandler.GetResource<string>("Tasks.SyncCallout.TasksStage")!));

            var cancellationToken = context.CancellationTokenSource.Token;

            var linkOptions = new DataflowLinkOptions() { PropagateCompletion = true };
            var blockOptions = new ExecutionDataflowBlockOptions { CancellationToken = cancellationToken };
            var blockWithParallelOptions = GetBlockWithParallelOptions(cancellationToken);

            // Read before the delete below, so pinned flags and view dates can be carried over to
            // the reloaded tasks.
            IEnumerable<MyTask> tasksFromDb = (await context.TryToCallAsync(logger, context.DAL.MyTasks.GetAllAsync())!)!;
            logger.Information($"Tasks from DB count: {tasksFromDb.Count()}");

            var pinnedTaskIds = tasksFromDb.Filter(t => t.Pinned).Map(_ => _.TaskId);
            MyTask[] tasksWithNonZeroViewDate = tasksFromDb.Filter(_ => _.ViewDate > 0).ToArray();

            await context.DAL.MyTasks.DeleteAllAsync();

            logger.Information("Tasks successfully deleted from DB");

            var taskDefinitions = await context.DAL.TaskDefinitions.GetAllAsync();
            logger.Information($"Tasks definitions count: {taskDefinitions.Count()}");

            await context.DAL.MyTaskPropertyValues.DeleteAllAsync();

            // Slot -1 holds the running total across definitions. It is reset to 0 before the
            // definitions add their totals.
            await UpdateAvailableItemsCount(context.SettingsService, -1, 0);
            await taskDefinitions
                .Map(td => LoadAndSaveTasksForTD(td))
                .WhenAll(cancellationToken);

            logger.Information("Finished");
            context.NotifySyncProgressChanged(logger, 80);
            context.EventBus.Publish(new SyncSubstageChanged(ResourceHandler.GetResource<string>("Tasks.SyncCallout.FormsAndItsDependenciesStage")!));
            return context;

            // Fetches a definition's tasks page by page and records the server total. savedLimit
            // is the larger of the stored download limit and the feature maximum. When limiting is
            // on and the run is not a ReloadAll, only the first page of savedLimit is fetched.
            // Otherwise pages of 500 are fetched until a short page arrives. Example: a ReloadAll
            // with pages of 500, 500 and 120 ends at offset 1120.
            async Task<IEnumerable<TaskDTO>> GetAllTasksForTD(long tdId, ILogger log)
            {
                var result = new List<TaskDTO[]>();

                (int maxItemsToFetch, bool limitItemsToFetch) = context.FeatureService.GetItemDownloadLimitations();

                // Example: a stored limit of 200 and a feature maximum of 100 give 200.
                int savedLimit = int.Max(context.SettingsService.GetSettings().ItemsDownloadLimit, maxItemsToFetch);
                int actualLimit = context.TriggeredBy != SyncTriggeredBy.ReloadAll && limitItemsToFetch ? savedLimit : 500;
                int offset = 0;
                var dto = await GetAllTasks(tdId, actualLimit, offset, log);
                var portion = dto.Tasks ?? System.Array.Empty<TaskDTO>();

                try
                {
                    await semaphore.WaitAsync();
                    await UpdateAvailableItemsCount(context.SettingsService, tdId, dto.Total);
                    // Adds this definition's total to the -1 slot. Example: a slot at 300 and a
                    // total of 50 become 350. The semaphore keeps another definition from writing
                    // between the read and the write.
                    var currentTotal = GetAvailableItemsCount(context.SettingsService, -1);
                    await UpdateAvailableItemsCount(context.SettingsService, -1, currentTotal + dto.Total);
                }
                finally
                {
                    semaphore.Release();
                }

                while (portion.Length != 0)
                {
                    offset += portion.Length;

                    result.Add(portion);

                    // Parsed as "short page, or (not ReloadAll and limiting on)". A limited run
                    // therefore stops after the first page even when that page is full.
                    if (portion.Length < actualLimit || !(context.TriggeredBy == SyncTriggeredBy.ReloadAll) && limitItemsToFetch)
                    {
                        break;
                    }

                    // Later pages always request 500 items, whatever the first page's limit was.
                    portion = await GetTasks(tdId, 500, offset, log);
                }

                return result.Bind(e => e);
            }

            // Returns only the task array, with null replaced by an empty one. The first call uses
            // GetAllTasks instead, because that needs the Total.
            async Task<TaskDTO[]> GetTasks(long tdId, int limit, int offset, ILogger log) =>
                (await context.ApiGW.GetTasksAsync(log, tdId, false, limit, offset, cancellationToken)).Tasks ?? System.Array.Empty<TaskDTO>();

            async Task<TasksDTO> GetAllTasks(long tdId, int limit, int offset, ILogger log) =>
            await context.ApiGW.GetTasksAsync(log, tdId, false, limit, offset, cancellationToken);

            // Converts one definition's DTOs, restores pinning, and sets the view date to the
            // larger of the stored and server values. Tasks are inserted before the property
            // values. Each DTO's values are linked to the Id of the task with the same TaskId, as
            // it stands after the insert.
            async Task LoadAndSaveTasksForTD(TaskDefinition td)
            {
                ILogger tdLogger = logger.ForContext("TaskDefinitionId", td.TaskDefinitionId);

                var taskDTOs = await GetAllTasksForTD(td.TaskDefinitionId, tdLogger);
                MyTask[] tasks = taskDTOs.Map(e => DTOTransformations.DTOToTask(e)).ToArray();

                tasks.Iter(@_ =>
                {
                    _.Pinned = pinnedTaskIds.Any(pinnedId => _.TaskId == pinnedId);
                    // Example: a stored ViewDate of 1700 and a server value of 1650 keep 1700. A
                    // task with no stored match keeps the server value.
                    tasksWithNonZeroViewDate
                    .Find(taskFromDb => _.TaskId == taskFromDb.TaskId)
                    .IfSome(taskFromDb => _.ViewDate = taskFromDb.ViewDate > _.ViewDate ? taskFromDb.ViewDate : _.ViewDate);
                });

                _ = await context.TryToCallAsync(logger, context.DAL.MyTasks.InsertManyAsync(tasks));

                // DistinctBy runs before ToDictionary, so a repeated TaskId does not throw; the
                // first task with that id is used for the lookup.
                Dictionary<long, MyTask> tasksByTaskId = tasks
                    .DistinctBy(task => task.TaskId)
                    .ToDictionary(task => task.TaskId);

                tdLogger.Information("Tasks successfully inserted to DB");

                MyTaskPropertyValue[] tasksCustomPropertyValues = taskDTOs
                    .Map(e => DTOTransformations.DTOsToTaskPropertyValues(e, tasksByTaskId[e.Id].Id))
                    .Bind(e => e)
                    .ToArray();

                logger.Information($"Tasks custom property values count: {tasksCustomPropertyValues.Length}");

                _ = await context.DAL.MyTaskPropertyValues.InsertManyAsync(tasksCustomPropertyValues);

                tdLogger.Information($"{td.Title} => {tasksCustomPropertyValues.Length} Tasks custom property values successfully inserted to DB");
                context.EventBus.Publish(new TDTasksLoaded(td.TaskDefinitionId));
            }
        }
        catch (OperationCanceledException)
        {
            context.CancelSync(SyncStagesInternal.Tasks);
            throw;
        }
        catch (AggregateException agrEx)
        {
            logger.Fatal(agrEx);
            context.FailSync(SyncStagesInternal.Tasks, agrEx);
            throw;
        }
        catch (Exception e)
        {
            context.FailSync(SyncStagesInternal.Tasks, e);
            throw;
        }
    };

    /// <summary>
    /// Fetches form metadata, converts it to entities, saves new forms and removes unused ones. A
    /// broadcast block then sends the same list to two branches, one for form resources and one for
    /// responses and attachments. Both branches are awaited. Forms with no data models are then
    /// notified directly, and the download cache is cleared.
    /// </summary>
    public static Func<TaskDefinitionsSyncContext, Task<ISyncContext>> LoadFormsSubstage(
        ILogger parrentLogger) => async (context) =>
    {
        ILogger logger = parrentLogger.ForContext("SubStage", "Forms load");
        logger.Information("Started");

        try
        {
            var blockOptions = new ExecutionDataflowBlockOptions { CancellationToken = context.SyncContext.CancellationTokenSource.Token };
            var parallelBlockOptions = new ExecutionDataflowBlockOptions { CancellationToken = context.SyncContext.CancellationTokenSource.Token, MaxDegreeOfParallelism = DefaultMaxDegreeOfParallelism };
            var linkOptions = new DataflowLinkOptions { PropagateCompletion = true };

            TransformBlock<ISyncContext, FormsDTO> getFormsMetadataBlock =
                new(Forms.GetFormsMetadata(logger, context, parallelBlockOptions), parallelBlockOptions);

            TransformBlock<FormsDTO, IEnumerable<FormSyncContext>> transformDTOsToFormsEntities =
                new(Forms.TransformDTOsToFormsEntities(context.SyncContext, context, logger), parallelBlockOptions);

            // Created without block options, so this step has no cancellation token and runs with
            // default parallelism.
            TransformBlock<IEnumerable<FormSyncContext>, IEnumerable<FormSyncContext>> removeUnusedFormsMetadataBlock =
                new(Forms.SaveNewAndRemoveUnusedFormsMetadata(logger, context.SyncContext, "Forms load", blockOptions));

            // The clone function returns the same enumerable, so both branches receive the same
            // form contexts. One message is sent, so the broadcast block's keep-latest behaviour
            // loses nothing.
            BroadcastBlock<IEnumerable<FormSyncContext>> broadcastBlock = new(e => e, blockOptions);

            // Passed to the resource download step together with a cache keyed by string. Both are
            // shared by all form downloads in this substage, and the semaphore admits 20 holders
            // at once.
            var semaphone = new SemaphoreSlim(20);
            var resourcesCache = new ConcurrentDictionary<string, IDownloadResult>();
            TransformBlock<IEnumerable<FormSyncContext>, IEnumerable<FormSyncContext>> downloadAndSaveFormsResourcesBlock =
                new(Forms.DownloadAndSaveFormsResources(logger, context.SyncContext, semaphone, resourcesCache, parallelBlockOptions), parallelBlockOptions);

            TransformBlock<IEnumerable<FormSyncContext>, IEnumerable<FormSyncContext>> loadAndSaveFormsResponsesAndAttachmentsBlock =
                new(Forms.LoadAndSaveFormsResponsesAndAttachments(logger, context.SyncContext), parallelBlockOptions);

            BufferBlock<IEnumerable<FormSyncContext>> formsResourcesBufferBlock = new();
            BufferBlock<IEnumerable<FormSyncContext>> formsResponsesBufferBlock = new();

            getFormsMetadataBlock.LinkTo(transformDTOsToFormsEntities, linkOptions);
            transformDTOsToFormsEntities.LinkTo(removeUnusedFormsMetadataBlock, linkOptions);
            removeUnusedFormsMetadataBlock.LinkTo(broadcastBlock, linkOptions);

            broadcastBlock.LinkTo(downloadAndSaveFormsResourcesBlock, linkOptions);
            broadcastBlock.LinkTo(loadAndSaveFormsResponsesAndAttachmentsBlock, linkOptions);

            downloadAndSaveFormsResourcesBlock.LinkTo(formsResourcesBufferBlock, linkOptions);
            loadAndSaveFormsResponsesAndAttachmentsBlock.LinkTo(formsResponsesBufferBlock, linkOptions);

            _ = getFormsMetadataBlock.Post(context.SyncContext);
            getFormsMetadataBlock.Complete();

            // back pressure
            _ = await formsResourcesBufferBlock.OutputAvailableAsync();
            // Awaiting Completion after output arrives rethrows a branch fault. The outputs stay
            // in the buffers.
            await downloadAndSaveFormsResourcesBlock.Completion;

            _ = await formsResponsesBufferBlock.OutputAvailableAsync();
            await loadAndSaveFormsResponsesAndAttachmentsBlock.Completion;

            // Only the responses branch's buffer is read. TryReceiveAll returns false when it is
            // empty, and then no notifications are sent.
            if (formsResponsesBufferBlock.TryReceiveAll(out IList<IEnumerable<FormSyncContext>>? formSyncContexts))
            {
                foreach (var formSyncContext in formSyncContexts.Bind(e => e))
                {
                    // Forms with an empty DataModels set are notified here directly, after both
                    // branches have finished.
                    if (formSyncContext.DataModels.IsEmpty)
                    {
                        formSyncContext.NotifyFormDataModelsLoaded();
                    }
                }
            }

            resourcesCache.Clear();
            // Forces a collection after the shared download cache has been cleared.
            GC.Collect();

            logger.Information("Finished");
            return context.SyncContext;
        }
        catch (OperationCanceledException)
        {
            context.SyncContext.CancelSync(SyncStagesInternal.Forms);
            throw;
        }
        catch (AggregateException agrEx)
        {
            logger.Fatal(agrEx);
            context.SyncContext.FailSync(SyncStagesInternal.Forms, agrEx);
            throw;

        }
    };

    /// <summary>
    /// Serves both data models and contact managers; the API service passed in decides which one. A
    /// full sync first removes unused models. Metadata is fetched and converted, and the models are
    /// flattened one per message. Columns are fetched and metadata saved in parallel. Each model is
    /// then routed by its sync type to the full load, the incremental load or a no-op block. The
    /// three route predicates exclude each other and cover every case, so no model is left in the
    /// metadata buffer.
    /// </summary>
    public static Func<ISyncContext, Task<ISyncContext>> LoadDataModelsSubstage(
        ILogger parentLogger,
        IDataModelApiService apiService) => async (context) =>
    {
        ILogger logger = parentLogger.ForContext("SubStage", "Load data models");
        logger.Information("Started");

        try
        {
            CancellationToken cancellationToken = context.CancellationTokenSource.Token;
            var linkOptions = new DataflowLinkOptions { PropagateCompletion = true };
            var blockOptions = new ExecutionDataflowBlockOptions { CancellationToken = cancellationToken };
            var blockWithParallelOptions = GetBlockWithParallelOptions(cancellationToken);

            BufferBlock<DataModelSyncContext> modelsMetadataBufferBlock = new();
            // Handed to the conversion and value-loading steps, and awaited last as the substage's
            // completion point.
            BufferBlock<ISyncContext> resultBufferBlock = new();

            if (context.SyncType == SyncType.Full)
            {
                await DataModels.RemoveUnusedModels(context, logger);
            }

            TransformBlock<ISyncContext, ModifiedModelsDTO> getMetadataBlock =
                new(DataModels.GetMetadata(logger, "Load data models", apiService, blockOptions), blockOptions);

            TransformBlock<ModifiedModelsDTO, IEnumerable<DataModel>> transformDTOsToEntitiesBlock =
                new(DataModels.TransformDTOsToDataModelEntities(logger, context, "Load data models", resultBufferBlock), blockOptions);

            // Splits the converted list so each model moves through the column and value steps as
            // its own message.
            TransformManyBlock<IEnumerable<DataModel>, DataModel> transformToManyBlock =
                new(e => e);

            TransformBlock<DataModel, (DataModel, IEnumerable<DataModelColumn>)> getAndTransformColumnsMetadataBlock =
                new(DataModels.GetAndTransformColumnsMetadata(logger, context, "Load data models", apiService, blockWithParallelOptions), blockWithParallelOptions);

            TransformBlock<(DataModel, IEnumerable<DataModelColumn>), DataModelSyncContext> saveDataModelsMetadataBlock =
                new(DataModels.SaveModelMetadata(logger, context, "Load data models", apiService), blockWithParallelOptions);

            TransformBlock<DataModelSyncContext, ISyncContext> getAndSaveModelValuesBlock =
                new(DataModels.GetAndSaveModelValues(logger, context, "Load data models", apiService, resultBufferBlock, linkOptions, blockWithParallelOptions), blockWithParallelOptions);

            TransformBlock<DataModelSyncContext, ISyncContext> getAndSaveModelValuesIncrementallyBlock =
                new(DataModels.GetAndSaveModelValuesIncrementally(logger, context, "Load data models", apiService, resultBufferBlock, linkOptions, blockWithParallelOptions), blockWithParallelOptions);

            TransformBlock<DataModelSyncContext, ISyncContext> noNeedToSyncBlock =
                new(DataModels.NoNeedToSyncDataModel(logger, context, resultBufferBlock), blockWithParallelOptions);

            getMetadataBlock.LinkTo(transformDTOsToEntitiesBlock, linkOptions);
            transformDTOsToEntitiesBlock.LinkTo(transformToManyBlock, linkOptions);
            transformToManyBlock.LinkTo(getAndTransformColumnsMetadataBlock, linkOptions);
            getAndTransformColumnsMetadataBlock.LinkTo(saveDataModelsMetadataBlock, linkOptions);
            saveDataModelsMetadataBlock.LinkTo(modelsMetadataBufferBlock, linkOptions);

            // Full models always reload all their values, whatever IsSyncNeeded says.
            modelsMetadataBufferBlock.LinkTo(getAndSaveModelValuesBlock, linkOptions, dataModelSyncContext => dataModelSyncContext.ModelSyncType == DataModelSyncType.Full);
            modelsMetadataBufferBlock.LinkTo(getAndSaveModelValuesIncrementallyBlock, linkOptions, dataModelSyncContext => dataModelSyncContext.ModelSyncType != DataModelSyncType.Full && dataModelSyncContext.IsSyncNeeded);
            modelsMetadataBufferBlock.LinkTo(noNeedToSyncBlock, linkOptions, dataModelSyncContext => dataModelSyncContext.ModelSyncType != DataModelSyncType.Full && !dataModelSyncContext.IsSyncNeeded);

            _ = getMetadataBlock.Post(context);
            getMetadataBlock.Complete();

            // Drains the blocks in order, discarding their outputs. Each loop ends only once its
            // block reports no further output. The no-sync block is not in this list.
            await WaitAllForCompletion([getAndSaveModelValuesBlock, getAndSaveModelValuesIncrementallyBlock, resultBufferBlock], cancellationToken);

            // Awaited after draining so that a fault in the result buffer is thrown here.
            await resultBufferBlock.Completion;

            logger.Information($"Finished");
            // Adds 5 to the progress. Main load runs this substage twice, once for data models and
            // once for contact managers.
            context.IncrementSyncProgress(5);
            return context;
        }
        catch (OperationCanceledException)
        {
            context.CancelSync(SyncStagesInternal.DataModels);
            throw;
        }
        catch (AggregateException agrEx)
        {
            logger.Fatal(agrEx);
            context.FailSync(SyncStagesInternal.DataModels, agrEx);
            throw;
        }
        catch (Exception ex)
        {
            logger.Fatal(ex.Message);
            context.FailSync(SyncStagesInternal.DataModels, ex);
            throw;
        }
    };

    /// <summary>
    /// Checks the shared resource version against the stored Sync record. An unchanged version on a
    /// non-full sync goes straight to the finish block. Otherwise the metadata is converted to
    /// entities, and an empty result goes to the finish block while the rest are downloaded and
    /// saved in parallel. The finish block yields the context once, and the context is then flagged
    /// as having shared resources loaded.
    /// </summary>
    public static Func<ISyncContext, Task<ISyncContext>> LoadSharedResourcessSubstage(
        ILogger parentLogger) => async (context) =>
    {
        ILogger logger = parentLogger.ForContext("SubStage", "Load shared resources");
        logger.Information("Started");

        try
        {
            CancellationToken cancellationToken = context.CancellationTokenSource.Token;

            var linkOptions = new DataflowLinkOptions { PropagateCompletion = true };
            var blockOptions = new ExecutionDataflowBlockOptions { CancellationToken = cancellationToken };
            var blockWithParallelOptions = GetBlockWithParallelOptions(cancellationToken);

            // The one output point of every branch. Whichever branch posts to it first also
            // completes it, so later posts are declined.
            TransformBlock<ISyncContext, ISyncContext> finishBlock = new(SharedResources.Finish(), blockOptions);

            // 1. Get metadata
            TransformBlock<ISyncContext, ResourcesDTO> getMetadataBlock =
                new(SharedResources.GetMetadata(logger, blockOptions), blockOptions);

            // 2. Short circuit when no sync needed
            TransformBlock<ResourcesDTO, ISyncContext> noNeedToSyncBlock = CreateNoNeedToSyncBlock(logger, context, blockOptions, finishBlock);

            // 3. Transform metadata DTO to entities
            TransformBlock<ResourcesDTO, IEnumerable<SharedResource>> transformResourcesDTOToEntitiesBlock =
                new(SharedResources.TransformResourcesDTOToEntities(
                    logger,
                    context.SyncType,
                    context.DAL.SharedResources,
                    context.FileManager,
                    () => context.CurrentSync.SharedResourcesVersion,
                    () => context.NewSharedResourcesSyncVersion!,
                    syncType => context.SyncType = syncType,
                    status => context.CancelSync(status),
                    (status, ex) => context.FailSync(status, ex)), blockOptions);

            // 4. Flattening entities to many
            TransformManyBlock<IEnumerable<SharedResource>, SharedResource> needToDownloadBlock
                = new(entities => entities);

            // 5. Short circuit when no resource download needed
            TransformBlock<IEnumerable<SharedResource>, ISyncContext> noNeedToDownloadBlock = CreateNoNeedToDownloadBlock(logger, context, blockOptions, finishBlock);

            // 6. Make actual http request to download them
            TransformBlock<SharedResource, (SharedResource, byte[], string)> downloadFilesBlock =
                new(SharedResources.DownloadFiles(
                    logger,
                    context.ApiGW,
                    context.ApiGW.ServerUrl,
                    context.AuthToken,
                    (s) => context.CancelSync(s),
                    (s, ex) => context.FailSync(s, ex),
                    blockWithParallelOptions), blockOptions);

            // 7. Save files data to storage
            TransformBlock<(SharedResource, byte[], string), SharedResource> saveFiledataToStorageBlock =
                new(SharedResources.SaveFileDataToStorage(
                    logger,
                    context.DAL.SharedResources,
                    context.FileManager,
                    (s) => context.CancelSync(s),
                    (s, ex) => context.FailSync(s, ex),
                    blockWithParallelOptions), blockWithParallelOptions);

            // 8. Finish
            BufferBlock<SharedResource> buffer = new(blockOptions);

            //               ----- noNeedToSyncBlock -> finishBlock
            // getMetadataBlock
            //               ----> transformResourcesDTOToEntitiesBlock ----- noNeedToDownloadBlock -> finishBlock
            //                                                       |
            //                                                       |----> needToDownloadBlock -> downloadFilesBlock -> saveFiledataToStorageBlock

            getMetadataBlock.LinkTo(
                    transformResourcesDTOToEntitiesBlock,
                    linkOptions,
                    metadata => metadata.Version != context.CurrentSync.SharedResourcesVersion || context.SyncType == SyncType.Full);

            // The two predicates exclude each other, so the metadata message follows exactly one
            // branch. A full sync always converts, even when the version is unchanged.
            getMetadataBlock.LinkTo(
                    noNeedToSyncBlock,
                    linkOptions,
                    metadata => metadata.Version == context.CurrentSync.SharedResourcesVersion && context.SyncType != SyncType.Full);

            // With completion propagated from both links, the download and save blocks also
            // complete on a short-circuit path.
            transformResourcesDTOToEntitiesBlock.LinkTo(
                noNeedToDownloadBlock,
                linkOptions,
                entities => !entities.Any());

            transformResourcesDTOToEntitiesBlock.LinkTo(
                needToDownloadBlock,
                linkOptions,
                entities => entities.Any());

            needToDownloadBlock.LinkTo(downloadFilesBlock, linkOptions);
            downloadFilesBlock.LinkTo(saveFiledataToStorageBlock, linkOptions);
            // Linked without completion propagation. The buffer only takes the saved resources, so
            // the save block's output is emptied and its Completion can finish.
            saveFiledataToStorageBlock.LinkTo(buffer);

            // ContinueWith runs whether the save block completed, faulted or was cancelled. On a
            // short-circuit path the finish block is already complete, so this post is declined.
            var saveCompleted =
                saveFiledataToStorageBlock.Completion.ContinueWith(t =>
                {
                    _ = finishBlock.Post(context);
                    finishBlock.Complete();
                });

            _ = getMetadataBlock.Post(context);
            getMetadataBlock.Complete();
            // Does not rethrow a save fault, because the continuation itself finishes without
            // error.
            await saveCompleted;

            // Receives the one context from whichever branch posted first.
            ISyncContext result = await finishBlock.ReceiveAsync(context.CancellationTokenSource.Token);

            logger.Information("Finished");

            context.SharedResourcesLoaded = true;
            context.IncrementSyncProgress(5);
            context.EventBus.Publish(new SharedResourcesLoaded());

            return result;
        }
        catch (OperationCanceledException)
        {
            context.CancelSync(SyncStagesInternal.SharedResources);
            throw;
        }
        catch (AggregateException agrEx)
        {
            logger.Fatal(agrEx);
            context.FailSync(SyncStagesInternal.SharedResources, agrEx);
            throw;
        }
        catch (Exception ex)
        {
            logger.Fatal(ex.Message);
            context.FailSync(SyncStagesInternal.SharedResources, ex);
            throw;
        }
    };

    /// <summary>
    /// Handles a conversion that returned no entities. It posts the context to the finish block and
    /// completes it. The returned context stays in this block's output, since nothing links from
    /// it.
    /// </summary>
    private static TransformBlock<IEnumerable<SharedResource>, ISyncContext> CreateNoNeedToDownloadBlock(
        ILogger logger,
        ISyncContext context,
        ExecutionDataflowBlockOptions blockOptions,
        TransformBlock<ISyncContext, ISyncContext> finishBlock) => new((entities) =>
    {
        logger.Information("All of shared resources is already existing on device. No download needed.");
        finishBlock.Post(context);
        finishBlock.Complete();
        return context;
    }, blockOptions);

    /// <summary>
    /// Handles an unchanged version on a non-full sync. It posts and completes the finish block the
    /// same way, and its own output is also left unlinked.
    /// </summary>
    private static TransformBlock<ResourcesDTO, ISyncContext> CreateNoNeedToSyncBlock(
        ILogger logger,
        ISyncContext context,
        ExecutionDataflowBlockOptions blockOptions,
        TransformBlock<ISyncContext, ISyncContext> finishBlock) => new((_) =>
    {
        logger.Information("Version of shared resources is already up to date. No sync needed.");
        finishBlock.Post(context);
        finishBlock.Complete();
        return context;
    }, blockOptions);

    /// <summary>
    /// Builds fresh options with the given token and a parallelism of
    /// DefaultMaxDegreeOfParallelism.
    /// </summary>
    private static ExecutionDataflowBlockOptions GetBlockWithParallelOptions(CancellationToken cancellationToken)
         => new()
         {
             CancellationToken = cancellationToken,
             MaxDegreeOfParallelism = DefaultMaxDegreeOfParallelism
         };

    /// <summary>
    /// A new sync record starts as Started and needs a full sync. LastSynced is stored as
    /// local-time ticks.
    /// </summary>
    private static async Task<Sync> CreateNewSync(ILogger logger, ISyncContext context)
    {
        // The empty SharedResourcesVersion differs from any non-empty server version, so the first
        // shared resource check takes the conversion branch.
        var newSync = new Sync
        {
            SharedResourcesVersion = string.Empty,
            SyncVersion = context.NewSyncVersion,
            State = SyncState.Started,
            FullSyncNeeded = true,
            LastSynced = DateTime.Now.Ticks,
        };

        _ = await context.TryToCallAsync(logger, context.DAL.Syncs.InsertAsync(newSync));

        return newSync;
    }

    /// <summary>
    /// FullSyncNeeded can only go from true to false, and only on Succeeded. Example: true with
    /// Failed stays true, true with Succeeded becomes false, and false stays false.
    /// </summary>
    private static void UpdateSyncState(Sync currentSync, SyncState syncState)
    {
        currentSync.State = syncState;
        currentSync.FullSyncNeeded = currentSync.FullSyncNeeded && syncState != SyncState.Succeeded;
    }

    /// <summary>
    /// Deletes every sync row before inserting, so the table ends up holding just this record.
    /// </summary>
    private static async Task SaveCurrentSync(Sync currentSync, IDataLayer dal)
    {
        await dal.Syncs.DeleteAllAsync();
        _ = await dal.Syncs.InsertAsync(currentSync);
    }

    /// <summary>
    /// Returns the first stored sync row, or None when the table is empty. In that case the upload
    /// stage creates a new record.
    /// </summary>
    private static async Task<Option<Sync>> GetSync(ILogger logger, ISyncContext context)
    {
        var syncs = (await context.TryToCallAsync(logger, context.DAL.Syncs.GetAllAsync()))!;
        return syncs.HeadOrNone();
    }

    private static async Task<Option<SyncSettings>> GetSyncSettings(ILogger logger, ISyncContext context)
    {
        var syncSettings = (await context.TryToCallAsync(logger, context.DAL.SyncSettings.GetAllAsync()))!;
        return syncSettings.HeadOrNone();
    }

    /// <summary>
    /// Receives and discards outputs until OutputAvailableAsync returns false, which happens once
    /// the block has completed. The token cancels the waits.
    /// </summary>
    private static async Task WaitForCompletion(ISourceBlock<ISyncContext> block, CancellationToken cancellationToken)
    {
        while (await block.OutputAvailableAsync(cancellationToken))
        {
            _ = await block.ReceiveAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Waits on the blocks one after another. Outputs of later blocks pile up until the earlier
    /// blocks have completed.
    /// </summary>
    private static async Task WaitAllForCompletion(IEnumerable<ISourceBlock<ISyncContext>> blocks, CancellationToken cancellationToken)
    {
        foreach (ISourceBlock<ISyncContext> block in blocks)
        {
            await WaitForCompletion(block, cancellationToken);
        }
    }

    /// <summary>
    /// Deletes this definition's rows from four tables: definitions, custom properties, filter
    /// columns and task statuses.
    /// </summary>
    private static async Task CleanAllTaskDefinitionsMetadata(ILogger logger, ISyncContext context, TaskDefinitionSyncContext taskDefinitionSyncContext)
    {
        _ = await context.TryToCallAsync(logger, context.DAL.TaskDefinitions.DeleteManyAsync(e => e.TaskDefinitionId == taskDefinitionSyncContext.TaskDefinition.TaskDefinitionId));

        _ = await context.TryToCallAsync(logger, context.DAL.TaskDefinitionCustomProperties.DeleteManyAsync(e => e.TaskDefinitionId == taskDefinitionSyncContext.TaskDefinition.TaskDefinitionId));

        _ = await context.TryToCallAsync(logger, context.DAL.TaskDefinitionFilterColumns.DeleteManyAsync(e => e.TaskDefinitionId == taskDefinitionSyncContext.TaskDefinition.TaskDefinitionId));

        _ = await context.TryToCallAsync(logger, context.DAL.MyTaskStatuses.DeleteManyAsync(e => e.TaskDefinitionId == taskDefinitionSyncContext.TaskDefinition.TaskDefinitionId));
    }

    /// <summary>
    /// Subscribes the definition to data model load events that match its contact manager model and
    /// either view id. It then replaces the stored metadata with the new values.
    /// </summary>
    private static Func<TaskDefinitionSyncContext, Task> SaveTaskDefinition(ILogger logger, ISyncContext context) => async (_) =>
    {
        context.EventBus.Subscribe<DataModelLoadCompleted>(_.UpdateContactManager, @event =>
            @event.ModelId == _.TaskDefinition.ContactManagerModelId && (@event.ViewId == _.TaskDefinition.ContactManagerViewId || @event.ViewId == _.TaskDefinition.AssignedViewId), lifetime: DTO.SubscriptionLifetime.Scoped, scope: context);

        // Old rows are deleted before the inserts, so a definition that is synced again is
        // replaced, not duplicated.
        await CleanAllTaskDefinitionsMetadata(logger, context, _);

        await context.TryToCallAsync(logger, context.DAL.TaskDefinitions.InsertAsync(_.TaskDefinition));
        await context.TryToCallAsync(logger, context.DAL.TaskDefinitionCustomProperties.InsertManyAsync(_.CustomProperties));
        await context.TryToCallAsync(logger, context.DAL.TaskDefinitionFilterColumns.InsertManyAsync(_.FilterColumns));
        await context.TryToCallAsync(logger, context.DAL.MyTaskStatuses.InsertManyAsync(_.TaskStatuses));
    };

    /// <summary>
    /// Picks the management entry whose id matches the DTO, or None when there are no entries or no
    /// match. Null collections in the DTO become empty arrays. Only custom properties with a mapped
    /// form item are kept.
    /// </summary>
    private static TaskDefinitionSyncContext TransformTaskDefinitionDTOToEntities(
        ISyncContext syncContext,
        TaskDefinitionDTO dto,
        Option<TaskDefinitionMetaDTO[]> taskDefinitionMetaDTOs) => new(syncContext,
            DTOTransformations.DTOToTaskDefinition(dto, taskDefinitionMetaDTOs.Match(dtos => dtos.Find(meta => meta.TaskDefinitionId == dto.Id), () => None)),
            dto.CustomProperties == null ? []
            : DTOTransformations.DTOToTaskDefinitionCustomProperties(
                dto.Id,
                dto.CustomProperties.Filter(p => p.MappedFormItem != null).ToArray()
            ),
            dto.AppliedContactFilterColumns == null ? []
            : DTOTransformations.DTOToTaskDefinitionFilterColumns(
                dto.Id,
                dto.AppliedContactFilterColumns
            ),
            dto.Statuses == null ? [] :
            DTOTransformations.DTOToTaskStatuses(
                dto.Id,
                dto.Statuses));
}
