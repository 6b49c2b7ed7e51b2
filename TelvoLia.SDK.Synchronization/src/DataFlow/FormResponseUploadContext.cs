/*
 * Gathers everything needed to upload one form response into an immutable record: services,
 * settings, device id, sync type and the upload callbacks. The key, response, cancellation source
 * and outcome callbacks go to the generic base. The progress callback stays only on this record.
 */
using System;
using System.Threading;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

/// <summary>
/// The base key is "Response.OfflineId." followed by the response's OfflineId, so the key is tied
/// to the response's offline identity.
/// </summary>
public record FormResponseUploadContext
(
    IEventBus EventBus,
    IDataLayer DAL,
    IFileManager FileManager,
    IApiGW ApiGW,
    ISettingsService SettingsService,
    SyncSettings SyncSettings,
    string DeviceUUID,
    FormResponse Response,
    SyncType SyncType,
    IAnswersService AnswersService,
    CancellationTokenSource CTS,
    Action<int> OnUploadProgressChanged, // called as to report progress
    Action OnUploadFailed,
    Action OnUploadCancelled,
    Action<FormResponse> onUploadSuccess
) : UploadContextBase<FormResponse>(
        $"Response.OfflineId.{Response.OfflineId.ToString()}",
        Response,
        CTS,
        onUploadSuccess, OnUploadFailed, OnUploadCancelled
), IFormResponseUploadContext
{
    /// <summary>
    /// Produces "Response " followed by the OfflineId.
    /// </summary>
    public override string ToString() => "Response " + Response.OfflineId;
}
