/*
 * Success toast whose Message comes from a constructor argument rather than NotificationInfo and
 * which shows for 10 seconds; its image lookup is inherited from PositiveNotification.
 */
using System;
using ToastNotifications.Core;
using TelvoLia.SDK.UI.Extensions;
using LanguageExt;
using ToastNotifications.Core;


namespace TelvoLia.SDK.UI.Views.ToastNotification;

public class PositiveNotificationWithCustomText : PositiveNotification
{
    private readonly string _customText;

    public PositiveNotificationWithCustomText(
        LanguageExt.Option<NotificationInfo> notificationInfo, string customText, MessageOptions messageOptions)
        : base(notificationInfo, messageOptions) => _customText = customText;

    public string Message => _customText;

    public override TimeSpan Lifetime => TimeSpan.FromSeconds(10);
}
