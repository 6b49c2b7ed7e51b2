/*
 * Presents a list of forms and the responses of one selected form. Forms come from the forms
 * service and are wrapped in per-form view models, cached by form id and version so that reloads
 * reuse the same instances. RefreshData and StartLoadContent both call LoadForms, replace the
 * contents of Forms, and install a live visibility filter on its default view. The selected form
 * drives the responses, the placeholder, the load-more counts and search delegation. Event bus
 * messages scoped to the user context trigger re-invalidation, filter updates and the
 * recent-responses shortcut.
 */
using LanguageExt;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Resources;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.DataModels;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.UI.Collections;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels.Forms;

public class FormsViewModel : ViewModelBase, IFormsViewModel, ISearchable
{
    private readonly IFormsService _formsService;
    /// <summary>
    /// None means no form is selected; SelectedFormResponses then falls back to a shared empty
    /// collection.
    /// </summary>
    private LanguageExt.Option<IFormViewModel> _selectedFormViewModel;
    private readonly FormFactory _viewModelFactory;
    private readonly IUserService _userService;
    private bool _isEmptySearchResult;
    
    /// <summary>
    /// Its contents are replaced wholesale, with Clear followed by AddRange, on every load.
    /// </summary>
    public ISortedObservableCollection<IFormViewModel> Forms { get; } =
        new SortedObservableCollection<IFormViewModel>();

    /// <summary>
    /// When true, the load-more callback reports zero loaded and zero available items.
    /// </summary>
    public bool IsEmptyView { get; set; } = false;

    public FormsViewModel(IEventBus eventBus, IUserContext userContext, IUserService userService,
        IFormsService formsService, FormFactory viewModelFactory,
        ISettingsService settingsService,
        GetMoreViewModelFactory getMoreViewModelFactory,
        Serilog.ILogger logger)
        : base(eventBus, userContext, logger)
    {
        _userService = userService;
        _formsService = formsService ?? throw new ArgumentNullException(nameof(formsService));
        _viewModelFactory = viewModelFactory;

        // The callback returns (loaded count, total available, scrolled to end). The total is read
        // from settings keyed by FormId, e.g. 25 responses loaded and 40 recorded gives (25, 40,
        // flag). Without a selection, or with no settings entry for the form, it returns (0, 0,
        // flag).
        GetMoreViewModel = getMoreViewModelFactory(() => SelectedForm.Match((form) =>
        {
            if (IsEmptyView)
                return (0, 0, ViewScroledToEnd);
            var availableItems = SelectedFormResponses.Count;
            var responsesFormData = settingsService.GetSettings();
            if (responsesFormData.AvailableItems?.TryGetValue(form.Model.FormId, out var responsesCount) == true)
                return (availableItems, responsesCount, ViewScroledToEnd);
            return (0, 0, ViewScroledToEnd);
        }, () => (0, 0, ViewScroledToEnd)));

        // Subscribe returns the bus, so these four subscriptions chain, and each is scoped to
        // UserContext.
        eventBus.Subscribe<ShowRecentResponsesRequested>(_ => ShowRecent(), lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
            .Subscribe<ResponseUploaded>(_ => InvalidateAll(), lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
            .Subscribe<FormsViewScrollStateChanged>(
                e => ViewScroledToEnd = e.ScrolledToEnd, 
                lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
            .Subscribe<SyncStateChanged>(_ =>
            {
                // After a sync, refresh the view on the UI thread, ask for re-filtering, then
                // invalidate every form view model before this one.
                var collectionView = GetDefaultView(Forms);
                collectionView.IfSome(view => UIInvoke(() => view.Refresh()));

                eventBus.Publish(new UpdateFiltering());
                Forms.Iter(a => a.InvalidateAll());
                InvalidateAll();
            }, lifetime: SubscriptionLifetime.Scoped, scope: UserContext);
    }

    protected override Serilog.ILogger CreateLogger(Serilog.ILogger parrentLogger)
    {
        // The context is taken from the runtime type, so a derived class logs under its own type
        // name.
        return parrentLogger.ForFuncContext("SuccessorContext", () => this.GetType());
    }

    /// <summary>
    /// True only when sync settings exist and HideCompleted is set; with no settings it is false.
    /// </summary>
    public bool KioskMode =>
        _userService.SyncSettings.Match(a => a.HideCompleted, () => false);

    public LanguageExt.Option<IFormViewModel> SelectedForm
    {
        get { return _selectedFormViewModel; }
        // There is no equality check, so assigning the same value still invalidates and publishes
        // both events.
        set
        {
            _selectedFormViewModel = value;
            InvalidateAll();
            EventBus.Publish(new RootVMInvalidationRequested());
            EventBus.Publish(new UpdateFiltering());
        }
    }

    public ISortedObservableCollection<IResponseViewModel> SelectedFormResponses
    {
        get
        {
            return SelectedForm.Match(formVM => formVM.Responses, () => _emptyResponsesCollection);
        }
    }

    public IGetMoreViewModel GetMoreViewModel { get; }

    bool _viewScroledToEnd = false;
    public bool ViewScroledToEnd
    {
        // The load-more tuple includes this flag, so that view model is invalidated whenever the
        // flag changes; the ?. covers any call made before it is assigned in the constructor.
        get => _viewScroledToEnd; set
        {
            _viewScroledToEnd = value;
            OnPropertyChanged(nameof(ViewScroledToEnd));
            GetMoreViewModel?.InvalidateAll();
        }
    }

    public bool PlaceholderVisible
    {
        get
        {
            // The placeholder shows only while the selected form is loading and has no responses
            // yet.
            return SelectedForm.Match(formVM => formVM.Loading && formVM.ResponsesCount == 0, () => false);
        }
    }

    #region Filtering
    /// <summary>
    /// Only the in-progress filter starts applied; the other quick filters start off.
    /// </summary>
    bool _inProgressFilterApplied = true;
    public bool InProgressFilterApplied
    {
        get => _inProgressFilterApplied;
        set
        {
            // A log entry is written only on an actual change, while the property-changed event is
            // raised on every assignment.
            if (_inProgressFilterApplied != value)
            {
                Logger.Information("[UI] executing command: {command}, newValue {newValue}.",
                    UICommands.FormsFilterByInProgress,
                    value);
            }
            _inProgressFilterApplied = value;
            OnPropertyChanged(nameof(InProgressFilterApplied));
        }
    }
    bool _completedFilterApplied = false;
    public bool CompletedFilterApplied
    {
        get => _completedFilterApplied;
        set
        {
            if (_completedFilterApplied != value)
            {
                Logger.Information("[UI] executing command: {command}, newValue {newValue}.",
                    UICommands.FormsFilterByCompleted,
                    value);
            }
            _completedFilterApplied = value;
            OnPropertyChanged(nameof(CompletedFilterApplied));
        }
    }
    bool _notUploadedFilterApplied = false;
    public bool NotUploadedFilterApplied
    {
        get => _notUploadedFilterApplied;
        set
        {
            if (_notUploadedFilterApplied != value)
            {
                Logger.Information("[UI] executing command: {command}, newValue {newValue}.",
                    UICommands.FormsFilterByNotUploaded,
                    value);
            }
            _notUploadedFilterApplied = value;
            OnPropertyChanged(nameof(NotUploadedFilterApplied));
            // NotUploadedFilterEnabled depends on this flag, so its binding is notified too.
            OnPropertyChanged(nameof(NotUploadedFilterEnabled));
        }
    }
    bool _recentFilterApplied = false;
    public bool RecentFilterApplied
    {
        get => _recentFilterApplied;
        set
        {
            if (_recentFilterApplied != value)
            {
                Logger.Information("[UI] executing command: {command}, newValue {newValue}.",
                    UICommands.FormsFilterByRecent,
                    value);
            }
            _recentFilterApplied = value;
            OnPropertyChanged(nameof(RecentFilterApplied));
            OnPropertyChanged(nameof(RecentFilterApplied));
        }
    }
    public bool RecentFilterVisibility => true;
    /// <summary>
    /// Enabled when this filter is already on or when the selected form has responses that are not
    /// uploaded.
    /// </summary>
    public bool NotUploadedFilterEnabled
    {
        get
        {
            return NotUploadedFilterApplied || SelectedForm.Match(
                    (formVM) => formVM.HaveNotUploadedResponses,
                    () => false);
        }
    }

    #endregion

    public async Task RefreshData()
    {
        // An empty list means a first load: responses are loaded and a form is selected, without
        // restoring any previous selection.
        if (Forms.Count == 0)
        {
            var formsWithFirstSelected = await LoadForms(selectFirst: true, loadResponses: true);
            Forms.Clear();
            Forms.AddRange(formsWithFirstSelected);
            OnPropertyChanged(nameof(Forms));
            return;
        }

        // Later loads pass loadResponses false, so cached form view models keep their current
        // Model.
        var forms = await LoadForms(selectFirst: false);
        var previousSelectedForm = SelectedForm;

        Forms.Clear();
        Forms.AddRange(forms);

        // The old selection is re-applied first, then mapped by GetSelectedForm to the instance
        // with the same FormId in the new list, or to the first visible form if that id is gone.
        SelectedForm = previousSelectedForm;
        SelectedForm = GetSelectedForm();
        InitializeFormsFilter();
        OnPropertyChanged(nameof(Forms));
        OnPropertyChanged(nameof(SelectedForm));
        InvalidateAll();
    }

    #region Filtering

    private void InitializeFormsFilter()
    {
        GetDefaultView(Forms).IfSome(view =>
        {
            UIInvoke(() =>
            {
                // Only FormViewModel items whose IsVisible is true pass; any other item type is
                // hidden.
                view.IsLiveFiltering = true;
                view.Filter = new Predicate<object>(a => (a as FormViewModel)?.IsVisible ?? false);
                view.Refresh();
            });
        });
    }

    public LanguageExt.Option<IFormViewModel> GetSelectedForm()
    {
        return SelectedForm.Match(
            selectedFormVM =>
            {
                // Matching is by FormId only, so a new version of the selected form stays
                // selected. With no selection the first form is taken whether it is visible or
                // not.
                return Forms.Find(formVM => formVM.Model.FormId == selectedFormVM.Model?.FormId)
                    .Match(formVM => Some(formVM), () => Forms.Filter(formVM => formVM.IsVisible).HeadOrNone());
            },
            () => Forms.HeadOrNone());
    }

    #endregion

    public IFormViewModel GetFormViewModel(Form model, bool loadResponses, bool markAsInactive = false)
    {
        // The key joins id and version, e.g. form 7 version 2 gives "7_2", and version 3 gets a
        // new view model. markAsInactive applies only on creation. On a hit, Model is replaced
        // only when loadResponses is set, but the file manager is always reset and the view model
        // invalidated.
        return _formViewModelsCache.AddOrUpdate(
            $"{model.FormId}_{model.Version}",
            id =>
            {
                var formVM = _viewModelFactory(model);
                if (markAsInactive)
                {
                    formVM.ResourcesLoaded = false;
                    formVM.DataModelsLoaded = false;
                    formVM.UpdateFormState();
                }
                return formVM;
            },
            (id, formVM) =>
            {
                if (loadResponses)
                {
                    formVM.Model = model;
                }

                formVM.SetFormFileManager();
                formVM.InvalidateAll();

                return formVM;
            }
        );
    }

    /// <summary>
    /// Entries are kept across loads, which lets Forms be rebuilt while keeping the same view model
    /// instances.
    /// </summary>
    private readonly ConcurrentDictionary<string, IFormViewModel> _formViewModelsCache = new();

    public async Task StartLoadContent(bool selectFirst, bool loadResponses)
    {
        var forms = await LoadForms(selectFirst, loadResponses);

        Forms.Clear();
        Forms.AddRange(forms);
        InitializeFormsFilter();
    }

    private async Task<ThreadSafeObservableCollection<IFormViewModel>> LoadForms(bool selectFirst,
        bool loadResponses = true)
    {
        try
        {
            // Cancellation is swallowed below and yields an empty collection, which callers then
            // put into Forms.
            CancellationToken.ThrowIfCancellationRequested();
            var forms = await _formsService.GetForms(CancellationTokenSource?.Token ?? default);
            // The query is deferred, so each enumeration (Find, HeadOrNone, the collection
            // constructor) calls GetFormViewModel again; the update branch returns the same cached
            // instance.
            var result = forms
                .Select(a => GetFormViewModel(a, loadResponses))
                .OrderBy(a => a.Model.Title.Trim());

            // An existing selection that is still present is kept; if it is gone the first form is
            // taken, and with no selection the first visible form is taken.
            if (selectFirst)
            {
                SelectedForm
                    .Match(
                        selectedFormVM => result.Find(formVM =>
                                formVM.Model.FormId == selectedFormVM.Model.FormId)
                            .Match(_ =>
                            {
                            },
                            () => SelectedForm = result.HeadOrNone()),
                        () => SelectedForm = result.Filter(formVM => formVM.IsVisible)
                            .HeadOrNone());
            }

            // The selection may have changed above, so bindings to the responses are refreshed.
            OnPropertyChanged(nameof(SelectedFormResponses));
            return new ThreadSafeObservableCollection<IFormViewModel>(result);
        }
        catch (OperationCanceledException)
        {
        }

        return new ThreadSafeObservableCollection<IFormViewModel>();
    }
    public void ResetQuckFilters()
    {
        // Each setter logs on change and raises its own notifications.
        InProgressFilterApplied = false;
        CompletedFilterApplied = false;
        NotUploadedFilterApplied = false;
        RecentFilterApplied = false;
    }

    public void ShowRecent()
    {
        // Runs on the UI thread so the filter bindings update there before filtering is requested.
        UIInvoke(() =>
        {
            ResetQuckFilters();
            RecentFilterApplied = true;
            EventBus.Publish(new UpdateFiltering());
        });
    }

    public bool IsEmptySearchResult
    {
        get => _isEmptySearchResult;
        set
        {
            _isEmptySearchResult = value;
            OnPropertyChanged(nameof(IsEmptySearchResult));
        }
    }

    /// <summary>
    /// The synced tab name is used when set; if it is null or there are no settings, the resource
    /// label is used.
    /// </summary>
    public string FormsLabel =>
        _userService.SyncSettings
            .Match(a => a.FormsTabName ?? ResourceHandler.GetResource<string>("Forms.TabLabel"),
                () => ResourceHandler.GetResource<string>("Forms.TabLabel"));

    /// <summary>
    /// The resource text is a format string whose {0} receives the forms label.
    /// </summary>
    public string EmptySearchResultLabel =>
        string.Format(GetResource("ContextSearch.ResponsesEmptySearchResultLabel"), FormsLabel);


    readonly ISortedObservableCollection<IResponseViewModel>
        _emptyResponsesCollection = new SortedObservableCollection<IResponseViewModel>();

    #region ISearchable

    /// <summary>
    /// Search text goes only to the selected form and only if it implements ISearchable; with no
    /// selection nothing happens.
    /// </summary>
    void ISearchable.Apply(string text)
    {
        SelectedForm.IfSome(formVm =>
        {
            if (formVm is ISearchable searchable)
            {
                searchable.Apply(text);
            }
        });
    }

    void ISearchable.Clear()
    {
        SelectedForm.IfSome(formVm =>
        {
            if (formVm is ISearchable searchable)
            {
                searchable.Clear();
            }
        });
    }

    /// <summary>
    /// Search is unavailable while a sync is running.
    /// </summary>
    bool ISearchable.SearchAvailableDuringSync => false;
    #endregion
}
