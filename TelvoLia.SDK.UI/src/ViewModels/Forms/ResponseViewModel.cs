/*
 * Wraps one FormResponse for a responses list, exposing its status, sort order, attachment list
 * and the visibility and can-execute flags of its view, edit, upload, cancel, copy, pin and delete
 * commands. The constructor stores the services, builds the commands and subscribes to event-bus
 * events filtered by the response's OfflineId, so upload start, progress, cancellation, completion
 * and highlighting requests reach only the matching instance. Commands hand storage and network
 * work to the responses and answers services, then refresh this object, the form view model and
 * the forms list through InvalidateAll, property-change notifications and published events.
 * Instances sort through CompareTo and are equal when their Model.Id values match.
 */
namespace TelvoLia.SDK.UI.ViewModels.Forms
{
    using Autofac;
    using Core;
    using Serilog;
    using global::TelvoLia;
    using Common.Extensions;
    using Core;
    using DataModels;
    using DTO;
    using DTO.Entities.Forms;
    using DTO.Extensions;
    using DTO.Tasks;
    using SDK.Events;
    using LanguageExt;
    using static LanguageExt.Prelude;
    using MahApps.Metro.IconPacks;
    using SDK.UI.Commands;
    using SDK.UI.Voting;
    using SDK.Interfaces;
    using SDK.Interfaces.UI.Forms;
    using SDK.Interfaces.Services.Forms;
    using SDK.Interfaces.Services.Analytics;
    using SDK.Interfaces.Services.Interop;
    using SDK.Interfaces.Services.Users;
    using SDK.Interfaces.Synchronization;
    using SDK.Interfaces.Services;
    using SDK.Interfaces.UI.Tasks;
    using SDK.Interfaces.UI;
    using SDK.UI.ViewModels.CommonDialogs;
    using System;
    using System.Collections.Generic;
    using SDK.UI.Extensions;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using SDK.UI.Filters;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using SDK.UI.Views.Dialogs;
    using UI = Core.UICommands;

    /// <summary>
    /// View model for single response in responses
    /// </summary>
    public class ResponseViewModel:
        ViewModelBase,
        IResponseViewModel,
        IComparable<IResponseViewModel>,
        IComparable,
        IEquatable<IResponseViewModel>
    {
        #region Fields

        /// <summary>
        /// Response
        /// </summary>
        private FormResponse _model;

        /// <summary>
        /// Backing field of Uploading. It is set by the upload command, the upload start and cancel
        /// events, the cancel command and both post-upload paths.
        /// </summary>
        private bool _uploading;

        /// <summary>
        /// Backing field of UploadProgress. Both the upload command's progress callback and the
        /// ResponseUploadProgressChanged event write it.
        /// </summary>
        private int _uploadProgress;

        /// <summary>
        /// Passed unchanged as the editAllowed argument of GoToVoting by both the view and the edit
        /// command, so it ends up in the VotingStartupParameters.
        /// </summary>
        public bool EditAllowed { get; set; }

        /// <summary>
        /// Backing field of IsHighlighted. It is set by the highlighting events subscribed in the
        /// constructor.
        /// </summary>
        private bool _isHighlighted;

        /// <summary>
        /// Required dependency: it is the only constructor argument checked for null, and most
        /// commands, the post-upload paths and LoadAttachments call it.
        /// </summary>
        private readonly IResponsesService _responsesService;
        /// <summary>
        /// Delegate the copy command calls to build a view model for the newly created copy.
        /// </summary>
        private readonly ResponseFactory _responseFactory;
        private readonly IAnalyticsService _analyticsService;
        /// <summary>
        /// Supplies the internet connection state that gates uploading, copying and fetching
        /// results from the server.
        /// </summary>
        private readonly IInteropService _interopService;
        /// <summary>
        /// Local store of answer strings keyed by OfflineId. GoToVoting and the copy command read
        /// it before navigating.
        /// </summary>
        private readonly IAnswersService _answersService;
        /// <summary>
        /// Its IsSyncInProgress and Context.SyncType decide whether a single upload may be started
        /// or cancelled.
        /// </summary>
        private readonly ISyncService _syncService;
        private readonly IMainNavigationService _mainNavigationService;
        private readonly IDomainDialogService _domainDialogService;
        private readonly ISearchService _searchService;
        private readonly IUserService _userService;

        /// <summary>
        /// Single-permit semaphore held while the delete confirmation dialog is open. The delete
        /// command can only execute while a permit is free, which blocks a second delete dialog.
        /// </summary>
        private readonly SemaphoreSlim _updateSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Read from resources on every access and appended after the date text in LastChanged.
        /// </summary>
        private static string LastChangedPrefix => ResourceHandler.GetResource<string>("Forms.Responses.LastChangedPrefix");

        #endregion

        #region Properties

        /// <summary>
        /// Task dto
        /// </summary>
        public VotingTaskDTO TaskDTO { get; set; }

        /// <summary>
        /// View model of the task the response belongs to
        /// </summary>
        public ITaskViewModel TaskViewModel { get; set; }

        /// <summary>
        /// True if the response was changed
        /// </summary>
        public bool IsChanged { get; set; } = false;

        /// <summary>
        /// Enity with database information about task and input parameters
        /// </summary>
        public Option<TaskUpdateDTO> TaskUpdateDTO { get; set; }

        /// <summary>
        /// Label of response
        /// </summary>
        [TelvoLia.Common.Attributes.Searchable(false)]
        public string Label => Model.Label.WithoutHtmlTags;

        /// <summary>
        /// When user cancels upload of one single response,
        /// the whole respective sync is terminated
        /// therefore the completely separated and self-sufficient single response upload
        /// has to be forbidden when a respective one is in progress
        /// </summary>
        public bool CancelUploadCommandVisibility => !(_syncService.IsSyncInProgress && _syncService.Context.SyncType == SyncType.Full);

        /// <summary>
        /// Gets or sets the progress of the response upload in percent, as an integer between 0 and 100 (or beyond, but who cares really).
        /// </summary>
        public int UploadProgress
        {
            // The setter below raises the change notification on every assignment, even when the
            // value is the same.
            get => _uploadProgress;
            set
            {
                // Stores the raw value without clamping. Values come from the service's progress
                // callback or from ResponseUploadProgressChanged events.
                _uploadProgress = value;
                OnPropertyChanged(nameof(UploadProgress));
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether the response is currently being uploaded.
        /// </summary>
        public bool Uploading
        {
            get => _uploading;
            set
            {
                // Setting the value also raises change notifications for both upload-command
                // visibility properties, so bindings re-read them whenever an upload starts or
                // stops.
                _uploading = value;
                OnPropertyChanged(nameof(Uploading));
                OnPropertyChanged(nameof(CancelUploadCommandVisibility));
                OnPropertyChanged(nameof(UploadCommandVisibility));
            }
        }
        
        /// <summary>
        /// Last changed info as string
        /// </summary>
        [TelvoLia.Common.Attributes.Searchable(false)]
        public string LastChanged => $"{DateTime.FromBinary(Model.UpdateDate + DateTimeOffset.Now.Offset.Ticks)} {LastChangedPrefix}";

        /// <summary>
        /// True if status is InProgress
        /// </summary>
        public bool IsInProgress => Model.Status == ResponseStatus.IN_PROGRESS;
        
        /// <summary>
        /// True if status is completed
        /// </summary>
        public bool IsCompleted => Model.Status == ResponseStatus.COMPLETED;

        #region Visibility of commands

        /// <summary>
        /// Can be always viewed
        /// </summary>
        public bool ViewCommandVisibility => true;

        /// <summary>
        /// Editing of response is prohibited in form is in StatusReadonly
        /// </summary>
        public bool EditCommandVisibility => Status != ResponseStatus.COMPLETED || this.FormViewModel.Model.AllowEditResponses;

        /// <summary>
        /// If the response can be uploaded
        /// </summary>
        public bool UploadCommandVisibility
        {
            get
            {
                // With no sync settings, single uploads are allowed by default. When settings
                // exist, their AllowUploadSingleResponse flag decides.
                var allowUploadSingleResponse = _userService.SyncSettings.Match(
                    Some: a => a.AllowUploadSingleResponse,
                    None: () => true
                );

                // The upload button shows only for a response that has not been uploaded, whose
                // settings allow single uploads, and whose last upload did not fail. A failed
                // upload therefore hides the button rather than offering a retry here.
                return !Model.Uploaded && allowUploadSingleResponse && !IsUploadFailed;
            }
        }

        /// <summary>
        /// Command is visible per the settings of form object
        /// </summary>
        public bool CopyCommandVisibility => this.FormViewModel.Model.AllowCopyResponses && this.FormViewModel.Model.ResponsesLimit > 1;

        /// <summary>
        /// Command is visible if the surveyor has the right so to do
        /// </summary>
        public bool PinCommandVisibility
        {
            // Visible only with a user context and pin rights, whether or not the response is
            // already pinned. CanBePinned adds the further checks.
            get { return UserContext is not null && PinAllowed(); }
        }

        /// <summary>
        /// Command is visible if the surveyor has the right so to do
        /// </summary>
        public bool UnpinCommandVisibility
        {
            // Same as PinCommandVisibility, but also requires the response to be pinned already.
            get { return UserContext is not null && PinAllowed() && Model.Pinned; }
        }

        /// <summary>
        /// Missing sync settings mean pinning is not allowed. This also turns off the pinned-first
        /// ordering in CompareTo.
        /// </summary>
        private bool PinAllowed() {
            return _userService.SyncSettings.Match(
                Some: a => a.AllowPin,
                None: () => false
            );
        }

        /// <summary>
        /// You can delete only response not in progress, in progress ones are never sent to server
        /// </summary>
        public bool DeleteCommandVisibility => Status != ResponseStatus.COMPLETED || this.FormViewModel.Model.AllowDeleteResponses;

        #endregion

        #region CanExecute of commands

        /// <summary>
        /// Can be edited
        /// </summary>
        public bool CanBeEdited =>
            Model.Status == ResponseStatus.COMPLETED && this.FormViewModel.Model.AllowEditResponses ||
            Model.Status == ResponseStatus.IN_PROGRESS;

        /// <summary>
        /// Can be uploaded
        /// </summary>
        public bool CanBeUploaded => UserContext is not null && !Model.Uploaded && !_syncService.IsSyncInProgress && _interopService.GetInternetConnectionState();

        /// <summary>
        /// Can be deleted
        /// </summary>
        public bool CanBeDeleted =>
            Model.Status == ResponseStatus.COMPLETED && this.FormViewModel.Model.AllowDeleteResponses ||
            Model.Status == ResponseStatus.IN_PROGRESS;

        /// <summary>
        /// Can be pinned
        /// </summary>
        public bool CanBePinned
        {
            // Pinning also requires the form itself to be downloaded, which the visibility
            // property does not check.
            get { return UserContext is not null && PinAllowed() && this.FormViewModel.IsDownloaded && !Model.Pinned; }
        }

        /// <summary>
        /// Can be unpinned
        /// </summary>
        public bool CanBeUnpinned
        {
            get { return UserContext is not null && PinAllowed() && Model.Pinned; }
        }

        #endregion
        
        /// <summary>
        /// Link to viewModel of form
        /// </summary>
        public IFormViewModel FormViewModel { get; set; }

        /// <summary>
        /// Response
        /// </summary>
        public FormResponse Model
        {
            // The setter raises change only for Model. Derived properties such as Status or
            // Uploaded refresh only when InvalidateAll or explicit notifications run.
            get => _model;
            set
            {
                _model = value;
                OnPropertyChanged(nameof(Model));
            }
        }

        /// <summary>
        /// UpdateDate, Pinned, Status and Uploaded mirror the model and are the keys used by
        /// CompareTo and CompareByStatusAndChange.
        /// </summary>
        public long UpdateDate => Model.UpdateDate;

        public bool Pinned => Model.Pinned;
        /// <summary>
        /// A response is collapsed only when it is completed, uploaded and not pinned. For example,
        /// a completed, uploaded but pinned response stays expanded.
        /// </summary>
        public bool ExpandedGroup => Model.Pinned || Model.Status != ResponseStatus.COMPLETED || !Model.Uploaded;

        public ResponseStatus Status => Model.Status;

        public bool Uploaded => Model.Uploaded;

        /// <summary>
        /// Localized status string prepared for display
        /// </summary>
        [TelvoLia.Common.Attributes.Searchable(false)]
        public string LocalizedStatus
        {
            get
            {
                    // Only the completed and in-progress statuses have a label. Any other status
                    // yields null.
                    if (Status == ResponseStatus.COMPLETED)
                    {
                        return GetResource("Forms.CompletedLabel");
                    }
                    else if (Status == ResponseStatus.IN_PROGRESS)
                    {
                        return GetResource("Forms.InProgressLabel");
                    }
                    else
                    {
                        return null;
                    }
            }
        }

        #endregion

        #region Action performed when response is closed
        public Option<Action<IResponseViewModel>> OnResponseClosedAction { get; set; }
        #endregion

        #region Commands

        /// <summary>
        /// Command that shows the given response
        /// </summary>
        public ICommand ViewCommand { get; private set; }

        /// <summary>
        /// Command that allows you to edit the given response
        /// </summary>
        public ICommand EditCommand { get; private set; }

        /// <summary>
        /// Command that uploads the given response
        /// </summary>
        public ICommand UploadCommand { get; private set; }

        /// <summary>
        /// command that allows one to cancel upload of a single response from within the responses list
        /// </summary>
        public ICommand CancelUploadResponseCommand { get; private set; }

        /// <summary>
        /// Command that copy the given response
        /// </summary>
        public ICommand CopyCommand { get; private set; }

        /// <summary>
        /// Command that toggles response pin
        /// </summary>
        public ICommand TogglePinCommand { get; private set; }

        /// <summary>
        /// Command that deletes the given response
        /// </summary>
        public ICommand DeleteCommand { get; private set; }

        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether to highlight the response for some amount of time when displayed in the list.
        /// </summary>
        public bool IsHighlighted
        {
            get => _isHighlighted;
            set
            {
                _isHighlighted = value;
                OnPropertyChanged(nameof(IsHighlighted));
            }
        }

        /// <summary>
        /// True if filters are applied for current response and its responsivity should be false, false otherwise
        /// </summary>
        public bool IsFilteredOut => !ResponseFilter.FilterResponse(
            this,
            FormViewModel.FormsViewModel.InProgressFilterApplied,
            FormViewModel.FormsViewModel.CompletedFilterApplied,
            FormViewModel.FormsViewModel.NotUploadedFilterApplied,
            FormViewModel.FormsViewModel.RecentFilterApplied,
            KioskMode(),
            _searchService.ContextSearchPhrase
        );

        private bool KioskMode() {
            return _userService.SyncSettings.Match(
                Some: a => a.HideCompleted,
                None: () => false
            );
        }

        /// <summary>
        /// Notifies the FormViewModel about the change of response (app-wide).
        /// </summary>
        public void NotifyFormViewModel() => FormViewModel.Model = FormViewModel.Model;

        /// <summary>
        /// One real property is UploadStatus, Uploaded is only a logically simplified version
        /// </summary>
        public UploadStatus UploadStatus => Model.UploadStatus;

        /// <summary>
        /// Simplify future code, don't need to care about other usd Upload states
        /// </summary>
        public bool IsUploadFailed => UploadStatus == UploadStatus.Failed;

        #region Ctors

        private static string DeleteResponseDialogTitle => ResourceHandler.GetResource<string>("Forms.Responses.DeleteResponseDialogTitle");
        private static string DeleteResponseDialogMessage => ResourceHandler.GetResource<string>("Forms.Responses.DeleteResponseDialogMessage");
        private static string DeletePermanentlyButtonText => ResourceHandler.GetResource<string>("Forms.Responses.DeletePermanentlyButtonText");

        public ResponseViewModel(
            IEventBus eventBus,
            IUserContext userContext,
            IUserService userService,
            IResponsesService responsesService,
            IFormViewModel formViewModel,
            ResponseFactory responseFactory,
            FormResponse formResponse,
            IAnalyticsService analyticsService,
            IInteropService interopService,
            IAnswersService answersService,
            ISyncService syncService,
            ISearchService searchService,
            IMainNavigationService mainNavigationService,
            IDomainDialogService domainDialogService,
            bool editAllowed,
            ILogger parrentLogger,
            VotingTaskDTO taskDTO = null,
            ITaskViewModel taskViewModel = null
        ) : base(eventBus, userContext, parrentLogger)
        {
            _userService = userService;
            _responsesService = responsesService ?? throw new ArgumentNullException(nameof(responsesService));
            _responseFactory = responseFactory;
            _analyticsService = analyticsService;
            _interopService = interopService;
            _answersService = answersService;
            _syncService = syncService;
            _searchService = searchService;
            _mainNavigationService = mainNavigationService;
            _domainDialogService = domainDialogService;
            TaskDTO = taskDTO;
            EditAllowed = editAllowed;
            Model = formResponse;
            FormViewModel = formViewModel;
            TaskViewModel = taskViewModel;

            CreateCommands();

            EventBus.Subscribe<InternetConnectionStateChanged>(OnInternetConnectionStateChanged, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<SyncStateChanged>((@event) => InvalidateAll(), SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<ResponseUploaded>(OnResponseUploaded, (@event) => @event.OfflineId == Model?.OfflineId, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<ResponseUploadCancelled>((@event) => Uploading = false, (@event) => @event.OfflineId == Model?.OfflineId, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<ResponseUploadStarted>((@event) => Uploading = true, (@event) => @event.OfflineId == Model?.OfflineId, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<ResponseUploadProgressChanged>((@event) => UploadProgress = @event.Progress, (@event) => @event.OfflineId == Model?.OfflineId, SubscriptionLifetime.Scoped, UserContext);

            EventBus.Subscribe<ResponseHighlightingRequested>(
                (@event) =>
                {
                    IsHighlighted = true;
                    Task.Run(async() =>
                    {
                        await Task.Delay(8_000);
                        IsHighlighted = false;
                    });
                },
                (@event) => @event.OfflineId == Model?.OfflineId
            );

            EventBus.Subscribe<ResponseHighlightingDismissRequested>(
                (@event) =>
                {
                    IsHighlighted = false;
                },
                (@event) => @event.OfflineId == Model?.OfflineId
            );
        }

        public override string AutomationId => "responseId_" + Model.OfflineId;

        public override int GetHashCode() => Model.Id.GetHashCode();

        /// <summary>
        /// Implement IComparable so that responses get automatically sorted when put into ObservableCollection.
        /// When pinning is allowed, pinned responses come first. Then responses are ordered by status and upload state,
        /// the more recently changed one comes before the older one, and Model.Id is considered as a tiebreaker.
        /// </summary>
        public int CompareTo(IResponseViewModel other)
        {
            // Pin ordering applies only when the current sync settings allow pinning. With pinning
            // off, pinned and unpinned responses mix according to the remaining keys.
            if (PinAllowed()) {
                // Booleans compare false before true. byPinned is therefore positive when only
                // this response is pinned, and the switch maps that to -1 so the pinned one sorts
                // first.
                int byPinned = Pinned.CompareTo(other.Pinned);
                return byPinned switch
                {
                    < 0 => 1,
                    > 0 => -1,
                    { } => CompareByStatusAndChange(other)
                };
            } else {
                return CompareByStatusAndChange(other);
            }
        }

        /// <summary>
        /// Orders by Status in the enum's underlying order, then by Uploaded, then by UpdateDate
        /// with the newest first, then by Model.Id ascending. The result is 0 only for equal Ids.
        /// </summary>
        private int CompareByStatusAndChange(IResponseViewModel other)
        {
            int byStatus = Status.CompareTo(other.Status);
            if (byStatus != 0)
            {
                return byStatus;
            }

            // False sorts before true, so among responses with the same status, not-yet-uploaded
            // ones come first.
            int byUploaded = Uploaded.CompareTo(other.Uploaded);
            if (byUploaded != 0)
            {
                return byUploaded;
            }

            // Reversed so that larger update values sort first. For example, with this at 200 and
            // other at 100, byUpdateDate is 1 and the method returns -1, placing this before
            // other.
            int byUpdateDate = UpdateDate.CompareTo(other.UpdateDate);
            return byUpdateDate switch
            {
                < 0 => 1,
                > 0 => -1,
                { } => Model.Id.CompareTo(other.Model.Id)
            };
        }
        
        /// <summary>
        /// The as-cast turns any argument that is not an IResponseViewModel into null, and the
        /// generic CompareTo then reads members of that null argument.
        /// </summary>
        public int CompareTo(object? obj) => CompareTo(obj as IResponseViewModel);
        public bool Equals(IResponseViewModel other) => Model.Id == other.Model.Id;

        protected override ILogger CreateLogger(ILogger parrentLogger)
        {
            // Each context value is supplied as a function, so log entries carry the model's ids
            // as they are when the entry is written, not as they were when the logger was created.
            return parrentLogger
                .ForFuncContext("FormId", () => Model.FormId)
                .ForFuncContext("OnlineId", () => Model.OnlineId)
                .ForFuncContext("OfflineId", () => Model.OfflineId)
                .ForFuncContext("SuccessorContext", () => this.GetType());
        }

        /// <summary>
        /// Should be used to after upload of response is finished called.
        /// </summary>
        public async Task DoPostuploadActions(string responseOfflineId, bool uploadSuccessful)
        {
            // Update the VM's model to reflect the change
            var responseOption = await _responsesService.GetResponse(responseOfflineId, CancellationToken);
            // Re-reads the response from storage. If it is no longer found, the current model is
            // kept so the view model never loses its model here.
            Model = responseOption.MatchUnsafe(response => response, () => Model);

            // Cleared before the optional mark-as-uploaded step, so the upload indicator goes away
            // even when that step is slow.
            Uploading = false;
            if (uploadSuccessful)
            {
                // Only a successful upload is marked as uploaded. Failed and cancelled uploads
                // still get the reload and UI refresh below.
                await _responsesService.MarkResponseAsUploaded(responseOfflineId, CancellationToken);
            }

            OnPropertyChanged(nameof(UploadCommandVisibility));

            InvalidateAll();

            // Force update of VMs
            UIInvoke(() =>
            {
                // These run through UIInvoke because DoPostuploadActions is called from
                // thread-pool tasks by the upload callbacks.
                FormViewModel.FormsViewModel.OnPropertyChanged(nameof(FormsViewModel.NotUploadedFilterEnabled));
                EventBus.Publish(new UpdateFiltering());
                EventBus.Publish(new RootVMInvalidationRequested());
            });

            // Update attachments models
            await LoadAttachments(None, force: true);
        }

        private void CreateCommands()
        {
            // Each command receives the target view model as its parameter, which may be this
            // instance or another. The lambdas mostly act on that parameter but log with this
            // instance's Model.
            ViewCommand = new RelayCommand<IResponseViewModel>(
                async (responseViewModel) =>
                {
                    if (responseViewModel.TaskViewModel != null)
                    {
                        Logger.Verbose($"Task id: {responseViewModel.TaskViewModel.TaskId} Form: {Model.FormId} version: {this.FormViewModel.Model.Version} => View response with id: {Model.OfflineId}");
                    }
                    else
                    {
                        Logger.Verbose($"Form: {Model.FormId} version: {this.FormViewModel.Model.Version} => View response with id: {Model.OfflineId}");
                    }

                    // Consumes the form's prefill info, if any, so a pending query and page index
                    // apply to this navigation only.
                    var (query, pageIndex) = GetQueryAndPageIndexFromPrefill(responseViewModel);

                    // A closed task whose definition does not allow modifying closed tasks gets an
                    // empty query. Without a task view model the first condition is false, so the
                    // query is kept.
                    if ((responseViewModel.TaskViewModel?.IsClosed ?? false) && !(responseViewModel.TaskViewModel?.TaskDefinition.Model.ModifyClosedTask ?? true)) {
                        query = string.Empty;
                    }

                    // Opening a response for viewing is disabled while this instance is uploading,
                    // through the can-execute function passed below.
                    await GoToVoting(responseViewModel, VotingMode.View, responseViewModel.EditAllowed, query, pageIndex);
                },
                this,
                UI.ResponseView,
                Prelude.Some(() => Uploading == false)
            );

            EditCommand = new RelayCommand<IResponseViewModel>(
                async (responseViewModel) => {
                        if (responseViewModel.TaskViewModel != null)
                        {
                            Logger.Verbose($"Task id: {responseViewModel.TaskViewModel.TaskId} Form: {Model.FormId} version: {this.FormViewModel.Model.Version} => Edit response with id: {Model.OfflineId}");
                        }
                        else
                        {
                            Logger.Verbose($"Form: {Model.FormId} version: {this.FormViewModel.Model.Version} => Edit response with id: {Model.OfflineId}");
                        }

                        // Consumes the prefill before the awaits below, so the info is cleared
                        // even if navigation is later abandoned.
                        var (query, pageIndex) = GetQueryAndPageIndexFromPrefill(responseViewModel);

                        // Update the responseModel's attachments to be sure that we have attachments metadata user needs
                        // It is OK to not have metadata for all attachments, but in that case only API mode is allowed
                        await responseViewModel.LoadAttachments(None, force: true);

                        await GoToVoting(responseViewModel, VotingMode.Edit, responseViewModel.EditAllowed, query, pageIndex);
                    },
                this,
                UI.ResponseEdit
            );

            UploadCommand = new RelayCommand<IResponseViewModel>(
                (responseViewModel) =>
                {
                        // Guards against a second upload of a response already marked uploaded. It
                        // only logs and returns, with no dialog.
                        if (responseViewModel.Uploaded)
                        {
                            Logger.Warning("Response " + responseViewModel.Model.OfflineId + " already uploaded. Terminating upload process.");
                            return;
                        }

                        // The connection is checked here instead of through can-execute, so the
                        // command stays enabled offline and explains the problem with a dialog.
                        if (!_interopService.GetInternetConnectionState())
                        {
                            ShowNoInternetConnectionDialog();
                            return;
                        }

                        // Used by all three callbacks to measure the duration reported to
                        // analytics. That duration includes the time spent in DoPostuploadActions.
                        var startTime = DateTime.Now;

                        // Set before starting the upload so the view command's can-execute and the
                        // upload visibility update at once. The ResponseUploadStarted event may
                        // set it again.
                        responseViewModel.Uploading = true;

                        // UploadResponse is not awaited here. Its outcome is handled only through
                        // the uploadFailed, uploadCancelled and uploadSuccess callbacks, and each one runs
                        // DoPostuploadActions on a worker thread.
                        _responsesService.UploadResponse(responseViewModel.Model,
                                                                     progress => UploadProgress = progress,
                                                                     // If an individual upload fails, then we report that the upload failed
                                                                     uploadFailed: () => Task.Run(async () =>
                                                                     {
                                                                         // Each callback shows its notification, runs
                                                                         // DoPostuploadActions with the matching success
                                                                         // flag, and only then tracks the analytics event.
                                                                         // All three report the sync type as Full with
                                                                         // subtype SingleUpload.
                                                                         NegativeNotification(NotificationTypes.ResponseUploadFailed);
                                                                         await DoPostuploadActions(responseViewModel.Model.OfflineId, false);

                                                                         var duration = DateTime.Now - startTime;
                                                                         _analyticsService.TrackSyncEvent(new SyncInfo(
                                                                             SyncType.Full, 
                                                                             SyncSubType.SingleUpload, 
                                                                             SyncState.Failed,
                                                                             duration));
                                                                     }),
                                                                     // Then we show "upload cancelled" dialog which has a bit more meaning from the user's perspective
                                                                     uploadCancelled: () => Task.Run(async () =>
                                                                     {
                                                                         NegativeNotification(NotificationTypes.ResponseUploadCancelled);
                                                                         await DoPostuploadActions(responseViewModel.Model.OfflineId, false);

                                                                         var duration = DateTime.Now - startTime;
                                                                         _analyticsService.TrackSyncEvent(new SyncInfo(
                                                                             SyncType.Full, 
                                                                             SyncSubType.SingleUpload, 
                                                                             SyncState.Canceled,
                                                                             duration));
                                                                     }),
                                                                     uploadSuccess: (_) => Task.Run(async () =>
                                                                     {
                                                                         PositiveNotification(NotificationTypes.ResponseSuccessfullyUploaded);
                                                                         await DoPostuploadActions(responseViewModel.Model.OfflineId, true);

                                                                         var duration = DateTime.Now - startTime;
                                                                         _analyticsService.TrackSyncEvent(new SyncInfo(
                                                                             SyncType.Full, 
                                                                             SyncSubType.SingleUpload, 
                                                                             SyncState.Succeeded,
                                                                             duration));
                                                                     }));


                        // Runs right after the upload is started, not after it finishes. The
                        // post-upload refresh happens later inside the callbacks.
                        FormViewModel.FormsViewModel.InvalidateAll();
                    },
                this,
                UI.ResponseUpload,
                None
            );

            CancelUploadResponseCommand = new RelayCommand<IResponseViewModel>(
                (responseViewModel) =>
                {
                    // The Uploading flag is cleared locally right away. The
                    // ResponseUploadCancelled event, if it arrives, clears it again.
                    _responsesService.CancelResponseUpload(responseViewModel.Model);
                    responseViewModel.Uploading = false;
                },
                this,
                UI.ResponseCancelUpload
            );

            CopyCommand = new RelayCommand<IResponseViewModel>(
                async (responseViewModel) =>
                {
                        // Online copying is always attempted. Offline copying is attempted only
                        // when ResponseCanBeCopiedOffline confirms the data is local.
                        var copyPossibleOffline = _interopService.GetInternetConnectionState() || await ResponseCanBeCopiedOffline(responseViewModel);
                        if (!copyPossibleOffline)
                        {
                            ShowNoInternetConnectionDialog();
                            return;
                        }

                        // This token source is shared by the failure callback, which cancels it,
                        // and by the dialog check below, which cancels it when the user dismisses
                        // the dialog.
                        var cts = new CancellationTokenSource();
                        var copyDlg = _domainDialogService.GetCopyResponseDialog();

                        // The dialog below is shown only after CopyResponse's task has completed
                        // with a true result.
                        var result = await _responsesService.CopyResponse(
                            responseViewModel.Model,
                            async (errorMessage) =>
                            {
                                // A failed copy cancels the shared token and publishes
                                // ResponseCopyFailed. This callback shows no notification of its
                                // own.
                                cts.Cancel();
                                EventBus.Publish(new ResponseCopyFailed());
                            },
                            async (response) =>
                            {
                                Logger.Verbose($"Form: {Model.FormId} version: {this.FormViewModel.Model.Version} => Copy response with id: {Model.OfflineId} to {response.OfflineId}");
                                EventBus.Publish(new ResponseCopyCompleted());
                                // copy was successful, navigate to response view
                                responseViewModel.NotifyFormViewModel();
                                var copiedResponseViewModel = _responseFactory(responseViewModel.FormViewModel, response, true);

                                // Loads the copy's attachments from the service before the voting
                                // screen opens.
                                await copiedResponseViewModel.LoadAttachments(None, force: true);

                                PositiveNotification(NotificationTypes.ResponseSuccessfullyCopied);

                                await UIInvokeAsync(async () =>
                                {
                                    var answersOption = await _answersService.GetResponseAnswers(copiedResponseViewModel.Model.OfflineId);
                                    // A copy without stored answers still opens in edit mode, with
                                    // an empty answer string.
                                    var answers = answersOption.Match(a => a, () => string.Empty);

                                    _mainNavigationService.NavigateToVoting(
                                        responseViewModel: copiedResponseViewModel,
                                        startupParameters: new VotingStartupParameters(VotingMode.Edit, answers, string.Empty, true, null, null),
                                        onNavigationCompleted: None
                                    );
                                });
                            },
                            (_) => true,
                            cts);

                        // ShowDialogEx returning false is treated as the user cancelling. The
                        // token is then cancelled and a cancellation notification is shown.
                        if (result && !copyDlg.ShowDialogEx())
                        {
                            cts.Cancel();
                            NegativeNotification(NotificationTypes.ResponseCopyCancelled);
                        }                       
                    },
                this,
                UICommands.ResponseCopy
            );

            TogglePinCommand = new RelayCommand<IResponseViewModel>(
                async (responseViewModel) =>
                {
                    // Toggles according to the pinned flag of the parameter's model. Without a
                    // cancellation token source, the default token is passed, which cannot be
                    // cancelled.
                    if (!responseViewModel.Model.Pinned) {
                        // Pin the response
                        await _responsesService.PinResponse(responseViewModel.Model, CancellationTokenSource?.Token ?? default);
                    } else {
                        // Unpin the response
                        await _responsesService.UnPinResponse(responseViewModel.Model, CancellationTokenSource?.Token ?? default);
                    }
                    // Refreshes this item, then tells the form its response list changed so the
                    // pinned-first ordering can be applied again, then refreshes the form.
                    InvalidateAll();
                    FormViewModel.NotifyResponseListUpdated();
                    FormViewModel.InvalidateAll();
                },
                this,
                UICommands.ResponseTogglePin
            );

            DeleteCommand = new RelayCommand<IResponseViewModel>(
                async (responseViewModel) =>
                {
                    // Taken before the dialog is shown and released only in the dialog callback's
                    // finally block, whichever button is pressed. Until then, the can-execute
                    // below keeps the command disabled.
                    await _updateSemaphore.WaitAsync();

                    new CustomDialog(
                        EventBus,
                        new CustomDialogRequest(
                            DeleteResponseDialogTitle,
                            DeleteResponseDialogMessage,
                            new[] { new CustomDialogButton(CustomDialogButtonKind.NEGATIVE, DeletePermanentlyButtonText, true), CustomDialogButtonExtensions.GetCancelButton(CustomDialogButtonKind.POSITIVE, false) }
                        ),
                        async (buttonPressed) =>
                        {
                            try
                            {
                                switch (buttonPressed)
                                {
                                    case CustomDialogButtonKind.NEGATIVE:
                                        // The view model is not removed here. The forms view model
                                        // is refreshed on the UI thread so the list can rebuild
                                        // without the deleted response.
                                        await _responsesService.DeleteResponse(responseViewModel.Model, CancellationTokenSource?.Token ?? default, false);
                                        await UIInvokeAsync(() =>
                                        {
                                            responseViewModel.FormViewModel.FormsViewModel.OnPropertyChanged(nameof(FormsViewModel.SelectedForm));
                                            responseViewModel.FormViewModel.FormsViewModel.InvalidateAll();
                                        });
                                        break;
                                    default:
                                        break;
                                }
                            }
                            finally
                            {
                                _updateSemaphore.Release();
                            }
                        },
                        null
                    ).ShowDialogEx();
                },
                this,
                UI.ResponseDelete,
                Prelude.Some<Func<bool>>(() => _updateSemaphore.CurrentCount > 0));
        }

        /// <summary>
        /// Returns Query and PageIndex from prefill if prezent, otherwise empty string and 0.
        /// </summary>
        private static (string, int) GetQueryAndPageIndexFromPrefill(IResponseViewModel responseViewModel)
        {
            // Returns the stored query and page index once and clears PrefillInfo, so the same
            // prefill is not used for a later response. Without prefill the result is an empty
            // query and page 0.
            return responseViewModel.FormViewModel.PrefillInfo.Match(
                Some: (info) =>
                {
                    responseViewModel.FormViewModel.PrefillInfo = None; // Prevent the same info from being used again
                    return (info.Query, info.PageIndex);
                },
                None: () => (string.Empty, 0)
            );
        }

        /// <summary>
        /// Checks whether the response could be copied upon internet connection loss:
        /// it was never uploaded, or its answers and attachments are available locally
        /// </summary>
        private async Task<bool> ResponseCanBeCopiedOffline(IResponseViewModel responseViewModel)
        {
            // Evaluated as OnlineId < 0 OR (answers stored AND all attachments local). A response
            // with OnlineId < 0 can be copied without checking anything else, and an empty
            // attachment list passes the All check.
            return responseViewModel.Model.OnlineId < 0 || (await _answersService.GetResponseAnswers(responseViewModel.Model.OfflineId)).IsSome
                    && responseViewModel.Attachments.All(a => a.State.In(AttachmentState.BothServerAndClient, AttachmentState.ReplacedOnClient));
        }

        /// <summary>
        /// Asynchronously goes to Voting including all preparation steps.
        /// </summary>
        private async Task GoToVoting(
            IResponseViewModel responseViewModel,
            VotingMode votingMode,
            bool editAllowed,
            string query,
            int pageIndex = 0
        )
        {
            // Server results are fetched only when no answers are stored locally and the response
            // has a positive OnlineId. With OnlineId 0 or below, navigation continues with
            // whatever is stored locally.
            var answersOption = await _answersService.GetResponseAnswers(responseViewModel.Model.OfflineId);
            if (answersOption.IsNone && responseViewModel.Model.OnlineId > 0)
            {
                // Without a connection the user is warned and navigation is abandoned, because the
                // answers cannot be fetched.
                if (!_interopService.GetInternetConnectionState())
                {
                    ShowWarningDialog(
                        ResourceHandler.GetResource<string>("Forms.Responses.InternetRequiredToGetResultsDialogMessage")
                    );
                    return;
                }

                try
                {
                    // Get and process answers
                    var answers = await _responsesService.GetResponseResults(responseViewModel.Model, CancellationTokenSource);
                    // The fetched answers are saved under the OfflineId before the attachment
                    // metadata is downloaded, so the re-read of answers further down finds them.
                    await _answersService.SetResponseAnswers(responseViewModel.Model.OfflineId, answers);

                    // Update attachments model
                    await _responsesService.DownloadAndSaveAttachmentsMetadata(responseViewModel.Model, CancellationTokenSource);
                }
                catch
                {
                    ShowWarningDialog(
                        ResourceHandler.GetResource<string>("Forms.Responses.ErrorGetingResultsDialogMessage"),
                        ResourceHandler.GetResource<string>("Forms.Responses.CannotLoadresultsMessage")
                    );
                    return;
                }
            }

            await responseViewModel.LoadAttachments(None, force: true);

            // Only positive page indexes overwrite the model's PageIndex. The default 0 keeps
            // whatever page the model already holds.
            if (pageIndex > 0)
            {
                responseViewModel.Model.PageIndex = pageIndex;
            }

            // Answers are read again because the server branch above may have just stored them. A
            // missing entry becomes an empty string.
            var answersStr = (await _answersService.GetResponseAnswers(responseViewModel.Model.OfflineId)).Match(a => a, () => string.Empty);

            _mainNavigationService.NavigateToVoting(
                responseViewModel: responseViewModel,
                startupParameters: new VotingStartupParameters(votingMode, answersStr, query, editAllowed, responseViewModel.TaskDTO, null),
                onNavigationCompleted: None
            );
        }

        /// <summary>
        /// Called when the response was uploaded.
        /// </summary>
        private async void OnResponseUploaded(ResponseUploaded @event) => await UIInvokeAsync(async () =>
        {
            var responseOption = await _responsesService.GetResponse(@event.OfflineId, CancellationToken);
            Model = responseOption.MatchUnsafe(response => response, () => Model);

            // Unlike DoPostuploadActions, this path does not mark the response as uploaded. It
            // only reloads the model from storage and refreshes the bindings.
            OnPropertyChanged(nameof(UploadCommandVisibility));
            InvalidateAll();
            Uploading = false;

            await LoadAttachments(None, force: true);
        });

        private void OnInternetConnectionStateChanged(InternetConnectionStateChanged @event) => InvalidateAll();

        /// <summary>
        /// Only the internet-state subscription is removed by handler. The other subscriptions use
        /// lambdas and are not removed here.
        /// </summary>
        public void UnsubscribeEvents()
        {
            EventBus.Unsubscribe<InternetConnectionStateChanged>(OnInternetConnectionStateChanged);
        }

        /// <summary>
        /// The finalizer removes the internet-state subscription and drops the model reference.
        /// </summary>
        ~ResponseViewModel()
        {
            UnsubscribeEvents();

            _model = null;
        }

        #region Attachments

        /// <summary>
        /// Starts as an empty list, so Attachments is never null, even before LoadAttachments runs.
        /// </summary>
        public IEnumerable<FormAttachment> Attachments { get; private set; } = new List<FormAttachment>();

        /// <summary>
        /// A given list is stored as is. With None and force set, the list is loaded from the
        /// responses service for the current Model. With None and force false, the list becomes
        /// empty. In every case a change notification follows.
        /// </summary>
        public async Task LoadAttachments(Option<List<FormAttachment>> attachments, bool force = true)
        {
            // Reads Model when called, so the attachments belong to whatever model is current at
            // that moment.
            async Task<List<FormAttachment>> GetAttachmentsFromDB()
                => (await _responsesService.GetAttachments(Model, CancellationToken)).ToList();

            await attachments.MatchAsync(
                Some: (list) => {
                    this.Attachments = list;
                    return this.Attachments;
                },
                None: async () =>
                {
                    if (force) {
                        var list = await GetAttachmentsFromDB();
                        this.Attachments = list;
                        return this.Attachments;
                    }
                    this.Attachments = new List<FormAttachment>();
                    return this.Attachments;
                });

            OnPropertyChanged(nameof(Attachments));
        }
        #endregion

        #region IResponseViewModel implementation

        /// <summary>
        /// Filled by InitSearchablePropertiesDictionary below. It is created once and never
        /// replaced.
        /// </summary>
        public IDictionary<string, string> FoundProperties { get; } = new Dictionary<string, string>();

        /// <inheritdoc />
        public void SetStatus(ResponseStatus status)
        {
            // The status is changed through the service. Because the Model reference stays the
            // same, the notification is raised by hand so bindings re-read the model-based
            // properties.
            _responsesService.SetResponseStatus(Model, status);
            OnPropertyChanged(nameof(Model));
        }

        /// <inheritdoc />
        public void MarkAsChanged()
        {
            // Persists the changed mark through the service and sets the local IsChanged flag.
            // Nothing here resets the flag.
            _responsesService.MarkResponseAsChanged(Model);
            IsChanged = true;
        }

        #endregion

        /// <inheritdoc />
        public void InitSearchablePropertiesDictionary()
        {
            // Passes FoundProperties to the overload that takes a dictionary, so the results stay
            // available through this view model.
            InitSearchablePropertiesDictionary(FoundProperties);
        }
        #endregion
    }
}
