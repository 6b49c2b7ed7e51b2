/*
 * Acts as the shared state and service hub of one synchronization run. It is also an Autofac
 * lifetime scope, so services can be resolved through it. It exposes the data layer, API gateway,
 * storage managers, the attachment downloader and uploaders for logs, responses and tasks, along
 * with the run's auth token, sync type, stage and state. Stages record their results in settable
 * properties such as Forms, AllDataModels and CurrentSync. They report progress through the
 * increment and notify methods. SucceedSync, FailSync and CancelSync end the run, and the last two
 * also take the stage.
 */
using System.Collections.Concurrent;
using System.Data;
using Autofac;
using LanguageExt;
using Serilog;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Feature;

namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface ISyncContext : ILifetimeScope
    {
        Option<IEnumerable<ModifiedModelDTO>> AllContactManagers { get; set; }

        Option<IEnumerable<ModifiedModelDTO>> AllDataModels { get; set; }

        IAnswersService AnswersService { get; }

        IApiGW ApiGW { get; }

        IAttachmentDownloader AttachmentDownloader { get; }

        string AuthToken { get; }

        CancellationTokenSource CancellationTokenSource { get; }

        Sync CurrentSync { get; set; }

        IDataLayer DAL { get; }

        IStorageManager<IDbConnection> DataModelStorageManager { get; }

        string DeviceUUID { get; }

        IEventBus EventBus { get; }

        Exception Exception { get; }

        IFileManager FileManager { get; }

        IFeatureService FeatureService { get; }

        ModelDTO[] ForcedSyncModels { get; set; }

        FormDTO[] Forms { get; set; }

        int ItemsToUpload { get; set; }

        Sync LastSyncMetadata { get; }

        ILogger Logger { get; set; }

        /// <summary>
        /// A ConcurrentBag lets several model loads add their contexts in parallel without extra
        /// locking, but it keeps no order.
        /// </summary>
        ConcurrentBag<IDataModelSyncContext> LoadedDataModels { get; }

        IUploader<ILogUploadContext, string> LogsUploader { get; }

        /// <summary>
        /// This is nullable because no version may have been set yet. In this interface,
        /// SetNewSharedResourcesSyncVersion is the only declared writer.
        /// </summary>
        string? NewSharedResourcesSyncVersion { get; }

        /// <summary>
        /// This is nullable for the same reason. SetNewSyncVersion is the only declared writer.
        /// </summary>
        string? NewSyncVersion { get; }

        IUploader<IFormResponseUploadContext, FormResponse> ResponseUploader { get; }

        TimeSpan ServerTimeZoneOffset { get; set; }

        ISettingsService SettingsService { get; }

        bool SharedResourcesLoaded { get; set; }

        SyncStagesInternal Stage { get; }

        IStorageManager<IFileManager> StorageManager { get; }

        SyncSettings SyncSettings { get; }

        SyncState SyncState { get; }

        SyncType SyncType { get; set; }

        SyncTriggeredBy TriggeredBy { get; }

        IUploader<ITaskUploadContext, MyTask> TaskUploader { get; }

        string UserLogsDirectory { get; }

        void CancelSync(SyncStagesInternal stage);

        /// <summary>
        /// The exception passed here is paired with the stage. The Exception property is read-only,
        /// so this interface declares no setter for it.
        /// </summary>
        void FailSync(SyncStagesInternal stage, Exception e);

        string GetDMStorageId(DataModel model);

        void IncrementSyncProgress(int value);

        void NotifyItemUploaded();

        void NotifySyncProgressChanged(Serilog.ILogger logger, int progress);

        void SetCurrentSync(Sync sync);

        void SetLastSyncMetadata(Sync lastSyncMetadata);

        void SetNewSharedResourcesSyncVersion(string version);

        void SetNewSyncVersion(string version);

        void SetSyncSettings(SyncSettings syncSettings);

        void SucceedSync();
    }
}
