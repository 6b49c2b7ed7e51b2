/*
 * Shared enums for sorting, filtering, sync, notifications, UI state and logging. Enums marked
 * with StringEnumConverter travel through Newtonsoft as member names, so renaming a member changes
 * the JSON. The rest are written as integers by default, so inserting or reordering members
 * changes those numbers unless the values are set explicitly. Most of these enums start at zero
 * with their first member, which is therefore the value of default() and of any unset field.
 */
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO;

/// <summary>
/// Written and read as "FIRST" or "LAST", not as 0 or 1.
/// </summary>
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum NullsPositions
{
    FIRST,
    LAST
}

/// <summary>
/// Values follow the order of declaration, from Contains at 0 to Before_Or_Equals at 9. Append new
/// members at the end to keep stored numbers.
/// </summary>
public enum Operators
{
    Contains,
    Not_Contains,
    Equals,
    Not_Equals,
    In,
    Not_In,
    After,
    After_Or_Equals,
    Before,
    Before_Or_Equals
}

/// <summary>
/// Inside this namespace the name ValueType resolves to this enum rather than to System.ValueType,
/// even where System is imported.
/// </summary>
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum ValueType
{
    STRING,
    NUMBER,
    AMOUNT,
    PERCENT,
    EMAIL,
    NUMBER_NATURAL,
    DATE,
    UNDEFINED,
    BIG_TEXT
}

/// <summary>
/// An unset UploadStatus reads as No.
/// </summary>
public enum UploadStatus
{
    No,
    Yes,
    Failed
}

public enum AttachmentState
{
    OnlyServer,
    BothServerAndClient,
    DeletedOnClient,
    ReplacedOnClient,
    OnlyClient,
    Deleted
}

public enum SyncTriggeredBy
{
    Default,
    LangChange,
    DeepLink,
    ReloadAll,
    GetMore
}

/// <summary>
/// No member is zero, so default(ResponseStatus) is an unnamed 0 and Enum.IsDefined returns false
/// for it. AUTO_CREATED is pinned at 300 whatever its position.
/// </summary>
public enum ResponseStatus
{
    IN_PROGRESS = 1,
    COMPLETED = 2,
    PENDING_APPROVAL = 3,
    AUTO_CREATED = 300
}

public enum TaskHistoryItemFieldTypes
{
    SUMMARY,
    DESCRIPTION,
    STATUS,
    DUEDATE,
    CONTACT,
    CUSTOM
}

/// <summary>
/// The groups below are marked only by comments, and numbering runs on through all of them.
/// ChangeFailedToApply is 20, so adding a success member shifts every error, deep-link,
/// miscellaneous and bulk value.
/// </summary>
public enum NotificationTypes
{
    ChangeStatusAppliedSuccessfully,
    ChangeDueDateAppliedSuccessfully,
    TaskReassignCompletedSuccessfully,
    TaskUnassignCompletedSuccessfully,
    TaskAssignToMeCompletedSuccessfully,
    TaskSuccessfullyUploaded,
    ResponseSuccessfullyUploaded,
    ResponseSuccessfullySubmitted,
    ResponseSuccessfullySubmittedButFilteredOut,
    ResponseSuccessfullyCreated,
    ResponseSuccessfullySavedButFilteredOut,
    ResponseSuccessfullyCreatedButFilteredOut,
    ResponseSuccessfullyCopied,
    ResponseSuccessfullyDeleted,
    RecentItemSuccessfullyCreated,
    RecentItemSuccessfullyCreatedButFilteredOut,
    RecentItemSuccessfullyCreatedManuallyButFilteredOut,
    ResponseSuccessfullyChangedMessage,
    ResponseSuccessfullyChangedButFilteredOutMessage,
    ResponseTaskSuccessfullyChangedButFilteredOutMessage,

    // ERROR
    ChangeFailedToApply,
    TaskReassignFailed,
    TaskUnassignFailed,
    TaskAssignToMeFailed,
    TaskUploadFailed,
    TaskUploadCancelled,
    ResponseUploadFailed,
    ResponseUploadCancelled,
    ResponseDeleteFailed,
    ResponseCopyFailed,
    ResponseCopyCancelled,

    // DEEP LINK
    DeepLinkServerNotFound,
    DeepLinkPortalNotFound,
    DeepLinkPortalIsNotAvailableOffline,
    DeepLinkCannotBeProcessedDueToSyncInProgress,
    DeepLinkValidationFailed,
    DeepLinkTargetNotFound,
    DeepLinkCannotBeProcessed,

    // MISCELLANIOUS
    InternetConnectionNotAvailable,
    ActionNotAvailableOffline,
    DashboardDownloadComplete,
    DashboardDownloadFailed,
    DownloadAllFilesCompleted,
    ReauthorizationRequired,
    AttachmentNotDownloaded,
    ExportToPdfSuccessfully,
    ExportToPdfFailed,
    ExportToPdfCancelled,

    // BULK ACTION
    BulkAssignToMeInProgress,
    BulkChangeDueDateInProgress,
    BulkChangeStatusInProgress,
    BulkPinInProgress,
    BulkUnPinInProgress,
    BulkUploadInProgress,
    BulkReassignInProgress,
    BulkUnassignInProgress,
    BulkReassignSuccessful,
    BulkUnassignSuccessful,
    BulkAssignToMeSuccessful,
    BulkChangeDueDateSuccessful,
    BulkChangeStatusSuccessful,
    BulkReassignFailed,
    BulkUnassignFailed,
    BulkAssignToMeFailed,
    BulkChangeDueDateFailed,
    BulkChangeStatusFailed,
    BulkUploadFailed,
    BulkUploadSuccessful,
    NewFeatureNotification,
    UserFeedbackRequested
}

public enum VotingState
{
    Loading,
    Open,
    Closing,
    Closed
}

public enum FilterLogic
{
    And,
    Or
}

public enum SyncType
{
    UploadOnly,
    Full,
    Incremental,
    New,
    SkipResources
}

public enum SyncSubType
{
    AutoUpload,
    SingleUpload
}

public enum SyncState
{
    None,
    Started,
    Succeeded,
    Failed,
    Canceled
}

public enum DateFilterType
{
    None,
    NoDate,
    PreviousMonth,
    PreviousWeek,
    Yesterday,
    Today,
    Tomorrow,
    CurrentWeek,
    NextWeek,
    CurrentMonth,
    NextMonth,
    Range
}

public enum VotingMode
{
    New,
    Edit,
    View
}

public enum FormStatus
{
    Incomplete,
    Complete
}

public enum AppState
{
    Default,
    Login,
    SSOLogin,
    ChangeServer,
    PasswordRecovery,
    PasswordChange,
    Settings,
    MyTasks,
    TaskDefinition,
    Task,
    ViewTaskResponse,
    EditTaskResponse,
    Forms,
    Form,
    NewResponse,
    ViewResponse,
    EditResponse,
    Events
}

/// <summary>
/// Serialized as "ASC" or "DESC", unlike TasksSortDirection, which has no converter and is written
/// as 0 or 1.
/// </summary>
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum TasksSearchOrder
{
    ASC,
    DESC
}

[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum ManagedTasksSortFields
{
    SUMMARY,
    DUE_DATE,
    STATUS,
    CUSTOM,
    ASSIGN_DATE,
    ASSIGNEE,
    TASK_TYPE
}

public enum TasksSortDirection
{
    Ascending,
    Descending
}

public enum CleanupRules
{
    ALWAYS,
    DELETE_AFTER_UPLOAD,
    DELETE_AFTER_DAYS,
    NEVER
}

/// <summary>
/// Undefined is 0 and so the default. DATE_V3 is a separate member from Date, with value 7 against
/// Date's 2.
/// </summary>
public enum BaseType
{
    Undefined,
    String,
    Date,
    Long,
    Int,
    Boolean,
    Decimal,
    DATE_V3
}

public enum TasksSortFields
{
    /// <summary>
    /// Ordinals on this line run from DueDate at 0 to Pin at 10.
    /// </summary>
    DueDate, Uploaded, ReadUnread, Status, TaskDefinitionName, Summary, AssignDate, CustomProperty, Assignee, Progress, Pin
}

/// <summary>
/// None is last, so an unset AuthError defaults to PortalId rather than None.
/// </summary>
public enum AuthError
{
    PortalId,
    LoginPassword,
    Other,
    None
}

public enum SubscriptionLifetime
{
    Permanent,
    OneTime,
    Scoped
}

public enum SyncStages
{
    Upload, Settings, Download
}

/// <summary>
/// Shares member names with SyncStages but not their values. Upload is 0 there and 1 here, so
/// casting SyncStages.Upload by integer yields MainSequence.
/// </summary>
public enum SyncStagesInternal
{
    MainSequence,
    Upload,
    Settings,
    TasksDefinitions,
    Tasks,
    Forms,
    DataModels,
    SharedResources,
    DataCleaning
}

public enum SubVotingReturnReason
{
    BACK,
    SAVE,
    SUBMIT,
    CUSTOM
}

public enum AuthType
{
    PASSWORD,
    SAML
}

/// <summary>
/// Explicit values from 1 to 15 leave 0 undefined, so an unset field matches no operation.
/// </summary>
public enum DataModelFilterOperations
{
    EQUALS = 1,
    DOES_NOT_EQUAL = 2,
    CONTAINS = 3,
    DOES_NOT_CONTAIN = 4,
    IS_CONTAINED = 5,
    IS_NOT_CONTAINED = 6,
    LESS_THAN = 7,
    LESS_OR_EQUAL_THAN = 8,
    GREATER_THAN = 9,
    GREATER_OR_EQUAL_THAN = 10,
    IN = 11,
    NOT_IN = 12,
    HAS_VALUE = 13,
    DOES_NOT_HAVE_VALUE = 14,
    INCOMPATIBLE = 15
}

public enum DataModelFilterLogic
{
    AND,
    OR,
    CUSTOM
}

public enum TaskFilterType
{
    General,
    Numeric,
    Date
}

public enum FileStorageContext
{
    USER,
    FORM,
    RESPONSE
}

public enum GeneralTaskFilterUIStyles
{
    Compact,
    Extended,
    ComboBox
}

public enum DataModelSyncType
{
    Full,
    Incremental
}

/// <summary>
/// Levels run from VERBOSE at 2 to CRASH at 7. No member is 0 or 1, so the default value is
/// unnamed.
/// </summary>
public enum JsLogPriority
{
    VERBOSE = 2,
    DEBUG = 3,
    INFO = 4,
    WARN = 5,
    ERROR = 6,
    CRASH = 7
}

public enum CustomDialogButtonKind
{
    POSITIVE,
    NEGATIVE,
    NEUTRAL
}

public enum GalleryTextStyles
{
    None,
    Big,
    Medium,
    Small,
    Underline
}

public enum GalleryMode
{
    EDIT,
    PREVIEW
}
