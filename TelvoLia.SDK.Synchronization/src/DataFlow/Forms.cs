/*
 * Runs the forms stage of a sync as a chain of async functions and TPL Dataflow pipelines. Form
 * metadata is fetched from the API gateway and turned into FormSyncContext objects wired to the
 * event bus. These are reconciled with the stored forms, their resource files are downloaded and
 * stored, and then each form's responses are paged in, their answers refreshed or cleared under
 * the cleanup rules, and their attachments queued for download. Shared state lives on ISyncContext
 * (DAL, event bus, file managers, settings, cancellation source) and on each FormSyncContext, and
 * progress is signalled through events such as FormResourcesLoaded, FormDataModelsLoaded and
 * FormLoadCompleted. The public functions' types let them chain in order: metadata, transform,
 * save, resources, responses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.ApiGW;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.SharedResources;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Synchronization;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.Synchronization.DataFlow;

/// <summary>
/// Stateless apart from the static semaphore and serializer settings, so every call works only on
/// the contexts passed in.
/// </summary>
public static class Forms
{
    /// <summary>
    /// Single-slot gate around the available-items count update in GetResponsesFromApi; being
    /// static, it serialises that update across every caller in the process, not just within one
    /// sync.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Makes answers stored by ApplyCleanupRulesToResults use camelCase property names in their
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerSettings _serializerSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    /// <summary>
    /// Returns a function that turns every FormDTO of a batch into a FormSyncContext, all
    /// concurrently. A form counts as task-definition bound when tdSyncContext.Forms holds a form
    /// with the same Id. Each context is given its file storage and event subscriptions, and its
    /// already loaded data models are handed on before it is returned.
    /// </summary>
    public static Func<FormsDTO, Task<IEnumerable<FormSyncContext>>> TransformDTOsToFormsEntities(
        ISyncContext context,
        TaskDefinitionsSyncContext tdSyncContext,
        ILogger parrentLogger)
    {
        return async dtos =>
        {
            // Select with an async lambda only builds the tasks; they all start and run together
            // when awaited by WhenAll below, which keeps the order of dtos.Items.
            var formDtos = dtos.Items.Select(async (FormDTO formDto) =>
            {
                var formSyncContext = GetFormSyncContext(context, parrentLogger, formDto, tdSyncContext.Forms.Any(form => form.Id!.Value == formDto.Id!.Value));

                // Only an incremental sync marks a version not stored yet as a new version of an
                // existing form, which lets data models be copied from storage. It is known before
                // the models handed on below are written.
                formSyncContext.IsANewVersionOfExisting = context.SyncType == SyncType.Incremental
                                                          && !(await context.DAL.Forms.GetManyAsync((Form e) => e.FormId == formSyncContext.Id && e.Version == formSyncContext.Version)).Any();

                // AddStorage yields an Option; FileManager is set only when a storage comes back.
                // Later stages call FileManager with the null-forgiving operator and so depend on
                // this step.
                var findFileManager = context
                    .StorageManager
                    .AddStorage(GetFormSignature(formDto.Id!.Value, formDto.Version!))
                    .IfSome(manager => formSyncContext.FileManager = manager);

                // Every subscription is registered with SubscriptionLifetime.Scoped against this
                // sync context, tying the handlers to the running sync rather than to the form.
                context.EventBus.Subscribe<DataModelSyncContext>(formSyncContext.OnDataModelLoaded, SubscriptionLifetime.Scoped, context);
                context.EventBus.Subscribe<SyncStageChanged>(formSyncContext.OnSyncStateChanged,
                                                             SubscriptionLifetime.Scoped,
                                                             context);

                // When shared resources are not yet loaded the form waits for the event; otherwise
                // the handler is called directly further down, because the event has already been
                // raised.
                if (!context.SharedResourcesLoaded) {
                    context.EventBus.Subscribe<SharedResourcesLoaded>(formSyncContext.OnSharedResourcesLoaded, SubscriptionLifetime.Scoped, context);
                }

                // Finishes a form once FormLoadCompletedInternal arrives for its exact Id and
                // Version (see the filter below). It marks the form complete, stamps LastSynced,
                // clears NewVersionAvailable and saves it. It then deletes every other stored
                // version of the same FormId together with its resources and storages, and only
                // then publishes the public FormLoadCompleted.
                context.EventBus.Subscribe<FormLoadCompletedInternal>(async @event =>
                                                                         {
                                                                             formSyncContext.Form.Status = FormStatus.Complete;
                                                                             formSyncContext.Form.LastSynced = context.CurrentSync.LastSynced;
                                                                             formSyncContext.Form.NewVersionAvailable = false;
                                                                             await context.DAL.Forms.UpdateAsync(formSyncContext.Form);

                                                                             // Matches on FormId with a different Version, so for
                                                                             // form 42 finishing version "3", rows "42/1" and
                                                                             // "42/2" are removed here.
                                                                             var oldFormVersions = await context.DAL.Forms.GetManyAsync((Form e) => e.FormId == formSyncContext.Id && e.Version != formSyncContext.Version);
                                                                             await RemoveUnusedFormsMetadata(formSyncContext.Logger, context, oldFormVersions, removeFiles: true);

                                                                             context.EventBus.Publish(new FormLoadCompleted(formSyncContext.Id, formSyncContext.Version));
                                                                         },
                                                                         @event => @event.FormId == formSyncContext.Id && @event.Version == formSyncContext.Version,
                                                                         SubscriptionLifetime.Scoped,
                                                                         context);

                // Called only after the FormLoadCompletedInternal handler is registered, so any
                // event it may lead to for this form is not missed.
                if (context.SharedResourcesLoaded) {
                    formSyncContext.OnSharedResourcesLoaded(new SharedResourcesLoaded());
                }

                // Models already loaded in this sync and used by the form are stored under the key
                // Id_Version, e.g. "42_3". Copying from storage is allowed only when the form is a
                // new version of an existing one and the model itself permits it.
                await formSyncContext.LoadedModels
                                     .Map(async loadedDM =>
                                     {
                                         await DataModels.UpdateDataModel(context, parrentLogger,
                                                                          $"{formSyncContext.Id}_{formSyncContext.Version}",
                                                                          loadedDM,
                                                                          formSyncContext.IsANewVersionOfExisting && loadedDM.MayBeCopiedFromStorage,
                                                                          false);
                                     })
                                     .WhenAll();

                return formSyncContext;
            });

            // Materialised into a list so the returned sequence does not rerun the per-form work
            // when enumerated again.
            return (await formDtos.WhenAll()).ToList();
        };
    }

    /// <summary>
    /// Builds one form's context. The logger carries Id and Version properties, and resources whose
    /// path contains "loadFromRemote=true" are left out, so they are never downloaded. A resource's
    /// FormId falls back to -1 when the DTO has no Id. DataModels uses each model as both key and
    /// value, so the concurrent dictionary serves as a set of models still to load; LoadedModels
    /// holds the ones this sync already has.
    /// </summary>
    private static FormSyncContext GetFormSyncContext(
        ISyncContext context,
        ILogger parrentLogger,
        FormDTO formDto,
        bool taskDefinitionBound)
    {
        return new FormSyncContext
        {
            SyncContext = context,
            Logger = parrentLogger
                     .ForContext("Id", formDto.Id, destructureObjects: false)
                     .ForContext("Version", formDto.Version, destructureObjects: false),
            Form = DTOTransformations.DTOToForm(formDto, taskDefinitionBound),
            Resources = formDto.Resources
                               .Filter(resourceDto => !resourceDto.Path.Contains("loadFromRemote=true"))
                               .Map(resourceDto => DTOTransformations.DTOToFormResource(resourceDto,
                                                                                        formDto.Id.Match(id => id, () => -1),
                                                                                        formDto.Version))
                               .ToArray(),
            DataModels = new ConcurrentDictionary<FormDataModel, FormDataModel>(GetFormDataModels(context, formDto)),
            LoadedModels = GetLoadedFormDataModels(context, formDto)
        };
    }

    /// <summary>
    /// Picks the form's models that are not in context.LoadedDataModels. A model with no ViewId
    /// matches a loaded model whose ViewId is 0, so {ModelId 7, no view} is dropped when {7, 0} is
    /// loaded. Distinct relies on FormDataModel equality, and each model becomes a key/value pair
    /// of itself.
    /// </summary>
    private static IEnumerable<KeyValuePair<FormDataModel, FormDataModel>> GetFormDataModels(ISyncContext context, FormDTO formDto)
    {
        return formDto.Models
                      .Filter(model =>
                                  !context.LoadedDataModels.Any(loaded => loaded.Model.ModelId == model.ModelId && model.ViewId.Match(viewId => viewId == loaded.Model.ViewId, () => loaded.Model.ViewId == 0)))
                      .Map((DataModelMetaDTO model) => new FormDataModel(model.ModelId, model.ViewId.Match(viewId => Some(viewId), () => None)))
                      .Distinct()
                      .Map(model => new KeyValuePair<FormDataModel, FormDataModel>(model, model));
    }

    /// <summary>
    /// The counterpart of GetFormDataModels, using the same ModelId/ViewId matching: it keeps the
    /// loaded models that the form references, so the two calls split the form's models into
    /// pending and already loaded.
    /// </summary>
    private static IEnumerable<IDataModelSyncContext> GetLoadedFormDataModels(ISyncContext context, FormDTO formDto)
    {
        return context.LoadedDataModels
                      .Filter(loadedDM => formDto.Models.Any(model => loadedDM.Model.ModelId == model.ModelId && model.ViewId.Match(viewId => viewId == loadedDM.Model.ViewId, () => loadedDM.Model.ViewId == 0)))
                      .Distinct();
    }

    /// <summary>
    /// Key for a form version's file storage, resource files and data-model storage; FormId 42 with
    /// version "3" gives "42_3". TransformDTOsToFormsEntities builds the same text inline for data
    /// models.
    /// </summary>
    private static String GetFormSignature(long formId, String formVersion)
    {
        return $"{formId}_{formVersion}";
    }

    /// <summary>
    /// Returns a function that collects the form DTOs to sync. Forms already on the sync context
    /// come first, followed by every form referenced by task definitions, each fetched with its own
    /// gateway call and all awaited together. Cancellation marks the Forms stage cancelled, while
    /// gateway and other errors are logged and fail it; in every case the exception is rethrown.
    /// </summary>
    public static Func<ISyncContext, Task<FormsDTO>> GetFormsMetadata(ILogger logger, TaskDefinitionsSyncContext context, ExecutionDataflowBlockOptions blockOptions)
    {
        return async syncContext =>
        {
            try
            {
                logger.Information("Retrieving forms metadata started");

                var forms1 = syncContext.Forms;
                // Forms referenced by task definitions are fetched one by one and appended to
                // those already in the sync context; a form in both lists is kept once.
                var forms2 = await context.Forms.Map(_ => syncContext.ApiGW!.GetFormAsync(logger, _.Id!.Value, blockOptions.CancellationToken)).WhenAll(blockOptions.CancellationToken);

                // DistinctBy keeps the first item per Id, so when a form is in both lists the copy
                // already on the sync context wins over the fetched one.
                var forms = forms1.Concat(forms2).DistinctBy(e => e.Id);

                // Logs only the forms fetched for task definitions, not the combined total.
                logger.Information($"Task forms count: {forms2.Length}");
                logger.Information("Retrieving forms metadata finished");

                return new FormsDTO(forms.ToArray());
            }
            catch (OperationCanceledException)
            {
                context.SyncContext.CancelSync(SyncStagesInternal.Forms);
                throw;
            }
            catch (ApiGWServerException exc)
            {
                logger.Error(exc, "An ApiGW exception occured");
                context.SyncContext.FailSync(SyncStagesInternal.Forms, exc);
                throw;
            }
            catch (Exception exc)
            {
                logger.Error(exc, "An exception occured");
                context.SyncContext.FailSync(SyncStagesInternal.Forms, exc);
                throw;
            }
        };
    }

    /// <summary>
    /// Returns a function that reconciles the stored forms with the incoming batch. Stored forms
    /// whose FormId is absent from the batch are deleted with their resources and storages; then
    /// each incoming form is inserted or updated, and FormsMetadataLoaded is published. The batch
    /// is returned as it came in, with each Form.Id now set from the store.
    /// </summary>
    public static Func<IEnumerable<FormSyncContext>, Task<IEnumerable<FormSyncContext>>> SaveNewAndRemoveUnusedFormsMetadata(
        ILogger logger,
        ISyncContext context,
        string stageName,
        ExecutionDataflowBlockOptions blockOptions)
    {
        return async metadata =>
        {
            IEnumerable<Form> formsFromDb = await context.DAL.Forms.GetAllAsync();

            // Matching is by FormId alone, so older versions of a form that is still present
            // survive here; they are flagged as outdated during the save and deleted when the new
            // version completes. For example, with rows for forms 1 and 2 stored and only form 1
            // incoming, form 2 is removed.
            var metadataToRemove = formsFromDb.Where(_ => !metadata.Any(formMetadata => formMetadata.Form.FormId == _.FormId)).ToArray();

            await RemoveUnusedFormsMetadata(logger, context, metadataToRemove, removeFiles: true);

            logger.Information($"Forms metadata removed count: {metadataToRemove.Length}");

            //After metadata are removed we have to retrieve forms from the DB again
            formsFromDb = await context.DAL.Forms.GetAllAsync();

            // Every form is saved concurrently, all against the same re-read snapshot of stored
            // forms.
            await metadata.Select(SaveNewFormsMetadata(context, stageName, formsFromDb)).WhenAll(blockOptions.CancellationToken);

            context.EventBus.Publish(new FormsMetadataLoaded());

            return metadata;
        };
    }

    /// <summary>
    /// Returns the saver for one form, which looks up the stored row with the same FormId and
    /// Version. When it exists, any other rows for that pair are deleted and its Id is reused. When
    /// it does not, the form is inserted and receives a new Id. In both cases the other stored
    /// versions of the form are flagged NewVersionAvailable afterwards.
    /// </summary>
    private static Func<FormSyncContext, Task> SaveNewFormsMetadata(ISyncContext context, string stageName, IEnumerable<Form> formsFromDb)
    {
        return async formSyncContext =>
        {
            await formsFromDb.Find(e => e.Version == formSyncContext.Version && e.FormId == formSyncContext.Id)
                             .Match(async formFromDb =>
                                    {
                                        var duplicateFormsFromDb = formsFromDb.Where(e => e.Version == formSyncContext.Version && e.FormId == formSyncContext.Id && e.Id != formFromDb.Id);
                                        await context.DAL.Forms.DeleteManyAsync(duplicateFormsFromDb);

                                        formSyncContext.Form.Id = formFromDb.Id;

                                        // The stored row is rewritten only when it is still
                                        // incomplete or the sync is New. A complete form in any
                                        // other sync is marked complete in memory, and its
                                        // resources-loaded and data-models-loaded events are
                                        // published at once.
                                        if (formFromDb.Status == FormStatus.Incomplete || formSyncContext.SyncContext.SyncType == SyncType.New) {
                                            await context.DAL.Forms.UpdateAsync(formSyncContext.Form);
                                        } else {
                                            formSyncContext.Form.Status = FormStatus.Complete;
                                            context.EventBus.Publish(new FormResourcesLoaded(formSyncContext.Id, formSyncContext.Version));
                                            context.EventBus.Publish(new FormDataModelsLoaded(formSyncContext.Id, formSyncContext.Version));
                                            formSyncContext.Logger.Information($"[{stageName}] No need to update form {formSyncContext.Id} metadata");
                                        }

                                        await MarkOldFormVersionsAsOutdated(context, formsFromDb, formSyncContext);
                                    },
                                    async () =>
                                    {
                                        formSyncContext.Form.Id = await context.DAL.Forms.InsertAsync(formSyncContext.Form);

                                        await MarkOldFormVersionsAsOutdated(context, formsFromDb, formSyncContext);
                                    });
        };
    }

    /// <summary>
    /// Flags every stored version of the form other than the current one and returns true when at
    /// least one was flagged, false when there were none.
    /// </summary>
    private static async Task<bool> MarkOldFormVersionsAsOutdated(ISyncContext context, IEnumerable<Form> formsFromDb, FormSyncContext formSyncContext)
    {
        return (await formsFromDb
                     .Filter(form => form.FormId == formSyncContext.Id && form.Version != formSyncContext.Version)
                     .Map(async form =>
                          {
                              await MarkFormAsOutdated(context, form);
                              return true;
                          })
                     .WhenAll())
              .Any();
    }

    /// <summary>
    /// Sets the flag on the given row and writes it back with a single update.
    /// </summary>
    private static async Task MarkFormAsOutdated(ISyncContext context, Form form)
    {
        form.NewVersionAvailable = true;
        await context.DAL.Forms.UpdateAsync(form);
    }

    /// <summary>
    /// Returns a function that runs a three-block Dataflow pipeline: choose each form's resources
    /// to download, download them, then save them. Each form yields one batch that flows through
    /// all three blocks. The blocks use the sync's own cancellation token and
    /// Core.DefaultMaxDegreeOfParallelism. Cancellation is rethrown, but any other error is logged
    /// as fatal, fails the Forms stage and returns the input without throwing.
    /// </summary>
    public static Func<IEnumerable<FormSyncContext>, Task<IEnumerable<FormSyncContext>>> DownloadAndSaveFormsResources(
        ILogger logger,
        ISyncContext context,
        SemaphoreSlim semaphore,
        ConcurrentDictionary<string, IDownloadResult> cache,
        ExecutionDataflowBlockOptions blockOptions)
    {
        return async formsSyncContexts =>
        {
            try {
                // The blocks are cancelled by the sync's token source, while the WhenAll calls
                // inside the download and save blocks use the token from blockOptions.
                var parallelBlockOptions = new ExecutionDataflowBlockOptions
                {
                    CancellationToken = context.CancellationTokenSource.Token,
                    MaxDegreeOfParallelism = Core.DefaultMaxDegreeOfParallelism
                };

                // PropagateCompletion lets one Complete call on the first block finish the whole
                // chain in order.
                var linkOptions = new DataflowLinkOptions
                {
                    PropagateCompletion = true
                };

                var getFormResourcesNeededToBeDownloadedBlock = CreateBlockToGetFormResourcesNeededToBeDownloaded(context, parallelBlockOptions);
                var downloadFormResourcesBlock = CreateBlockToDownloadFormResources(logger,
                                                                                    context,
                                                                                    semaphore,
                                                                                    cache,
                                                                                    parallelBlockOptions,
                                                                                    blockOptions.CancellationToken);

                var saveFormResourceBlock = CreateBlockToSaveFormResource(context, blockOptions, parallelBlockOptions);

                getFormResourcesNeededToBeDownloadedBlock.LinkTo(downloadFormResourcesBlock, linkOptions);
                downloadFormResourcesBlock.LinkTo(saveFormResourceBlock, linkOptions);

                foreach (var formSyncContext in formsSyncContexts) {
                    getFormResourcesNeededToBeDownloadedBlock.Post(formSyncContext);
                }

                // Completing only after every form is posted ensures no batch is rejected;
                // awaiting the last block then covers all three stages.
                getFormResourcesNeededToBeDownloadedBlock.Complete();

                await saveFormResourceBlock.Completion;

                return formsSyncContexts;
            }
            catch (OperationCanceledException) {
                context.CancelSync(SyncStagesInternal.Forms);
                throw;
            }
            catch (Exception exc) {
                logger.Fatal(exc, "An error occured when downloading form's resources");
                context.FailSync(SyncStagesInternal.Forms, exc);
                return formsSyncContexts;
            }
        };
    }

    /// <summary>
    /// Builds the save block. Each batch is grouped by its FormSyncContext, and each form's
    /// resources are saved concurrently. The form is then marked resources-loaded, its event is
    /// published and its status checked, and when no data models are pending the data-models-loaded
    /// notice is sent as well. An empty batch names no form and does nothing here.
    /// </summary>
    private static ActionBlock<IEnumerable<FormResourceSyncContext>> CreateBlockToSaveFormResource(ISyncContext context,
                                                                                                   ExecutionDataflowBlockOptions blockOptions,
                                                                                                   ExecutionDataflowBlockOptions parallelBlockOptions)
    {
        return new ActionBlock<IEnumerable<FormResourceSyncContext>>(
            async resourcesContexts =>
            {
                // Distinct and the == test below group resources by FormSyncContext equality, so
                // each form is finished exactly once per batch.
                var formContexts = resourcesContexts.Select(e => e.FormSyncContext).Distinct();

                await formContexts
                     .Select(async formContext =>
                             {
                                 await resourcesContexts
                                      .Where(e => e.FormSyncContext == formContext)
                                      .Select(SaveFormResource(formContext.Logger, context, formContext))
                                      .WhenAll(blockOptions.CancellationToken);

                                 formContext.ResourcesLoaded = true;
                                 context.EventBus.Publish(new FormResourcesLoaded(formContext.Id, formContext.Version));
                                 formContext.CheckAndNotifyFormStatus();

                                 if (formContext.DataModels.IsEmpty) {
                                     formContext.NotifyFormDataModelsLoaded();
                                 }
                             })
                     .WhenAll(blockOptions.CancellationToken);
            },
            parallelBlockOptions);
    }

    /// <summary>
    /// Saves one downloaded resource. The bytes are written through the form's file manager under
    /// the form signature and the resource's LocalPath. The database row matched on FormId,
    /// FormVersion and Path is then updated with the stored Id, or inserted when no row matches.
    /// </summary>
    private static Func<FormResourceSyncContext, Task> SaveFormResource(ILogger logger, ISyncContext context, FormSyncContext formContext)
    {
        return async resourceContext =>
        {
            var resource = resourceContext.FormResource;

            // FileManager is expected to have been set when the form's storage was added in
            // TransformDTOsToFormsEntities.
            await context.TryToCallAsync(logger,
                                         formContext.FileManager!
                                                    .AddOrUpdateFile(GetFormSignature(resource.FormId, resource.FormVersion),
                                                                     resource.LocalPath,
                                                                     resourceContext.Data,
                                                                     string.Empty,
                                                                     context.CancellationTokenSource.Token));

            var resourceFromDb = (await context.DAL.FormsResources
                                               .GetManyAsync(e => e.FormId == resource.FormId && e.FormVersion == resource.FormVersion && e.Path == resource.Path))
                .FirstOrDefault();

            if (resourceFromDb != null) {
                resource.Id = resourceFromDb.Id;
                await context.TryToCallAsync(logger, context.DAL.FormsResources.UpdateAsync(resource));
            } else {
                await context.TryToCallAsync(logger, context.DAL.FormsResources.InsertAsync(resource));
            }
        };
    }

    /// <summary>
    /// Builds the download block. Every resource of a batch is fetched concurrently, but each fetch
    /// first takes a slot of the semaphore passed in by the caller. The block's cache, keyed by
    /// URL, lets the same URL be fetched once and then reused across forms. Cancellation is
    /// rethrown, while other errors are logged as fatal and fail the stage, and the batch is still
    /// passed on to the save block.
    /// </summary>
    private static TransformBlock<IEnumerable<FormResourceSyncContext>, IEnumerable<FormResourceSyncContext>> CreateBlockToDownloadFormResources(
        ILogger logger,
        ISyncContext context,
        SemaphoreSlim semaphore,
        ConcurrentDictionary<string, IDownloadResult> cache,
        ExecutionDataflowBlockOptions parallelBlockOptions,
        CancellationToken cancellationToken)
    {
        return new TransformBlock<IEnumerable<FormResourceSyncContext>, IEnumerable<FormResourceSyncContext>>(async resourcesContexts =>
        {
            try {
                await resourcesContexts.ToList().Select(async _ =>
                {
                    // The slot is taken before the try so the finally releases only a slot this
                    // call actually holds.
                    await semaphore.WaitAsync();

                    try {
                        var resource = _.FormResource;
                        // Paths under the gateway's server URL are used as they are, with auth.
                        // Other paths starting with http are treated as external: no token is sent
                        // and the legacy auth method is off. Any other path is relative, so a path
                        // such as /res/a.png is appended to ServerUrl.
                        var (url, isExternalResource) = _.FormResource.Path switch
                        {
                            string path when path.StartsWith(context.ApiGW.ServerUrl) && path.IsOnServer(context.ApiGW.ServerUrl) => (path, false),
                            string path when path.StartsWith("http") => (path, true),
                            _ => (String.Concat(context.ApiGW.ServerUrl, _.FormResource.Path), false)
                        };

                        // A cache hit reuses the stored data and MIME type without a network call;
                        // a miss downloads the resource and records the result under its URL for
                        // later batches.
                        var (data, mimeType) = await cache.GetValue(url).Match(
                            cached => Task.FromResult((cached.Data, cached.MimeType)),
                            async () =>
                            {
                                var downloadResult = await context.TryToCallAsync(_.FormSyncContext.Logger,
                                                                                  context.ApiGW.GetAsync(
                                                                                      _.FormSyncContext.Logger,
                                                                                      url,
                                                                                      isExternalResource ? string.Empty : context.AuthToken,
                                                                                      cancellationToken,
                                                                                      timeout: 1200000,
                                                                                      legacyAuthMethod: !isExternalResource));

                                cache[url] = downloadResult;

                                return (downloadResult.Data, downloadResult.MimeType);
                            });

                        // Data goes onto the resource context for the save block, and the MIME
                        // type onto the FormResource entity so that it is stored with the row.
                        _.Data = data;
                        resource.MimeType = mimeType;
                    }
                    finally {
                        semaphore.Release();
                    }
                }).WhenAll(cancellationToken);

                return resourcesContexts;
            }
            catch (OperationCanceledException) {
                context.CancelSync(SyncStagesInternal.Forms);
                throw;
            }
            catch (Exception exc) {
                logger.Fatal(exc, "An error occured when downloading form's resources");
                context.FailSync(SyncStagesInternal.Forms, exc);
                return resourcesContexts;
            }
        }, parallelBlockOptions);
    }

    /// <summary>
    /// Builds the first block, which picks the resources one form must download. A resource is
    /// skipped only when the sync is not New, its file already exists in the form's storage and a
    /// stored row has the same LocalPath; in every other case it is downloaded. For example, in an
    /// incremental sync a resource present on disk but missing from the table is downloaded again.
    /// </summary>
    private static TransformBlock<FormSyncContext, IEnumerable<FormResourceSyncContext>> CreateBlockToGetFormResourcesNeededToBeDownloaded(
        ISyncContext context,
        ExecutionDataflowBlockOptions parallelBlockOptions)
    {
        return new TransformBlock<FormSyncContext, IEnumerable<FormResourceSyncContext>>(async formContext =>
        {
            var formSignature = GetFormSignature(formContext.Form.FormId, formContext.Form.Version);
            var resourcesFromDb = await context.DAL.FormsResources.GetManyAsync(e => e.FormId == formContext.Form.FormId && e.FormVersion == formContext.Form.Version);

            var formResourcesToUpdate = formContext.Resources
                 .Where(e => !(context.SyncType != SyncType.New && formContext.FileManager!.FileExists(formSignature, e.LocalPath)) ||
                             !resourcesFromDb.Any(res => res.LocalPath == e.LocalPath))
                                                   .Map(e => new FormResourceSyncContext
                                                       {
                                                           FormSyncContext = formContext,
                                                           FormResource = e
                                                       })
                                                   .ToArray();

            formContext.Logger.Information($"Count of Form id: {formContext.Form.FormId} resources to download: {formResourcesToUpdate.Length}");

            // An empty batch names no form in the save stage, so a form with nothing to download
            // has its resources counted as loaded here.
            if (formResourcesToUpdate.Length == 0) {
                formContext.ResourcesLoaded = true;
                context.EventBus.Publish(new FormResourcesLoaded(formContext.Id, formContext.Version));
                formContext.CheckAndNotifyFormStatus();

                if (formContext.DataModels.IsEmpty) {
                    formContext.NotifyFormDataModelsLoaded();
                }
            }

            return formResourcesToUpdate;
        }, parallelBlockOptions);
    }

    /// <summary>
    /// Returns a function that fetches and stores responses, answers and attachments for each form,
    /// one form at a time (MaxDegreeOfParallelism = 1). Unlike the resources stage, any error other
    /// than cancellation is logged as fatal, fails the Forms stage and is rethrown.
    /// </summary>
    public static Func<IEnumerable<FormSyncContext>, Task<IEnumerable<FormSyncContext>>> LoadAndSaveFormsResponsesAndAttachments(
        ILogger logger,
        ISyncContext context)
    {
        return async formsSyncContexts =>
        {
            try {
                string authToken = context.AuthToken;
                CancellationToken cancellationToken = context.CancellationTokenSource.Token;

                var linkOptions = new DataflowLinkOptions
                {
                    PropagateCompletion = true
                };

                var parallelBlockOptions = new ExecutionDataflowBlockOptions
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = 1
                };

                var getAndSaveFormResponsesBlock = CreatBlockToGetAndSaveFormResponses(context, parallelBlockOptions, context.CancellationTokenSource);
                var formContextsBufferBlock = new BufferBlock<FormSyncContext>();

                // A TransformBlock does not complete while its output sits unconsumed, so linking
                // it to a buffer lets the awaited Completion below finish.
                getAndSaveFormResponsesBlock.LinkTo(formContextsBufferBlock, linkOptions);

                foreach (var formSyncContext in formsSyncContexts) {
                    getAndSaveFormResponsesBlock.Post(formSyncContext);
                }

                getAndSaveFormResponsesBlock.Complete();
                await getAndSaveFormResponsesBlock.Completion;
            }
            catch (OperationCanceledException) {
                context.CancelSync(SyncStagesInternal.Forms);
                throw;
            }
            catch (Exception exc) {
                logger.Fatal(exc, $"{context.SyncType} sync. An exception occured");
                context.FailSync(SyncStagesInternal.Forms, exc);
                throw;
            }

            return formsSyncContexts;
        };
    }

    /// <summary>
    /// Builds the block that handles one form's responses. Stored responses are indexed by
    /// OfflineId, and the server's responses are paged in. The ones that are new or changed have
    /// their answers refreshed or cleared, and are then inserted or updated. Finally attachments
    /// are handled for processed responses that have answers. A cancellation anywhere is swallowed
    /// and the form is still passed on.
    /// </summary>
    private static TransformBlock<FormSyncContext, FormSyncContext> CreatBlockToGetAndSaveFormResponses(
        ISyncContext context,
        ExecutionDataflowBlockOptions blockOptions,
        CancellationTokenSource cancellationTokenSource)
    {
        return new TransformBlock<FormSyncContext, FormSyncContext>(async formContext =>
        {
            try {
                // DistinctBy keeps one stored row per OfflineId, so building the dictionary cannot
                // fail on duplicate keys.
                var existingResponses = (await context.DAL.FormsResponses.GetAllAsync(cancellationTokenSource.Token))
                                       .DistinctBy(e => e.OfflineId)
                                       .ToDictionary(e => e.OfflineId, e => e);

                var responses = await GetResponsesFromApi(formContext.Logger, context, formContext, cancellationTokenSource.Token);

                // The TTL in ticks, to compare with the tick counts below: 1 day is
                // 864,000,000,000 ticks, so a 7-day setting gives 6,048,000,000,000.
                var responsesTTL = TimeSpan.FromDays(context.SyncSettings.UploadedFilesTtlInDays).Ticks;
                long now = DateTime.Now.Ticks;

                formContext.Logger.Information($"Count of Responses: {responses.Count}");

                // A response is processed when it is not stored, when the sync is New, or when the
                // server's UpdateDate is later than the stored one. For example, stored 100 and
                // server 120 is processed, while stored 100 and server 100 is skipped in an
                // incremental sync. Processed responses keep their local Id and Pinned flag so
                // that the update below hits the same row.
                var responsesToProcess = responses.Filter(response => existingResponses.GetValue(response.OfflineId)
                                                                                       .Match(responseFromDb => context.SyncType == SyncType.New ||
                                                                                                                responseFromDb.UpdateDate < response.UpdateDate,
                                                                                              () => true))
                                                  .Map(response => existingResponses
                                                                  .GetValue(response.OfflineId)
                                                                  .Match(responseFromDb =>
                                                                         {
                                                                             response.Id = responseFromDb.Id;
                                                                             response.Pinned = responseFromDb.Pinned;
                                                                             return response;
                                                                         },
                                                                         () => response)).ToArray();

                var responsesToSave = await responsesToProcess
                                           .Select(async response =>
                                            {
                                                LanguageExt.Option<FormResponse> localResponse = existingResponses.GetValue(response.OfflineId);

                                                // In incremental syncs, a response whose stored copy
                                                // is at least as recent is returned as it is,
                                                // without touching its answers.
                                                if (IsEqualResponseWithoutUpdateDate(context.SyncType, response, localResponse)) {
                                                    return response;
                                                }

                                                try {
                                                    // A response bound to a task checks whether that
                                                    // task's current status is closed before deciding on
                                                    // its answers. Here cleanCompleted is false, so its
                                                    // answers can only be refreshed, never cleared.
                                                    var boundTask = await GetBoundTask(context, response.OfflineId);

                                                    await boundTask.Match(async boundTask =>
                                                    {
                                                        var hasClosedBoundTask = (await context.DAL
                                                               .MyTaskStatuses
                                                               .GetManyAsync(status => boundTask.TaskDefinitionId == status.TaskDefinitionId &&
                                                                                       status.StatusId == boundTask.StatusId))
                                                           .First()
                                                           .Closed;

                                                        if (ShouldUpdateResults(response,
                                                                                context.SyncSettings.CleanUpRule,
                                                                                boundTask,
                                                                                hasClosedBoundTask)) {
                                                            await ApplyCleanupRulesToResults(context,
                                                                                             response,
                                                                                             formContext.Logger,
                                                                                             responsesTTL,
                                                                                             now,
                                                                                             boundTask.Updated,
                                                                                             hasClosedBoundTask,
                                                                                             cleanCompleted: false);
                                                        }
                                                    },
                                                    async () =>
                                                    {
                                                        // With no bound task, completed responses are
                                                        // skipped entirely when HideCompleted is on.
                                                        // Otherwise answers are refreshed unless the
                                                        // response is completed and at least 30 days old;
                                                        // this path may also clear answers.
                                                        if (context.SyncSettings.HideCompleted && response.Status == ResponseStatus.COMPLETED) {
                                                            return;
                                                        }

                                                        if (!IsResponseOlderThan30Days(response) || response.Status != ResponseStatus.COMPLETED) {
                                                            await ApplyCleanupRulesToResults(context,
                                                                                             response,
                                                                                             formContext.Logger,
                                                                                             responsesTTL,
                                                                                             now,
                                                                                             taskUpdateDate: null,
                                                                                             haveBoundClosedTask: false,
                                                                                             cleanCompleted: true);
                                                        }
                                                    });
                                                }
                                                catch (OperationCanceledException) {
                                                    //ignore
                                                }

                                                return response;
                                            })
                                           .WhenAll(blockOptions.CancellationToken);

                // Rows that already exist are updated using the Id copied earlier, and all others
                // are inserted.
                var responsesToInsert = responsesToSave.Filter(response => !existingResponses.ContainsKey(response.OfflineId));
                var responsesToUpdate = responsesToSave.Filter(response => existingResponses.ContainsKey(response.OfflineId));

                await context.DAL.FormsResponses.InsertManyAsync(responsesToInsert, cancellationTokenSource.Token);
                await context.DAL.FormsResponses.UpdateManyAsync(responsesToUpdate, cancellationTokenSource.Token);

                context.EventBus.Publish(new FormResponsesLoaded(formContext.Id, formContext.Version));

                var existingAttachments = (await context.DAL.FormsAttachments.GetAllAsync()).ToArray();

                // The response ids with non-empty answers form a lookup set, so attachments are
                // fetched only for responses whose answers were kept.
                var responsesWithNonEmptyResults = (await context.AnswersService.GetResponseIdsWithNonEmptyAnswers()).Distinct().ToDictionary(e => e, e => e);

                // Allows up to 100 responses of this form to fetch attachments at once.
                var semaphore = new SemaphoreSlim(100);

                await responsesToProcess.Filter(response => responsesWithNonEmptyResults.ContainsKey(response.OfflineId))
                           .Select(async response =>
                           {
                               await DownloadAndSaveFormResponseAttachments(formContext.Logger,
                                                                            context,
                                                                            response,
                                                                            existingAttachments,
                                                                            semaphore,
                                                                            cancellationTokenSource);
                           })
                           .WhenAll(blockOptions.CancellationToken);

                formContext.Logger.Information($"Form's {formContext.Id} responses successfully saved to DB");
            }
            catch (OperationCanceledException) {
                //ignore
            }

            return formContext;
        }, blockOptions);
    }

    /// <summary>
    /// True only in incremental syncs when the stored copy's UpdateDate is equal to or later than
    /// the server's; when nothing is stored it is false.
    /// </summary>
    private static bool IsEqualResponseWithoutUpdateDate(SyncType syncType, FormResponse response, Option<FormResponse> localResponse)
    {
        return syncType == SyncType.Incremental &&
               localResponse.Match(local => local.UpdateDate >= response.UpdateDate, () => false);
    }

    /// <summary>
    /// Reads UpdateDate as a binary DateTime and compares whole days, so 29 days and 23 hours gives
    /// Days = 29 and false, while 30 days gives true.
    /// </summary>
    private static bool IsResponseOlderThan30Days(FormResponse response)
    {
        return (DateTime.Now - DateTime.FromBinary(response.UpdateDate)).Days >= 30;
    }

    /// <summary>
    /// Under ALWAYS, answers are refreshed when the bound task is pinned or its status is not
    /// closed. Under any other rule they are refreshed unless the response is 30 or more days old
    /// and the task is closed, with pinned tasks always refreshed. For example, under NEVER, an
    /// unpinned closed task on a 40-day-old response gives false.
    /// </summary>
    private static bool ShouldUpdateResults(FormResponse response,
                                            CleanupRules cleanupRule,
                                            MyTask boundTask,
                                            bool hasClosedBoundTask)
    {
        return cleanupRule switch
        {
            CleanupRules.ALWAYS => boundTask.Pinned || !hasClosedBoundTask,
            _ => boundTask.Pinned || !(IsResponseOlderThan30Days(response) && hasClosedBoundTask)
        };
    }

    /// <summary>
    /// Takes the first task bound to the response's OfflineId, or None when there is none.
    /// </summary>
    private static async Task<Option<MyTask>> GetBoundTask(ISyncContext context, string offlineId)
    {
        return (await context.DAL.MyTasks.GetManyAsync(task => task.ResponseOfflineId == offlineId)).HeadOrNone();
    }

    /// <summary>
    /// A blank or whitespace-only Url is passed as None rather than as an empty string.
    /// </summary>
    private static async Task<ResultsDTO> GetResults(ISyncContext context, ILogger logger, FormResponse response)
    {
        var resultsUrl = String.IsNullOrWhiteSpace(response.Url) ? None : Some(response.Url);

        return await context.ApiGW.GetFormResponseResultsAsync(logger, response.OnlineId, resultsUrl, context.CancellationTokenSource.Token);
    }

    /// <summary>
    /// Either clears or refreshes a response's stored answers. An unpinned, uploaded, completed
    /// response under the ALWAYS rule has its answers emptied and its storage key removed, but only
    /// when cleanCompleted is set. Otherwise, when ResponseNeedsToUpdateResults agrees, fresh
    /// results are fetched and stored as camelCase JSON. The inverse of cleanCompleted is passed on
    /// as updateForCompleted.
    /// </summary>
    private static async Task ApplyCleanupRulesToResults(ISyncContext context,
                                                         FormResponse? response,
                                                         ILogger logger,
                                                         long responsesTTL,
                                                         long now,
                                                         long? taskUpdateDate,
                                                         bool haveBoundClosedTask,
                                                         bool cleanCompleted = true)
    {
        if (response == null) {
            return;
        }

        if (response.Pinned == false &&
            response.Uploaded &&
            context.SyncSettings.CleanUpRule == CleanupRules.ALWAYS &&
            response.Status == ResponseStatus.COMPLETED &&
            cleanCompleted) {
            await context.AnswersService.SetResponseAnswers(response.OfflineId, String.Empty);
            context.FileManager.RemoveStorageKey(response.OfflineId);
        } else if (ResponseNeedsToUpdateResults(context, responsesTTL, now, taskUpdateDate, response, haveBoundClosedTask, !cleanCompleted)) {
            await context.AnswersService.SetResponseAnswers(response.OfflineId,
                                                            JsonConvert.SerializeObject((await GetResults(context, logger, response)).Items,
                                                                                        _serializerSettings));
        }
    }

    /// <summary>
    /// Decides whether answers should be fetched again. Pinned responses always qualify while
    /// completed ones are visible. NEVER always refreshes, and ALWAYS refreshes when forced or when
    /// the response is not completed. DELETE_AFTER_DAYS with a closed bound task refreshes only
    /// while that task is within the TTL; with a null task date the lifted comparison is false.
    /// Without such a task it refreshes unless the response is completed and past the TTL, or when
    /// forced. Any other rule throws.
    /// </summary>
    private static bool ResponseNeedsToUpdateResults(ISyncContext context,
                                                     long responsesTTL,
                                                     long now,
                                                     long? taskUpdateDate,
                                                     FormResponse response,
                                                     bool haveClosedBoundTask,
                                                     bool updateForCompleted)
    {
        if (response.Pinned && !context.SyncSettings.HideCompleted) {
            return true;
        }

        var cleanupRule = context.SyncSettings.CleanUpRule;
        var isCompleted = response.Status == ResponseStatus.COMPLETED;
        // With a 7-day TTL, a completed response last updated 10 days ago is expired; without a
        // closed task or forcing it is then not refreshed.
        var isExpiredCompleted = cleanupRule == CleanupRules.DELETE_AFTER_DAYS &&
                                 now - response.UpdateDate >= responsesTTL &&
                                 isCompleted;

        return cleanupRule switch
        {
            CleanupRules.NEVER => true,

            CleanupRules.DELETE_AFTER_DAYS
                => haveClosedBoundTask
                    ? now - taskUpdateDate < responsesTTL
                    : !isExpiredCompleted || updateForCompleted,

            CleanupRules.ALWAYS => updateForCompleted || !isCompleted,
            _ => throw new NotImplementedException("Unknown CleanupRule")
        };
    }

    /// <summary>
    /// Pages in a form's responses, records the server's total, removes stored uploaded responses
    /// the server no longer returns, and converts the rest to entities deduplicated by OfflineId.
    /// </summary>
    private static async Task<List<FormResponse>> GetResponsesFromApi(ILogger logger,
                                                                      ISyncContext context,
                                                                      FormSyncContext formContext,
                                                                      CancellationToken cancellationToken)
    {
        var accumulator = new List<ResponseDTO[]>();
        int offset = 0;
        (int maxItemsToFetch, bool limitItemsToFetch) = context.FeatureService.GetItemDownloadLimitations();
        // The stored setting is raised to the feature maximum when it is lower: a setting of 200
        // with a maximum of 300 gives 300.
        int savedLimit = int.Max(context.SettingsService.GetSettings().ItemsDownloadLimit, maxItemsToFetch);
        // Outside a ReloadAll sync, when the feature limits downloads, only one page is fetched,
        // of the saved limit; the saved limit is never lower than the feature maximum.
        // ReloadAll syncs, or syncs with no limit, page through everything 500 at a time.
        int actualLimit = context.TriggeredBy != SyncTriggeredBy.ReloadAll && limitItemsToFetch
            ? savedLimit
            : 500;

        // The first page uses the chosen limit; later pages always request 500.
        ResponsesDTO dto = await context.ApiGW!.GetFormResponsesAsync(logger, formContext.Form.FormId, actualLimit, 0, cancellationToken);
        var portion = dto.Items;

        try
        {
            // The count update goes through the static single-slot semaphore, so concurrent
            // callers apply it one at a time.
            await _semaphore.WaitAsync();
            await Core.UpdateAvailableItemsCount(context.SettingsService, formContext.Id, dto.Total.GetValueOrDefault());
        }
        finally
        {
            _semaphore.Release();
        }

        // An empty page ends the loop. With 1,150 responses and no limit, the pages are 500, 500
        // and 150, followed by an empty page at offset 1,150.
        while (portion.Length != 0)
        {
            offset += portion.Length;
            accumulator.Add(portion);

            // In limited mode only the first page is kept.
            if (context.TriggeredBy != SyncTriggeredBy.ReloadAll && limitItemsToFetch)
            {
                break;
            }

            portion = (await context.ApiGW!.GetFormResponsesAsync(logger, formContext.Form.FormId, 500, offset, cancellationToken)).Items;
        }

        // Flattens the pages into one array in the order they were fetched.
        var responseDtos = accumulator
                          .Aggregate(new List<ResponseDTO>(), (all, curr) => 
                          { 
                              all.AddRange(curr); 
                              return all; 
                          })
                          .ToArray();

        // Removal compares the stored responses against only the DTOs fetched above; in limited
        // mode that is just the first page.
        await RemoveMissingOnPortalResponses(logger, context, formContext, responseDtos);

        // PLINQ is unordered here, so the list's order is not tied to the order of the pages.
        return responseDtos.AsParallel()
                                    .Select(e => DTOTransformations.DTOToFormResponse(formContext.Form, e))
                                    .DistinctBy(e => e.OfflineId)
                                    .ToList();
    }

    /// <summary>
    /// Handles one response's attachments within a slot of the caller's semaphore. The response's
    /// storage key is registered first, and the server's attachment list is fetched. Local files
    /// and rows the server no longer lists are deleted. Each remaining attachment is then upserted
    /// and either queued for download or checked on disk.
    /// </summary>
    private static async Task DownloadAndSaveFormResponseAttachments(ILogger logger,
                                                                     ISyncContext context,
                                                                     FormResponse response,
                                                                     FormAttachment[] existingAttachments,
                                                                     SemaphoreSlim semaphore,
                                                                     CancellationTokenSource cancellationTokenSource)
    {
        await semaphore.WaitAsync(); 
        context.FileManager.AddStorageKey(response.OfflineId);

        var thumbnailsResolver = new ThumbnailResolver();
        var attachmentsUrl = String.IsNullOrWhiteSpace(response.AttachmentsUrl) ? None : Some(response.AttachmentsUrl);

        var attachmentsDtos = (await context.TryToCallAsync(logger, context.ApiGW.GetResponseFilesMetadataAsync(logger,
                                                                                                                 response.OnlineId,
                                                                                                                 attachmentsUrl,
                                                                                                                 cancellationTokenSource.Token))).Items
                             .Map(dto => dto with {File = dto.File with {QuestionId = dto.QuestionId ?? -1, AnswerId = dto.AnswerId}})
                             .ToArray();

        var attachmentsFromDb = existingAttachments.Filter(e => e.ResponseOfflineId == response.OfflineId).ToArray();

        // An attachment is kept only if the signature generated from a server record equals its
        // LocalFileName; any stored file with no such match is removed.
        var attachmentsToRemove = attachmentsFromDb.Where(_ => !attachmentsDtos.Any(dto => DTOTransformations.GenerateFormAttachmentSignature(dto.File) == _.LocalFileName))
                                                   .ToArray();

        // Files are deleted before their rows, so a failed row deletion leaves rows without files
        // rather than files without rows.
        if (attachmentsToRemove.Length > 0) {
            logger.Information($"Count Attachments to remove: {attachmentsToRemove.Length}");

            foreach(var attachment in attachmentsToRemove) {
                await context.FileManager.DeleteFile(response.OfflineId, attachment.LocalFileName);
            }

            logger.Information("Attachments successfully removed");

            await context.TryToCallAsync(logger, context.DAL.FormsAttachments.DeleteManyAsync(attachmentsToRemove));

            logger.Information("Metadata of Attachments successfully removed");
        }

        // The attachments are saved together, and all of them are done before the slot is
        // released and the method returns.
        await attachmentsDtos
            .Select(DownloadAndSaveAttachment(logger,
                                              context,
                                              response,
                                              attachmentsFromDb.Except(attachmentsToRemove).ToArray(),
                                              cancellationTokenSource))
            .WhenAll();

        // The slot is released only after all of this response's attachments are handled.
        semaphore.Release();
    }

    /// <summary>
    /// Returns the handler for one server attachment. It upserts the row, captures the stored
    /// version for comparison and records any markup URL. It then either queues a download, with
    /// the URL built as ServerUrl + "/gw" + DownloadUrl, or checks the file on disk. Errors other
    /// than cancellation are logged and swallowed, so one bad attachment does not stop the others.
    /// </summary>
    private static Func<ExtendedFileDTO, Task> DownloadAndSaveAttachment(ILogger logger,
                                                                     ISyncContext context,
                                                                     FormResponse response,
                                                                     FormAttachment[] existingAttachments,
                                                                     CancellationTokenSource cancellationTokenSource)
    {
        return async attachmentDto =>
        {
            var attachment = DTOTransformations.DTOToFormAttachment(attachmentDto.File, response);
            try {
                var attachmentFromDb = await UpdateAttachmentInDb(context, response, existingAttachments, attachment);
                var attachmentVersionFromDB = attachmentFromDb?.Version;

                var markupUrl = Option<string>.None;
                if (attachmentDto.Markup != null) {
                    attachment.MarkupUrl = attachmentDto.Markup.DownloadUrl;
                    markupUrl = Some(attachmentDto.Markup.DownloadUrl);
                }
                // The version captured from the stored row is the one from before the upsert
                // above, since the comparison uses the snapshot loaded before any attachment was
                // saved.
                var needToDownload = FileNeedsToBeDownloaded(context, response, attachment, attachmentVersionFromDB);

                if (needToDownload) {
                    // The file itself is fetched later by the attachment downloader, which
                    // receives the storage key, file name and cancellation source needed to save
                    // it.
                    context.AttachmentDownloader.Enqueue(new FormAttachmentSyncContext
                    {
                        Attachment = attachment,
                        Url = context.ApiGW.ServerUrl + "/gw" + attachmentDto.File.DownloadUrl,
                        MarkupUrl = markupUrl,
                        CancellationTokenSource = cancellationTokenSource,
                        Filename = attachment.LocalFileName,
                        StorageKey = response.OfflineId,
                        Response = response
                    });
                }
                else {
                    // When no download is due, a missing local file marks the attachment
                    // OnlyServer; otherwise the stored MIME type is kept.
                    var fileExists = context.FileManager.FileExists(attachment.ResponseOfflineId, attachment.LocalFileName);
                    if (!fileExists) {
                        attachment.State = AttachmentState.OnlyServer;
                    }
                    else {
                        attachment.MimeType = attachmentFromDb.MimeType;
                    }

                    await context.DAL.FormsAttachments.UpdateAsync(attachment);
                }
            }
            catch (OperationCanceledException) {
                context.CancelSync(SyncStagesInternal.Forms);
                throw;
            }
            catch (Exception exc) {
                logger.Error(exc, $"When downloading/saving response {response.OnlineId} attachment {attachmentDto.File.DownloadUrl} an exception occured");
            }
        };
    }

    /// <summary>
    /// Finds the stored attachment with the same response, QuestionId, AnswerId and FileName. A
    /// match is updated under its Id, and otherwise a new row is inserted. The row found before the
    /// write is returned, or null when the attachment is new, so the caller can compare versions.
    /// </summary>
    private static async Task<FormAttachment?> UpdateAttachmentInDb(ISyncContext context, FormResponse response, FormAttachment[] existingAttachments, FormAttachment attachment)
    {
        var attachmentFromDb = existingAttachments.FirstOrDefault(e => e.ResponseOfflineId == response.OfflineId &&
                                                                      e.QuestionId == attachment.QuestionId &&
                                                                      e.AnswerId == attachment.AnswerId &&
                                                                      e.FileName == attachment.FileName);

        if (attachmentFromDb == null) {
            attachment.Id = await context.DAL.FormsAttachments.InsertAsync(attachment);
        }
        else {
            attachment.Id = attachmentFromDb.Id;
            await context.DAL.FormsAttachments.UpdateAsync(attachment);
        }

        return attachmentFromDb;
    }

    /// <summary>
    /// Decides whether an attachment file should be fetched. A pinned response with visible
    /// completed items always gets a missing file. In a New sync, files are fetched only for
    /// responses that are not completed and when DownloadFiles is on. In other syncs completed
    /// responses get none, and the rest need DownloadFiles plus a missing file or a changed
    /// version, e.g. a stored "2" against "3".
    /// </summary>
    private static bool FileNeedsToBeDownloaded(ISyncContext context, FormResponse response, FormAttachment attachment, string? attachmentVersionFromDb)
    {
        var doesntExistLocally = !context.FileManager.FileExists(response.OfflineId, attachment.LocalFileName);

        if (response.Pinned && !context.SyncSettings.HideCompleted && doesntExistLocally) {
            return true;
        }

        var versionChanged = attachment.Version != attachmentVersionFromDb;

        if (context.SyncType == SyncType.New) {
            return !(response.Status == ResponseStatus.COMPLETED || !context.SyncSettings.DownloadFiles);
        }

        return response.Status switch
        {
            ResponseStatus.COMPLETED => false,
            _ => context.SyncSettings.DownloadFiles && (doesntExistLocally || versionChanged)
        };
    }

    /// <summary>
    /// Deletes stored responses of this form that are marked Uploaded and whose OfflineId is absent
    /// from the fetched DTOs. Their attachment rows and storage keys go first, then the response
    /// rows. Responses not yet uploaded are kept even when the server lacks them.
    /// </summary>
    private static async Task RemoveMissingOnPortalResponses(ILogger logger, ISyncContext context, FormSyncContext formContext,
        ResponseDTO[] responseDtos)
    {
        var responsesToRemove = await context.DAL.FormsResponses.GetManyAsync(@_ =>
            @_.Uploaded && @_.FormId == formContext.Form.FormId &&
            responseDtos.All(response => response.OfflineId != @_.OfflineId));

        foreach (var response in responsesToRemove)
        {
            var attachmentsToRemove =
                await context.TryToCallAsync(logger,
                                             context.DAL.FormsAttachments.GetManyAsync(e =>
                                                                                           e.ResponseOfflineId == response.OfflineId));
            await context.TryToCallAsync(logger, context.DAL.FormsAttachments.DeleteManyAsync(attachmentsToRemove));

            context.FileManager.RemoveStorageKey(response.OfflineId);
        }

        await context.TryToCallAsync(logger, context.DAL.FormsResponses.DeleteManyAsync(responsesToRemove));
    }

    /// <summary>
    /// Deletes the given form versions entirely: their resource rows, and, when removeFiles is set,
    /// both their file storage and their data-model storage under the form signature. The form rows
    /// are deleted last. For forms {5,"1"} and {5,"2"} the storages "5_1" and "5_2" are removed.
    /// </summary>
    private static async Task RemoveUnusedFormsMetadata(
        ILogger logger,
        ISyncContext context,
        IEnumerable<Form> formsToRemove,
        bool removeFiles)
    {
        // Materialised once so the resource query's predicate does not enumerate formsToRemove
        // again for every row.
        var formVersionsToRemove = formsToRemove.Select(e => new { e.FormId, Version = e.Version }).ToList();

        var resourcesToRemove = await context.TryToCallAsync(logger,
                                                             context.DAL.FormsResources.GetManyAsync(_ => formVersionsToRemove.Any(form => _.FormId == form.FormId && _.FormVersion == form.Version)));

        // Each storage is removed only when GetStorage finds one, so versions that never had files
        // are passed over.
        if (removeFiles) {
            foreach (var form in formsToRemove) {
                var formSignature = GetFormSignature(form.FormId, form.Version);

                context.StorageManager.GetStorage(formSignature)
                       .IfSome(_ => context.StorageManager.RemoveStorage(formSignature));

                context.DataModelStorageManager.GetStorage(formSignature)
                       .IfSome(_ => context.DataModelStorageManager.RemoveStorage(formSignature));
            }
        }

        // Resource rows are deleted before form rows, using the list gathered before any files
        // were touched.
        await context.TryToCallAsync(logger, context.DAL.FormsResources.DeleteManyAsync(resourcesToRemove));
        await context.TryToCallAsync(logger, context.DAL.Forms.DeleteManyAsync(formsToRemove));
    }

    /// <summary>
    /// Removes an incomplete form version only when the same FormId also has a complete version.
    /// With form 8 complete at v2 and incomplete at v3, v3 and its files are deleted; form 9, which
    /// has only an incomplete v1, is kept.
    /// </summary>
    public static async Task RemoveIncompleteForms(ILogger logger, ISyncContext context)
    {
        var forms = await context.DAL.Forms.GetAllAsync();
        var completeForms = forms.Filter(e => e.Status == FormStatus.Complete);
        var formsToRemove = forms.Filter(e => e.Status == FormStatus.Incomplete && completeForms.Any(form => form.FormId == e.FormId));
        await RemoveUnusedFormsMetadata(logger, context, formsToRemove, removeFiles: true);
    }
}
