/*
 * Display part for PositiveNotificationWithActionAndProgress, bound to it as DataContext; the
 * close button closes the toast and then invokes the dismiss callback if one was given.
 */
using System.Windows;
using ToastNotifications.Core;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

/// <summary>
/// Interaction logic for PositiveNotificationWithActionAndProgressPart.xaml
/// </summary>
public partial class PositiveNotificationWithActionAndProgressPart
{
    private readonly PositiveNotificationWithActionAndProgress _positiveNotificationWithAction;

    public PositiveNotificationWithActionAndProgressPart(PositiveNotificationWithActionAndProgress positiveNotification)
    {
        if (this.IsAppShuttingDown())
            return;

        Bind(positiveNotification);
        InitializeComponent();
        DataContext = _positiveNotificationWithAction = positiveNotification;
    }

    /// <summary>
    /// The null-conditional covers a part whose constructor returned early at shutdown and never
    /// set the field.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        Notification.Close();
        _positiveNotificationWithAction?.OnNotificationDismissed.IfSome(action => action.Invoke());
    }
}
