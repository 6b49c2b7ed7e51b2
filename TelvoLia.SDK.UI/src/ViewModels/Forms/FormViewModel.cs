/*
 * Presents a single form and keeps a sorted, observable list of response view models matching what
 * the responses service returns for the form. It also starts new responses through navigation and
 * exposes state and visibility flags for binding. The constructor stores the services, builds the
 * add command, resolves the form's file manager and may start a response load. It then subscribes
 * to event-bus events for this form, so reloads, re-sorts and voting-config refreshes come from
 * published events. LoadReponses is serialized by a one-slot semaphore and matches stored
 * responses to view models by OfflineId. Property notifications raised through this class also
 * invalidate the parent forms view model.
 */
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;
using LanguageExt;
using Serilog;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Voting;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Voting;

namespace TelvoLia.SDK.UI.ViewModels.Forms;

public class FormViewModel : ViewModelBase, IFormViewModel, ISearchable
{
    /// <summary>
    /// Sorted only when Sort is called explicitly, which happens after batch adds, on
    /// ResponseChanged events and in NotifyResponseListUpdated.
    /// </summary>
    private readonly SortedObservableCollection<IResponseViewModel> _responses = new();
    /// <summary>
    /// The initial count of one lets only a single LoadReponses reconcile at a time, so calls from
    /// the constructor, the Model setter and reload events wait instead of interleaving.
    /// </summary>
    private readonly SemaphoreSlim _responsesLoadSemaphore = new(1);
    /// <summary>
    /// Set directly in the constructor so the Model setter's reload is not triggered there.
    /// </summary>
    private TelvoLia.SDK.DTO.Entities.Forms.Form _form;
    private bool _loading;
    private bool _responsesLoaded;
    private bool _isInactive;
    private bool _isOldVersion;
    private bool _resourcesLoaded;
    private bool _dataModelsLoaded;
    private readonly IResponsesService _responsesService;
    private readonly IFeatureService _featureService;
    private readonly ResponseFactory _responseFactory;
    private readonly IStorageManager<IFileManager> _storageManager;
    private readonly IFormsService _formsService;
    private readonly IMainNavigationService _navigationService;
    private readonly ISyncService _syncService;
    private readonly IUserService _userService;
    /// <summary>
    /// Null means no active search; Apply and Clear set it, and FilterResponse and
    /// UpdatedFilteringOnView read it.
    /// </summary>
    private string _searchPhrase = null;

    /// <summary>
    /// Reloaded from the forms service on every FormStateChanged for this form.
    /// </summary>
    public NativeVotingConfig NativeVotingConfig { get; private set; }

    public override string AutomationId => $"formId_{Model.FormId}";

    public FormViewModel(
        IEventBus eventBus,
        IUserContext userContext,
        IUserService userService,
        IMainNavigationService navigationService,
        ISyncService syncService,
        IStorageManager<IFileManager> storageManager,
        IFormsService formsService,
        IResponsesService responsesService,
        IFeatureService featureService,
        TelvoLia.SDK.DTO.Entities.Forms.Form form,
        IFormsViewModel formsViewModel,
        ResponseFactory responseFactory,
        ILogger logger,
        bool loadResponses = true) : base(eventBus, userContext, logger)
    {
        _userService = userService;
        _navigationService = navigationService;
        // Only this dependency is checked, so a null responses service throws at construction.
        _responsesService = responsesService ?? throw new ArgumentNullException(nameof(responsesService));
        _featureService = featureService;
        _formsService = formsService;
        _responseFactory = responseFactory;
        _storageManager = storageManager;
        _syncService = syncService;
        FormsViewModel = formsViewModel;

        // The command takes the target form view model from its parameter and passes no on-save
        // action.
        AddResponseCommand = new RelayCommand<IFormViewModel>(
            formVM => AddResponse(formVM, LanguageExt.Prelude.None),
            this,
            UICommands.FormAddResponse
        );

        _form = form;
        // Runs after _form is assigned because the storage key is built from Model.FormId and
        // Model.Version.
        SetFormFileManager();

        if (loadResponses)
        {
            // Not awaited, so the constructor returns while responses are still loading.
            LoadReponses().ConfigureAwait(false);
        }

        // The ResourcesLoaded and DataModelsLoaded setters each call UpdateFormState, so the state
        // is recomputed here before the subscriptions below exist.
        ResponsesLoaded = true;
        ResourcesLoaded = true;
        DataModelsLoaded = true;

        // All of these handlers compare against Model.FormId at the time the event arrives, except
        // the sync filter, which reacts to every successful sync.
        EventBus.Subscribe<Events.ResponseListReloadRequested>(
            async @event => await LoadReponses(),
            @event => @event.FormId == Model.FormId,
            SubscriptionLifetime.Scoped,
            UserContext
        ).Subscribe<Events.ResponseChanged>(
            @event => UIInvoke(() => Responses.Sort()),
            @event => @event.FormId == Model.FormId,
            SubscriptionLifetime.Scoped,
            UserContext
        ).Subscribe<Events.SyncStateChanged>(
            @event =>
            {
                // A sync that succeeded counts as a completed load, and the whole view is
                // refreshed.
                ResponsesLoaded = true;

                InvalidateAll();
            },
            @event => @event.State == SyncState.Succeeded,
            SubscriptionLifetime.Scoped,
            UserContext
        ).Subscribe<Events.FormStateChanged>(
            async @event
                => NativeVotingConfig = await _formsService.GetNativeVotingConfig(Model.FormId, Model.Version, CancellationToken),
            @event => @event.FormId == Model.FormId,
            SubscriptionLifetime.Scoped,
            UserContext
        );

        // Runs after the subscriptions, so the FormStateChanged it publishes can reach the handler
        // above and load NativeVotingConfig.
        UpdateFormState();
    }

    private static string ResponseLimitMessage => ResourceHandler.GetResource<string>("Forms.Responses.LimitMessage");

    /// <summary>
    /// The single-voting check comes first: with SingleVoting and one existing response, the
    /// single-response warning shows even if ResponsesLimit is higher. Otherwise, with a limit of 3
    /// and 3 responses, 3 &gt; 3 is false and the limit warning shows. The rules read
    /// formViewModel.Model, but the count comes from this form's Responses.
    /// </summary>
    public void AddResponse(IFormViewModel formViewModel, LanguageExt.Option<Action<IResponseViewModel>> onSaveAction)
    {
        // Becomes the OfflineId of the new response and appears in the log line.
        var uid = Guid.NewGuid().ToString();
        Logger.Verbose($"Form: {Model.FormId} version: {Model.Version} => Add new response with id: {uid}");

        if (formViewModel.Model.SingleVoting && Responses.Any())
        {
            ShowWarningDialog(
                ResourceHandler.GetResource<string>("Forms.Responses.SingleResponseLimitMessage"));
        }
        else if (formViewModel.Model.ResponsesLimit > Responses.Count)
        {
            NavigateToNewResponse(formViewModel, uid, onSaveAction, null);
        }
        else
        {
            ShowWarningDialog(ResponseLimitMessage);
        }
    }

    /// <summary>
    /// Builds the response, attaches the on-save action that runs when it closes, and opens voting
    /// in New mode with the prefill query.
    /// </summary>
    public IResponseViewModel NavigateToNewResponse(
        IFormViewModel formViewModel,
        string uid,
        Option<Action<IResponseViewModel>> onSaveAction,
        VotingTaskDTO taskDTO)
    {
        var (response, query) = GetResponseAndQuery(formViewModel, uid, taskDTO);
        response.OnResponseClosedAction = onSaveAction;
        _navigationService.NavigateToVoting(response, new VotingStartupParameters(VotingMode.New, string.Empty, query, true, taskDTO));
        return response;
    }

    /// <summary>
    /// Opens voting for a response view model that the caller has already built.
    /// </summary>
    public void NavigateToNewResponse(
        IResponseViewModel responseViewModel,
        string query,
        VotingTaskDTO taskDTO)
    {
        _navigationService.NavigateToVoting(responseViewModel, new VotingStartupParameters(VotingMode.New, string.Empty, query, true, taskDTO));
    }

    /// <summary>
    /// The new response starts IN_PROGRESS on page 0 with OnlineId -1 and Changed true, so
    /// HaveNotUploadedResponses counts it. Its label comes from the form using the current local
    /// time as a string.
    /// </summary>
    public (IResponseViewModel, string) GetResponseAndQuery(
        IFormViewModel formViewModel,
        string uid, VotingTaskDTO taskDTO)
    {
        var newResponse = new FormResponse
        {
            CreateDate = DateTimeOffset.Now.UtcTicks,
            Label = Model.GetNewResponseLabel(DateTime.Now.ToString()),
            OfflineId = uid,
            Changed = true,
            Uploaded = false,
            UploadStatus = UploadStatus.No,
            Pinned = false,
            Status = ResponseStatus.IN_PROGRESS,
            Deleted = false,
            FormId = formViewModel.Model.FormId,
            LastSynced = 0,
            OnlineId = -1,
            UpdateDate = DateTimeOffset.Now.UtcTicks,
            PageIndex = 0
        };

        // Prefill info is used only once: when present it is reset to None and its query returned,
        // otherwise the query is empty.
        var (query, pageIndex) = PrefillInfo.Match(
            info =>
            {
                PrefillInfo = LanguageExt.Prelude.None;
                return (info.Query, info.PageIndex);
            },
            () => (string.Empty, 0)
        );

        var responseViewModel = _responseFactory.Invoke(this, newResponse, true);
        responseViewModel.TaskDTO = taskDTO;

        // The view model is not added to Responses here; the subscription removes it by OfflineId
        // if it is later deleted for this form.
        EventBus.Subscribe<Events.ResponseDeleted>(
            DoPostDeleteActions,
            @event => @event.FormId == Model.FormId,
            SubscriptionLifetime.Scoped,
            UserContext
        );

        return (responseViewModel, query);
    }

    public void SetFormFileManager()
    {
        // The storage key joins FormId and Version, so form 42 version 3 gives "42_3". If no
        // storage is found, FileManager keeps its previous value.
        _storageManager.GetStorage($"{Model.FormId}_{Model.Version}").IfSome(manager => FileManager = manager);
    }

    /// <summary>
    /// Each context value is passed as a lambda, so it reads Model when invoked rather than when
    /// the logger is created.
    /// </summary>
    protected override ILogger CreateLogger(ILogger parrentLogger) => parrentLogger.ForFuncContext("Id", () => Model.Id).ForFuncContext("FormId", () => Model.FormId).ForFuncContext("Version", () => Model.Version).ForFuncContext("SuccessorContext", () => GetType());

    public IFileManager FileManager { get; private set; }

    #region Properties

    /// <summary>
    /// Only raises a notification; IsInactive picks up the change at the next UpdateFormState.
    /// </summary>
    public bool Loading
    {
        get => _loading;
        set
        {
            _loading = value;
            OnPropertyChanged(nameof(Loading));
        }
    }

    public bool ResponsesLoaded
    {
        get => _responsesLoaded;
        set
        {
            _responsesLoaded = value;
            OnPropertyChanged(nameof(ResponsesLoaded));
        }
    }

    public bool IsInactive
    {
        get => _isInactive;
        set
        {
            _isInactive = value;
            OnPropertyChanged(nameof(IsInactive));
        }
    }

    public bool IsOldVersion
    {
        get => _isOldVersion;
        set
        {
            _isOldVersion = value;
            OnPropertyChanged(nameof(IsOldVersion));
        }
    }

    /// <summary>
    /// Empty when the form has no end date, so no label shows.
    /// </summary>
    public string ExpiresOn => ExpireDateVisible
        ? $"{ResourceHandler.GetResource<string>("Forms.ExpiresOnLabel")} {ExpireDate.Date.ToShortDateString()}"
        : string.Empty;

    /// <summary>
    /// An EndDate of 0 gives a DateTime with 0 ticks, which hides the expiry label.
    /// </summary>
    public bool ExpireDateVisible => ExpireDate.Ticks > 0;

    /// <summary>
    /// Setting this, like DataModelsLoaded, recomputes IsInactive and publishes FormStateChanged.
    /// </summary>
    public bool ResourcesLoaded
    {
        get => _resourcesLoaded;
        set
        {
            _resourcesLoaded = value;
            OnPropertyChanged(nameof(ResourcesLoaded));

            UpdateFormState();
        }
    }

    public bool DataModelsLoaded
    {
        get => _dataModelsLoaded;
        set
        {
            _dataModelsLoaded = value;
            OnPropertyChanged(nameof(DataModelsLoaded));

            UpdateFormState();
        }
    }

    public bool NewVersionAvailable => Model.NewVersionAvailable;
    /// <summary>
    /// Read and cleared by GetResponseAndQuery when a new response is created.
    /// </summary>
    public LanguageExt.Option<IResponsePrefillInfo> PrefillInfo { get; set; }
    public IFormsViewModel FormsViewModel { get; }

    /// <summary>
    /// Publishes list-updated and refilter events, then re-sorts and refreshes the visible count.
    /// </summary>
    public void NotifyResponseListUpdated()
    {
        EventBus.Publish(new Events.ResponseListUpdated());
        EventBus.Publish(new Events.UpdateFiltering());
        Responses.Sort();
        OnPropertyChanged(nameof(ResponsesCount));
    }

    /// <summary>
    /// The form is inactive while loading, while resources or data models are missing, or while its
    /// status is Incomplete; a Complete form with everything loaded is active. The value is set on
    /// the UI thread, then the event is published and logged.
    /// </summary>
    public void UpdateFormState()
    {
        UIInvoke(() => IsInactive = Loading || !ResourcesLoaded || !DataModelsLoaded || Model.Status == FormStatus.Incomplete);

        EventBus.Publish(new Events.FormStateChanged(Model.FormId));

        Logger.Verbose(
            $"#### FORM {Model.FormId} STATE UPDATED" +
            $" IsInactive: {IsInactive};" +
            $" Loading: {Loading};" +
            $" Resources: {ResourcesLoaded};" +
            $" DM: {DataModelsLoaded};" +
            $" Status: {Model.Status:g}");
    }

    /// <summary>
    /// Strips the non-breaking-space entity and trims, so "&amp;nbsp;Survey " becomes "Survey".
    /// </summary>
    public string Title => Model.Title.Replace("&nbsp;", string.Empty).Trim();

    public TelvoLia.SDK.DTO.Entities.Forms.Form Model
    {
        get => _form;
        set
        {
            _form = value;
            // Assigning a new form starts a reload that is not awaited.
            LoadReponses().ConfigureAwait(false);
            OnPropertyChanged(nameof(Model));
        }
    }

    /// <summary>
    /// EndDate is stored in DateTime binary form.
    /// </summary>
    public DateTime ExpireDate => DateTime.FromBinary(Model.EndDate);

    public ICommand AddResponseCommand { get; }

    public ISortedObservableCollection<IResponseViewModel> Responses => _responses;

    /// <summary>
    /// True only when sync settings exist and HideCompleted is set.
    /// </summary>
    public bool KioskMode => _userService.SyncSettings.Match(
        syncSettings => syncSettings.HideCompleted,
        () => false
    );

    /// <summary>
    /// In kiosk mode completed responses are not counted: 5 responses with 2 COMPLETED gives 3.
    /// </summary>
    public int ResponsesCount => KioskMode
        ? Responses
            .Filter(a => a.Status != ResponseStatus.COMPLETED)
            .Count()
        : Responses.Count;

    public bool HaveNotUploadedResponses => Responses.Any(a => a.Model.Changed);

    public bool IsDownloaded => Model.Status is FormStatus.Complete;

    /// <summary>
    /// Both warnings are hidden while a sync runs, so IsUptodateVisible is true during sync.
    /// </summary>
    public bool IsNotAvailableVisible => !_syncService.IsSyncInProgress && Model.Status is FormStatus.Incomplete;

    public bool IsNotSyncedProperlyVisible => !_syncService.IsSyncInProgress && NewVersionAvailable;

    public bool IsUptodateVisible => !IsNotAvailableVisible && !IsNotSyncedProperlyVisible;

    #endregion Properties

    /// <summary>
    /// Builds the page path from FormId and page index and appends the query after "?" only when it
    /// is non-empty. The flag chooses between the absolute form with host and the relative path
    /// alone.
    /// </summary>
    public string GetPageUrl(int pageIndex, string query, bool includeJsBridgeName = true)
    {
        var queryString = string.IsNullOrEmpty(query) ? string.Empty : "?" + query;
        return includeJsBridgeName
            ? $"http://formpages.example/api/res/vp/native/form/{Model.FormId}/page/{pageIndex}.html{queryString}"
            : $"/api/res/vp/native/form/{Model.FormId}/page/{pageIndex}.html{queryString}";
    }

    public async Task LoadReponses()
    {
        // Returns before waiting on the semaphore once the view model's token source is cancelled.
        if (CancellationTokenSource.IsCancellationRequested)
        {
            return;
        }

        await _responsesLoadSemaphore.WaitAsync();

        try
        {
            // Deleted responses are filtered out here, so their view models are treated as removed
            // below.
            var responsesFromDb = (await _responsesService.GetResponses(Model.FormId, CancellationToken)).Filter(response => !response.Deleted).ToArray();

            // View models without a Model are dropped first, because keying by Model.OfflineId
            // would throw on them.
            Responses.RemoveByCondition(a => a?.Model == null);

            // DistinctBy keeps the first view model per OfflineId, so ToDictionary does not throw
            // on duplicates.
            var responseVMs = Responses.DistinctBy(a => a.Model.OfflineId).ToDictionary(responseVM => responseVM.Model.OfflineId);

            // Remove deleted responses
            Responses
                .ToArray()
                .Filter(responseVM => !responsesFromDb.Any(a => a.OfflineId == responseVM.Model.OfflineId))
                .Iter(responseVM =>
                {
                    // The loop iterates a snapshot array because Remove changes the live
                    // collection; the list-updated notification is sent once per removed response
                    // unless the form is task-bound.
                    UIInvoke(() => Responses.Remove(responseVM));

                    if (!Model.TaskDefinitionBound)
                    {
                        NotifyResponseListUpdated();
                    }
                });

            var responsesToAdd = new List<IResponseViewModel>();

            // Attachments are fetched once for all responses and grouped by ResponseOfflineId,
            // then each response looks up its own group.
            var allAttachments = (await _responsesService.GetAllAttachments(CancellationToken))
                .GroupBy(attachment => attachment.ResponseOfflineId)
                .ToDictionary(group => group.Key, group => group.ToList());

            // All LoadAttachments calls are awaited before the new items are added and the
            // semaphore is released.
            await Task.WhenAll(responsesFromDb.Select(async _ => await responseVMs.GetValue(_.OfflineId).Match(
                existingResponseVM =>
                {
                    // An existing view model keeps its identity and only receives the fresh DTO.
                    existingResponseVM.Model = _;
                    return existingResponseVM;
                },
                () =>
                {
                    var responseViewModel = _responseFactory.Invoke(this, _, true);
                    EventBus.Subscribe<Events.ResponseDeleted>(
                        DoPostDeleteActions,
                        @event => @event.FormId == Model.FormId,
                        SubscriptionLifetime.Scoped,
                        UserContext);

                    // Match runs before the first await in each lambda, so responsesToAdd is
                    // filled in order on the calling thread while WhenAll enumerates.
                    responsesToAdd.Add(responseViewModel);
                    return responseViewModel;
                }
            ).LoadAttachments(allAttachments.GetValue(_.OfflineId), false)));

            // New view models are added in one UI-thread batch and sorted once afterwards.
            UIInvoke(() =>
            {
                foreach (var responseVM in responsesToAdd)
                {
                    Responses.Add(responseVM);
                }

                Responses.Sort();
            });

            // Task-bound forms skip the list-updated event and the notifications.
            if (!Model.TaskDefinitionBound)
            {
                EventBus.Publish(new Events.ResponseListUpdated());
                OnPropertyChanged(nameof(Responses));
                OnPropertyChanged(nameof(ResponsesCount));
            }
        }
        finally
        {
            // Released in finally so a failed load does not block later loads.
            _responsesLoadSemaphore.Release();
        }
    }

    /// <summary>
    /// Does nothing when no response matches the OfflineId, so a second delivery of the same
    /// deletion leaves the list unchanged.
    /// </summary>
    private void DoPostDeleteActions(Events.ResponseDeleted @event)
    {
        Responses
            .Find(response => response.Model.OfflineId == @event.OfflineId)
            .IfSome(response =>
            {
                UIInvoke(() => Responses.Remove(response));
                NotifyResponseListUpdated();
            });
    }

    /// <summary>
    /// Enables live filtering with FilterResponse, refreshes, then reports to the parent whether
    /// the view is empty. An empty result counts as an empty search only when a phrase is set.
    /// </summary>
    public void UpdatedFilteringOnView(ListCollectionView view)
    {
        view.IsLiveFiltering = true;
        view.Filter = FilterResponse;
        view.Refresh();
        FormsViewModel.IsEmptySearchResult = !string.IsNullOrEmpty(_searchPhrase) && view.IsEmpty;
        FormsViewModel.IsEmptyView = view.IsEmpty;
    }

    private bool FilterResponse(object responseObject)
    {
        // Objects that are not response view models are rejected; otherwise the response's form
        // must be visible and pass the parent's filter flags, kiosk mode and the search phrase.
        return ((responseObject as IResponseViewModel)?.FormViewModel.IsVisible ?? false)
                && TelvoLia.SDK.UI.Filters.ResponseFilter.FilterResponse(responseObject as IResponseViewModel,
                        this.FormsViewModel.InProgressFilterApplied,
                        this.FormsViewModel.CompletedFilterApplied,
                        this.FormsViewModel.NotUploadedFilterApplied,
                        this.FormsViewModel.RecentFilterApplied,
                        this.KioskMode,
                        _searchPhrase);
    }

    /// <summary>
    /// Every notification also asks the parent forms view model to invalidate its bindings.
    /// </summary>
    public override void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        FormsViewModel.InvalidateAll();
    }

    #region ISearchable

    void ISearchable.Apply(string text)
    {
        // Each response rebuilds its searchable properties before the refilter event is published.
        _searchPhrase = text;
        Responses.Iter(_ => _.InitSearchablePropertiesDictionary());
        EventBus.Publish(new Events.UpdateFiltering());
    }

    void ISearchable.Clear()
    {
        _searchPhrase = null;
        Responses.Iter(_ => _.InitSearchablePropertiesDictionary());
        EventBus.Publish(new Events.UpdateFiltering());
    }

    #endregion ISearchable

    #region IComparable and IEquatable

    /// <summary>
    /// Forms order by display title and are equal when their Model.Id values match.
    /// </summary>
    public int CompareTo(IFormViewModel? other) => Title.CompareTo(other.Title);
    public int CompareTo(object? obj) => CompareTo(obj as IFormViewModel);
    public bool Equals(IFormViewModel? other) => Model.Id == other.Model.Id;

    #endregion IComparable and IEquatable

    /// <summary>
    /// Search is turned off while a sync runs.
    /// </summary>
    bool ISearchable.SearchAvailableDuringSync => false;

    public IResponsesService ResponsesService => _responsesService;

    /// <summary>
    /// With the visibility feature off, every form is visible.
    /// </summary>
    public bool IsVisible => _featureService.IsFeatureAvaiable(AppFeatures.portal_forms_visibility_opx667) ? CheckFormVisibility(Model) : true;

    /// <summary>
    /// A form with both dates at 0 is always visible. Otherwise "now" in ticks must lie between
    /// start and end, and &amp;&amp; binds before ||. With only an end date set, the start is 0, so
    /// the form stays visible until the end date.
    /// </summary>
    static bool CheckFormVisibility(Form form) =>
        !FormHasVisibility(form) || form.VisibilityEndDate > DateTime.Now.Ticks && form.VisibilityStartDate < DateTime.Now.Ticks;

    static bool FormHasVisibility(Form form) =>
        form.VisibilityStartDate > 0 || form.VisibilityEndDate > 0;
}
