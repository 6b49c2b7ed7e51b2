using System;
using System.Windows;
using ToastNotifications.Core;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.UI.Extensions;


namespace TelvoLia.SDK.UI.Views.ToastNotification;

/// <summary>
/// Since most of the handler in Notification Manager requires the notification to inherit from <see cref="CustomNotificationBase"/> class.
/// This class acts as inheritance class acts solely as a workaround to it
/// </summary>
public class NegativeNotification(LanguageExt.Option<NotificationInfo> notificationInfo, MessageOptions messageOptions) 
    : CustomNotificationBase(notificationInfo, messageOptions)
{
    private NegativeNotificationPart _displayPart;

    /// <summary>
    /// The display part is created on first access and then reused for the life of this
    /// notification.
    /// </summary>
    public override NotificationDisplayPart DisplayPart => _displayPart ??= new NegativeNotificationPart(this);

    /// <summary>
    /// Six seconds is under one day, so PermanentNotificationsClearStrategy never removes this
    /// notice.
    /// </summary>
    public override TimeSpan Lifetime => TimeSpan.FromSeconds(6);

}

/// <summary>
/// Interaction logic for NegativeNotificationPart.xaml
/// </summary>
public partial class NegativeNotificationPart
{
    public NegativeNotificationPart(Views.ToastNotification.NegativeNotification negativeNotification)
    {
        // While the app is shutting down, the part is returned unbound, with no content and no
        // data context.
        if (this.IsAppShuttingDown())
            return;
        Bind(negativeNotification);

        InitializeComponent();
        DataContext = negativeNotification;
    }

    private void Button_Click(object sender, RoutedEventArgs e) => Notification.Close();
}
