/*
 * Extends the generic upload context for form responses with the services an upload needs, along
 * with the response, the sync settings and the sync type. Every member here is read-only.
 */
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;

namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface IFormResponseUploadContext : IUploadContext<FormResponse>
    {
        IAnswersService AnswersService { get; }

        IApiGW ApiGW { get; }

        CancellationTokenSource CTS { get; }

        IDataLayer DAL { get; }

        string? DeviceUUID { get; }

        IEventBus EventBus { get; }

        IFileManager FileManager { get; }

        Action<int> OnUploadProgressChanged { get; }

        /// <summary>
        /// C# is case-sensitive, so this lower-case onUploadSuccess is a separate member from the
        /// inherited OnUploadSuccess.
        /// </summary>
        Action<FormResponse> onUploadSuccess { get; }

        FormResponse Response { get; }

        ISettingsService SettingsService { get; }

        SyncSettings SyncSettings { get; }

        SyncType SyncType { get; }
    }
}
