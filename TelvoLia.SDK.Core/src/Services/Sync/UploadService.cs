/*
 * Wraps one task upload in a TaskUploadContext and queues it on the shared uploader, which decides
 * when the upload runs. When the uploader reports completion, the service publishes TaskUploaded
 * on the event bus and then passes the result to the caller's callback. All collaborators are
 * stored at construction. Sync settings are read through a delegate at each upload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Sync;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.Synchronization.DataFlow;

namespace TelvoLia.SDK.Core.Services.Sync
{
    public class UploadService : IUploadService
    {
        private readonly IUploader<ITaskUploadContext, MyTask> _uploader;
        private readonly IEventBus _eventBus;
        private readonly IDataLayer _dataLayer;
        private readonly IFileManager _fileManager;
        private readonly string _deviceId;
        private readonly IApiGW _apiGW;
        private readonly ISettingsService _settingsService;
        private readonly IAnswersService _answersService;
        /// <summary>
        /// Evaluated on every UploadTask call rather than captured once, so later uploads see the
        /// current sync settings.
        /// </summary>
        private readonly Func<DTO.Entities.SyncSettings> _getSyncSettings;

        public UploadService(IUploader<ITaskUploadContext, MyTask> uploader, IEventBus eventBus, IDataLayer dataLayer, IFileManager fileManager, IApiGW apiGW, ISettingsService settingsService, IAnswersService answersService, Func<DTO.Entities.SyncSettings> getSyncSettings, DeviceIdentifier deviceId)
        {
            _uploader = uploader;
            _eventBus = eventBus;
            _dataLayer = dataLayer;
            _fileManager = fileManager;
            _apiGW = apiGW;
            _settingsService = settingsService;
            _getSyncSettings = getSyncSettings;
            // The device identifier is unwrapped once here and the same string goes into every
            // upload context.
            _deviceId = deviceId.Value;
            _answersService = answersService;
        }

        public Task<bool> UploadTask(MyTask task, Action<int> onUploadProgressChanged, Action<MyTask, bool> onUploadFinished, CancellationTokenSource cancellationTokenSource)
        {
            // The sync settings delegate is called twice: once for the context and once for the
            // time-zone offset. With '?.', null settings give a null TimeZoneId before
            // ServerTimeZoneOffset is read. The returned task is whatever Enqueue returns.
            return _uploader.Enqueue(
                new TaskUploadContext(
                    _eventBus,
                    _dataLayer,
                    _fileManager,
                    _apiGW,
                    _settingsService,
                    _getSyncSettings(),
                    _deviceId,
                    task,
                    SyncType.UploadOnly,
                    (_getSyncSettings()?.TimeZoneId).ServerTimeZoneOffset,
                    _answersService,
                    cancellationTokenSource,
                    onUploadProgressChanged
                ),
                (c, status) =>
                {
                    // The event uses the captured task's id and fires before the caller's
                    // callback. The callback is optional, hence '?.'.
                    _eventBus.Publish(new TaskUploaded(task.TaskId));
                    onUploadFinished?.Invoke(c, status);
                }
            );
        }
    }
}
