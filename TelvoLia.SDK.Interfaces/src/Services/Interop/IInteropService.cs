/*
 * Queries the host for internet connection state, a hardware profile, whether the app is active,
 * the last close time and the downloads path. It also gets and sets the bulk-actions notification
 * flags and usage count.
 */
namespace TelvoLia.SDK.Interfaces.Services.Interop;

using System;
using LanguageExt;

public interface IInteropService
{
    bool GetInternetConnectionState();

    string GetHardwareProfile();

    bool IsApplicationActive();

    Option<DateTime> GetLastAppCloseTime();

    bool IsBulkActionsFeatureNotificationShown();

    void SetBulkActionsFeatureNotificationShown();

    bool IsBulkActionsFeedbackNotificationShown();

    void SetBulkActionsFeedbackNotificationShown();

    int GetBulkActionsUsageCount();

    void SetBulkActionsUsageCount(int value);

    string GetDownloadsPath();
}
