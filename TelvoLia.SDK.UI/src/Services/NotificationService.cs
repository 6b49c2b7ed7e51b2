/*
 * Turns notification request events from the event bus into toast popups over the main WPF window,
 * and reports whether any toast is currently open. The constructor subscribes one handler per
 * request type. Each handler moves onto the UI dispatcher, looks up the display settings for the
 * requested NotificationTypes value in a static map, and hands the Notifier a factory for the
 * matching view. A static lifetime supervisor tracks open toasts, and its show and close events
 * drive the NotificationAreaStateChanged publication. The map is built from localized resources
 * and rebuilt whenever LanguageChanged arrives.
 */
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
/// The only public member is the constructor, so all behaviour comes from events the bus delivers.
/// No toast can appear until an instance has been constructed and its subscriptions exist. Only
/// _eventBus, the notifier and the message options belong to an instance. The resource handler, the
/// info map and the lifetime supervisor are static and therefore shared by every instance.
/// </summary>
public class NotificationService : INotificationService
{
    /// <summary>
    /// Assigned once in the constructor. It serves two jobs: registering the request handlers, and
    /// publishing NotificationAreaStateChanged from UpdateNotificationAreaState.
    /// </summary>
    private readonly IEventBus _eventBus;
    /// <summary>
    /// Static field initializers run in textual order, and this one sits above _notificationInfos.
    /// That matters because FillNotifications calls GetResource on it while building the initial
    /// map. If the two declarations were swapped, the first map build would dereference a null
    /// handler and the type initializer would fail. Every localized string in this class, including
    /// the four default-message properties, comes from this one instance.
    /// </summary>
    private static readonly ResourceHandler _resourceHandler = new();

    /// <summary>
    /// Expression-bodied, so each read calls GetResource again instead of returning a cached
    /// string. Because of this, a rebuild after LanguageChanged picks up whatever the resource
    /// handler returns at that moment. It supplies the Message of five single-action success
    /// entries: status change, due date change, reassign, unassign and assign to me.
    /// </summary>
    private static string DefaultSuccessNotificationMessage => _resourceHandler.GetResource<string>("Toast.DefaultSuccessNotificationMessage");
    /// <summary>
    /// Supplies the Message of four failure entries: ChangeFailedToApply, TaskReassignFailed,
    /// TaskUnassignFailed and TaskAssignToMeFailed. Like the neighbouring properties, it re-reads
    /// the resource on every access.
    /// </summary>
    private static string DefaultFailNotificationMessage => _resourceHandler.GetResource<string>("Toast.DefaultFailNotificationMessage");
    /// <summary>
    /// Fills GroupingMessageTemplate for the same five success entries that take
    /// DefaultSuccessNotificationMessage as their Message. How a view expands the template is
    /// decided outside this class.
    /// </summary>
    private static string DefaultMultipleSuccessNotificationMessage => _resourceHandler.GetResource<string>("Toast.DefaultMultipleSuccessNotificationMessage");
    /// <summary>
    /// Fills GroupingMessageTemplate for the four failure entries that take
    /// DefaultFailNotificationMessage.
    /// </summary>
    private static string DefaultMultipleFailNotificationMessage => _resourceHandler.GetResource<string>("Toast.DefaultMultipleFailNotificationMessage");
    /// <summary>
    /// Cached lookup table read by GetNotificationInfo. The LanguageExt Map is immutable, so the
    /// LanguageChanged subscription replaces the whole map by reassigning this field; that is why
    /// the field is not readonly. The reassignment happens on the publishing thread without the
    /// dispatcher. A reference write is atomic, so a reader sees either the old map or the new one.
    /// The NotificationInfo objects inside are mutable, so the action handlers build their own map
    /// instead of touching these.
    /// </summary>
    private static Map<NotificationTypes, NotificationInfo> _notificationInfos = FillNotifications();

    /// <summary>
    /// Static, so every instance and the Notifier configured below share one record of the open
    /// toasts. As the Notifier's lifetime supervisor, it receives the notifications the Notifier
    /// pushes and raises the show and close requests hooked in the constructor. It is constructed
    /// with 5. Its Count is what UpdateNotificationAreaState reports.
    /// </summary>
    private static readonly ToastNotificationLifetimeAndCountSupervisor _lifetimeSupervisor =
        new(5);

    /// <summary>
    /// Publishes true while the supervisor's Count is above zero and false once it is zero. For
    /// example, Count 2 gives true and Count 0 gives false. It is called from both supervisor
    /// events, so the value reflects Count at the moment each event is raised. Subscribers get one
    /// publication per raised event, even when the value repeats, such as true after the second of
    /// two shows.
    /// </summary>
    private void UpdateNotificationAreaState() => _eventBus.Publish(new NotificationAreaStateChanged(_lifetimeSupervisor.Count > 0));

    /// <summary>
    /// A single options instance is passed to every notification view this service creates, so a
    /// change here affects all of them. ShowCloseButton gives each toast its own close button,
    /// which lets a user dismiss it before the supervisor closes it.
    /// </summary>
    private readonly MessageOptions _notifierMessageOptions = new()
    {
        ShowCloseButton = true
    };

    /// <summary>
    /// An instance field, so it is initialized before the constructor body runs; the static
    /// supervisor it references already exists by then. The configuration lambda reads
    /// Application.Current.MainWindow and Application.Current.Dispatcher. It therefore depends on
    /// the application object and its main window existing whenever the Notifier applies this
    /// configuration.
    /// </summary>
    private readonly Notifier _notifier = new(cfg =>
    {
        // Takes the main window as it is when the configuration runs. Toasts are anchored to its
        // bottom right corner, offset 24 device-independent units horizontally and 24 vertically
        // from that corner.
        cfg.PositionProvider = new MainWindowPositionProvider(
            Current.MainWindow, 
            ToastNotifications.Position.Corner.BottomRight, 
            24, 
            24);
        // Hands the shared static supervisor to this Notifier. As a result, the Count read by
        // UpdateNotificationAreaState and the show and close events hooked in the constructor all
        // describe the toasts this Notifier displays.
        cfg.LifetimeSupervisor = _lifetimeSupervisor;
        // Every toast from this notifier is 368 device-independent units wide, whatever its
        // content.
        cfg.DisplayOptions.Width = 368;
        // Binds the notifier to the application's UI dispatcher. This is the same dispatcher the
        // constructor's handlers switch onto before calling Notify or ClearMessages.
        cfg.Dispatcher = Current.Dispatcher;
        // The toast windows are not made topmost, so other windows placed above the main window
        // can cover them.
        cfg.DisplayOptions.TopMost = false;
    });

    /// <summary>
    /// Both field initializers and every request handler use Application.Current, so construction
    /// and later events need the WPF application and its dispatcher to be running. All
    /// subscriptions are made here, and nothing in this class removes them. They therefore stay
    /// registered for as long as the bus and the supervisor keep them.
    /// </summary>
    public NotificationService(IEventBus eventBus)
    {
        // Assigned before the supervisor handlers are attached, because those handlers call
        // UpdateNotificationAreaState, which publishes on this bus.
        _eventBus = eventBus;
        // Each show request raised by the static supervisor republishes the open state. The sender
        // and the event arguments are ignored; only the supervisor's Count at that moment matters.
        _lifetimeSupervisor.ShowNotificationRequested += (_, _) => UpdateNotificationAreaState();
        // Closing also republishes. A false value goes out only if Count is already zero when this
        // event is raised. That is how subscribers learn the notification area has emptied after
        // the last toast closes.
        _lifetimeSupervisor.CloseNotificationRequested += (_, _) => UpdateNotificationAreaState();
        // Each Subscribe returns an object on which the next Subscribe is called, so the whole set
        // registers in one chain. Every handler except LanguageChanged runs its work through
        // Dispatcher.Invoke. That call executes synchronously on the UI thread and blocks the
        // publishing thread until it finishes, which keeps all Notifier calls and view
        // construction on the thread WPF requires. The clear handlers pass a strategy object that
        // selects which open toasts to remove. The notify handlers pass a factory, so each view is
        // built only when Notify calls it.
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
                    // Builds a fresh map instead of calling GetNotificationInfo. The next line may
                    // overwrite Message, and doing that on an entry from _notificationInfos would
                    // change the text of every later notification of this type. FillNotifications
                    // creates new NotificationInfo objects on each call, so the change stays with
                    // this toast. The cost is that every resource string is read again for each
                    // such notification. A type missing from the map gives None, which is passed
                    // to the view unchanged.
                    var notificationInfo = FillNotifications().Find(@event.NotificationType);
                    // Overrides the default text only when the event carries a Message and the
                    // type was found. For example, with Message None the resource text stays. With
                    // an unknown type, notificationInfo stays None and there is nothing to write
                    // to.
                    @event.Message.IfSome(m => notificationInfo.IfSome(n => n.Message = m));
                    // The action, its visibility flag and the dismissal callback are passed from
                    // the event to the view unchanged. This class never invokes any of them
                    // itself.
                    return new PositiveNotificationWithAction(notificationInfo, _notifierMessageOptions, @event.Action, @event.IsActionVisible, @event.OnNotificationDismissed);
                })))
            .Subscribe<PositiveNotificationWithActionAndProgressRequested>(@event => Current.Dispatcher.Invoke(() =>
                _notifier.Notify(() =>
                {
                    // Uses the same fresh-map lookup as the action-only handler, for the same
                    // reason: the Message overwrite on the next line must not leak into the cached
                    // entries.
                    var notificationInfo = FillNotifications().Find(@event.NotificationType);
                    // Applies the same conditional override as the action handler. Afterwards,
                    // whenever both the event message and the map entry exist, the entry's Message
                    // equals the string passed as the separate argument below.
                    @event.Message.IfSome(m => notificationInfo.IfSome(n => n.Message = m));
                    // Also passes the event message as a plain string, falling back to
                    // string.Empty when the event has none. The view therefore gets that text even
                    // when the lookup returned None and the override above had nothing to write
                    // to. The ProgressChannel from the event goes to the view as is; this class
                    // neither writes to it nor reads from it.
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
    /// Reads the cached map, so the entry reflects the language in effect at the last rebuild. Find
    /// returns None for a type with no entry. That None goes straight into the view constructor;
    /// nothing here throws or logs. The returned NotificationInfo is the shared cached object, so
    /// modifying it would change every later toast of that type. The action handlers avoid this by
    /// building their own map.
    /// </summary>
    private static Option<NotificationInfo> GetNotificationInfo(NotificationTypes notificationType)
        => _notificationInfos.Find(notificationType);

    /// <summary>
    /// Each key must match the NotificationType set inside its own entry. Entries with
    /// GroupingMessageTemplate set to string.Empty, or with no ImageResourceName, rely on the views
    /// to handle the missing template or icon. The NewFeatureNotification and UserFeedbackRequested
    /// entries also carry an empty Message, so their text has to come from the event. Prelude.Map
    /// throws on a repeated key, so each type may have one entry only.
    /// </summary>
    private static Map<NotificationTypes, NotificationInfo> FillNotifications()
        => Prelude.Map((NotificationTypes.ChangeStatusAppliedSuccessfully, new NotificationInfo {
            NotificationType = NotificationTypes.ChangeStatusAppliedSuccessfully,
            Message = DefaultSuccessNotificationMessage,
            GroupingMessageTemplate = DefaultMultipleSuccessNotificationMessage,
            ImageResourceName = "notificationChangeStatusSuccessDrawingImage"
        }),
                (NotificationTypes.ChangeDueDateAppliedSuccessfully, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ChangeDueDateAppliedSuccessfully,
                    Message = DefaultSuccessNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleSuccessNotificationMessage,
                    ImageResourceName = "notificationChangeDueDateSuccessDrawingImage"
                }),
                (NotificationTypes.TaskReassignCompletedSuccessfully, new NotificationInfo
                {
                    NotificationType = NotificationTypes.TaskReassignCompletedSuccessfully,
                    Message = DefaultSuccessNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleSuccessNotificationMessage,
                    ImageResourceName = "notificationReassinSuccessDrawingImage"
                }),
                (NotificationTypes.TaskUnassignCompletedSuccessfully, new NotificationInfo
                {
                    NotificationType = NotificationTypes.TaskUnassignCompletedSuccessfully,
                    Message = DefaultSuccessNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleSuccessNotificationMessage,
                    ImageResourceName = "notificationUnassignSuccessDrawingImage"
                }),
                (NotificationTypes.TaskAssignToMeCompletedSuccessfully, new NotificationInfo
                {
                    NotificationType = NotificationTypes.TaskAssignToMeCompletedSuccessfully,
                    Message = DefaultSuccessNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleSuccessNotificationMessage,
                    ImageResourceName = "whiteAssignToMeDrawingImage"
                }),
                (NotificationTypes.ChangeFailedToApply, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ChangeFailedToApply,
                    Message = DefaultFailNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleFailNotificationMessage
                }),
                (NotificationTypes.TaskReassignFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.TaskReassignFailed,
                    Message = DefaultFailNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleFailNotificationMessage
                }),
                (NotificationTypes.TaskUnassignFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.TaskUnassignFailed,
                    Message = DefaultFailNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleFailNotificationMessage
                }),
                (NotificationTypes.TaskAssignToMeFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.TaskAssignToMeFailed,
                    Message = DefaultFailNotificationMessage,
                    GroupingMessageTemplate = DefaultMultipleFailNotificationMessage
                }),
                (NotificationTypes.TaskSuccessfullyUploaded, new NotificationInfo
                {
                    NotificationType = NotificationTypes.TaskSuccessfullyUploaded,
                    Message = _resourceHandler.GetResource<string>("Toast.TaskSuccessfullyUploadedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.TaskSuccessfullyUploadedGroupingMessage"),
                    ImageResourceName = "notificationUploadSuccessDrawingImage"
                }),
                (NotificationTypes.TaskUploadFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.TaskUploadFailed,
                    Message = _resourceHandler.GetResource<string>("Toast.TaskUploadFailedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.TaskUploadFailedGroupingMessage")
                }),
                (NotificationTypes.TaskUploadCancelled, new NotificationInfo
                {
                    NotificationType = NotificationTypes.TaskUploadCancelled,
                    Message = _resourceHandler.GetResource<string>("Toast.TaskUploadCancelledMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.TaskUploadCancelledGroupingMessage")
                }),
                (NotificationTypes.ResponseSuccessfullySubmitted, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSuccessfullySubmitted,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSubmittedSuccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.UploadButtonLabel"),
                }),
                (NotificationTypes.ResponseSuccessfullySubmittedButFilteredOut, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSuccessfullySubmittedButFilteredOut,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSubmittedSuccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.ResponseSuccessfullyCreated, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSuccessfullyCreated,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyCreatedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.UploadButtonLabel")
                }),
                (NotificationTypes.ResponseSuccessfullyCreatedButFilteredOut, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSuccessfullyCreatedButFilteredOut,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyCreatedButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.RecentItemSuccessfullyCreated, new NotificationInfo
                {
                    NotificationType = NotificationTypes.RecentItemSuccessfullyCreated,
                    Message = _resourceHandler.GetResource<string>("Toast.RecentItemSuccessfullyCreatedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.UploadButtonLabel")
                }),
                (NotificationTypes.RecentItemSuccessfullyCreatedButFilteredOut, new NotificationInfo
                {
                    NotificationType = NotificationTypes.RecentItemSuccessfullyCreatedButFilteredOut,
                    Message = _resourceHandler.GetResource<string>("Toast.RecentItemSuccessfullyCreatedButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.RecentItemSuccessfullyCreatedManuallyButFilteredOut, new NotificationInfo
                {
                    NotificationType = NotificationTypes.RecentItemSuccessfullyCreatedManuallyButFilteredOut,
                    Message = _resourceHandler.GetResource<string>("Toast.RecentItemSuccessfullyCreatedManuallyButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.ResponseSuccessfullySavedButFilteredOut, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSuccessfullySavedButFilteredOut,
                    Message = _resourceHandler.GetResource<string>("Toast.RecentItemSuccessfullySavedButFilterdOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.ResponseSuccessfullyChangedMessage, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSuccessfullyChangedMessage,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyChangedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSubmittedSuccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.UploadButtonLabel")
                }),
                (NotificationTypes.ResponseSuccessfullyChangedButFilteredOutMessage, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSuccessfullyChangedButFilteredOutMessage,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyChangedButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.ResponseTaskSuccessfullyChangedButFilteredOutMessage, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseTaskSuccessfullyChangedButFilteredOutMessage,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseTaskSuccessfullyChangedButFilteredOutMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullySubmittedGroupingMessage"),
                    ImageResourceName = "notificationResponseSavedSucccessDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Forms.Responses.ShowRecentButtonLabelMessage")
                }),
                (NotificationTypes.ResponseSuccessfullyDeleted, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSuccessfullyDeleted,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyDeletedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyDeletedGroupingMessage"),
                    ImageResourceName = "notificationResponseDeleteSuccessDrawingImage"
                }),
                (NotificationTypes.ResponseDeleteFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseDeleteFailed,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseDeleteFailedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseDeleteFailedGroupingMessage")
                }),
                (NotificationTypes.ResponseSuccessfullyCopied, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSuccessfullyCopied,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyCopiedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyCopiedGroupingMessage"),
                    ImageResourceName = "notificationResponseCopiedSuccessDrawingImage"
                }),
                (NotificationTypes.ResponseCopyFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseCopyFailed,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseCopyFailedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseCopyFailedGroupingMessage")
                }),
                (NotificationTypes.ResponseCopyCancelled, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseCopyCancelled,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseCopyCancelledMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseCopyCancelledGroupingMessage")
                }),
                (NotificationTypes.ResponseSuccessfullyUploaded, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseSuccessfullyUploaded,
                    Message = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyUploadedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ResponseSuccessfullyUploadedGroupingMessage"),
                    ImageResourceName = "notificationUploadSuccessDrawingImage"
                }),
                (NotificationTypes.ResponseUploadFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ResponseUploadFailed,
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
                (NotificationTypes.DeepLinkPortalIsNotAvailableOffline, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkPortalIsNotAvailableOffline,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkPortalIsNotAvailableOfflineMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkPortalIsNotAvailableOfflineGroupingMessage")
                }),
                (NotificationTypes.DeepLinkCannotBeProcessedDueToSyncInProgress, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkCannotBeProcessedDueToSyncInProgress,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkCannotBeProcessedDueToSyncInProgressMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkCannotBeProcessedDueToSyncInProgressGroupingMessage")
                }),
                (NotificationTypes.DeepLinkValidationFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkValidationFailed,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkValidationFailedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkValidationFailedGroupingMessage")
                }),
                (NotificationTypes.DeepLinkTargetNotFound, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkTargetNotFound,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkTargetNotFoundMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkTargetNotFoundGroupingMessage")
                }),
                (NotificationTypes.DeepLinkCannotBeProcessed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DeepLinkCannotBeProcessed,
                    Message = _resourceHandler.GetResource<string>("Toast.DeepLinkCannotBeProcessedMessage"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DeepLinkCannotBeProcessedGroupingMessage")
                }),
                (NotificationTypes.ActionNotAvailableOffline, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ActionNotAvailableOffline,
                    Message = _resourceHandler.GetResource<string>("Toast.ActionNotAvailableOnline"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ActionNotAvailableOnline")
                }),
                (NotificationTypes.InternetConnectionNotAvailable, new NotificationInfo
                {
                    NotificationType = NotificationTypes.InternetConnectionNotAvailable,
                    Message = _resourceHandler.GetResource<string>("Toast.InternetConnectionNotAvailable"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.InternetConnectionNotAvailable")
                }),
                (NotificationTypes.DashboardDownloadComplete, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DashboardDownloadComplete,
                    Message = _resourceHandler.GetResource<string>("Toast.DashboardDownloadComplete"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DashboardDownloadComplete"),
                    ImageResourceName = "notificationDashboardExportSuccessDrawingImage"
                }),
                (NotificationTypes.DashboardDownloadFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DashboardDownloadFailed,
                    Message = _resourceHandler.GetResource<string>("Toast.DashboardDownloadFailed"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DashboardDownloadFailed")
                }),
                (NotificationTypes.DownloadAllFilesCompleted, new NotificationInfo
                {
                    NotificationType = NotificationTypes.DownloadAllFilesCompleted,
                    Message = _resourceHandler.GetResource<string>("Toast.DownloadAllFilesCompleted"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.DownloadAllFilesCompleted"),
                    ImageResourceName = "whiteDownloadDrawingImage"
                }),
                (NotificationTypes.AttachmentNotDownloaded, new NotificationInfo
                {
                    NotificationType = NotificationTypes.AttachmentNotDownloaded,
                    Message = _resourceHandler.GetResource<string>("Toast.AttachmentNotDownloaded"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.AttachmentNotDownloaded"),
                    ImageResourceName = "whiteDownloadDrawingImage"
                }),
                (NotificationTypes.ReauthorizationRequired, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ReauthorizationRequired,
                    Message = _resourceHandler.GetResource<string>("Toast.ReauthorizationRequired"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ReauthorizationRequired"),
                    ImageResourceName = "whiteDownloadDrawingImage"
                }),
                (NotificationTypes.ExportToPdfSuccessfully, new NotificationInfo
                {
                    NotificationType = NotificationTypes.ExportToPdfSuccessfully,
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
                (NotificationTypes.BulkReassignInProgress, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkReassignInProgress,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    ImageResourceName = "BulkActionToolBarReassignMeDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel")
                }),
                (NotificationTypes.BulkAssignToMeInProgress, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkAssignToMeInProgress,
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
                (NotificationTypes.BulkUnPinInProgress, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkUnPinInProgress,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.BulkTasksActionInProgress"),
                    ImageResourceName = "BulkActionToolBarPinDrawingImage",
                    ActionLabel = _resourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel")
                }),
                (NotificationTypes.BulkReassignFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkReassignFailed,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionReassignFailureMessage"),
                    GroupingMessageTemplate = string.Empty,
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.BulkActionRetryButtonLabel")
                }),
                (NotificationTypes.BulkUnassignFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkUnassignFailed,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionReassignFailureMessage"),
                    GroupingMessageTemplate = string.Empty,
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.BulkActionRetryButtonLabel")
                }),
                (NotificationTypes.BulkAssignToMeSuccessful, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkAssignToMeSuccessful,
                    ImageResourceName = "BulkActionToolBarAssignToMeDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.BulkAssignToMeFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkAssignToMeFailed,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionReassignFailureMessage"),
                    GroupingMessageTemplate = string.Empty,
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.BulkActionRetryButtonLabel")
                }),
                (NotificationTypes.BulkReassignSuccessful, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkReassignSuccessful,
                    ImageResourceName = "BulkActionToolBarReassignMeDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.BulkUnassignSuccessful, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkUnassignSuccessful,
                    ImageResourceName = "BulkActionToolBarUnasignDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionReassignSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.BulkUploadFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkUploadFailed,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionUploadFailureMessage"),
                    GroupingMessageTemplate = string.Empty,
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.BulkActionRetryButtonLabel")
                }),
                (NotificationTypes.BulkUploadSuccessful, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkUploadSuccessful,
                    ImageResourceName = "BulkActionToolBarUploadDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionUploadSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.BulkChangeDueDateFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkChangeDueDateFailed,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionChangeDueDateFailureMessage"),
                    GroupingMessageTemplate = string.Empty,
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.BulkActionRetryButtonLabel")
                }),
                (NotificationTypes.BulkChangeDueDateSuccessful, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkChangeDueDateSuccessful,
                    ImageResourceName = "BulkActionToolBarChangeDueDateDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionChangeDueDateSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.BulkChangeStatusFailed, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkChangeStatusFailed,
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionChangeStatusFailureMessage"),
                    GroupingMessageTemplate = string.Empty,
                    ActionLabel = _resourceHandler.GetResource<string>("Toast.BulkActionRetryButtonLabel")
                }),
                (NotificationTypes.BulkChangeStatusSuccessful, new NotificationInfo
                {
                    NotificationType = NotificationTypes.BulkChangeStatusSuccessful,
                    ImageResourceName = "BulkActionToolBarChangeStatusDrawingImage",
                    Message = _resourceHandler.GetResource<string>("Toast.BulkActionChangeStatusSuccessMessage"),
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.NewFeatureNotification, new NotificationInfo
                {
                    NotificationType = NotificationTypes.NewFeatureNotification,
                    Message = string.Empty,
                    GroupingMessageTemplate = string.Empty
                }),
                (NotificationTypes.UserFeedbackRequested, new NotificationInfo
                {
                    NotificationType = NotificationTypes.UserFeedbackRequested,
                    Message = string.Empty,
                    GroupingMessageTemplate = string.Empty
                }),
               (NotificationTypes.ExportToPdfFailed, new NotificationInfo
               {
                   NotificationType = NotificationTypes.ExportToPdfFailed,
                   Message = _resourceHandler.GetResource<string>("Toast.ExportToPdfFailed"),
                   GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ExportToPdfFailed")
               }),
               (NotificationTypes.ExportToPdfCancelled, new NotificationInfo
               {
                   NotificationType = NotificationTypes.ExportToPdfCancelled,
                   Message = _resourceHandler.GetResource<string>("Toast.ExportToPdfCancelled"),
                   GroupingMessageTemplate = _resourceHandler.GetResource<string>("Toast.ExportToPdfCancelled")
               })
               );
}
