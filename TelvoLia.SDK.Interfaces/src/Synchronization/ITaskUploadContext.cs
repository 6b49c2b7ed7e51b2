/*
 * Task counterpart of the form response upload context. It adds the server time zone offset and
 * the task being uploaded. Every member is init-only, so its value is fixed once the object is
 * initialized. CTS is wrapped in LanguageExt Some, which cannot hold null.
 */
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;

namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface ITaskUploadContext : IUploadContext<MyTask>
    {
        IAnswersService AnswersService { get; init; }

        IApiGW ApiGW { get; init; }

        Some<CancellationTokenSource> CTS { get; init; }

        IDataLayer DAL { get; init; }

        string? DeviceUUID { get; init; }

        IEventBus EventBus { get; init; }

        IFileManager FileManager { get; init; }

        Action<int> OnUploadProgressChanged { get; init; }

        TimeSpan ServerTimeZoneOffset { get; init; }

        ISettingsService SettingsService { get; init; }

        SyncSettings SyncSettings { get; init; }

        SyncType SyncType { get; init; }

        MyTask Task { get; init; }
    }
}
