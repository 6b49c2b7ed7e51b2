/*
 * Queues GA4 analytics events and sends them in the background through the API gateway. Each Track
 * method builds an event name and string parameters. CreateEvent then adds engagement time, user
 * id and portal id, taken from the user-info getter when the event is created. The event is
 * written to an unbounded channel, so tracking never waits on the network. A loop started in the
 * constructor drains the channel one event at a time, raises OnEventTracked after each successful
 * send, and logs and drops any event whose send throws.
 */
using System.Threading.Channels;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Analytics;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using Serilog;

namespace TelvoLia.SDK.Core.Services;

public class AnalyticsService : IAnalyticsService
{
    private readonly IApiGW _apiGW;
    private readonly ILogger _logger;
    private readonly UserInfoGetter _userInfoGetter;
    /// <summary>
    /// Unbounded, so events build up in memory while sending is slow. Nothing here completes the
    /// writer, so the reader loop keeps waiting for new events.
    /// </summary>
    private readonly Channel<GA4Event> _events = System.Threading.Channels.Channel.CreateUnbounded<GA4Event>();
    public event Action<GA4Event> OnEventTracked;

    public AnalyticsService(IApiGW apiGW, UserInfoGetter userInfoGetter, ILogger logger)
    {
        _apiGW = apiGW;
        _userInfoGetter = userInfoGetter;
        _logger = logger;
        
        // WaitToReadAsync returns false only once the writer is completed; the inner TryRead loop
        // empties everything buffered before waiting again, and sends stay strictly in queue
        // order.
        Task.Run(async () =>
        {
            while (await _events.Reader.WaitToReadAsync())
            {
                while (_events.Reader.TryRead(out var e))
                {
                    try
                    {
                        await _apiGW.SendGA4Event(e, _logger, CancellationToken.None);
                        // Runs on the background loop's thread and only after the send returned;
                        // an exception from a handler is caught below and logged like a send
                        // failure.
                        OnEventTracked?.Invoke(e);
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged and the event is not queued again.
                        _logger.Error($"An exception while sending GA4 event: {ex.Message}");
                    }
                }
            }
        });
    }

    public void TrackSyncEvent(SyncInfo syncInfo)
    {
        // Both helper functions run while this dictionary is built, so an unsupported type,
        // subtype or state throws NotSupportedException before anything is queued. Duration is cut
        // to whole seconds: 90.9 s gives "90".
        var parameters = new Dictionary<string, string>
        {
            { "duration_sec", ((long)syncInfo.Duration.TotalSeconds).ToString() },
            { "type", GetSyncType(syncInfo.SyncType, syncInfo.SyncSubType) },
            { "results", GetSyncStatus(syncInfo.SyncState) },
        };
        _events.Writer.TryWrite(CreateParameteredEventByName("sync_complete", parameters));
        return;

        // Incremental and Full ignore the subtype; a new sync and one that reloaded the shared
        // resources count as full. UploadOnly with no subtype counts as uploading all.
        string GetSyncType(global::TelvoLia.SDK.DTO.SyncType type, Option<SyncSubType> syncSubType) => type switch
        {
            global::TelvoLia.SDK.DTO.SyncType.Incremental => SyncEventType.Incremental.ToString("g").ToLower(),
            global::TelvoLia.SDK.DTO.SyncType.Full or global::TelvoLia.SDK.DTO.SyncType.New or global::TelvoLia.SDK.DTO.SyncType.SkipResources => SyncEventType.Full.ToString("g").ToLower(),
            global::TelvoLia.SDK.DTO.SyncType.UploadOnly when syncSubType.IsNone => SyncEventType.Upload_All.ToString("g").ToLower(),
            global::TelvoLia.SDK.DTO.SyncType.UploadOnly when syncSubType.IsSome => syncSubType.Match(subType => subType switch
            {
                SyncSubType.AutoUpload => SyncEventType.Upload_Automatic.ToString("g").ToLower(),
                SyncSubType.SingleUpload => SyncEventType.Single_Upload.ToString("g").ToLower(),
                _ => throw new NotSupportedException($"Sync type: {type:g} with sync subtype: {subType:g} is not supported"),
            }, () => SyncEventType.Upload_All.ToString("g").ToLower()),
            _ => throw new NotSupportedException($"Sync type: {type:g} is not supported")
        };

        // Maps to lowercase EventStatus names: Succeeded gives "success", Canceled gives
        // "cancelled" and Failed gives "failed".
        string GetSyncStatus(SyncState state) => state switch
        {
            SyncState.Succeeded => EventStatus.Success.ToString("g").ToLower(),
            SyncState.Canceled => EventStatus.Cancelled.ToString("g").ToLower(),
            SyncState.Failed => EventStatus.Failed.ToString("g").ToLower(),
            _ => throw new NotSupportedException($"Sync state: {state:g} is not supported"),
        };
    }

    /// <summary>
    /// The status is sent as its lowercase enum name, e.g. EventStatus.Failed gives "failed".
    /// </summary>
    public void TrackExportToPDF(EventStatus eventStatus, TimeSpan duration)
    {
        var parameters = new Dictionary<string, string>
        {
            { "duration_sec", ((long)duration.TotalSeconds).ToString() },
            { "status", eventStatus.ToString("g").ToLower() },
        };
        _events.Writer.TryWrite(CreateParameteredEventByName("export_pdf_completed", parameters));
    }

    public void TrackSessionStart(string osVersion, string appVersion, string deviceName)
    {
        var parameters = new Dictionary<string, string>
        {
            { "os_version", osVersion },
            { "app_version", appVersion },
            { "device_name", deviceName },
        };
        _events.Writer.TryWrite(CreateParameteredEventByName("session_start", parameters));
    }

    public void TrackBulkActionsNewFeatureNotification()
    {
        _events.Writer.TryWrite(CreateParameterlessEventByName("bulk_notification"));
    }

    public void TrackBulkActionsPanelOpened(BulkActionSource source)
    {
        // Underscores become spaces but case is kept, unlike action_type, which is also
        // lowercased.
        var parameters = new Dictionary<string, string>
        {
            { "page", source.ToString("g").Replace('_', ' ') }
        };
        _events.Writer.TryWrite(CreateParameteredEventByName("bulk_menu", parameters));
    }

    public void TrackBulkActionExecuted(BulkActionSource source, BulkActionType actionType)
    {
        var parameters = new Dictionary<string, string>
        {
            { "page", source.ToString("g").Replace('_', ' ') },
            { "action_type", actionType.ToString("g").ToLower().Replace('_', ' ') }
        };
        _events.Writer.TryWrite(CreateParameteredEventByName("bulk_action", parameters));
    }

    /// <summary>
    /// The getter is called for every event, so each event carries the user and portal ids current
    /// when it was tracked.
    /// </summary>
    private GA4Event CreateParameterlessEventByName(string eventName) =>
        CreateEvent(eventName, new Dictionary<string, string>(), _userInfoGetter());

    private GA4Event CreateParameteredEventByName(string eventName, IDictionary<string, string> parameters) =>
        CreateEvent(eventName, parameters, _userInfoGetter());

    /// <summary>
    /// Copies the caller's parameters into a new dictionary and adds three fixed keys; the
    /// initializer uses Add, so a caller parameter with one of these keys throws ArgumentException.
    /// engagement_time_msec is always "1".
    /// </summary>
    private GA4Event CreateEvent(string eventName, IDictionary<string, string> parameters, UserInfo userInfo) => new
    (
        eventName,
        new Dictionary<string, string>(parameters)
        {
            { "engagement_time_msec", "1" },
            { "user_id", userInfo.UserId },
            { "portal_id", userInfo.PortalId }
        }
    );
}
