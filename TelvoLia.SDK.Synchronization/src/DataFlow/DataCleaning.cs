using Serilog;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.SharedResources;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Synchronization;
using LanguageExt.Common;

namespace TelvoLia.SDK.Synchronization.DataFlow;

/// <summary>
/// Responsible for cleaning up intermediate sync data
/// </summary>
public static class DataCleaning
{
    /// <summary>
    /// Cleanup outdated responses (responses older than SyncSettings.UploadedFilesTtlInDays property. Exclude responses tied to tasks that are not closed)
    /// </summary>
    /// <param name="answersService"></param>
    /// <param name="formsResponsesDal"></param>
    /// <param name="syncSettings"></param>
    /// <param name="tasksDal"></param>
    /// <param name="taskStatusesDal"></param>
    /// <param name="formsAttachmentsDal"></param>
    /// <param name="fileManager"></param>
    public static async Task RemoveResultsAttachmentsForOutdatedResponses(
        IAnswersService answersService,
        IEntityRepository<FormResponse> formsResponsesDal,
        SyncSettings syncSettings,
        IEntityRepository<MyTask> tasksDal,
        IEntityRepository<MyTaskStatus> taskStatusesDal,
        IEntityRepository<FormAttachment> formsAttachmentsDal,
        IFileManager fileManager)
    {
        var allOutdatedResponses = await GetOutdatedResponses(formsResponsesDal, syncSettings);
        var responseIdsToExclude = await GetResponsesToExcludeFromGC(tasksDal, taskStatusesDal, allOutdatedResponses);

        // Responses whose task sits in a non-closed status keep their answers and files even when
        // they are past the TTL.
        var outdatedResponses = allOutdatedResponses.Filter(_ => !responseIdsToExclude.Any(responseId => responseId == _.OfflineId));
        var attachmentsToRemove = await formsAttachmentsDal.GetManyAsync(_ => outdatedResponses.Any(response => _.ResponseOfflineId == response.OfflineId));

        // Thumbnail deletes run together and all end before the responses' storages are emptied.
        await attachmentsToRemove.Filter(e => fileManager.FileExists(e.ResponseOfflineId, $"thumb_{e.LocalFileName}"))
            .Map(async _ => await fileManager.DeleteFile(_.ResponseOfflineId, $"thumb_{_.LocalFileName}")).WhenAll();

        foreach (var response in outdatedResponses)
        {
            // An outdated response keeps its record; only its answers are emptied and its stored
            // files dropped. UpdateManyAsync below writes the records back.
            await answersService.SetResponseAnswers(response.OfflineId, string.Empty);
            fileManager.DeleteAllForStorageKey(response.OfflineId);
        }

        await formsAttachmentsDal.DeleteManyAsync(attachmentsToRemove);
        await formsResponsesDal.UpdateManyAsync(outdatedResponses);
    }

    private static async Task<string[]> GetResponsesToExcludeFromGC(IEntityRepository<MyTask> dalTasks, IEntityRepository<MyTaskStatus> dalTaskStatuses, IEnumerable<FormResponse> allOutdatedResponses)
    {
        var tasks = await dalTasks.GetManyAsync(_ => allOutdatedResponses.Any(response => response.OfflineId == _.ResponseOfflineId));
        var tasksStatuses = (await dalTaskStatuses.GetAllAsync()).ToArray();
        // Only tasks whose status is both matched and not closed exclude their response. A task
        // whose status matches no known status entry does not protect it.
        return tasks.Filter(_ => tasksStatuses.Any(status => !status.Closed && status.TaskDefinitionId == _.TaskDefinitionId && status.StatusId == _.StatusId)).Map(e => e.ResponseOfflineId)
            .ToArray();
    }
    
    /// <summary>
    /// Cleanup completed responses and their attachments (reference cleanup happens in later step)
    /// </summary>
    /// <param name="formsResponsesDal"></param>
    /// <param name="formsAttachmentsDal"></param>
    /// <param name="tasksDal"></param>
    /// <param name="taskStatusesDal"></param>
    /// <param name="fileManager"></param>
    public static async Task RemoveCompletedResponsesAndAttachments(
        IEntityRepository<FormResponse> formsResponsesDal,
        IEntityRepository<FormAttachment> formsAttachmentsDal,
        IEntityRepository<MyTask> tasksDal,
        IEntityRepository<MyTaskStatus> taskStatusesDal,
        IFileManager fileManager)
    {
        var tasks = await tasksDal.GetAllAsync();
        var statuses = await taskStatusesDal.GetAllAsync();
        // A task is closed when a status entry with the same TaskDefinitionId and StatusId is
        // marked Closed.
        var closedTasks = tasks.Filter(_ => statuses.Any(status => status.Closed && status.TaskDefinitionId == _.TaskDefinitionId && _.StatusId == status.StatusId)).ToArray();

        // This selects uploaded, unpinned Saved responses that have no task, plus responses of
        // closed tasks in any status.
        var responsesToClean = await formsResponsesDal.GetManyAsync(_ =>
            (!_.Pinned &&
            _.Uploaded &&
            _.Status == ResponseStatus.COMPLETED &&
            !tasks.Any(task => task.ResponseOfflineId == _.OfflineId)) ||
            closedTasks.Any(task => task.ResponseOfflineId == _.OfflineId)
        );
        var completedResponsesIds = responsesToClean.Select(e => e.OfflineId).ToList();
        var completedResponsesAttachments = await formsAttachmentsDal.GetManyAsync(_ => completedResponsesIds.Any(id => _.ResponseOfflineId == id));

        foreach (var response in responsesToClean)
        {
            fileManager.DeleteAllForStorageKey(response.OfflineId);
        }

        // Attachment rows are removed before the responses, so no attachment row is left pointing
        // at a deleted response.
        await formsAttachmentsDal.DeleteManyAsync(completedResponsesAttachments);
        await formsResponsesDal.DeleteManyAsync(responsesToClean);
    }

    /// <summary>
    /// Cleanup results and attachments associated with completed Saved responses and closed tasks
    /// </summary>
    /// <param name="answersService"></param>
    /// <param name="formsResponsesDal"></param>
    /// <param name="formsAttachmentsDal"></param>
    /// <param name="tasksDal"></param>
    /// <param name="taskStatusesDal"></param>
    /// <param name="fileManager"></param>
    /// <param name="token"></param>
    public static async Task RemoveResultsAndAttachmentsFromCompletedResponsesAndClosedTasks(
        IAnswersService answersService,
        IEntityRepository<FormResponse> formsResponsesDal,
        IEntityRepository<FormAttachment> formsAttachmentsDal,
        IEntityRepository<MyTask> tasksDal,
        IEntityRepository<MyTaskStatus> taskStatusesDal,
        IFileManager fileManager,
        CancellationToken token)
    {
        var statuses = await taskStatusesDal.GetAllAsync(token);
        var tasks = await tasksDal.GetAllAsync(token);
        // Tasks with an empty ResponseOfflineId are skipped, and pinned tasks are never treated as
        // closed here.
        var closedTasks = tasks.Filter(_ => !string.IsNullOrEmpty(_.ResponseOfflineId) && statuses.Any(status => status.Closed && !_.Pinned && status.TaskDefinitionId == _.TaskDefinitionId && status.StatusId == _.StatusId));
        var responses = await formsResponsesDal.GetManyAsync(_ =>
            (!_.Pinned &&
            _.Uploaded &&
            _.Status == ResponseStatus.COMPLETED &&
            !tasks.Any(task => task.ResponseOfflineId == _.OfflineId)) ||
            closedTasks.Any(task => task.ResponseOfflineId == _.OfflineId), token);
        var responseIds = responses.Map(e => e.OfflineId).ToArray();
        var attachmentsToClean = await formsAttachmentsDal.GetManyAsync(_ => responseIds.Any(id => _.ResponseOfflineId == id), token);
        // Answers of all selected responses are cleared concurrently; the WhenAll wait must end
        // before the records are saved.
        await responses.Map(async _ =>
        {
            await answersService.SetResponseAnswers(_.OfflineId, string.Empty);
            fileManager.DeleteAllForStorageKey(_.OfflineId);
        }).WhenAll(token);
        await formsResponsesDal.UpdateManyAsync(responses, token);

        // Attachment records are kept but reset to OnlyServer, while their files went with
        // DeleteAllForStorageKey above.
        attachmentsToClean.Iter(e => e.State = AttachmentState.OnlyServer);

        await formsAttachmentsDal.UpdateManyAsync(attachmentsToClean, token);
    }

    /// <summary>
    /// Remove non-active Form versions and their resources
    /// </summary>
    /// <param name="formsDal"></param>
    /// <param name="formsResourcesDal"></param>
    /// <param name="storageManager"></param>
    public static async Task CleanOldFormVersions(IEntityRepository<Form> formsDal, IEntityRepository<FormResource> formsResourcesDal, IStorageManager<IFileManager> storageManager)
    {
        // Only Active forms are grouped, and only FormIds with more than one Active version are
        // processed.
        var forms = (await formsDal.GetAllAsync())
            .Where(e => e.Status == FormStatus.Complete)
            .ToLookup(e => e.FormId, e => e)
            .Where(e => e.Count() > 1);

        foreach (var group in forms)
        {
            var lastSynced = group.Max(e => e.LastSynced);
            // Every version older than the newest LastSynced is dropped. Versions tied at the
            // maximum all survive, so a group of two with equal LastSynced removes nothing.
            var formsToRemove = group.Where(e => e.LastSynced < lastSynced);
           
            var formsResourcesToRemove = await formsResourcesDal.GetManyAsync(
                e => formsToRemove.Any(form => form.FormId == e.FormId && form.Version == e.FormVersion));

            // Rows are deleted before the files. A failed file delete leaves an orphan file, which
            // FileStorageCleanup removes on a later pass.
            await formsDal.DeleteManyAsync(formsToRemove);
            await formsResourcesDal.DeleteManyAsync(formsResourcesToRemove);

            foreach (var resource in formsResourcesToRemove)
            {
                // Form resource files live under the storage key "{FormId}_{FormVersion}", e.g.
                // form 12 version 3 uses "12_3".
                var formSignature = $"{resource.FormId}_{resource.FormVersion}";
                // If no storage exists for that signature, the file is skipped.
                await storageManager.GetStorage(formSignature).IfSomeAsync(async manager => await manager.DeleteFile(formSignature, resource.LocalPath));
            }
        }
    }

    /// <summary>
    /// Remove files that aren't referenced in the app anymore
    /// </summary>
    /// <param name="context"></param>
    /// <param name="formsResponsesDal"></param>
    /// <param name="formsResourcesDal"></param>
    /// <param name="formsDal"></param>
    /// <param name="sharedResourcesDal"></param>
    /// <param name="formsAttachmentsDal"></param>
    /// <param name="fileManager"></param>
    /// <param name="storageManager"></param>
    /// <param name="logger"></param>
    public static async Task FileStorageCleanup(
        ISyncContext context,
        IEntityRepository<FormResponse> formsResponsesDal,
        IEntityRepository<FormResource> formsResourcesDal,
        IEntityRepository<Form> formsDal,
        IEntityRepository<SharedResource> sharedResourcesDal,
        IEntityRepository<FormAttachment> formsAttachmentsDal,
        IFileManager fileManager,
        IStorageManager<IFileManager> storageManager,
        ILogger logger)
    {
        // prepare list of known storage keys
        var storageKeys = await GetStorageKeys(formsDal, formsResponsesDal, context.CurrentSync.SharedResourcesVersion);
        // prepare list of known files
        var files = await GetFiles(formsResourcesDal, formsAttachmentsDal, sharedResourcesDal);

        // The default file manager is cleaned first, then every storage from the storage manager
        // in parallel, all against the same key and file lists.
        await CleanStorage(fileManager, storageKeys, files, logger);
        await storageManager.GetAllStorages().Map(async storage => await CleanStorage(storage, storageKeys, files, logger)).WhenAll();
    }

    private static async Task CleanStorage(IFileManager fileManager, List<string> storageKeys, List<string> files, ILogger logger)
    {
        // Any exception ends the pass for this storage only; it is logged and not rethrown, so the
        // caller goes on to the other storages.
        try
        {
            // remove all file paths that aren't registered in database
            foreach (var key in fileManager.GetAllStorageKeys())
            {
                // storage key doesn't match any response or any form - remove it and continue
                if (!storageKeys.Contains(key) && key != "fcstorage")
                {
                    fileManager.RemoveStorageKey(key);
                    continue;
                }

                if (key == "fcstorage")
                {
                    foreach (var file in fileManager.GetAllFilesForKey(key))
                    {
                        // Listed names carry the "fcstorage_" prefix, which the file manager adds
                        // itself, so metadata and deletes take the name without it.
                        var name = file.Replace("fcstorage_", string.Empty);
                        var cacheMetadata = fileManager.GetFileMetadata("fcstorage", name);
                        // check for expired files and delete them
                        await cacheMetadata.IfSomeAsync(async _ => 
                        {
                            var metadata = Newtonsoft.Json.JsonConvert.DeserializeObject<DTO.Voting.OfflineFile>(_);
                            var currentUnixTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            // A Ttl of zero or below means the cached file never expires. Times
                            // are Unix milliseconds, so Ttl 60000 with the last access 90000 ms
                            // ago expires the file.
                            if (metadata.Ttl > 0 && currentUnixTime - metadata.LastAccessedAt > metadata.Ttl)
                            {
                                await fileManager.DeleteFile(key, name);
                            }
                        });

                        // Cached files are never among the known files, so one is unknown only
                        // when it has no cache metadata - delete it
                        if (!files.Contains(file) && cacheMetadata.IsNone)
                        {
                            await fileManager.DeleteFile(key, name);
                        }
                    }
                    continue;
                }
                
                // remove all files that aren't referenced in database in the current form/response storage
                foreach (var file in fileManager.GetAllFilesForKey(key)) 
                {
                    // Entries in files are built in GetFiles as prefixed names such as
                    // "{FormId}_{FormVersion}_{LocalPath}", so this match holds only if the
                    // storage lists names in that same form.
                    if (!files.Contains(file))
                    {
                        await fileManager.DeleteFile(key, file);
                    }
                }
            }

            // Runs only after every key has been walked without throwing.
            await fileManager.StorageCleanup();
        }
        catch (Exception ex)
        {
            logger.Error($"An exception occured during file storage ({fileManager.GetStorageRoot()}) cleanup: {ex.Message}\nTrace: {ex.StackTrace}");
        }
    }

    private static async Task<List<string>> GetFiles(
        IEntityRepository<FormResource> formsResourcesDal,
        IEntityRepository<FormAttachment> formsAttachmentsDal,
        IEntityRepository<SharedResource> sharedResourcesDal)
    {
        var files = new List<string>();

        var formsResources = (await formsResourcesDal.GetAllAsync()).Select(e => $"{e.FormId}_{e.FormVersion}_{e.LocalPath}");

        var attachments = await formsAttachmentsDal.GetAllAsync();
        // Attachment files are registered as "{ResponseOfflineId}_{LocalFileName}", with "thumb_"
        // and "markup_" before the file name for thumbnails and markups, as they are stored.
        var formsAttachments = attachments.Select(e => e.ResponseOfflineId + "_" + e.LocalFileName);
        var attachmentsThumbnails = attachments.Map(e => $"{e.ResponseOfflineId}_thumb_{e.LocalFileName}");
        var attachmentsMarkups = attachments.Map(e => $"{e.ResponseOfflineId}_markup_{e.LocalFileName}");
        files.AddRange(formsResources);
        files.AddRange(formsAttachments);
        files.AddRange(attachmentsThumbnails);
        files.AddRange(attachmentsMarkups);

        // Shared resources are registered as "{Version}_{LocalPath}".
        var sharedResources = (await sharedResourcesDal.GetAllAsync()).Select(e => e.Version + "_" + e.LocalPath);
        files.AddRange(sharedResources);

        return files;
    }

    private static async Task<List<string>> GetStorageKeys(IEntityRepository<Form> formsDal, IEntityRepository<FormResponse> formsResponsesDal, string sharedResourcesVersion)
    {
        var result = new List<string>();
        var forms = (await formsDal.GetAllAsync()).Select(e => e.FormId.ToString());
        var formsResponses = (await formsResponsesDal.GetAllAsync()).Select(e => e.OfflineId);
        // The current shared resources version is kept as a storage key so that the shared
        // resource storage survives.
        result.Add(sharedResourcesVersion);
        result.AddRange(forms);
        result.AddRange(formsResponses);
        return result;
    }

    private static async Task<IEnumerable<FormResponse>> GetOutdatedResponses(IEntityRepository<FormResponse> dal, SyncSettings syncSettings)
    {
        // UpdateDate is compared in ticks against local time. A TTL of 0 days makes every Saved
        // response outdated.
        var responsesTTL = TimeSpan.FromDays(syncSettings.UploadedFilesTtlInDays).Ticks;
        var now = DateTime.Now.Ticks;

        return await dal.GetManyAsync(e =>
            now - e.UpdateDate >= responsesTTL &&
            e.Status == ResponseStatus.COMPLETED);
    }

    /// <summary>
    /// Cleanup tasks filter sets (when the user reduces the number of tasks in 'TasksFilterSet.TaskDefinitions', there is no mechanism to purge their associated 'TasksFilterSet')
    /// </summary>
    /// <param name="tdDal"></param>
    /// <param name="tfDal"></param>
    public static async Task TasksFilterSetsCleanup(IEntityRepository<TaskDefinition> tdDal, IEntityRepository<TasksFilterSet> tfDal)
    {
        var tds = await tdDal.GetAllAsync();
        var tdIds = tds.Map(td => td.TaskDefinitionId);

        // A TaskDefinitionId of -1 is never removed, whatever definitions exist. Filter sets
        // pointing at a definition that no longer exists are deleted.
        var filterSetsForRemove = await tfDal.GetManyAsync(set => set.TaskDefinitionId != -1L && !tdIds.Any(id => set.TaskDefinitionId == id));
        await tfDal.DeleteManyAsync(filterSetsForRemove);
    }
}
