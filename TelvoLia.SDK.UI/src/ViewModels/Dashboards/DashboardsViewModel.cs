/*
 * Presents the user's dashboards as a searchable list. A load, started by the load command or by
 * the connection coming back while the view is active, clears the list and shows a placeholder. It
 * then fetches from the dashboards service and fills the list on the UI thread, newest published
 * first. Event-bus subscriptions scoped to the user context keep the active flag, nav-pane state
 * and offline header current. Searching stores a phrase, resets each dashboard's searchable
 * properties and publishes UpdateFiltering; the filter that UpdatedFilteringOnView installs on a
 * collection view reads that phrase.
 */
#nullable enable
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using LanguageExt;
using Serilog;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Dashboards;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services.Dashboards;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Dashboards;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Commands;

namespace TelvoLia.SDK.UI.ViewModels.Dashboards;

public class DashboardsViewModel : ViewModelBase, IDashboardsViewModel, ISearchable
{
    /// <summary>
    /// True while a load is in progress, and it counts toward HasDashboards, so a list that is
    /// still loading is not reported as empty.
    /// </summary>
    private bool _placeholderVisible;
    private bool _isEmptySearchResult;
    /// <summary>
    /// A null or empty phrase means no filtering. ISearchable.Apply sets it and ISearchable.Clear
    /// resets it to null.
    /// </summary>
    private string? _searchPhrase;

    private readonly IDashboardsService _dashboardsService;
    private readonly DashboardFactory _dashboardFactory;
    private readonly IInteropService _interopService;
    private readonly IUserService _userService;

    /// <summary>
    /// Exposed as Dashboards. Items are added in bulk with AddRange inside UIInvoke during a load.
    /// </summary>
    private readonly ThreadSafeObservableCollection<IDashboardViewModel> _dashboards = new();
    private bool _isNotInternetHeaderVisible = false;
    private bool _navPaneExpanded;

    public ICommand LoadDashboardCommand { get; }

    public DashboardsViewModel(IEventBus eventBus, IUserContext userContext,
        IUserService userService,
        IInteropService interopService, Serilog.ILogger logger, IDashboardsService dashboardsService, DashboardFactory dashboardFactory)
        : base(eventBus, userContext, logger)
    {
        _userService = userService;
        // This is the only dependency that is null-checked, so a missing dashboards service fails
        // at construction rather than at the first load.
        _dashboardsService = dashboardsService ?? throw new ArgumentNullException(nameof(dashboardsService));
        _dashboardFactory = dashboardFactory;
        _interopService = interopService;
        LoadDashboardCommand = new ActionCommand<IDashboardsViewModel>(async () => await StartLoadContentAsync(),
            this, UICommands.LoadDashboard);
        // Each subscription is scoped to UserContext, so handlers live only as long as that scope.
        EventBus
            .Subscribe<InternetConnectionStateChanged>(OnInternetConnectionStateChanged, lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
            .Subscribe<DashboardsStateChanged>(OnDashboardsStateChanged, lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
            .Subscribe<NavPaneExpandedStateChanged>(OnNavPaneExpandedStateChanged, lifetime: SubscriptionLifetime.Scoped, scope: UserContext);
    }

    public bool NavPaneExpanded
    {
        get => _navPaneExpanded;
        set
        {
            _navPaneExpanded = value;
            OnPropertyChanged(nameof(NavPaneExpanded));
        }
    }

    /// <summary>
    /// The synced tab name wins when the settings exist and it is non-null. A missing settings
    /// object or a null name both fall back to the resource label.
    /// </summary>
    public string? DashboardsLabel => _userService.SyncSettings.Match(
            a => a.DashboardsTabName ?? AbstractViewModel.ResourceHandler.GetResource<string>("Dashboard.DashboardsLabel"),
            () =>  AbstractViewModel.ResourceHandler.GetResource<string>("Dashboard.DashboardsLabel"));

    void OnDashboardsStateChanged(DashboardsStateChanged @event)
    {
        IsActive = @event.IsActive;
    }

    void OnNavPaneExpandedStateChanged(NavPaneExpandedStateChanged @event)
    {
        NavPaneExpanded = @event.IsExpanded;
    }

    /// <summary>
    /// Ignored while the view is inactive. While active, a lost connection shows the offline header
    /// and a negative notification, and a restored one hides the header and reloads.
    /// </summary>
    async Task OnInternetConnectionStateChanged(InternetConnectionStateChanged @event)
    {
        if (IsActive)
        {
            IsNotInternetHeaderVisible = !@event.Available;

            if (@event.Available)
            {
                await StartLoadContentAsync();
            }
            else
            {
                NegativeNotification(NotificationTypes.InternetConnectionNotAvailable);
            }
        }
    }

    public ObservableCollection<IDashboardViewModel> Dashboards => _dashboards;

    public bool PlaceholderVisible
    {
        get => _placeholderVisible;
        set
        {
            _placeholderVisible = value;
            OnPropertyChanged(nameof(PlaceholderVisible));
            // HasDashboards depends on this flag, so its binding is refreshed here too. The list
            // is always filled before the flag is cleared, which keeps the refreshed value correct
            // after a load.
            OnPropertyChanged(nameof(HasDashboards));
        }
    }

    public bool IsActive { get; private set; }

    /// <summary>
    /// Example: an empty list with the placeholder shown gives true; an empty list after the
    /// placeholder is cleared gives false.
    /// </summary>
    public bool HasDashboards => Dashboards.Any() || PlaceholderVisible;

    public bool InternetConnectionAvailable => _interopService.GetInternetConnectionState();

    public bool IsNotInternetHeaderVisible
    {
        get => _isNotInternetHeaderVisible;
        private set
        {
            _isNotInternetHeaderVisible = value;
            OnPropertyChanged(nameof(IsNotInternetHeaderVisible));
        }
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
    /// The label format receives the synced tab name as is when settings exist, even if that name
    /// is null. The resource label is used only when there are no settings.
    /// </summary>
    public string EmptySearchResultLabel
        => string.Format(GetResource("ContextSearch.EmptySearchResultLabel"),
            _userService.SyncSettings.Match(a => a.DashboardsTabName, () => AbstractViewModel.ResourceHandler.GetResource<string>("Dashboard.DashboardsLabel")));

    /// <summary>
    /// Notifies InternetConnectionAvailable first so bindings re-read it. When offline it returns
    /// before clearing, so the current items stay. Otherwise it clears the list, shows the
    /// placeholder and fetches with the view model's token, or with no cancellation if there is no
    /// token source. A failed fetch is only logged and leaves the placeholder visible.
    /// </summary>
    public async Task StartLoadContentAsync()
    {
        OnPropertyChanged(nameof(InternetConnectionAvailable));
        if (!_interopService.GetInternetConnectionState())
            return;
        Dashboards.Clear();
        PlaceholderVisible = true;
        if (UserContext is not null)
        {
            await _dashboardsService.GetDashboards(CancellationTokenSource?.Token ?? default)
                .Match(dto =>
                {
                    UIInvoke(() =>
                    {
                        // A Total of 0 adds nothing, so the list stays empty and only the
                        // placeholder is cleared.
                        if (dto.Total > 0)
                        {
                            _dashboards.AddRange(dto.Items
                                .Map(dashboard => _dashboardFactory.Invoke(dashboard))
                                .OrderByDescending(a => a.Published));
                        }
                        PlaceholderVisible = false;
                    });
                }, e =>
                {
                    Logger.Error(e, "An error occured when download dashboards");
                });
        }
    }

    protected override ILogger CreateLogger(ILogger parentLogger)
    {
        // Stores the parent logger as this view model's Logger and returns that same instance.
        return Logger = parentLogger;
    }

    /// <summary>
    /// Turns on live filtering, installs the text filter and refreshes. IsEmptySearchResult is true
    /// only when a phrase is set and nothing matched, so an empty list with no search does not show
    /// the empty-search label.
    /// </summary>
    public void UpdatedFilteringOnView(ListCollectionView view)
    {
        view.IsLiveFiltering = true;
        view.Filter = a => FilteredByText(a as IDashboardViewModel);
        view.Refresh();
        IsEmptySearchResult = !string.IsNullOrEmpty(_searchPhrase) && view.IsEmpty;
    }

    bool FilteredByText(IDashboardViewModel? dashboard)
    {
        if (string.IsNullOrEmpty(_searchPhrase))
        {
            return true;
        }
        // Every item in the view is assumed to be an IDashboardViewModel. The dashboard's own
        // FoundProperties are passed to Search along with the phrase.
        return dashboard!.Search(_searchPhrase, dashboard.FoundProperties);
    }

    void ISearchable.Apply(string text)
    {
        _searchPhrase = text;
        // Each dashboard's searchable-properties dictionary is reinitialised before
        // UpdateFiltering is published, so the next filter pass starts from fresh state.
        Dashboards.Iter(a => a.InitSearchablePropertiesDictionary());
        EventBus.Publish(new UpdateFiltering());
    }

    void ISearchable.Clear()
    {
        _searchPhrase = null;
        // Clearing follows the same reset-then-publish order as Apply, with a null phrase that
        // lets every dashboard through.
        Dashboards.Iter(a => a.InitSearchablePropertiesDictionary());
        EventBus.Publish(new UpdateFiltering());
    }

    bool ISearchable.SearchAvailableDuringSync => true;
}
