/*
 * Bundles what one task upload needs: services, settings, device id, sync type, server offset,
 * cancellation source and a progress callback. The base receives a key built from the task's Id,
 * the task itself, the unwrapped cancellation source and three empty callbacks. The uploader
 * stores waiting contexts by this key, so contexts for the same Id share one key.
 */
using LanguageExt;
using NodaTime;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Tasks;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public record TaskUploadContext
(
    IEventBus EventBus,
    IDataLayer DAL,
    Interfaces.DAL.IFileManager FileManager,
    IApiGW ApiGW,
    ISettingsService SettingsService,
    SyncSettings SyncSettings,
    string DeviceUUID,
    MyTask Task,
    SyncType SyncType,
    TimeSpan ServerTimeZoneOffset,
    IAnswersService AnswersService,
    Some<CancellationTokenSource> CTS,
    Action<int> OnUploadProgressChanged
) : UploadContextBase<MyTask>(
        $"Task.Id.{Task.Id}",
        Task,
        CTS.Value,
        _ => {},
        () => {},
        () => {}
), ITaskUploadContext
{
    // Log lines name the context by TaskId rather than the Id used in the key.
    public override string ToString() => $"Task {Task.TaskId}";
}
