using System;
using System.Windows;
using System.Windows.Media;
using LanguageExt;
using ToastNotifications.Core;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

/// <summary>
/// Since most of the handler in Notification Manager requires the notification to inherit from <see cref="CustomNotificationBase"/> class.
/// This class acts as inheritance class acts solely as a workaround to it
/// </summary>
public class PositiveNotification : CustomNotificationBase
{
    private PositiveNotificationPart _displayPart;

    /// <summary>
    /// The display part is created once and reused.
    /// </summary>
    public override NotificationDisplayPart DisplayPart => _displayPart ??= new PositiveNotificationPart(this);

    public PositiveNotification(
        LanguageExt.Option<NotificationInfo> notificationInfo, MessageOptions messageOptions) : base(notificationInfo, messageOptions) =>
        notificationInfo.IfSome(_ => {
                // With no image name, Image stays null.
                if(!string.IsNullOrEmpty(_.ImageResourceName))
                {
                    // Only the first merged dictionary whose Source ends with "Images.xaml" is
                    // searched. If there is none, or the key is absent or not an ImageSource,
                    // Image stays null.
                    Application.Current.Resources.MergedDictionaries
                        .Find(a => a.Source?.ToString().EndsWith("Images.xaml") ?? false)
                        .IfSome(dictionary => Image = dictionary[_.ImageResourceName] as ImageSource);
                }
                
            });

    /// <summary>
    /// Five seconds is under one day, so clearing permanent notices leaves this one.
    /// </summary>
    public override TimeSpan Lifetime => TimeSpan.FromSeconds(5);

    public ImageSource Image { get; private set; }
}

/// <summary>
/// Interaction logic for PositiveNotificationPart.xaml
/// </summary>
public partial class PositiveNotificationPart
{
    public PositiveNotificationPart(Views.ToastNotification.PositiveNotification positiveNotification)
    {
        // During shutdown the part is left unbound and without content.
        if (this.IsAppShuttingDown())
            return;
        Bind(positiveNotification);

        InitializeComponent();
        DataContext = positiveNotification;
    }

    private void Button_Click(object sender, RoutedEventArgs e) => Notification.Close();
}
