/*
 * Holds the shared state of one synchronization run: the services it works through, the run's
 * settings and versions, its terminal state, and two progress counters that publish events on the
 * bus. The constructor checks most dependencies, records the start state and subscribes to data
 * model load events. The handler for those events writes each loaded model to main storage under
 * the id built by GetDMStorageId. FailSync, CancelSync and SucceedSync each end the run and remove
 * that subscription, and the first two also cancel the shared token and both uploaders and record
 * how far the run got. Setters for settings, versions and sync records reject null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using Serilog;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.DataModels;
using Newtonsoft.Json;
using TelvoLia.SDK.Synchronization.DataFlow;
using IDbConnection = System.Data.IDbConnection;
using TelvoLia.Common.Extensions;
using NodaTime;
using static LanguageExt.Prelude;

using Account = TelvoLia.SDK.DTO.Entities.Account;

namespace TelvoLia.SDK.Synchronization
{
    public class SyncContext : ISyncContext, ILifetimeScope
    {
        public bool SharedResourcesLoaded { get; set; } = false;
        /// <summary>
        /// Stays at TimeSpan.Zero until SetSyncSettings copies the offset from the sync settings.
        /// </summary>
        public TimeSpan ServerTimeZoneOffset { get; set; }
        public ConcurrentBag<IDataModelSyncContext> LoadedDataModels { get; } = new();

        /// <summary>
        /// Both start as None, meaning no model list has been assigned yet for this run.
        /// </summary>
        public Option<IEnumerable<ModifiedModelDTO>> AllDataModels { get; set; } = None;
        public Option<IEnumerable<ModifiedModelDTO>> AllContactManagers { get; set; } = None;

        public SyncContext(
            SyncType syncType,
            SyncTriggeredBy triggeredBy,
            IEventBus eventBus,
            IApiGW api,
            string authToken,
            ISettingsService settings,
            IDataLayer dal,
            IFileManager fileManager,
            IFeatureService featureService,
            IStorageManager<IFileManager> storageManager,
            IStorageManager<IDbConnection> dataModelsStorageManager,
            CancellationTokenSource cts,
            IAttachmentDownloader attachmentDownloader,
            IUploader<IFormResponseUploadContext, FormResponse> responseUploader,
            IUploader<ITaskUploadContext, MyTask> taskUploader,
            IUploader<ILogUploadContext, string> logsUploader,
            string userLogsDirectory,
            IAnswersService answersService,
            Account account,
            ILogger logger,
            string deviceId)
        {
            EventBus = eventBus;
            DeviceUUID = deviceId;

            // The event bus, uploaders, log directory, account, answers service and device id are
            // stored without a null check, while the other dependencies throw
            // ArgumentNullException here.
            ApiGW = api ?? throw new ArgumentNullException(nameof(api));
            SettingsService = settings ?? throw new ArgumentNullException(nameof(settings));
            AuthToken = authToken ?? throw new ArgumentNullException(nameof(authToken));
            DAL = dal ?? throw new ArgumentNullException(nameof(dal));
            FileManager = fileManager ?? throw new ArgumentNullException(nameof(fileManager));
            FeatureService = featureService ?? throw new ArgumentNullException(nameof(featureService));
            StorageManager = storageManager ?? throw new ArgumentNullException(nameof(storageManager));
            DataModelStorageManager = dataModelsStorageManager ?? throw new ArgumentNullException(nameof(dataModelsStorageManager));
            AttachmentDownloader = attachmentDownloader ?? throw new ArgumentNullException(nameof(attachmentDownloader));
            CancellationTokenSource = cts ?? throw new ArgumentNullException(nameof(cts));
            ResponseUploader = responseUploader;
            TaskUploader = taskUploader;
            LogsUploader = logsUploader;
            UserLogsDirectory = userLogsDirectory;
            Account = account;
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            SyncType = syncType;
            TriggeredBy = triggeredBy;
            // Every new context starts in the Started state, which only the three terminal methods
            // below change.
            SyncState = SyncState.Started;
            AnswersService = answersService;

            // Runs after EventBus is assigned because subscribing goes through it, and passes this
            // context, an ILifetimeScope, as the scope of the Scoped subscription.
            SubscribeOnEvents();
        }

        public IEventBus EventBus { get; }

        public IApiGW ApiGW { get; }

        public IDataLayer DAL { get; }

        public ISettingsService SettingsService { get; }

        public IFileManager FileManager { get; }

        public IAttachmentDownloader AttachmentDownloader { get; }
        public IUploader<IFormResponseUploadContext, FormResponse> ResponseUploader { get; }
        public IUploader<ITaskUploadContext, MyTask> TaskUploader { get; }
        public CancellationTokenSource CancellationTokenSource { get; }
        public ILogger Logger { get; set; }
        public Sync CurrentSync { get; set; }
        public string NewSyncVersion { get; private set; }
        public string NewSharedResourcesSyncVersion { get; private set; }
        public SyncSettings SyncSettings { get; private set; }
        public string AuthToken { get; }
        public SyncType SyncType { get; set; }
        public SyncState SyncState { get; private set; }
        public SyncStagesInternal Stage { get; private set; }
        public Exception Exception { get; private set;  }
        public IStorageManager<IFileManager> StorageManager { get; }
        public IStorageManager<IDbConnection> DataModelStorageManager { get; }
        public IAnswersService AnswersService { get; }
        public string DeviceUUID { get; }
        /// <summary>
        /// Failed never overwrites Canceled, so a failure that follows a cancel still reports the
        /// run as canceled.
        /// </summary>
        public void FailSync(SyncStagesInternal stage, Exception e)
        {
            // Stage and exception are recorded even when the run was already canceled, so the
            // latest failure details are kept.
            Stage = stage;
            Exception = e;

            if(SyncState != SyncState.Canceled)
                SyncState = SyncState.Failed;

            // The token is cancelled at most once, because a later terminal call finds
            // cancellation already requested and skips this.
            if (CancellationTokenSource?.IsCancellationRequested == false)
            {
                CancellationTokenSource?.Cancel();
            }

            // Both uploaders get CancelAll after the token is cancelled, and either one is skipped
            // when it is null.
            TaskUploader?.CancelAll();
            ResponseUploader?.CancelAll();

            // A run that fails before the upload stage sets CurrentSync has no detail result.
            UpdateSyncDetailResult(stage);
            // After this, data model load events no longer reach OnDataModelLoaded for this
            // context.
            UnsubscribeEvents();
        }

        /// <summary>
        /// Canceled never overwrites Failed, which makes the first terminal state win between fail
        /// and cancel.
        /// </summary>
        public void CancelSync(SyncStagesInternal stage)
        {
            // Cancel records only the stage, so Exception keeps whatever an earlier FailSync
            // stored.
            Stage = stage;

            if (SyncState != SyncState.Failed)
                SyncState = SyncState.Canceled;

            if (CancellationTokenSource?.IsCancellationRequested == false)
            {
                CancellationTokenSource?.Cancel();
            }

            TaskUploader?.CancelAll();
            ResponseUploader?.CancelAll();

            UpdateSyncDetailResult(stage);
            UnsubscribeEvents();
        }

        /// <summary>
        /// A run that was already failed or canceled keeps that state. It only unsubscribes and
        /// leaves the detail result alone.
        /// </summary>
        public void SucceedSync()
        {
            if(!SyncState.In(SyncState.Failed, SyncState.Canceled))
                SyncState = SyncState.Succeeded;

            UnsubscribeEvents();
        }


        private void SubscribeOnEvents()
        {
            EventBus.Subscribe<Synchronization.DataFlow.DataModelSyncContext>(OnDataModelLoaded,
                SubscriptionLifetime.Scoped, this);
        }

        private void UnsubscribeEvents()
        {
            EventBus.Unsubscribe<Synchronization.DataFlow.DataModelSyncContext>(OnDataModelLoaded);
        }

        /// <summary>
        /// Each loaded model is written straight to main storage under its storage id with
        /// copyFromStorage false, and the event itself serves as the data model sync context.
        /// </summary>
        private async Task OnDataModelLoaded(Synchronization.DataFlow.DataModelSyncContext @event)
        {
            await Synchronization.DataFlow.DataModels.UpdateDataModel(this, Logger, GetDMStorageId(@event.Model), @event, copyFromStorage: false, mainStorage: true);
        }

        /// <summary>
        /// Joins model id and version, and adds view id and version only when ViewId is positive:
        /// model 7 version 3 gives "7_3", and with view 2 version 5 it gives "7_3_2_5".
        /// </summary>
        public string GetDMStorageId(DataModel model) => $"{model.ModelId}_{model.ModelVersion}{(model.ViewId > 0 ? "_" + model.ViewId + "_" + model.ViewVersion : string.Empty)}";

        public Sync LastSyncMetadata { get; private set; }

        /// <summary>
        /// Total number of items the upload stage expects; at zero, NotifyItemUploaded reports 100
        /// percent straight away.
        /// </summary>
        public int ItemsToUpload { get; set; } = 0;

        public ModelDTO[] ForcedSyncModels { get; set; }

        public TelvoLia.SDK.DTO.Forms.FormDTO[] Forms { get; set; }

        /// <summary>
        /// Has no access modifier, so it is private and can only be read inside this class.
        /// </summary>
        Account Account { get; }

        public IUploader<ILogUploadContext, string> LogsUploader { get; }

        public string UserLogsDirectory { get; }

        public IFeatureService FeatureService { get; }

        public void SetSyncSettings(SyncSettings syncSettings)
        {
            SyncSettings = syncSettings ?? throw new ArgumentNullException(nameof(syncSettings));
            // The server offset comes from the settings' time zone and is set together with
            // SyncSettings.
            ServerTimeZoneOffset = syncSettings.TimeZoneId.ServerTimeZoneOffset;
        }

        public void SetLastSyncMetadata(Sync lastSyncMetadata)
        {
            LastSyncMetadata = lastSyncMetadata ?? throw new ArgumentNullException(nameof(lastSyncMetadata));
        }
        public void SetCurrentSync(Sync sync)
        {
            CurrentSync = sync ?? throw new ArgumentNullException(nameof(sync));
        }

        public void SetNewSyncVersion(string version)
        {
            NewSyncVersion = version ?? throw new ArgumentNullException(nameof(version));
        }

        public void SetNewSharedResourcesSyncVersion(string version)
        {
            NewSharedResourcesSyncVersion = version ?? throw new ArgumentNullException(nameof(version));
        }

        public void NotifyItemUploaded()
        {
            // With nothing to upload there is no ratio to compute, so full progress is published
            // without touching the counter or dividing by zero.
            if (ItemsToUpload == 0)
            {
                EventBus.Publish(new UploadAllProgressChanged(100));
                return;
            }


            Interlocked.Increment(ref _itemsUploaded);

            // The ratio is truncated, not rounded: with 3 items the first upload gives 33 and the
            // second gives 66.
            int percentUploaded =
                (int)(((double)_itemsUploaded / (double)ItemsToUpload) * 100);

            EventBus.Publish(new UploadAllProgressChanged(percentUploaded));
        }

        private int _itemsUploaded;
        private int _syncProgress = 0;
        public void NotifySyncProgressChanged(ILogger logger, int progress)
        {
            logger.Information($"Progress: {progress}");
            // Progress arrives as an absolute value and is turned into a delta against the running
            // total. At 40, a report of 55 adds 15 and the total becomes 55, and a lower report
            // gives a negative delta that moves it back.
            var diff = progress - _syncProgress;
            IncrementSyncProgress(diff);
        }

        public void IncrementSyncProgress(int value)
        {
            // The addition is atomic, and the published value is read from the field after it.
            Interlocked.Add(ref _syncProgress, value);
            EventBus.Publish(new SyncProgressChanged(_syncProgress));
        }

        public SyncTriggeredBy TriggeredBy { get;  }

        private void UpdateSyncDetailResult(SyncStagesInternal stage)
        {
            // Writes the stage and both upload counters as a JSON SyncDetailsResult into the
            // current sync record.
            CurrentSync?.SyncDetailResult = JsonConvert.SerializeObject(
                new SyncDetailsResult(stage, ItemsToUpload, _itemsUploaded));
        }
    }
}
