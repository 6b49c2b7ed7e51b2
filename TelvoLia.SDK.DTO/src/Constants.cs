/*
 * Collects the application's fixed names, paths, limits and codes in one static class, with nested
 * static classes grouping related values such as analytics, branding, sync, login, voting,
 * gallery, task grid, data model, deep link and image MIME type entries. Most members are const,
 * so their values are compiled into each assembly that reads them, and a change reaches those
 * callers only when they are rebuilt. The non-const members include AppRoot, a property that calls
 * Environment.GetFolderPath on each read, and static fields such as CommonLogFileName,
 * AppUpdaterLogFilename and AppTemp, which are built from AppRoot or the temp path during type
 * initialization. Several values are repeated under different names, and each copy has to be
 * changed on its own.
 */
using System;
using System.IO;
using Serilog.Events;

namespace TelvoLia.SDK.DTO;

/// <summary>
/// Different application constants
/// </summary>
// @formatter:off
public static class Constants
{
    /// <summary>
    /// Maximum file size (in bytes) to handle images as attachments
    /// </summary>
    public const long MaxFileSize = 10 << 20; // 10 Megabytes

    /// <summary>
    /// Event labels come in two styles: the sentence-like ExportToPdf here and the snake_case names
    /// under Analytics. None of the values match, so picking the wrong class yields a different
    /// event name.
    /// </summary>
    public static class AnalyticEvents
    {
        public const string ExportToPdf = "Export to PDF requested";

        /// <summary>
        /// Inside AnalyticEvents an unqualified Gallery resolves to this nested class, not to
        /// Constants.Gallery further down, which holds temporary file names; code outside has to
        /// qualify the path to reach the right one.
        /// </summary>
        public static class Gallery
        {
            /// <summary>
            /// Each value is gallery_ followed by the property name in camelCase, e.g. ClearMarkup
            /// becomes gallery_clearMarkup; keeping that shape groups new actions with these.
            /// </summary>
            public const string Undo        = "gallery_undo";
            public const string Redo        = "gallery_redo";
            public const string Crop        = "gallery_crop";
            public const string Flip        = "gallery_flip";
            public const string Rotate      = "gallery_rotate";
            public const string ClearMarkup = "gallery_clearMarkup";
            public const string Save        = "gallery_save";
            public const string ResetAll    = "gallery_resetAll";
            public const string DrawMarkup  = "gallery_drawMarkup";
        }
    }

    /// <summary>
    /// Constants ending in _EVENT are event names and those ending in _PARAMETER are parameter
    /// keys; ENGAGEMENT_TIME_PARAMETER_DEFAULT_VALUE is the one value here that is neither.
    /// </summary>
    public static class Analytics
    {
        public const string SYNC_EVENT                          = "sync_complete";
        public const string EXPORT_TO_PDF_EVENT                 = "export_pdf_completed";
        public const string SESSION_START_EVENT                 = "session_start";
        public const string BULK_ACTIONS_NEW_FEATURE_NOTIFICATION_EVENT = "bulk_notification";
        public const string BULK_ACTIONS_PANEL_OPENED_EVENT     = "bulk_menu";
        public const string BULK_ACTION_EXECUTED_EVENT          = "bulk_action";

        public const string USER_ID_PARAMETER                   = "user_id";
        public const string PORTAL_ID_PARAMETER                 = "portal_id";
        public const string ENGAGEMENT_TIME_PARAMETER            = "engagement_time_msec";
        /// <summary>
        /// Held as the string "1" rather than a number, so code that treats it numerically has to
        /// parse it.
        /// </summary>
        public const string ENGAGEMENT_TIME_PARAMETER_DEFAULT_VALUE = "1";
        /// <summary>
        /// Unlike most keys here, these two carry no prefix or unit suffix, so nothing in the key
        /// text itself ties them to sync.
        /// </summary>
        public const string SYNC_TYPE_PARAMETER                 = "type";
        public const string SYNC_RESULTS_PARAMETER              = "results";
        /// <summary>
        /// The _sec suffix here and the _msec suffix on ENGAGEMENT_TIME_PARAMETER name different
        /// units, so values sent under each have to match their key.
        /// </summary>
        public const string DURATION_PARAMETER                  = "duration_sec";
        public const string OS_VERSION_PARAMETER                = "os_version";
        public const string APP_VERSION_PARAMETER               = "app_version";
        public const string DEVICE_NAME_PARAMETER               = "device_name";
        public const string BULK_ACTION_TYPE_PARAMETER          = "action_type";
        public const string BULK_ACTIONS_SOURCE_PARAMETER       = "page";
    }

    /// <summary>
    /// Thumbnails folder name
    /// </summary>
    public const string ThumbnailsFolder = "thumbs";

    /// <summary>
    /// Default thumnail file name
    /// </summary>
    public const string DefaultThumbnail = "Default.png";

    /// <summary>
    /// Default thumbnail file extension
    /// </summary>
    public const string ThumbnailsDefaultFileExtension = ".png";

    /// <summary>
    /// The default Mime type used in images regions coordinates
    /// </summary>
    public const string MarkupDefaultMimeType = "image/png";

    /// <summary>
    /// Thumbnail image file name prefix
    /// </summary>
    public const string ThumbnailFilenamePrefix = "thumb_";

    /// <summary>
    /// Attachment markup file name prefix
    /// </summary>
    public const string MarkupFilenamePrefix = "markup_";

    /// <summary>
    /// Thumbnail HTTP request resource
    /// </summary>
    public const string ThumbnailRequestPattern = "wathumbnails/";

    /// <summary>
    /// TemporaryFilesFolder folder name
    /// </summary>
    public const string TemporaryFilesFolder = "temp";

    /// <summary>
    /// The folder name for images taken via internal camera
    /// </summary>
    public const string TemporaryCameraFolder = "cameratemp";

    /// <summary>
    /// This and ImageMimeType both hold the bare "image/" prefix, which any image type starts with,
    /// e.g. "image/png". The JPEG entry below is a full type, equal to ImageMimeTypes.Jpeg.
    /// </summary>
    public const string MimeTypeImagePattern = "image/";
    public const string JPEGMimeTypeImagePattern = "image/jpeg";

    /// <summary>
    /// Default WebBrowser Timeout.
    /// </summary>
    /// <remarks>1,200,000ms = 20 minutes</remarks>
    public const int DefaultTimeout = 1_200_000;

    /// <summary>
    /// This has the same number as DefaultTimeout (1,200,000), but it is a separate constant, so
    /// changing one leaves the other untouched.
    /// </summary>
    public const int UploadAttachmentTimeout = 1_200_000;

    public const string LogoutNameTagFromPortal = "PORTAL_LINK_LOGOUT";

    /// <summary>
    /// These are registry value names. The relative key paths that hold them are declared
    /// separately below.
    /// </summary>
    public const string ServerNameRegistryKey = "ServerName";
    public const string PortalIdRegistryKey = "PortalId";
    public const string UserRegistryKey = "User";
    public const string AuthTypeRegistryKey = "AuthType";
    public const string AuthTypeSAML = "SAML";
    public const string BULK_ACTIONS_NOTIFICATION_SHOWN = "BulkActionsFeatureNotificationShown";
    public const string BULK_ACTIONS_FEEDBACK_SHOWN = "BulkActionsFeedbackShown";
    public const string BULK_ACTIONS_USAGE_COUNT = "BulkActionsUsageCount";
    public const string BULK_ACTIONS_NOTIFICATION_HYPERLINK = "https://help.vendor.example/hc/latest/?contextKey=bulk-actions-windows&version=latest";
    public const string BULK_ACTIONS_FEEDBACK_HYPERLINK = "https://app.vendor.example/f/41667696/13d0/";
    public const string APP_CLOSE_TIME = "AppCloseTime";
    public const string TaskResponseModifiedFieldName = "Response";
    /// <summary>
    /// This is a literal bracketed label, distinct from EmptyDatePlaceholder (three dashes) further
    /// down.
    /// </summary>
    public const string EmptyValueLabel = "[EMPTY]";
    /// <summary>
    /// Same text as Voting.TYPE_FILE, but the two are independent constants.
    /// </summary>
    public const string SUBMIT_AND_COPY_TYPE_FILE = "FILE";
    /// <summary>
    /// ConstantPath of the Wpf Client Http Virtual Host
    /// </summary>
    public const string HttpPrefix = "http://wasurvey.local";

    /// <summary>
    /// Application custom log folder name
    /// </summary>
    public static string AppRoot => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\FORM.com\";
    /// <summary>
    /// Application Identifier
    /// </summary>
    public const string AppIdentifier = "com.form.mobile.windows";

    /// <summary>
    /// Default log filename
    /// </summary>
    public const string DefaultLogFilename = "TelvoLia.WPF.log";

    /// <summary>
    /// This is a mutable static field, not readonly and not a property. It is computed once from
    /// AppRoot during type initialization, and any code may overwrite it later, whereas AppRoot
    /// calls Environment.GetFolderPath on every read. AppRoot ends with a backslash, so plain
    /// concatenation gives a file inside that folder, e.g. &lt;roaming AppData&gt;\&lt;app
    /// folder&gt;\TelvoLia.WPF.log.
    /// </summary>
    public static string CommonLogFileName = AppRoot + DefaultLogFilename;

    /// <summary>
    /// Application Folder in User Roaming\\AppData
    /// </summary>
    public const string AppFolder = "FORM.com";

    /// <summary>
    /// The migration file name is the accounts name plus a .m suffix, but it is written out as its
    /// own literal, so renaming one does not rename the other.
    /// </summary>
    public const string AccountsDBFilename = "Accounts.db";
    public const string AccountsDBMigrationFilename = "Accounts.db.m";

    /// <summary>
    /// Global application registry key name
    /// </summary>
    public const string HklmRegistryRootKeyPath = @"Software\FORM.com";

    /// <summary>
    /// Unlike CommonLogFileName this is readonly, so it stays fixed for the process once the type
    /// is initialized. Because AppRoot is a property, this initializer does not depend on
    /// declaration order.
    /// </summary>
    public readonly static string AppUpdaterLogFilename = AppRoot + "updater.log";
    public const string RegistryCheckForUpdatesEnabledKeyName = "CheckForUpdatesEnabled";
    public const string RegistryUpdateSilentlyKeyName = "UpdateSilently";
    public const string EraseUserDataKeyName = "EraseUserData";

    /// <summary>
    /// Path.GetTempPath returns a path ending in a directory separator, so joining it with
    /// AppFolder needs no extra backslash. The result itself has no trailing separator, so a file
    /// name appended to it needs one.
    /// </summary>
    public readonly static string AppTemp = $"{Path.GetTempPath()}{AppFolder}";

    /// <summary>
    /// Ends with a slash, so a file name can be appended directly.
    /// </summary>
    public const string ATTACHMENT_LINK_PREFIX = "/data/user/0/com.form.mobile.debug/files/";
    public const string NATIVE_VOTING_CONFIG_FILENAME = "nativeconfig.json";

    public const string GA4KEY = "<GA4_API_SECRET>";
    public const string GA4MEASUREMENTID = "<GA4_MEASUREMENT_ID>";

    public const string WebView2RuntimePath = "Microsoft.WebView2.FixedVersionRuntime.116.0.1938.76.x64";

    public const string AppCenterID = "<APP_CENTER_APP_SECRET>";

    public const string HelpTitle = "Command Line Arguments";
    /// <summary>
    /// This option ends in "=", so the level text follows it directly, e.g. loglevel=Debug.
    /// LogBodyOption and HelpCmdLineOption are bare switches with no value part.
    /// </summary>
    public const string LogLevelCmdLineOption = "loglevel=";
    public const string LogBodyOption = "logBody";
    public const string HelpCmdLineOption = "help";

    /// <summary>
    /// Application registry key name
    /// </summary>
    public const string RegistryRootKeyPath = @"Software\FORM.com";
    
    /// <summary>
    /// waSurvey file name
    /// </summary>
    public const string WaSurveyFilename = "waSurvey.js";

    public const string DatabaseName = "temp.db";

    /// <summary>
    /// data description of octet stream files
    /// </summary>
    public const string ApplicationOctetStream = "application/octet-stream";

    /// <summary>
    /// Width of auto-generated thumbnails
    /// </summary>
    public const int ThumbnailWidth = 256;

    /// <summary>
    /// Height of auto-generated thumbnails
    /// </summary>
    public const int ThumbnailHeight = 256;

    /// <summary>
    /// DEFAULT_DATABASE_NAME has no extension, while BrandingDatabaseName two lines down ends in
    /// .db.
    /// </summary>
    public const string DEFAULT_DATABASE_NAME           = "storage";
    public const string ImageMimeType                   = "image/";
    public const string BrandingDatabaseName            = "Branding.db";
    public const string HelpCommand_HelpURL             = "https://help.vendor.example/hc/latest/windows-desktop-guide";
    public const string EmptyDatePlaceholder            = "---";
    /// <summary>
    /// 'T' is the character ISO 8601 places between the date and time parts. A UTC offset written
    /// as +hh:mm, e.g. +02:00, is six characters long, which is the count the length below holds.
    /// </summary>
    public const char   HISTORY_DUEDATE_SPLIT_CHAR      = 'T';
    public const int    HISTORY_DUEDATE_TIMEZONE_LENGTH  = 6;
    public const string CUSTOM_STORAGE_MIGRATION_NOTES_URL = "https://help.vendor.example/hc/latest/windows-4-0-0-replacing-litedb-with-custom-key-sto";

    public const double DarkColorLimit         = 0.6;
    public const string APPCAST_URL = "https://distrodownload.vendor-updates.example/appcast.xml";
    public const string LoggerSuccessorContextPropertyName = "SuccessorContext";
    /// <summary>
    /// This is a WPF pack URI: the part after component/ is the path of Images.xaml inside the
    /// TelvoLia.SDK.UI assembly, and the assembly name must match for the dictionary to load.
    /// </summary>
    public const string ImageDictionarySource              = "pack://application:,,,/TelvoLia.SDK.UI;component/Images.xaml";
    public const string MainWindowPositionConfigFileName   = "MainWindowPosition.txt";
    public const string SyncImageResourceName              = "calloutSyncSuccessDrawingImage";
    public const string SyncErrorImageResourceName         = "calloutSyncErrorDrawingImage";
    public const string UploadAllImageResourceName         = "calloutUploadAllSuccessDrawingImage";
    /// <summary>
    /// The expanded and collapsed pane widths differ by 320 − 48 = 272.
    /// </summary>
    public const int MaximizedNavPaneWidth                 = 320;
    public const int MinimizedNavPaneWidth                 = 48;
    public const string DefaultDialogButtonStyleKey        = "DialogButtonStyle";
    public const string AccentDialogButtonStyleKey         = "AccentDialogButtonStyle";
    public const string DashboardHomeUrlPattern            = "dashboards/run/";
    public const string AccessTokenCookieName              = "access_token";
    /// <summary>
    /// These two are static fields, not const. Code anywhere can change them at run time and every
    /// later reader sees the new value, and unlike consts they are not copied into other
    /// assemblies.
    /// </summary>
    public static double TABLE_VIEW_MINIMAL_COLUMN_WIDTH   = 60;
    public static double TABLE_VIEW_COLUMN_WIDTH_MARGIN    = 200;
    /// <summary>
    /// LOG_ITEM_MAX_LENGTH is 65536, which is 2^16.
    /// </summary>
    public const int LOG_QUEUE_CAPACITY                    = 500;
    public const int LOG_ITEM_MAX_LENGTH                   = 65536;
    /// <summary>
    /// 0x020E is 526 in decimal, the Win32 message number for horizontal mouse-wheel movement.
    /// </summary>
    public const int WM_MOUSEHWHEEL                        = 0x020E;
    /// <summary>
    /// The default of 2 lies within the bounds 1 and 90 below, so a range check against them
    /// accepts it; changing the bounds has to keep the default inside them.
    /// </summary>
    public const int DEFAULT_EXPORT_TO_PDF_DELAY           = 2;
    public const int EXPORT_TO_PDF_DELAY_MIN_VALUE         = 1;
    public const int EXPORT_TO_PDF_DELAY_MAX_VALUE         = 90;
    public const string DeviceIdHeaderName                 = "deviceId";
    /// <summary>
    /// This Guid is parsed from text once during type initialization. As a non-readonly static
    /// field it can be reassigned.
    /// </summary>
    public static Guid DownloadsFolderGuid                 = new("374DE290-123F-4565-9164-39C4925E467B");
    public const int OLDEST_SUPPORTED_OS_MAJOR_VERSION     = 10;
    public const string WEBVIEW_SHUTDOWN_AUTOMATION_ID     = "browser_awaiting_shutdown";
    public const string UnknownDeviceModel                 = "Unknown";

    /// <summary>
    /// Names here overlap outer ones: BrandingDatabaseName is "Branding" here but "Branding.db" on
    /// Constants, and inside this class the unqualified name means this copy. StorageKey has the
    /// same text as DEFAULT_DATABASE_NAME.
    /// </summary>
    public static class BrandingManager
    {
        public const string StorageKey        = "storage";
        public const string LogoFilename      = "logoFile";
        /// <summary>
        /// Two older default colors sit alongside DefaultAppColor, and all three are #rrggbb hex
        /// strings.
        /// </summary>
        public const string OldDefaultAppColor = "#1565c0";
        public const string OldDefaultAppColor2 = "#2467BD";
        public const string AppColorFilename  = "appColorFile";
        public const string DefaultAppColor   = "#1b7899";
        public const string BrandingDatabaseName    = "Branding";
    }

    /// <summary>
    /// Sync request const values
    /// </summary>
    public static class Sync
    {
        public const string SYNC_FULL_LOG_LABEL         = "FULL";
        public const string SYNC_INCREMENTAL_LOG_LABEL  = "INCR"; 
        public const string SYNC_UPLOAD_ALL_LOG_LABEL   = "UPLOAD";
        /// <summary>
        /// The marker is the parameter name followed by "=true", but it is written as its own
        /// literal, so renaming LOAD_FROM_REMOTE_PARAMETER_NAME means editing the marker too.
        /// </summary>
        public const string LOAD_FROM_REMOTE_MARKER             = "loadFromRemote=true";
        public const string LOAD_FROM_REMOTE_PARAMETER_NAME     = "loadFromRemote";
    }

    /// <summary>
    /// Login page constants
    /// </summary>
    public static class Login
    {
        public const string DefaultServerUrl    = "https://app.vendor.example";
        /// <summary>
        /// This has the same text as the outer RegistryRootKeyPath and HklmRegistryRootKeyPath;
        /// inside Login, an unqualified RegistryRootKeyPath means this copy.
        /// </summary>
        public const string RegistryRootKeyPath = @"Software\FORM.com";
        public const string SSOLoginForeignIdLabel = "foreignId";
    }

    /// <summary>
    /// Groups request schemes and header names, result and error codes, script call and callback
    /// names, attachment sources, size limits and file dialog filters.
    /// </summary>
    public static class Voting
    {
        public const string WaSurvey = "waSurvey";

        /// <summary>
        /// These are upper-case HTTP method names, spelled as the HTTP standard writes GET, POST
        /// and OPTIONS.
        /// </summary>
        public const string GET     = "GET";
        public const string POST    = "POST";
        public const string OPTIONS = "OPTIONS";

        /// <summary>
        /// Ends with a slash, as STORAGE_REQUEST_SCHEME does, so a path appended to either forms a
        /// full URL.
        /// </summary>
        public const string ATTACHMENT_REQUEST_SCHEME = "http://fcattachment/";

        public const string STORAGE_REQUEST_SCHEME = "http://fcstorage/";
        public const string STORAGE_KEY            = "fcstorage";
        /// <summary>
        /// Same text as DeepLinks.HttpPrefix. PROXY_SCHEME, unlike the two request schemes above,
        /// has no trailing slash.
        /// </summary>
        public const string HTTPS_SCHEME           = "https://";
        public const string PROXY_SCHEME           = "http://proxy";
        public const string FC_ORIGINAL_URL_HEADER = "FC-ORIGINAL-URL";

        public const string PlusCharacterPlaceholder = "magic_plus_character_placeholder";
        public const string TYPE_FILE = "FILE";

        public const string FIELD_ID_TOKEN_TEXT    = "inputtextother";
        public const string FIELD_ID_TOKEN_R       = "R";
        public const string FIELD_ID_TOKEN_RC      = "RC";
        public const string FIELD_ID_ANSWER_OPTION = "AnswerOption";

        /// <summary>
        /// The RESULT_ values include the double quotes, making them the JSON-encoded form of the
        /// bare codes below. For example, RESULT_NO_FORM is NO_FORM wrapped in quotes while
        /// SUB_VOTING_ERROR_NO_FORM is NO_FORM alone, so comparing one form with the other never
        /// matches.
        /// </summary>
        public const string RESULT_FORM_SYNCING       = "\"FORM_SYNCING\"";
        public const string RESULT_NO_FORM            = "\"NO_FORM\"";
        public const string SUB_VOTING_ERROR_NO_FORM          = "NO_FORM";
        public const string SUB_VOTING_ERROR_FORM_SYNCING     = "FORM_SYNCING";
        public const string SUB_VOTING_ERROR_NO_RESPONSE      = "NO_RESPONSE";
        public const string SUB_VOTING_ERROR_RESPONSE_LIMIT   = "RESPONSE_LIMIT";
        public const string SUB_VOTING_ERROR_NOT_AVAILABLE    = "NOT_AVAILABLE";
        public const string SUB_RESPONSE_ERROR_INVALID        = "INVALID_SUB_RESPONSE";
        public const string SUB_RESPONSE_ERROR_MASTER_MISMATCH= "MASTER_MISMATCH";

        public const string JS_TAG = "Voting-JS";

        /// <summary>
        /// The prefix joins the javascript: URL scheme to waSurvey, the same text as WaSurvey
        /// above.
        /// </summary>
        public const string JsCallPrefix        = "javascript:waSurvey";

        public const string VERBOSE = "VERBOSE";

        /// <summary>
        /// Interpolated strings with no placeholders are plain constants, which is why these are
        /// legal in const declarations. Each value begins with an underscore.
        /// </summary>
        public const string NotifySuccess      = $"_notifySuccess";
        public const string NotifyFailure      = $"_notifyFailure";
        public const string NotifyTasksLoaded  = $"_notifyTasksLoaded";
        public const string ScanCancelledMessage   ="Scan cancelled";
        /// <summary>
        /// This const refers to the outer ThumbnailRequestPattern, so it always carries that one
        /// definition's value.
        /// </summary>
        public const string ThumbsReqPattern       = ThumbnailRequestPattern;
        public const string EventModeChanged  = "modeChanged";
        public const string EventStateChanged = "stateChanged";

        /// <summary>
        /// This is bare text, while NO_RESPONSE_ERROR below is the same words wrapped in double
        /// quotes.
        /// </summary>
        public const string RESULT_NO_RESPONSE = "No response";
        public const       string LoggingTag                = "Voting";
        /// <summary>
        /// 104,857,600 bytes is 100 × 1,048,576, ten times the outer MaxFileSize (10 &lt;&lt; 20 =
        /// 10,485,760). The two are separate limits, and neither is derived from the other.
        /// </summary>
        public const       int    MaxAttachmentFileSize     = 104857600;

        /// <summary>
        /// CAMERA and GALLERY are plain upper-case source codes.
        /// </summary>
        public const string AttachFromCamera     = "CAMERA";
        public const string AttachFromFilesystem = "GALLERY";

        /// <summary>
        /// A file dialog filter alternates descriptions and patterns separated by '|'.
        /// AllFilesFilter holds only a description with its trailing separator, and the two lists
        /// below are semicolon-separated patterns with no description, so each has to be joined
        /// with the other part before a dialog can use it.
        /// </summary>
        public const string AllFilesFilter      = "All files (*.*)|";
        public const string ImageFilesFilter    = "*.jpeg;*.jpg;*.gif;*.png;*.bmp";
        public const string DocumentFilesFilter = "*.doc;*.docx;*.xls;*.xlsx;*.xlsm;*.ppt;*.pptx;*.csv;*.txt;*.pdf;*.rtf;*.xml";

        public const int    WinMaxPath = 248;
        
        /// <summary>
        /// In verbatim strings a doubled quote stands for one, so these four values include
        /// surrounding double quotes, e.g. "No response" with the quotes. The codes from
        /// ATTACHMENT_NOT_FOUND on are verbatim too, but they contain no quotes.
        /// </summary>
        public const string CANNOT_DELETE_CURRENT_RESPONSE_ERROR = @"""Cannot delete current response""";
        public const string NO_RESPONSE_ERROR = @"""No response""";
        public const string CANNOT_DELETE_RESPONSE_ERROR = @"""Cannot delete response""";
        public const string CANNOT_DELETE_TASK_BOUND_RESPONSE = @"""Cannot delete task-bound response""";
        public const string ATTACHMENT_NOT_FOUND = @"NOT_FOUND";
        public const string READ_ONLY_MODE_ERROR = @"READ_ONLY_MODE";
        public const string INVALID_MARKUP_CONTENT = @"INVALID_MARKUP_CONTENT";
        public const string MARKUP_TOO_LARGE = @"MARKUP_TOO_LARGE";
        public const string MARKUP_SIZE_MISMATCH = @"MARKUP_SIZE_MISMATCH";
        public const string CANNOT_SAVE_MARKUP = @"CANNOT_SAVE_MARKUP";

        /// <summary>
        /// This is the separator data URIs use between the media type and the Base64 payload; in
        /// data:image/png;base64,AAAA, everything after the marker is the encoded data.
        /// </summary>
        public const string Base64ContentMarker = ";base64,";
        /// <summary>
        /// Starts with '?', so it forms a valid query only when appended to a URL that has no query
        /// yet.
        /// </summary>
        public const string NO_CONTENT_DISPOSITION_MARKER = "?no-content-disposition=img";
    }

    public static class BorderAdorner
    {
        /// <summary>
        /// 96 is the DPI at which one WPF device-independent unit equals one pixel.
        /// Gallery.DefaultDpi repeats the value as a separate constant.
        /// </summary>
        public const int ThumbSize = 16;
        public const int DefaultDpi = 96;
    }

    public static class TasksDataGrid
    {
        public const double MagicViewportWidthCorrelationValue = 2.0;
    }

    /// <summary>
    /// These are temporary file names for gallery edits, and all of them end in .dat.
    /// </summary>
    public static class Gallery
    {
        public const string TemporaryRotatedFilename       = "rotated.dat";
        public const string TemporaryRotatedMarkupFilename = "rotatedmarkup.dat";
        public const string TemporaryOriginalFilename      = "temp.dat";
        public const string TemporaryCroppedFilename       = "cropped.dat";
        public const int DefaultDpi = 96;
    }

    public static class Tasks
    {
        public const       string DefaultCellStyleKey                          = "CellStyle";
        public const       string CellStyleWithAlertIconKey                    = "CellStyleWithAlertIcon";
        public const       string SelectorCellStyleKey                         = "SelectorCellStyle";
        public const       int    ItemOffset                                   = 16;
        public const       int    SELECTOR_COLUMN_WIDTH                        = 66;
        public const       int    ALERT_COLUMN_WIDTH                           = 34;
        public const       string EtalonString                                 = "WWWWWWWWWW";
        public const       int    DataGridHeaderHeight                         = 32;
        public const       string TaskContextMenuResourceKey                   = "TaskContextMenu";
        public const       int    TaskCardWidth                                = 320;
        public const       int    TaskCardMargin                               = 12;
        public const       int    BulkActionsDefaultConcurrency                = 5;
    }

    /// <summary>
    /// Data model field names
    /// </summary>
    public static class DataModels
    {
        public const string ComplexFilterFieldName = "XCONTACT_NAME_COMPLEX";
        public const string IdentityFieldName      = "Id";
        public const string UniqueFieldName        = "UniqueId";
        public const string GlobalCountFieldName   = "globalCount";
    }

    public static class DeepLinks
    {
        public const string HttpPrefix             = "https://";
        /// <summary>
        /// Begins with '?', so it starts a query string rather than extending one.
        /// </summary>
        public const string CustomParametersPrefix = "?LQID=1";
        public const string DEEP_LINK_RECEIVER_PIPE_NAME = "FORM.DEEPLINK";
    }

    /// <summary>
    /// These are full image MIME types. Png matches MarkupDefaultMimeType and Jpeg matches
    /// JPEGMimeTypeImagePattern, but each is a separate literal.
    /// </summary>
    public static class ImageMimeTypes
    {
        public const string Bmp  = "image/bmp";
        public const string Gif  = "image/gif";
        public const string Jpeg = "image/jpeg";
        public const string Png  = "image/png";
        public const string Tiff = "image/tiff";
    }

    /// <summary>
    /// Content type HTTP header name
    /// </summary>
    public static string ContentTypeHttpHeader => "Content-Type";
}
// @formatter:on
