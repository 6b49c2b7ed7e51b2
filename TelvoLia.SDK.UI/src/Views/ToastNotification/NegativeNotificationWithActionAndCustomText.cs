/*
 * Defines an error toast that carries a custom message, an action button and an optional dismiss
 * callback, along with the WPF part that draws it. The notification holds the command, label and
 * visibility test. Its DisplayPart lazily builds one part bound to it. The part's close button
 * closes the toast and then runs the dismiss callback. With a one-day Lifetime, it is among the
 * notifications PermanentNotificationsClearStrategy selects for removal.
 */
using System;
using ToastNotifications.Core;
using System.Windows;
using LanguageExt;
using ToastNotifications.Core;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

/// <summary>
/// Interaction logic for NegativeNotificationWithActionAndCustomTextPart.xaml
/// </summary>
public partial class NegativeNotificationWithActionAndCustomTextPart
{
    private readonly NegativeNotificationWithActionAndCustomText _positiveNotificationWithAction;

    public NegativeNotificationWithActionAndCustomTextPart(NegativeNotificationWithActionAndCustomText positiveNotification)
    {
        if (this.IsAppShuttingDown())
            return;

        Bind(positiveNotification);
        InitializeComponent();
        // The same instance serves as the DataContext and is kept in the field, so the close
        // handler can reach its dismiss callback.
        DataContext = _positiveNotificationWithAction = positiveNotification;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        Notification.Close();
        // Within this code, only this handler invokes OnNotificationDismissed, and only after
        // Close; the null check covers a part whose constructor returned early.
        _positiveNotificationWithAction?.OnNotificationDismissed.IfSome(action => action.Invoke());
    }
}

public class NegativeNotificationWithActionAndCustomText(
    LanguageExt.Option<NotificationInfo> notificationInfo,
    string customText,
    MessageOptions messageOptions,
    Action action,
    Func<bool> isActionVisible,
    Option<Action> onNotificationDismissed)
    : NegativeNotificationWithCustomText(notificationInfo, customText, messageOptions)
{
    private NegativeNotificationWithActionAndCustomTextPart _displayPart;

    private readonly Func<bool> _isActionVisible = isActionVisible;

    public string ActionLabel => NotificationInfo.ActionLabel;

    public SimpleActionCommand ActionCommand { get; set; } = new(action);

    public Option<Action> OnNotificationDismissed { get; } = onNotificationDismissed;

    public override NotificationDisplayPart DisplayPart => _displayPart ??= new NegativeNotificationWithActionAndCustomTextPart(this);

    public override TimeSpan Lifetime => TimeSpan.FromDays(1);

    /// <summary>
    /// Evaluated on every read, so visibility can change while the toast is shown; a null delegate
    /// means the button is visible.
    /// </summary>
    public bool ActionVisible => _isActionVisible?.Invoke() ?? true;
}
