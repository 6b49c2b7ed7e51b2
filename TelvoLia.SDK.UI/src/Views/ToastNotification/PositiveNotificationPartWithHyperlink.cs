/*
 * Display part for PositiveNotificationWithHyperlink, with that notification as its DataContext;
 * the toast closes from either the close button or a click on the link.
 */
using ToastNotifications.Core;
using System.Windows;
using System.Windows.Navigation;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

/// <summary>
/// Interaction logic for PositiveNotificationPartWithHyperlink.xaml
/// </summary>
public partial class PositiveNotificationPartWithHyperlink
{
    public PositiveNotificationPartWithHyperlink(ToastNotification.PositiveNotificationWithHyperlink positiveNotification)
    {
        if (this.IsAppShuttingDown())
            return;

        Bind(positiveNotification);
        InitializeComponent();
        DataContext = positiveNotification;
    }

    private void Button_Click(object sender, RoutedEventArgs e) => Notification.Close();

    /// <summary>
    /// Passes the clicked URI as a string to StartProcessUsingShellExecute and then closes the
    /// toast, so following the link also dismisses it.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        e.Uri.ToString().StartProcessUsingShellExecute();
        Notification.Close();
    }
}
