/*
 * Builds the async stage functions of the shared-resources sync, whose input and output types
 * chain together. GetMetadata fetches the resource list and records its version.
 * TransformResourcesDTOToEntities maps that list to entities and picks the ones to fetch,
 * DownloadFiles downloads each one, and SaveFileDataToStorage upserts its row and writes its file.
 * Finish makes the new version current and drops older rows and storage keys. The transform,
 * download and save stages report cancellation or failure through the passed callbacks and
 * rethrow.
 */
using LanguageExt;
using Serilog;
using System.Threading.Tasks.Dataflow;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.DTO.SharedResources;
using TelvoLia.SDK.DTO.Entities.SharedResources;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Synchronization;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public static class SharedResources
{
    public static Func<ISyncContext, Task<ISyncContext>> Finish() => async context =>
    {
        // Nothing changes when the version is already current. Otherwise the sync record is saved
        // first, then every row of any other version is deleted. Each distinct non-empty old
        // version also loses its storage key, so rows with an empty version are deleted without
        // removing a key.
        if (context.CurrentSync.SharedResourcesVersion != context.NewSharedResourcesSyncVersion)
        {
            context.CurrentSync.SharedResourcesVersion = context.NewSharedResourcesSyncVersion;
            await context.DAL.Syncs.UpdateAsync(context.CurrentSync);

            var oldSharedResources = await context.DAL.SharedResources.GetManyAsync(e => e.Version != context.CurrentSync.SharedResourcesVersion);

            await context.DAL.SharedResources.DeleteManyAsync(oldSharedResources);

            var oldSharedResourcesVersions = oldSharedResources.Select(e => e.Version).Distinct().ToList();

            foreach (var oldVersion in oldSharedResourcesVersions)
            {
                if (!string.IsNullOrEmpty(oldVersion))
                {
                    context.FileManager.RemoveStorageKey(oldVersion);
                }
            }
        }

        return context;
    };

    public static Func<ISyncContext, Task<ResourcesDTO>> GetMetadata
        (ILogger logger, ExecutionDataflowBlockOptions blockOptions) => async context =>
    {
        var dto = await context.ApiGW.GetResourcesMetadataAsync(logger, string.Empty, context.AuthToken, blockOptions.CancellationToken);

        // Stores the fetched version on the context as its new shared-resources sync version,
        // which Finish later compares with the current one.
        context.SetNewSharedResourcesSyncVersion(dto.Version);
        
        return dto;
    };

    public static Func<(SharedResource, byte[], string), Task<SharedResource>> SaveFileDataToStorage(ILogger logger, 
        IEntityRepository<SharedResource> sharedResourcesDal, IFileManager fileManager, 
        Action<SyncStagesInternal> cancelSync, Action<SyncStagesInternal, Exception> failSync, ExecutionDataflowBlockOptions blockOptions) => async data =>
    {
        try
        {
            // Rows are matched on Version plus LocalPath. Copying the found Id makes UpdateAsync
            // overwrite that row rather than add another, and MimeType is set first so both paths
            // store it.
            var resourceFromDb = await GetResourceFromDb(sharedResourcesDal, data.Item1);

            data.Item1.MimeType = data.Item3;

            if (resourceFromDb == null) await sharedResourcesDal.InsertAsync(data.Item1);
            else
            {
                data.Item1.Id = resourceFromDb.Id;
                await sharedResourcesDal.UpdateAsync(data.Item1);
            }

            // The file is written after the row, so a failed write leaves the row in place before
            // the error is reported.
            await fileManager.AddOrUpdateFile(data.Item1.Version, data.Item1.LocalPath, data.Item2, string.Empty, blockOptions.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            cancelSync(SyncStagesInternal.SharedResources);
            throw;
        }
        catch (AggregateException agrEx)
        {
            logger.Fatal(agrEx, "SaveFileDataToStorageBlock");
            failSync(SyncStagesInternal.SharedResources, agrEx);
            throw;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "SaveFileDataToStorageBlock: an exception occured");
            failSync(SyncStagesInternal.SharedResources, ex);
            throw;
        }

        return data.Item1;
    };

    public static Func<SharedResource, Task<(SharedResource, byte[], string)>> DownloadFiles(ILogger logger, IApiGW apiGW, string serverUrl, string accessToken,
        Action<SyncStagesInternal> cancelSync, Action<SyncStagesInternal, Exception> failSync, ExecutionDataflowBlockOptions blockOptions) => async entity =>
    {
        try
        {
            var url = GetDownloadUrl(serverUrl, entity);
        
            // The access token is sent only when the URL starts with serverUrl and IsOnServer also
            // accepts it; for any other host null is passed.
            var isInternalUrl = url.StartsWith(serverUrl) && url.IsOnServer(serverUrl);
            var downloadResult = await apiGW.GetAsync(logger, url, isInternalUrl ? accessToken : null, blockOptions.CancellationToken, 1200000, isInternalUrl);

            return (entity, downloadResult.Data, downloadResult.MimeType);
        }
        catch (OperationCanceledException)
        {
            cancelSync(SyncStagesInternal.SharedResources);
            throw;
        }
        catch (AggregateException agrEx)
        {
            logger.Fatal(agrEx, entity.Path ?? "");
            failSync(SyncStagesInternal.SharedResources, agrEx);
            throw;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "DownloadFilesBlock: an exception occured");
            failSync(SyncStagesInternal.SharedResources, ex);
            throw;
        }
    };

    private static string GetDownloadUrl(string serverUrl, SharedResource entity)
    {
        var uri = new Uri(entity.Path, UriKind.RelativeOrAbsolute);
        // An absolute Path is used as is; a relative one is appended to serverUrl by plain
        // concatenation, with no slash added between them.
        return uri.IsAbsoluteUri ? uri.AbsoluteUri : serverUrl + entity.Path;
    }

    public static Func<ResourcesDTO, Task<IEnumerable<SharedResource>>> TransformResourcesDTOToEntities
        (ILogger logger, SyncType syncType, IEntityRepository<SharedResource> sharedResourcesDal, IFileManager fileManager, 
        Func<string> sharedResourcesVersion, Func<string> newSharedResourcesSyncVersion,
        Action<SyncType> setSyncType, Action<SyncStagesInternal> cancelSync, Action<SyncStagesInternal, Exception> failSync) => async dtos => 
    {
        try
        {
            // Registers the new version's storage key before any entity is produced for download.
            fileManager.AddStorageKey(newSharedResourcesSyncVersion());

            var existingInDb = (await sharedResourcesDal.GetManyAsync(entity => entity.Version == dtos.Version)).ToList();
            var entities = dtos.Items.Select(dto => DTOTransformations.DTOToSharedResource(dto, dtos.Version)).ToList();

            // setSyncType changes the context's sync type, but the syncType tested below is the
            // value given when this function was built.
            if (newSharedResourcesSyncVersion() != sharedResourcesVersion()) setSyncType( SyncType.SkipResources);

            if (syncType == SyncType.Full)
            {
                // For a Full sync an entity is kept when its file is missing from storage or no
                // row of the metadata's version has the same Path. A stored file with a matching
                // row is dropped, while a stored file lacking a row is fetched again. Other sync
                // types keep every entity.
                return entities.Where(entity => !(syncType != SyncType.SkipResources && fileManager.FileExists(entity.Version, entity.LocalPath))
                                                || !existingInDb.Any(e => e.Path == entity.Path)).ToList();
            }

            return entities;
        }
        catch (OperationCanceledException)
        {
            cancelSync(SyncStagesInternal.SharedResources);
            throw;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "TransformResourcesDTOToEntitiesBlock: an exception occured");
            failSync(SyncStagesInternal.SharedResources, ex);
            throw;
        }
    };

    private static async Task<SharedResource> GetResourceFromDb(IEntityRepository<SharedResource> sharedResourceDal, SharedResource sharedResource)
    {
        // Returns the first row with the same Version and LocalPath, or null when none exists.
        return (await sharedResourceDal.GetManyAsync(e => e.Version == sharedResource.Version && e.LocalPath == sharedResource.LocalPath)).FirstOrDefault();
    }
}
