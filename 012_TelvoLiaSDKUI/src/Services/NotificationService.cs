using LanguageExt;
using ToastNotifications;
using ToastNotifications.Core;
using System;
using System.Windows;
using System.Windows.Threading;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.UI.Views.ToastNotification;
using static System.Windows.Application;

namespace TelvoLia.SDK.UI.Services;

/// <summary>
/// Turns notification request events from the event bus into toast notices on the main window. It
/// also keeps the localized texts in step with the current language.
/// </summary>
public class NotificationService : INotificationService
{
    private readonly IEventBus _eventBus;
    /// <summary>
    /// Shared by every static text lookup here. It has to be initialized before _notificationInfos,
    /// which reads from it during static initialization.
    /// </summary>
    private static readonly ResourceHandler _resourceHandler = new();

    /// <summary>
    /// These properties read the resource again on every access, not once. FillNotifications
    /// therefore picks up the language that is current at the moment it runs.
    /// </summary>
    private static string DefaultSuccessNotificationMessage => _resourceHandler.GetResource<string>("Toast.DefaultSuccessNotificationMessage");
    private static string DefaultFailNotificationMessage => _resourceHandler.GetResource<string>("Toast.DefaultFailNotificationMessage");
    private static string DefaultMultipleSuccessNotificationMessage => _resourceHandler.GetResource<string>("Toast.DefaultMultipleSuccessNotificationMessage");
    private static string DefaultMultipleFailNotificationMessage => _resourceHandler.GetResource<string>("Toast.DefaultMultipleFailNotificationMessage");
    /// <summary>
    /// Built once when the class is first used and rebuilt on every LanguageChanged, so each entry
    /// holds the text of the language that was active when the map was filled. Static field
    /// initializers run in the order they are written, so _resourceHandler must stay declared above
    /// this field or FillNotifications would run before it exists.
    /// </summary>
    private static Map<NotificationTypes, NotificationInfo> _notificationInfos = FillNotifications();

    /// <summary>
    /// Static, so every NotificationService instance and its notifier share one lifetime supervisor
    /// and one count of visible notices. The argument 5 is the maximum the supervisor keeps on
    /// screen at once.
    /// </summary>
    private static readonly ToastNotificationLifetimeAndCountSupervisor _lifetimeSupervisor =
        new(5);

    /// <summary>
    /// Publishes true while at least one notice is tracked by the supervisor and false once none
    /// are. The value is read when the supervisor raises a show or close request.
    /// </summary>
    private void UpdateNotificationAreaState() => _eventBus.Publish(new NotificationAreaStateChanged(_lifetimeSupervisor.Count > 0));

    /// <summary>
    /// One options object is shared by every notice created here, and all of them get a close
    /// button.
    /// </summary>
    private readonly MessageOptions _notifierMessageOptions = new()
    {
        ShowCloseButton = true
    };

    /// <summary>
    /// An instance field initializer runs before the constructor body. It reads
    /// Application.Current.MainWindow and its dispatcher, so the service must be created after the
    /// main window exists and from code that can reach Application.Current.
    /// </summary>
    private readonly Notifier _notifier = new(cfg =>
    {
        // Notices stack in the bottom right corner of the main window, offset 24 from each of the
        // two edges.
        cfg.PositionProvider = new MainWindowPositionProvider(
            Current.MainWindow, 
            ToastNotifications.Position.Corner.BottomRight, 
            24, 
            24);
        // Hands the shared static supervisor to this notifier, so the 5-notice limit and the
        // area-state count span all instances.
        cfg.LifetimeSupervisor = _lifetimeSupervisor;
        // Every notice is 368 wide, whatever its text length. Longer texts have to wrap or be cut
        // by the views themselves.
        cfg.DisplayOptions.Width = 368;
        cfg.Dispatcher = Current.Dispatcher;
        // Keeps notices from floating above windows of other applications.
        cfg.DisplayOptions.TopMost = false;
    });

    /// <summary>
    /// Wires every notification request event to the notifier. Clear, notify and language events
    /// all arrive through the bus passed in here.
    /// </summary>
    public NotificationService(IEventBus eventBus)
    {
        _eventBus = eventBus;
        // These handlers go onto the static supervisor, so each constructed service adds another
        // pair. With two instances, every show or close publishes NotificationAreaStateChanged
        // twice.
        _lifetimeSupervisor.ShowNotificationRequested += (_, _) => UpdateNotificationAreaState();
        _lifetimeSupervisor.CloseNotificationRequested += (_, _) => UpdateNotificationAreaState();
        // Bus events may be raised on any thread, but the notifier and the notice views are UI
        // objects. Each handler therefore marshals to the application dispatcher.
        // Dispatcher.Invoke is synchronous, so the publisher waits until the notice has been
        // queued or the clear has finished.
        _eventBus
            .Subscribe<SubmittedResponsesUploadNotificationsRemovalRequested>(@event => 
                Current.Dispatcher
                .Invoke(() => _notifier.ClearMessages(new ResponsesUploadNotificationsClearStrategy())))
            .Subscribe<PermanentNotificationsRemovalRequested>(@event =>
                Current.Dispatcher
                .Invoke(() => _notifier.ClearMessages(new PermanentNotificationsClearStrategy())))
            .Subscribe<PositiveNotificationRequested>(@event => Current.Dispatcher.Invoke(() =>
                _notifier.Notify(() => new PositiveNotification(GetNotificationInfo(@event.NotificationType), _notifierMessageOptions))))
            .Subscribe<PositiveNotificationWithHyperlinkRequested>(@event => Current.Dispatcher.Invoke(() =>
                _notifier.Notify(() => new PositiveNotificationWithHyperlink(GetNotificationInfo(@event.NotificationType), _notifierMessageOptions, @event.Header, @event.Text,
                    @event.HyperlinkText, @event.Hyperlink))))
            .Subscribe<PositiveNotificationWithCustomTextRequested>(@event => Current.Dispatcher.Invoke(() =>
                _notifier.Notify(() => new PositiveNotificationWithCustomText(GetNotificationInfo(@event.NotificationType), @event.CustomText, _notifierMessageOptions))))
            .Subscribe<PositiveNotificationWithActionRequested>(@event => Current.Dispatcher.Invoke(() =>
                _notifier.Notify(() =>
                {
                    // An unknown NotificationType gives None here, not an exception. None is
                    // passed on to the notice constructor as it is.
                    var notificationInfo = GetNotificationInfo(@event.NotificationType);
                    // When the event carries a message and the type is known, that message
                    // replaces the localized default before the view is built. When either one is
                    // missing, the default text stays.
                    @event.Message.IfSome(m => notificationInfo.IfSome(n => n.Message = m));
                    return new PositiveNotificationWithAction(notificationInfo, _notifierMessageOptions, @event.Action, @event.IsActionVisible, @event.OnNotificationDismissed);
                })))
            .Subscribe<PositiveNotificationWithActionAndProgressRequested>(@event => Current.Dispatcher.Invoke(() =>
                _notifier.Notify(() =>
                {
                    var notificationInfo = GetNotificationInfo(@event.NotificationType);
                    // Same replacement as in the action handler above, applied before the progress
                    // view is built.
                    @event.Message.IfSome(m => notificationInfo.IfSome(n => n.Message = m));
                    // The view also receives the raw event message. When the event carries no
                    // message it gets an empty string, while the NotificationInfo keeps its
                    // localized default.
                    return new PositiveNotificationWithActionAndProgress(notificationInfo, _notifierMessageOptions, @event.Action,
                        @event.Message.Match<string>(message => message, () => string.Empty), @event.IsActionVisible, @event.OnNotificationDismissed, @event.ProgressChannel);
                })))
            .Subscribe<NegativeNotificationRequested>(@event => Current.Dispatcher.Invoke(() =>
                _notifier.Notify(() => new NegativeNotification(GetNotificationInfo(@event.NotificationType), _notifierMessageOptions))))
            .Subscribe<NegativeNotificationWithCustomTextRequested>(@event => Current.Dispatcher.Invoke(() =>
                _notifier.Notify(() => new NegativeNotificationWithCustomText(GetNotificationInfo(@event.NotificationType), @event.CustomText, _notifierMessageOptions))))
            .Subscribe<NegativeNotificationWithActionAndCustomTextRequested>(@event => Current.Dispatcher.Invoke(() =>
                _notifier.Notify(() => new NegativeNotificationWithActionAndCustomText(GetNotificationInfo(@event.NotificationType), @event.CustomText,
                    _notifierMessageOptions, @event.Action, @event.IsActionVisible, @event.OnNotificationDismissed))))
            .Subscribe<LanguageChanged>(@event => _notificationInfos = FillNotifications());
    }

    /// <summary>
    /// Returns None for any type that FillNotifications does not list, so callers must handle a
    /// notice that has no info.
    /// </summary>
    private static Option<NotificationInfo> GetNotificationInfo(NotificationTypes notificationType)
        => _notificationInfos.Find(notificationType);

    /// <summary>
    /// Each key must match the NotificationType set inside its own entry. Entries with
    /// GroupingMessageTemplate set to string.Empty, or with no ImageResourceName, rely on the views
    /// to handle the missing template or icon. The two ResponseSynchronization entries also carry
    /// an empty Message, so their text has to come from the event.
    /// </summary>
    private static Map<NotificationTypes, NotificationInfo> FillNotifications()
        => Prelude.Map((NotificationTypes.DefaultSuccess, new NotificationInfo {
            NotificationType = NotificationTypes.DefaultSuccess,
            Message = DefaultSuccessNotificationMessage,
            GroupingMessageTemplate = DefaultMultipleSuccessNotificationMessage,
            ImageResourceName = "notificationChangeStatusSuccessDrawingImage"
        }),
                (NotificationTypes.ChangeDueDateSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ChangeDueDateSuccess,
                    Message = DefaultSuccessNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleSuccessNotificationMessage,
                    ImageResourceName = "notificationChangeDueDateSuccessDrawingImage"
                }),
                (NotificationTypes.ReassignSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ReassignSuccess,
                    Message = DefaultSuccessNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleSuccessNotificationMessage,
                    ImageResourceName = "notificationReassinSuccessDrawingImage"
                }),
                (NotificationTypes.UnassignSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.UnassignSuccess,
                    Message = DefaultSuccessNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleSuccessNotificationMessage,
                    ImageResourceName = "notificationUnassignSuccessDrawingImage"
                }),
                (NotificationTypes.AssignToMeSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.AssignToMeSuccess,
                    Message = DefaultSuccessNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleSuccessNotificationMessage,
                    ImageResourceName = "whiteAssignToMeDrawingImage"
                }),
                (NotificationTypes.DefaultFail, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DefaultFail,
                    Message = DefaultFailNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleFailNotificationMessage
                }),
                (NotificationTypes.ChangeStatusFail, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ChangeStatusFail,
                    Message = DefaultFailNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleFailNotificationMessage
                }),
                (NotificationTypes.ChangeDueDateFail, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ChangeDueDateFail,
                    Message = DefaultFailNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleFailNotificationMessage
                }),
                (NotificationTypes.ReassignFail, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ReassignFail,
                    Message = DefaultFailNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleFailNotificationMessage
                }),
                (NotificationTypes.UploadSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.UploadSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.TaskSuccessfullyUploadedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.TaskSuccessfullyUploadedGroupingMessage"),
                    ImageResourceName = "notificationUploadSuccessDrawingImage"
                }),
                (NotificationTypes.UploadFail, new NotificationInfo
                {
                    NotificationType = NotificationTypes.UploadFail,
                    Message = _resourceHandler.GetResource<string>("Toast.TaskUploadFailedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.TaskUploadFailedGroupingMessage")
                }),
                (NotificationTypes.UploadCancelled, new NotificationInfo
                {
                    NotificationType = NotificationTypes.UploadCancelled,
                    Message = _resourceHandler.GetResource<string>("Toast.TaskUploadCancelledMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.TaskUploadCancelledGroupingMessage")
                }),
                (NotificationTypes.ResponseSubmittedSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSubmittedSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSubmittedSuccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.UploadButtonLabel"),
                }),
                (NotificationTypes.ResponseSubmittedSuccessButFilteredOut, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSubmittedSuccessButFilteredOut,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSubmittedSuccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.ResponseCreatedSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseCreatedSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyCreatedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.UploadButtonLabel")
                }),
                (NotificationTypes.ResponseCreatedSuccessButFilteredOut, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseCreatedSuccessButFilteredOut,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyCreatedButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.RecentItemCreatedSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.RecentItemCreatedSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.RecentItemSuccessfullyCreatedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.UploadButtonLabel")
                }),
                (NotificationTypes.RecentItemCreatedSuccessButFilteredOut, new NotificationInfo
                {
                    NotificationType = NotificationTypes.RecentItemCreatedSuccessButFilteredOut,
                    Message = _resourceHandler.GetResource<string>("Toast.RecentItemSuccessfullyCreatedButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.RecentItemManuallyAddedSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.RecentItemManuallyAddedSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.RecentItemSuccessfullyCreatedManuallyButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.RecentItemSavedSuccessButFilteredOut, new NotificationInfo
                {
                    NotificationType = NotificationTypes.RecentItemSavedSuccessButFilteredOut,
                    Message = _resourceHandler.GetResource<string>("Toast.RecentItemSuccessfullySavedButFilterdOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.ResponseChangedSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseChangedSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyChangedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSubmittedSuccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.UploadButtonLabel")
                }),
                (NotificationTypes.ResponseChangedSuccessButFilteredOut, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseChangedSuccessButFilteredOut,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyChangedButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.ResponseTaskChangedSuccessButFilteredOut, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseTaskChangedSuccessButFilteredOut,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseTaskSuccessfullyChangedButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.ResponseDeleteSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseDeleteSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyDeletedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyDeletedGroupingMessage"),
                    ImageResourceName = "notificationResponseDeleteSuccessDrawingImage"
                }),
                (NotificationTypes.ResponseDeleteFail, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseDeleteFail,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseDeleteFailedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseDeleteFailedGroupingMessage")
                }),
                (NotificationTypes.ResponseCopySuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseCopySuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyCopiedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyCopiedGroupingMessage"),
                    ImageResourceName = "notificationResponseCopiedSuccessDrawingImage"
                }),
                (NotificationTypes.ResponseCopyFail, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseCopyFail,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseCopyFailedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseCopyFailedGroupingMessage")
                }),
                (NotificationTypes.ResponseCopyCancelled, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseCopyCancelled,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseCopyCancelledMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseCopyCancelledGroupingMessage")
                }),
                (NotificationTypes.ResponseUploadSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseUploadSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyUploadedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyUploadedGroupingMessage"),
                    ImageResourceName = "notificationUploadSuccessDrawingImage"
                }),
                (NotificationTypes.ResponseUploadFail, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseUploadFail,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseUploadFailedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseUploadFailedGroupingMessage")
                }),
                (NotificationTypes.ResponseUploadCancelled, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseUploadCancelled,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseUploadCancelledMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseUploadCancelledGroupingMessage")
                }),
                (NotificationTypes.DeepLinkServerNotFound, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkServerNotFound,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkServerNotFoundMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkServerNotFoundGroupingMessage")
                }),
                (NotificationTypes.DeepLinkPortalNotFound, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkPortalNotFound,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkPortalNotFoundMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkPortalNotFoundGroupingMessage")
                }),
                (NotificationTypes.DeepLinkIsOnline, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkIsOnline,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkPortalIsNotAvailableOfflineMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkPortalIsNotAvailableOfflineGroupingMessage")
                }),
                (NotificationTypes.DeepLinkSyncNotFinished, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkSyncNotFinished,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkCannotBeProcessedDueToSyncInProgressMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkCannotBeProcessedDueToSyncInProgressGroupingMessage")
                }),
                (NotificationTypes.DeepLinkValidationFailure, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkValidationFailure,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkValidationFailedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkValidationFailedGroupingMessage")
                }),
                (NotificationTypes.DeepLinkTargetNotFound, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkTargetNotFound,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkTargetNotFoundMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkTargetNotFoundGroupingMessage")
                }),
                (NotificationTypes.DeepLinkNotFound, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkNotFound,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkCannotBeProcessedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkCannotBeProcessedGroupingMessage")
                }),
                (NotificationTypes.NetworkRequiredForSynchronization, new NotificationInfo
                {
                    NotificationType = NotificationTypes.NetworkRequiredForSynchronization,
                    Message = _resourceHandler.GetResource<string>("Toast.ActionNotAvailableOnline"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ActionNotAvailableOnline")
                }),
                (NotificationTypes.InternetConnectionNotAvailable, new NotificationInfo
                {
                    NotificationType = NotificationTypes.InternetConnectionNotAvailable,
                    Message = _resourceHandler.GetResource<string>("Toast.InternetConnectionNotAvailable"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.InternetConnectionNotAvailable")
                }),
                (NotificationTypes.DashboardExportSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DashboardExportSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.DashboardDownloadComplete"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DashboardDownloadComplete"),
                    ImageResourceName = "notificationDashboardExportSuccessDrawingImage"
                }),
                (NotificationTypes.DashboardExportFail, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DashboardExportFail,
                    Message = _resourceHandler.GetResource<string>("Toast.DashboardDownloadFailed"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DashboardDownloadFailed")
                }),
                (NotificationTypes.DownloadFilesSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DownloadFilesSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.DownloadAllFilesCompleted"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DownloadAllFilesCompleted"),
                    ImageResourceName = "whiteDownloadDrawingImage"
                }),
                (NotificationTypes.DownloadFilesFail, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DownloadFilesFail,
                    Message = _resourceHandler.GetResource<string>("Toast.AttachmentNotDownloaded"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.AttachmentNotDownloaded"),
                    ImageResourceName = "whiteDownloadDrawingImage"
                }),
                (NotificationTypes.DownloadReauthorizationRequired, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DownloadReauthorizationRequired,
                    Message = _resourceHandler.GetResource<string>("Toast.ReauthorizationRequired"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ReauthorizationRequired"),
                    ImageResourceName = "whiteDownloadDrawingImage"
                }),
                (NotificationTypes.ExportToPdfSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ExportToPdfSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.ExportToPdfSuccessfully"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ExportToPdfSuccessfully"),
                    ImageResourceName = "notificationExportSuccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.OpenExportedPdf")
                }),
               (NotificationTypes.BulkUploadInProgress, new NotificationInfo
               {
                   NotificationType = NotificationTypes.BulkUploadInProgress,
                   Message = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                   GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                   ImageResourceName = "BulkActionToolBarAssignToMeDrawingImage",
                   ActionLabel = _resourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel")
               }),
              (NotificationTypes.BulkChangeDueDateInProgress, new NotificationInfo
              {
                  NotificationType = NotificationTypes.BulkChangeDueDateInProgress,
                  Message = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                  GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                  ImageResourceName = "BulkActionToolBarChangeDueDateDrawingImage",
                  ActionLabel = _resourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel")
              }),
              (NotificationTypes.BulkChangeStatusInProgress, new NotificationInfo
              {
                  NotificationType = NotificationTypes.BulkChangeStatusInProgress,
                  Message = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                  GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                  ImageResourceName = "BulkActionToolBarChangeStatusDrawingImage",
                  ActionLabel = _resourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel")
              }),
                (NotificationTypes.BulkPinInProgress, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkPinInProgress,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    ImageResourceName = "BulkActionToolBarPinDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel")
                }),
                (NotificationTypes.BulkReassignToMeInProgress, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkReassignToMeInProgress,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    ImageResourceName = "BulkActionToolBarReassignMeDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel")
                }),
                (NotificationTypes.BulkPushToTopOfMyBackLogInProgress, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkPushToTopOfMyBackLogInProgress,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    ImageResourceName = "BulkActionToolBarUploadDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel")
                }),
                (NotificationTypes.BulkUnassignInProgress, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkUnassignInProgress,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    ImageResourceName = "BulkActionToolBarUnasignDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel")
                }),
                (NotificationTypes.BulkPinSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkPinSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    ImageResourceName = "BulkActionToolBarPinDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel")
                }),
                (NotificationTypes.BulkReassignFilesSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkReassignFilesSuccess,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionReassignFailureMessage"),
                    GroupingMessageTemplate = string.Empty,
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.BulkActionRetryButtonLabel")
                }),
                (NotificationTypes.BulkReassignFilesToMeSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkReassignFilesToMeSuccess,
                    ImageResourceName = "BulkActionToolBarAssignToMeDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.BulkReassignFilesToMeFailure, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkReassignFilesToMeFailure,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionReassignFailureMessage"),
                    GroupingMessageTemplate = string.Empty,
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.BulkActionRetryButtonLabel")
                }),
                (NotificationTypes.BulkReassignFilesToMeInProgress, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkReassignFilesToMeInProgress,
                    ImageResourceName = "BulkActionToolBarReassignMeDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.BulkReassignFilesToInProgress, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkReassignFilesToInProgress,
                    ImageResourceName = "BulkActionToolBarUnasignDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.BulkUploadForReviewFailure, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkUploadForReviewFailure,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionUploadFailureMessage"),
                    GroupingMessageTemplate = string.Empty,
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.BulkActionRetryButtonLabel")
                }),
                (NotificationTypes.BulkUploadForReviewSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkUploadForReviewSuccess,
                    ImageResourceName = "BulkActionToolBarUploadDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionUploadSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.BulkChangeDueDateFailure, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkChangeDueDateFailure,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionChangeDueDateFailureMessage"),
                    GroupingMessageTemplate = string.Empty,
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.BulkActionRetryButtonLabel")
                }),
                (NotificationTypes.BulkChangeDueDateSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkChangeDueDateSuccess,
                    ImageResourceName = "BulkActionToolBarChangeDueDateDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionChangeDueDateSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.BulkChangeStatusFailure, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkChangeStatusFailure,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionChangeStatusFailureMessage"),
                    GroupingMessageTemplate = string.Empty,
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.BulkActionRetryButtonLabel")
                }),
                (NotificationTypes.GenericSynchronizationSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.GenericSynchronizationSuccess,
                    ImageResourceName = "BulkActionToolBarChangeStatusDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionChangeStatusSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.ResponseSynchronizationSuccess, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSynchronizationSuccess,
                    Message = string.Empty,
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.ResponseSynchronizationError, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSynchronizationError,
                    Message = string.Empty,
                    GroupingMessageTemplate = string.Empty
                }),
               (NotificationTypes.ExportToPdfFail, new NotificationInfo
               {
                   NotificationType = NotificationTypes.ExportToPdfFail,
                   Message = _resourceHandler.GetResource<string>("Toast.ExportToPdfFailed"),
                   GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ExportToPdfFailed")
               }),
               (NotificationTypes.ExportToPdfCancel, new NotificationInfo
               {
                   NotificationType = NotificationTypes.ExportToPdfCancel,
                   Message = _resourceHandler.GetResource<string>("Toast.ExportToPdfCancelled"),
                   GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ExportToPdfCancelled")
               })
               );
}
