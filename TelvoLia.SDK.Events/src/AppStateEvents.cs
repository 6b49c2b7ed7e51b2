namespace TelvoLia.SDK.Events;

using TelvoLia.SDK.DTO;

/// <summary>
/// Raised when the login page loads and prefilled credentials are available.
/// Subscribers should call the LogIn command with the credentials.
/// </summary>
public record LoginPrefillNeeded;

/// <summary>
/// Raised after a file has been saved from the explain-voting mode.
/// Any subscriber can react (e.g. notify JS to close the View Explanation modal).
/// </summary>
public record FileSavedFromVoting;

/// <summary>
/// Raised when the view mode toggle is pressed (table vs cards).
/// BlazorExtension handles this to update visibility.
/// </summary>
public record ViewModeToggled(bool CardViewActive);

/// <summary>
/// Raised when voting state has been retrieved and stored in AppState.
/// Any subscriber can rebind its own voting fields from AppState off this.
/// </summary>
public record VotingStateChanged(VotingState State, int InstanceHash);

/// <summary>
/// Raised before LanguageId changes in AppState.
/// </summary>
public record LanguageChanging(string LangId);

/// <summary>
/// Raised after LanguageId change in AppState.
/// </summary>
public record LanguageChanged(string LangId);

/// <summary>
/// Raised when non-action popup messages should be removed
/// </summary>
public record PermanentNotificationsRemovalRequested;

/// <summary>
/// Raised when non-action popup messages should be removed after submitted responses upload
/// </summary>
public record SubmittedResponsesUploadNotificationsRemovalRequested;

/// <summary>
/// Raised when a non-error popup message should be shown
/// </summary>
public record PositiveNotificationRequested(NotificationTypes NotificationType);

/// <summary>
/// Raised when a non-error popup message with a hyperlink should be shown.
/// The hyperlink is a message-local hyperlink, not to be confused with the logo hyperlink.
/// </summary>
public record PositiveNotificationWithHyperlinkRequested(
    NotificationTypes NotificationType,
    string            Header,
    string            Text,
    string            HyperlinkText,
    string            Hyperlink);


/// <summary>
/// Raised when a non-error popup message with a custom text should be shown
/// </summary>
public record PositiveNotificationWithCustomTextRequested(
    NotificationTypes NotificationType,
    string            CustomText);
