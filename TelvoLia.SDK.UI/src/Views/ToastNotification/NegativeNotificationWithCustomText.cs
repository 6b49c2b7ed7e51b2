/*
 * Error toast whose Message comes from a constructor argument instead of NotificationInfo;
 * otherwise it keeps NegativeNotification's behaviour but stays 8 seconds instead of 6.
 */
using ToastNotifications.Core;
using System;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Extensions;
using LanguageExt;
using ToastNotifications.Core;


namespace TelvoLia.SDK.UI.Views.ToastNotification;

public class NegativeNotificationWithCustomText : NegativeNotification
{
    private readonly string _customText;

    public NegativeNotificationWithCustomText(
        LanguageExt.Option<NotificationInfo> notificationInfo, string customText, MessageOptions messageOptions)
        : base(notificationInfo, messageOptions) => _customText = customText;

    public string Message => _customText;

    public override TimeSpan Lifetime => TimeSpan.FromSeconds(8);
}
