/*
 * Records analytics events for sync results, PDF export status and duration, session start and
 * bulk-action usage. It also exposes OnEventTracked so listeners can receive GA4Event values.
 */
namespace TelvoLia.SDK.Interfaces.Services.Analytics;

using System;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Analytics;

public interface IAnalyticsService
{
    void TrackSyncEvent(SyncInfo syncInfo);

    void TrackExportToPDF(EventStatus eventStatus, TimeSpan duration);

    void TrackSessionStart(string osVersion, string appVersion, string device_name);

    void TrackBulkActionsNewFeatureNotification();

    void TrackBulkActionsPanelOpened(BulkActionSource source);

    void TrackBulkActionExecuted(BulkActionSource source, BulkActionType actionType);

    event Action<GA4Event> OnEventTracked;
}
