/*
 * Display part for PositiveNotificationWithAction; its close button closes the toast and then runs
 * the optional dismiss callback.
 */
using System.Windows;
using ToastNotifications.Core;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

/// <summary>
/// Interaction logic for PositiveNotificationWithActionPart.xaml
/// </summary>
public partial class PositiveNotificationWithActionPart
{
    private readonly PositiveNotificationWithAction _positiveNotificationWithAction;

    public PositiveNotificationWithActionPart(PositiveNotificationWithAction positiveNotification)
    {
        // During shutdown the constructor returns before Bind and InitializeComponent, leaving an
        // empty part with no DataContext.
        if (this.IsAppShuttingDown())
            return;

        Bind(positiveNotification);
        InitializeComponent();
        DataContext = _positiveNotificationWithAction = positiveNotification;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        Notification.Close();
        _positiveNotificationWithAction?.OnNotificationDismissed.IfSome(action => action.Invoke());
    }
}
