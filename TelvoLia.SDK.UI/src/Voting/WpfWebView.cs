/*
 * Hosts a voting form inside an embedded web engine and mediates between its page script and the
 * application. Resource requests from the page go through the resource handler, except for
 * malformed URLs, links that match IsRBRLink, and downloads that are saved and opened locally.
 * Link clicks and new-window requests go to in-app navigation or to the shell. Data-model calls
 * from script first try a cache keyed by the form signature and the raw JSON, then fall back to
 * the query processor, and answer through script callbacks. Close confirmation, upload-when-online
 * rules and toolbar visibility flags complete the view's behaviour.
 */
using LanguageExt;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TelvoLia.SDK.Core.Services.Voting;
using TelvoLia.SDK.DataModels.Parsers.FilterParser;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.DataModels;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.DataModels;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Services;
using TelvoLia.SDK.UI.ViewModels;
using TelvoLia.SDK.UI.ViewModels.CommonDialogs;
using TelvoLia.SDK.UI.Views;
using TelvoLia.SDK.UI.Views.Dialogs;
using TelvoLia.Common.Extensions;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Voting
{
    public partial class WpfWebView : WebEngineBase, IVotingManager
    {
        /// <summary>
        /// Script-facing voting object; Dispose sets it to null alongside the web engine teardown.
        /// </summary>
        private IVotingManager _jsObject;
        private IDataModelQueryProcessor _queryProcessor;
        private readonly IWebViewResourceHandler _webViewResourceHandler;
        private readonly bool _editAllowed;
        /// <summary>
        /// Present only when the initialization parameters carry sub-voting settings. The
        /// constructor reads its ReadOnly flag and its master response offline id.
        /// </summary>
        private readonly Option<SubVotingParameters> _subVoting;
        private string _subVotingCustomData;
        private readonly IExportService _exportService;
        /// <summary>
        /// Only touched here by Dispose, which cancels it if one exists so an export in progress
        /// stops with the view.
        /// </summary>
        private CancellationTokenSource _exportToPdfCancellationToken;
        private bool _isToolbarVisible = true;
        private bool _isExportToolbarEnabled;
        public readonly IList<FormAttachment> AttachmentsInCurrentPage = new List<FormAttachment>();
        private bool _backButtonEnabled;
        /// <summary>
        /// When true, UploadWhenOnline publishes an upload request without checking the response or
        /// task status. The online and settings checks still apply.
        /// </summary>
        private bool _uploadWhenOnlineForcedByJsAPICall = false;
        private readonly bool _isExportMode;

        /// <summary>
        /// Read once in the constructor, so a feature change during the view's lifetime does not
        /// alter ExportToPdfVisible.
        /// </summary>
        private readonly bool _exportToPDFFeatureAvailable;
        private readonly IViewModelService _viewModelService;
        private readonly IResourceCache<DMCachedResult> _dmCache;
        private readonly ResponseFactory _responseFactory;
        private readonly IDataModelsService _dataModelsService;
        private readonly IAnalyticsService _analyticsService;
        private readonly IFeatureService _featureService;
        private readonly ISettingsService _settingsService;
        private readonly Option<int> _initialPageIndex;
        private bool _exportToPDFDebugMode = false;

        private readonly string[] AnswerPattern =
        {
            "FILE",
            "inputtextother",
            "R",
            "RC",
            "AnswerOption"
        };

        private readonly Dictionary<string, string> _storage = new Dictionary<string, string>();

        private bool _saveAndExitTriggered = false;
        private bool _goToVotingTriggered = false;
        private bool _backToMasterRequested = false;
        private bool _returnedToMasterVoting = false;
        private bool _subVotingOpened = false;
        private bool _saveAndExitPostponed = false;
        private Option<Action> _postSaveInternal = None;
        /// <summary>
        /// Starts with a count of zero, so any WaitAsync or Wait call blocks until some code
        /// releases it.
        /// </summary>
        public SemaphoreSlim AllAttachmentLoadedSemaphore = new SemaphoreSlim(0);

        /// <summary>
        /// In INotifyPropertyChanged an empty property name means every property changed, so it is
        /// listed next to the two toolbar properties.
        /// </summary>
        private readonly string[] _observedPropertiesForToolbarListener = new[]
        {
              string.Empty, nameof(EditButtonVisible), nameof(DownloadAllButtonVisible)
        };

        /// <summary>
        /// Stores the services, copies the initialization parameters and builds a dedicated export
        /// service from the same dependencies. Page loading starts only as the last step.
        /// </summary>
        public WpfWebView(IEventBus eventBus,
                ILogger logger,
                Account account,
                IMainNavigationService navigationService,
                IAnalyticsService analyticsService,
                IFeatureService featureService,
                IInteropService interopService,
                ISettingsService settingsService,
                IAttachmentDownloader attachmentDownloader,
                IViewModelService viewModelService,
                IDomainDialogService domainDialogService,
                IWebEngine webEngine,
                ITemporaryFileManager temporaryFileManager,
                IFileManager fileManager,
                IWebViewResourceHandler webViewResourceHandler,
                IResponseViewModel formResponseViewModel,
                ITaskService taskService,
                ITasksService tasksService,
                IFormsService formsService,
                IResponsesService responsesService,
                IAnswersService answersService,
                ResponseFactory responseFactory,
                IResourceCache<DMCachedResult> dmCache,
                IDataModelsService dataModelsService,
                VotingInitParams initParams
        ) : base(eventBus,
                 formResponseViewModel.UserContext,
                 account,
                 navigationService,
                 interopService,
                 attachmentDownloader,
                 logger,
                 formResponseViewModel,
                 initParams.VotingMode,
                 webEngine,
                 taskService,
                 domainDialogService,
                 tasksService,
                 formsService,
                 temporaryFileManager,
                 fileManager,
                 answersService,
                 responsesService
        )
        {
            _isExportMode = initParams.IsExportMode;
            _analyticsService = analyticsService;
            _viewModelService = viewModelService;
            _webViewResourceHandler = webViewResourceHandler;
            _responseFactory = responseFactory;
            _dataModelsService = dataModelsService;
            _featureService = featureService;
            _settingsService = settingsService;
            BackButtonEnabled = true;
            _answers = initParams.Answers;
            _dmCache = dmCache;
            TaskDTO = initParams.TaskDTO;
            _editAllowed = initParams.EditAllowed;
            // Temporary files from earlier sessions are removed before this voting session can
            // create new ones.
            _temporaryFileManager.Clean();
            _initialPageIndex = initParams.InitialPageIndex;
            _subVoting = Optional(initParams.SubVoting);

            // A read-only sub-voting forces view mode whatever mode the base class set from the
            // voting mode.
            if (_subVoting.Exists(subVoting => subVoting.ReadOnly))
            {
                _isEditMode = false;
            }

            // Links the response to its master response only when sub-voting settings exist and
            // carry an offline id; otherwise the model is left unchanged.
            _subVoting.Bind(config => config.MasterResponseOfflineId).IfSome(masterOfflineId => ResponseModel.Model.MasterOfflineId = masterOfflineId);
            _exportToPDFFeatureAvailable = _featureService.IsFeatureAvaiable(AppFeatures.ExportToPDF_Windows);
            // The export service gets its own copies of the shared services, and its InProgress
            // flag later hides the edit, download-all and export buttons.
            _exportService = new ExportService(
                    eventBus: EventBus,
                    account: account,
                    navigationService: _navigationService,
                    analyticsService: _analyticsService,
                    featureService: _featureService,
                    interopService: _interopService,
                    settingsService: settingsService,
                    attachmentDownloader: attachmentDownloader,
                    viewModelService: _viewModelService,
                    webViewResourceHandler: _webViewResourceHandler,
                    dmCache: dmCache,
                    tasksService: tasksService,
                    formsService: formsService,
                    temporaryFileManager: _temporaryFileManager,
                    fileManager: _fileManager,
                    domainDialogService: _domainDialogService,
                    dataModelsService: dataModelsService
            );

            // Called after every field is assigned, so the load can rely on them; the constructor
            // does not await it.
            InitializeAsync(initParams.Query, initParams.ResetPageIndex, initParams.OnWebViewInitialized);
        }

        private static bool IsRequestUrlValid(string uri)
        {
            // RelativeOrAbsolute accepts most strings, so this rejects only values that cannot
            // form any Uri, such as null.
            return Uri.TryCreate(uri, UriKind.RelativeOrAbsolute, out Uri _);
        }

        private void TrackRequestMetric(string url) => Logger.Verbose($"[Voting] resource served: {url}");

        /// <summary>
        /// Returns None when the request should not be answered with content: a malformed URL, a
        /// link that matches IsRBRLink (opened in the app instead), or a named non-inline download
        /// (saved and opened locally). Otherwise it returns the handler's result.
        /// </summary>
        private async Task<Option<IDownloadResult>> OnWebResourceRequested(IWebViewRequest request)
        {
            if (!IsRequestUrlValid(request.Url))
            {
                return Option<IDownloadResult>.None;
            }

            if (IsRBRLink(request.Url))
            {
                // The token is appended, so the in-app page opens authenticated, and the engine
                // gets no content for this request.
                OpenRBRLink(request.Url, true);
                return Option<IDownloadResult>.None;
            }

            // IsLocalAttachment is passed as a callback so the handler can tell files of this
            // response apart from other local files.
            var result = await _webViewResourceHandler.GetResource(request, ResponseModel.FormViewModel.FileManager, ResponseModel.FormViewModel.Model, ResponseModel.Model.OfflineId, IsLocalAttachment, CancellationToken);

            // The download path applies only when the request allows a content disposition. For
            // example, "attachment; filename=report.pdf" saves report.pdf, while "inline" is
            // returned to the engine as normal content.
            if (!request.noContentDisposition && !string.IsNullOrEmpty(result.ContentDisposition))
            {
                var contentDisposition = ContentDispositionHeaderValue.Parse(result.ContentDisposition);
                if ((contentDisposition.DispositionType != "inline") && !string.IsNullOrEmpty(contentDisposition.FileName))
                {
                    DownloadAndOpenFileInExplorer(result, contentDisposition);
                    return Option<IDownloadResult>.None;
                }
            }

            TrackRequestMetric(request.Url);
            return Some(result);
        }

        private static void DownloadAndOpenFileInExplorer(IDownloadResult result, ContentDispositionHeaderValue contentDisposition)
        {
            // Quotes are stripped and GetFileName drops any directory part, so the file is written
            // directly into the temp folder. An existing file with the same name is overwritten.
            var fileName = System.IO.Path.GetFileName(contentDisposition.FileName.Replace("\"", string.Empty));
            var filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);
            System.IO.File.WriteAllBytes(filePath, result.Data);
            OpenFileInExplorer(filePath);
        }

        /// <summary>
        /// Returns true only for URLs that IsRBRLink accepts; every other navigation gets false.
        /// </summary>
        private bool OnNavigationStarting(string uri)
            => IsRBRLink(uri);

        private void OnNewWindowRequested(string url)
        {
            // Order matters: thumbnail links are checked first, then links that match IsRBRLink.
            // Only absolute http, https or mailto URLs are handed to the shell; anything else is
            // ignored.
            switch (url)
            {
                case var attachment when IsThumbnailLink(url):
                    OpenAttachmentLink(url);
                    break;
                case var rbr when IsRBRLink(url):
                    OpenRBRLink(url, true);
                    break;
                default:
                    if (Uri.TryCreate(url, UriKind.Absolute, out var media) && (media.Scheme == Uri.UriSchemeHttp || media.Scheme == Uri.UriSchemeHttps || media.Scheme == Uri.UriSchemeMailto))
                    {
                        OpenMediaLink(url);
                    }
                    break;
            }
        }

        private static bool IsThumbnailLink(string uri)
            => uri.Contains("wathumbnails/");

        /// <summary>
        /// The URL is decoded before the event is published, so subscribers receive a plain path.
        /// </summary>
        private Unit OpenAttachmentLink(string uri)
            => EventBus.Publish(new VotingOpenAttachRequested(VotingUtils.GetDecodedUrl(uri)));

        private static Unit OpenMediaLink(string uri)
        {
            uri.StartProcessUsingShellExecute();
            return Unit.Default;
        }

        /// <summary>
        /// All three checks must pass: the "/rbr/" segment, the account server URL as a substring,
        /// and the IsOnServer extension check against the same server.
        /// </summary>
        public bool IsRBRLink(string url)
            => url.Contains("/rbr/") && url.Contains(_account.ServerUrl) && url.IsOnServer(_account.ServerUrl);

        /// <summary>
        /// Matches by local file name across the saved, added and deleted attachments of this
        /// response.
        /// </summary>
        private bool IsLocalAttachment(string localFilename)
           => ResponseModel.Attachments.Append(AddedAttachments).Append(DeletedAttachments).Any(attachment => attachment.LocalFileName == localFilename);

        private Unit OpenRBRLink(string targetUrl, bool addToken)
        {
            // The token is joined with '&', so for example "…/rbr/x?id=1" becomes
            // "…/rbr/x?id=1&access_token=…".
            var url = targetUrl + (addToken ? $"&access_token={_account.AccessToken}" : string.Empty);
            // The RBR info strings are all empty; only the URL object carries the target.
            return UIInvoke(() => _navigationService.NavigateToRBR(new TeamTaskRBRInfo(string.Empty, string.Empty, string.Empty), new TeamTaskRBRUrl(url)));
        }

        private static void OpenFileInExplorer(string filePath)
            => filePath.StartProcessUsingShellExecute();

        /// <summary>
        /// A modified gallery is asked to close first. With unsaved voting changes, a Yes/No/Cancel
        /// dialog decides; with none, the view disposes itself and the close goes ahead.
        /// </summary>
        private void OnMainWindowCloseRequested(CancelEventArgs args)
        {
            if (GalleryModel?.IsModified == true)
            {
                GalleryModel.CloseWindowCommand?.Execute(null);
            }

            if (!AppCloseRequested && IsChanged())
            {
                new CustomDialog(
                                                EventBus,
                                                GetVotingGoBackDialogRequest(),
                                                async kind =>
                                                {
                                                    switch (kind)
                                                    {
                                                        // Yes cancels this close request but marks the app
                                                        // close as requested and moves the voting into the
                                                        // Closing state.
                                                        case CustomDialogButtonKind.POSITIVE:
                                                            AppCloseRequested = true;
                                                            VotingState = VotingState.Closing;
                                                            args.Cancel = true;
                                                            break;
                                                        // Cancel keeps the window open; No leaves args
                                                        // unchanged so the window closes without saving.
                                                        case CustomDialogButtonKind.NEUTRAL:
                                                            args.Cancel = true;
                                                            break;
                                                        case CustomDialogButtonKind.NEGATIVE:
                                                            break;
                                                    }

                                                    await Task.CompletedTask;
                                                },
                                                null
                                            ).ShowDialogEx();
            }
            else if (!AppCloseRequested && !IsChanged())
            {
                Dispose();
            }
        }

        /// <summary>
        /// Maps Yes to POSITIVE (the default button), No to NEGATIVE and Cancel to NEUTRAL,
        /// matching the switch in OnMainWindowCloseRequested.
        /// </summary>
        private CustomDialogRequest GetVotingGoBackDialogRequest()
            => new CustomDialogRequest(
                       CustomDialog.WarningTitle,
                       ResourceHandler.GetResource<string>("Voting.VotingGoBackDialogMessage"),
                       new[]
                       {
                           CustomDialogButtonExtensions.GetYesButton(CustomDialogButtonKind.POSITIVE, true),
                           CustomDialogButtonExtensions.GetNoButton(CustomDialogButtonKind.NEGATIVE, false),
                           CustomDialogButtonExtensions.GetCancelButton(CustomDialogButtonKind.NEUTRAL, false)
                       }
               );

        /// <summary>
        /// Offers a save-and-export choice as POSITIVE and Cancel as NEUTRAL; there is no option to
        /// export without saving.
        /// </summary>
        private CustomDialogRequest GetExportToPdfDialogRequest()
            => new CustomDialogRequest(
                       CustomDialog.WarningTitle,
                       ResourceHandler.GetResource<string>("CustomDialog.SaveBeforeExportToPdfMessage"),
                       new[]
                       {
                           new CustomDialogButton(CustomDialogButtonKind.POSITIVE, ResourceHandler.GetResource<string>("CustomDialog.SaveBeforeExportToPdfButtonLabel"), true),
                           CustomDialogButtonExtensions.GetCancelButton(CustomDialogButtonKind.NEUTRAL, false)
                       }
               );

        private void OnInternetConnectionStateChanged(InternetConnectionStateChanged @event)
        {
            if (@event.Available && !DownloadAllButtonEnabled)
            {
                // Compares attachments that exist only on the server with downloads still
                // outstanding. For example, 5 server-only files against a total of 4 with 2
                // completed gives 5 > 2, so the button is enabled.
                var cFilesToDownload = ResponseModel.Attachments.Count(a => a.State == AttachmentState.OnlyServer);
                var downloadProgress = _attachmentDownloader.GetResponseDownloadsProgress(ResponseIdStr);
                if (cFilesToDownload > (downloadProgress.Total - downloadProgress.Completed))
                {
                    DownloadAllButtonEnabled = true;
                }
            }
            // Going offline hides the download progress indicator.
            if (@event.Available == false && DownloadProgressVisible)
            {
                DownloadProgressVisible = false;
            }
            // Whatever the branches above did, the flag ends up equal to the connection state.
            DownloadAllButtonEnabled = @event.Available;
        }

        /// <summary>
        /// Uses the parent logger unchanged instead of deriving a separate one.
        /// </summary>
        protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;

        public string Query { get; private set; }
        public bool AppCloseRequested { get; private set; } = false;
        public VotingTaskDTO TaskDTO { get; private set; }
        public Option<Action> PostCloseAction { get; private set; }
        public ICommand SwitchViewToEditModeCommand { get; private set; }
        public ICommand VotingGoBackCommand { get; private set; }
        public ICommand BackButtonPressedCommand { get; private set; }
        public ICommand VotingDownloadAllAttachmentsCommand { get; private set; }
        public ICommand CancelAllDownloadsCommand { get; private set; }
        public bool CancelExportToPdfVisible { get; private set; } = false;
        public ICommand ExportToPdfCommand { get; private set; }
        public ICommand CancelExportToPdfCommand { get; private set; }
        /// <summary>
        /// Visible only in view mode with no export running and editing allowed. Task-bound
        /// responses also need an open task or a definition that allows editing closed tasks; form
        /// responses need edits allowed or a status other than COMPLETED. For example, a closed
        /// task without ModifyClosedTask hides the button.
        /// </summary>
        public bool EditButtonVisible => 
            IsViewMode && !_exportService.InProgress && _editAllowed && 
            (IsTaskBound ? (ResponseModel.TaskViewModel.TaskDefinition.Model.ModifyClosedTask || !ResponseModel.TaskViewModel.IsClosed) : (FormModel.Model.AllowEditResponses || ResponseModel.Status != ResponseStatus.COMPLETED));

        public override bool DownloadAllButtonVisible => !_exportService.InProgress && ResponseModel.Attachments.Any(a => a.State == AttachmentState.OnlyServer);
        public bool ExportToPdfVisible => !_exportService.InProgress && _exportToPDFFeatureAvailable;
        public bool ExportToPdfEnabled => !IsLoading && !DownloadProgressVisible;
        /// <summary>
        /// The tooltip is non-null only when export is disabled while downloads are showing
        /// progress; a disabled button during loading alone gets no tooltip.
        /// </summary>
        public string ExportToPdfButtonToolTip => ExportToPdfEnabled || !DownloadProgressVisible ? null : GetResource("ToolTip.ExportToPdfButtonWhenDownloading");

        public bool IsTaskBound => FormModel.Model.TaskDefinitionBound;
        public string Label => ResponseModel.Label;

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsExportToolbarEnabled
        {
            get => _isExportToolbarEnabled;
            set
            {
                _isExportToolbarEnabled = value;
                OnPropertyChanged(nameof(IsExportToolbarEnabled));
            }
        }

        public bool BackButtonEnabled
        {
            get => _backButtonEnabled;
            set
            {
                _backButtonEnabled = value;
                OnPropertyChanged(nameof(BackButtonEnabled));
            }
        }

        public void OpenDevTool()
        {
            _webEngine.OpenDevTool();
        }

        public override void NotifyJsAttachmentChanged(string str)
        {
            // Fire-and-forget: the caller does not wait, and a failed script run is only logged.
            _ = NotifyFilesChanged(str);
        }

        private async Task NotifyFilesChanged(string str)
        {
            // The argument is placed into the script text as is, so it must already be a valid
            // JavaScript expression such as serialized JSON.
            var success = await _webEngine.ExecuteScriptAsync($"_notifyFilesChanged({str});");
            if (!success)
            {
                Logger.Error($"Failed to notify voting about attachment changes: {str}");
            }
        }

        /// <summary>
        /// Cancels any export first, then drops the script object and disposes the engine.
        /// </summary>
        public override void Dispose()
        {
            _exportToPdfCancellationToken?.Cancel();
            _jsObject = null;
            _webEngine.Dispose();
        }

        /// <summary>
        /// This view loads through its constructor and redirects, so this entry point always
        /// throws.
        /// </summary>
        public override void Load(string callBack)
        {
            throw new NotImplementedException("Load is not supported in WpfWebView");
        }

        public override void UnsubscribeEvents()
        {
            base.UnsubscribeEvents();
            EventBus.EndLifetimeScope(this);
        }

        /// <summary>
        /// Nothing happens unless the upload-when-online setting is on and the device is online. A
        /// script-forced upload then always publishes; otherwise only completed responses qualify.
        /// </summary>
        protected override void UploadWhenOnline()
        {
            var settings = _settingsService.GetSettings();
            if (!settings.UploadWhenOnline || !_interopService.GetInternetConnectionState())
            {
                return;
            }

            if (_uploadWhenOnlineForcedByJsAPICall)
            {
                EventBus.Publish(new UploadAllRequested());
                return;
            }

            if (ResponseModel.Status == ResponseStatus.COMPLETED)
            {
                // Responses not bound to a task upload as soon as they are completed.
                if (!FormModel.Model.TaskDefinitionBound)
                {
                    EventBus.Publish(new UploadAllRequested());
                }
                else
                {
                    // Find yields an Option: the upload is published only if the response's
                    // current status is in the definition and marked closed.
                    var currentStatus = TaskDTO.TaskDefinition.Statuses.Find(status => status.Id == ResponseModel.TaskViewModel.StatusId && status.Closed);
                    currentStatus.IfSome(status => EventBus.Publish(new UploadAllRequested()));
                }
            }
        }

        /// <summary>
        /// On a cache hit, the stored response type and body are sent to the callbacks. On a miss,
        /// the JSON is parsed into a filters query and the result goes through HandleQueryAsync.
        /// Being async void, the caller cannot await it, and IsLoading is reset only after the
        /// await finishes.
        /// </summary>
        public async void LoadDataModelsFilters(string jsonParams, int successCallbackId, int failureCallbackId)
        {
            Logger.Log("Voting", jsonParams);
            IsLoading = true;

            await _dmCache.GetResource(GetFormSignature(), jsonParams).Match<Task>(
                async result =>
                {
                    NotifyDataModelAsync(result.ResponseType, result.Response, successCallbackId, failureCallbackId);
                    await Task.CompletedTask;
                },
                async () => await HandleQueryAsync(_queryProcessor.ProcessFiltersQuery(DeserializeDataModelQuery(jsonParams), GetFormSignature()), successCallbackId, failureCallbackId, jsonParams));

            IsLoading = false;
        }

        /// <summary>
        /// Same cache-then-processor flow as LoadDataModelsFilters, but a miss runs a final-select
        /// query.
        /// </summary>
        public async void LoadDataModelsFinalSelect(string jsonParams, int successCallbackId, int failureCallbackId)
        {
            Logger.Log("Voting", jsonParams);
            IsLoading = true;

            await _dmCache.GetResource(GetFormSignature(), jsonParams).Match<Task>(
                async result =>
                {
                    NotifyDataModelAsync(result.ResponseType, result.Response, successCallbackId, failureCallbackId);
                    await Task.CompletedTask;
                },
                async () => await HandleQueryAsync(_queryProcessor.ProcessFinalSelectQuery(DeserializeDataModelQuery(jsonParams), GetFormSignature()), successCallbackId, failureCallbackId, jsonParams));

            IsLoading = false;
        }

        /// <summary>
        /// Same cache-then-processor flow, with a miss running a full-model query.
        /// </summary>
        public async void LoadDataModel(string jsonParams, int successCallbackId, int failureCallbackId)
        {
            Logger.Log("Voting", jsonParams);
            IsLoading = true;

            await _dmCache.GetResource(GetFormSignature(), jsonParams).Match<Task>(
                async result =>
                {
                    NotifyDataModelAsync(result.ResponseType, result.Response, successCallbackId, failureCallbackId);
                    await Task.CompletedTask;
                },
                async () => await HandleQueryAsync(_queryProcessor.ProcessFullModelQuery(DeserializeDataModelQuery(jsonParams), GetFormSignature()), successCallbackId, failureCallbackId, jsonParams));

            IsLoading = false;
        }

        /// <summary>
        /// Cache key prefix per form version; for example, form 42 version 3 gives "42_3", which is
        /// combined with the raw JSON parameters.
        /// </summary>
        private string GetFormSignature() => $"{ResponseModel.FormViewModel.Model.FormId}_{ResponseModel.FormViewModel.Model.Version}";

        /// <summary>
        /// Unlike its siblings, this rejects null parameters up front with a failure callback and
        /// resets IsLoading before returning.
        /// </summary>
        public async void GetDataModelValues(string jsonParams, int successCallbackId, int cancelCallbackId)
        {
            Logger.Log("Voting", jsonParams);
            IsLoading = true;

            if (jsonParams is null)
            {
                NotifyDataModelAsync("_notifyFailure", JsonConvert.SerializeObject(new ErrorResponse("params is null"), _serializerSettings), successCallbackId, cancelCallbackId);
                IsLoading = false;
                return;
            }

            await _dmCache.GetResource(GetFormSignature(), jsonParams).Match<Task>(
                async result =>
                {
                    NotifyDataModelAsync(result.ResponseType, result.Response, successCallbackId, cancelCallbackId);
                    await Task.CompletedTask;
                },
                async () =>
                {
                    var directQuery = JsonConvert.DeserializeObject<DirectModelLoadQuery>(jsonParams);
                    // Limit is a count from Offset, so for example Offset 10 and Limit 20 give 10
                    // to 30. Without a limit the end is int.MaxValue with no offset added, which
                    // avoids an overflow when Offset is set.
                    var from = directQuery.Offset ?? 0;
                    var to = (directQuery.Limit ?? int.MaxValue) + (directQuery.Limit.HasValue ? from : 0);
                    var query = new DataModelQuery
                    {
                        ListId = directQuery.ListId,
                        ViewId = directQuery.ViewId == -1 ? 0 : directQuery.ViewId,
                        Columns = directQuery.Columns,
                        Limit = directQuery.Limit ?? int.MaxValue,
                        IndexStart = from,
                        IndexEnd = to,
                        Filters = directQuery.Filters
                    };
                    await HandleQueryAsync(_queryProcessor.ProcessDirectDataModelLoadQuery(query, GetFormSignature()), successCallbackId, cancelCallbackId, jsonParams);
                });
            IsLoading = false;
        }

        protected override async Task NotifyEvent(string eventName)
            => await _webEngine.ExecuteScriptAsync(@$"_notifyEventListeners(""{eventName}"")");

        /// <summary>
        /// The page index matters only when reload is false; a reload refreshes the current page.
        /// Both run through UIInvokeAsync.
        /// </summary>
        protected override async void DoRedirect(int pageIndex, bool reload)
            => await UIInvokeAsync(() =>
            {
                if (!reload)
                {
                    _webEngine.Uri = new Uri(FormModel.GetPageUrl(pageIndex, Query, true));
                }
                else
                {
                    _webEngine.Reload();
                }
            });

        private static DataModelQuery DeserializeDataModelQuery(string jsonParams)
        {
            var dataModelQuery = JsonConvert.DeserializeObject<DataModelQuery>(jsonParams);
            // A view id of -1 from script is turned into 0 before the processor sees it.
            dataModelQuery.ViewId = dataModelQuery.ViewId == -1 ? 0 : dataModelQuery.ViewId;

            return dataModelQuery;
        }

        /// <summary>
        /// Marks the voting as open, hides the native spinner and then tells page listeners through
        /// the "stateChanged" event.
        /// </summary>
        private async Task OnNavigationCompleted()
        {
            VotingState = VotingState.Open;
            ShowNativeSpinner = false;
            await NotifyEvent("stateChanged");
        }
    }
}
