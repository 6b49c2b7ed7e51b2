/*
 * Success toast with an action button, an optional dismiss callback, and a message read from
 * NotificationInfo. The command wraps the given action, and DisplayPart lazily creates one
 * PositiveNotificationWithActionPart bound to this instance.
 */
using LanguageExt;
using ToastNotifications.Core;
using System;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

public class PositiveNotificationWithAction(
    LanguageExt.Option<NotificationInfo> notificationInfo,
    MessageOptions messageOptions,
    Action action,
    Func<bool> isActionVisible,
    Option<Action> onNotificationDismissed)
    : PositiveNotification(notificationInfo, messageOptions)
{
    private PositiveNotificationWithActionPart _displayPart;

    private readonly Func<bool> _isActionVisible = isActionVisible;

    public string ActionLabel => NotificationInfo.ActionLabel;

    public SimpleActionCommand ActionCommand { get; set; } = new(action);

    public Option<Action> OnNotificationDismissed { get; } = onNotificationDismissed;

    public override NotificationDisplayPart DisplayPart => _displayPart ??= new PositiveNotificationWithActionPart(this);

    /// <summary>
    /// 8 seconds, which is 3 more than a plain PositiveNotification.
    /// </summary>
    public override TimeSpan Lifetime => TimeSpan.FromSeconds(8);

    /// <summary>
    /// Re-evaluated on each read; a null delegate means visible.
    /// </summary>
    public bool ActionVisible => _isActionVisible?.Invoke() ?? true;

    public string Message => NotificationInfo.Message;
}
