/*
 * Plain data for one notification: its type, message, grouping template, image resource key and
 * action button label.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

public class NotificationInfo
{
    public NotificationTypes NotificationType { get; set; }

    public string Message { get; set; }

    public string GroupingMessageTemplate { get; set; }
    
    public string ImageResourceName { get; set; }

    public string ActionLabel { get; set; }
}
