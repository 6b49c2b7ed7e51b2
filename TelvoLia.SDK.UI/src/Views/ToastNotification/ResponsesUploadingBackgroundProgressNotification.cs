using LanguageExt;
using ToastNotifications.Core;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

/// <summary>
/// The kind of toast that shows submitted responses uploading in the background; ResponsesUploadNotificationsClearStrategy
/// removes these. Nothing in the code shows one yet.
/// </summary>
public abstract class ResponsesUploadingBackgroundProgressNotification(Option<NotificationInfo> notificationInfo, MessageOptions messageOptions)
    : CustomNotificationBase(notificationInfo, messageOptions);
