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

/// <summary>
/// Everything one task upload needs: services, settings, the task itself and its cancellation
/// source.
/// </summary>
public record TaskUploadContext : UploadContextBase<MyTask>, ITaskUploadContext
{
    public IEventBus EventBus { get; init; }

    public IDataLayer DAL { get; init; }

    public Interfaces.DAL.IFileManager FileManager { get; init; }

    public IApiGW ApiGW { get; init; }

    public ISettingsService SettingsService { get; init; }

    public SyncSettings SyncSettings { get; init; }

    public string DeviceUUID { get; init; }

    public MyTask Task { get; init; }

    public SyncType SyncType { get; init; }

    public TimeSpan ServerTimeZoneOffset { get; init; }

    public IAnswersService AnswersService { get; init; }

    /// <summary>
    /// Wrapped in Some so the source can never be null; Uploader cancels and waits through it.
    /// </summary>
    public Some<CancellationTokenSource> CTS { get; init; }

    public Action<int> OnUploadProgressChanged { get; init; }

    /// <summary>
    /// Uploader log lines print the context through this, so they show the task id.
    /// </summary>
    public override string ToString() => $"Task {Task.TaskId}";
}
