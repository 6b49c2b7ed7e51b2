/*
 * Success toast with a header, body text and a clickable link, drawn by
 * PositiveNotificationPartWithHyperlink. It derives directly from CustomNotificationBase and
 * repeats PositiveNotification's image lookup. Its one-day Lifetime places it among the
 * notifications PermanentNotificationsClearStrategy removes.
 */
using System;
using ToastNotifications.Core;
using ToastNotifications.Core;
using System.Windows;
using System.Windows.Media;
using LanguageExt;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

/// <summary>
/// Since most of the handler in Notification Manager requires the notification to inherit from <see cref="CustomNotificationBase"/> class.
/// This class acts as inheritance class acts solely as a workaround to it
/// </summary>
public class PositiveNotificationWithHyperlink : CustomNotificationBase
{
    private PositiveNotificationPartWithHyperlink _displayPart;

    public override NotificationDisplayPart DisplayPart => _displayPart ??= new PositiveNotificationPartWithHyperlink(this);

    public PositiveNotificationWithHyperlink(
        LanguageExt.Option<NotificationInfo> notificationInfo, MessageOptions messageOptions, string header, string text, string hyperlinkText, string hyperlink) : base(notificationInfo, messageOptions)
    {
        // Runs only when NotificationInfo is present and names an image. It reads that key from
        // the first merged dictionary whose Source ends with Images.xaml. If no such dictionary
        // exists, or the value is not an ImageSource, Image is left null.
        notificationInfo.IfSome(_ => {
            if(!string.IsNullOrEmpty(_.ImageResourceName))
            {
                Application.Current.Resources.MergedDictionaries
                    .Find(a => a.Source?.ToString().EndsWith("Images.xaml") ?? false)
                    .IfSome(dictionary => Image = dictionary[_.ImageResourceName] as ImageSource);
            }
            
        });

        Header = header;
        Text = text;
        HyperlinkText = hyperlinkText;
        Hyperlink = hyperlink;
    }

    public override TimeSpan Lifetime => TimeSpan.FromDays(1);

    public ImageSource Image { get; private set; }

    public string Header { get; }

    public string Text { get; }

    public string HyperlinkText { get; }

    public string Hyperlink { get; }
}
