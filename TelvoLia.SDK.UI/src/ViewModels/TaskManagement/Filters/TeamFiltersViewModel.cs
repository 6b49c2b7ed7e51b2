/*
 * Runs the team tasks filter dialog. The constructor loads the current filter set on a background
 * task and wraps it in a FilterItemViewModel that every later step reads and writes. Saved filter
 * sets for the selected task definition are listed behind an entry that stands for the current
 * filters. Commands apply, save, edit, delete or clear filters and close the dialog by publishing
 * events. Each TaskFilterParameterChanged event triggers a recount of matching tasks through the
 * API gateway, except while _filtersProcessingInProgress is set during the initial load or a
 * clear-all.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json;
using Serilog;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Core.Services.TaskManagement;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.ViewModels.Tasks.Filters;
using static LanguageExt.Prelude;
namespace TelvoLia.SDK.UI.ViewModels.TaskManagement.Filters
{
    public class TeamFiltersViewModel :ViewModelBase,
        ITeamTasksFiltersViewModel
    {
        /// <summary>
        /// Holds the matching-task count; it is reset to null at the start of every recount and
        /// stays null if FilterSet is missing or the request fails.
        /// </summary>
        private long? _affectedTasks;
        private bool _clearAllButtonVisible;
        private bool _isFiltersTabSelected;
        private readonly Interfaces.Services.Feature.IFeatureService _featureService;
        private readonly Interfaces.Services.Interop.IInteropService _interopService;
        private readonly Interfaces.ApiGW.IApiGW _apiGW;
        private readonly IUserService _userService;
        private readonly ITasksViewModel _tasksViewModel;
        private readonly IFilterSetService<ManagedTasksFilterSet> _filterSetService;
        private readonly IDomainDialogService _domainDialogService;
        private readonly EditFilterVMFactory _editFilterVMFactory;

        /// <summary>
        /// Raised by the loaders so the view knows background work has finished; EditFilterCommand
        /// clears it while it rebuilds the saved filter list.
        /// </summary>
        private bool _dataLoadCompleted = false;
        /// <summary>
        /// While true, the TaskFilterParameterChanged subscription skips its handler. It starts
        /// true in the constructor and is cleared only when the initial load finishes.
        /// </summary>
        private bool _filtersProcessingInProgress = false;
        
        public IFilterItemViewModel FilterItemViewModel { get; private set; }
        /// <summary>
        /// Reads through to FilterItemViewModel, so it is null until the background load has
        /// created one. Setting it before then fails, because the setter does not check for null.
        /// </summary>
        public new IFiltersSet FilterSet
        {
            get => FilterItemViewModel?.FilterSet;
            set => FilterItemViewModel.FilterSet = value;
        }

        public long? AffectedTasks
        {
            get => _affectedTasks;
            set
            {
                _affectedTasks = value;
                OnPropertyChanged(nameof(AffectedTasks));
            }
        }

        public bool ShowAffectedTasks => true;

        /// <summary>
        /// Falls back to 0 while no filter set has loaded.
        /// </summary>
        public int FiltersAppliedCount => FilterSet?.GetAppliedFiltersCount() ?? 0;


        public bool IsFiltersTabSelected
        {
            get => _isFiltersTabSelected;
            set { _isFiltersTabSelected = value; OnPropertyChanged(nameof(IsFiltersTabSelected)); }
        }

        public System.Windows.Window Presenter { get; set; }
        public bool ClearAllButtonVisible
        {
            get => _clearAllButtonVisible;
            set
            {
                _clearAllButtonVisible = value;
                OnPropertyChanged(nameof(ClearAllButtonVisible));
            }
        }
        public ICommand ApplyCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand SaveFilterCommand { get; }
        public ICommand ClearAllFilterCommand { get; }
        public ICommand DeleteFilterCommand { get; }
        public ICommand EditFilterCommand { get; }
        public ICommand SaveCurrentFilterCommand { get; }
        public ObservableCollection<ISavedFilterViewModel> SavedFilters { get; private set; }
        public bool DataLoadCompleted
        {
            get => _dataLoadCompleted;
            set
            {
                _dataLoadCompleted = value;
                OnPropertyChanged(nameof(DataLoadCompleted));
            }
        }

        /// <summary>
        /// Wires the dependencies, subscribes to parameter changes, starts the asynchronous load
        /// without awaiting it and builds all commands. Callers must not assume FilterItemViewModel
        /// exists when the constructor returns.
        /// </summary>
        public TeamFiltersViewModel(IEventBus eventBus,
            IUserContext userContext,
            IUserService userService,
            Interfaces.ApiGW.IApiGW apiGW,
            Interfaces.Services.Feature.IFeatureService featureService,
            IInteropService interopService,
            ITeamTasksViewModel tasksViewModel,
            IDomainDialogService domainDialogService,
            EditFilterVMFactory editFilterVMFactory,
            IFilterSetService<ManagedTasksFilterSet> filterSetService,
            ILogger logger,
            ITaskFilterSet filterSetProvider) : base(eventBus, userContext, logger)
        {
            _userService = userService;
            _apiGW = apiGW;
            _tasksViewModel = tasksViewModel;
            _domainDialogService = domainDialogService;
            _editFilterVMFactory = editFilterVMFactory;
            _filterSetService = filterSetService;
            _filtersProcessingInProgress = true;
            _featureService = featureService;
            _interopService = interopService;
            // The second lambda is the subscription's filter. Any parameter change raised while
            // filters are being loaded or cleared is ignored, so no recount runs on half-built
            // state.
            EventBus.Subscribe<TaskFilterParameterChanged>(@event =>
            {
                // Refresh all filters
                InvalidateAll();
                CalculateAffectedTasks();
            }, @event => !_filtersProcessingInProgress, SubscriptionLifetime.Scoped, this);
            
            // Do not await this
            Task.Run(async ()=>
            {
                try
                {
                    // On success it replaces FilterItemViewModel with one built on the loaded set,
                    // starts a recount and refreshes FiltersAppliedCount for the view.
                    var action = new System.Action<IFiltersSet>(filterSet =>
                    {
                        FilterItemViewModel = new FilterItemViewModel(EventBus, UserContext, logger,
                            filterSet, true);
                        CalculateAffectedTasks();
                        OnPropertyChanged(nameof(FiltersAppliedCount));
                    });
                    (await filterSetProvider.GetFilterSet(false))
                        .Match(action, error =>
                        {
                            // On failure the dialog is closed without applying, the view switches
                            // to my tasks and an error dialog is shown. FilterItemViewModel stays
                            // null in this case.
                            DataLoadCompleted = true;
                            EventBus.Publish(new FiltersDialogCloseRequested(false));
                            EventBus.Publish(new SwitchToMyTasksRequested());
                            ShowErrorDialog(GetResource("Tasks.TeamTasksTDNoLongerAvailable"));
                        });
                }
                finally
                {
                    // Runs on success, failure or exception. Clearing the flag last means later
                    // parameter changes start recounting only after FilterItemViewModel has been
                    // set.
                    DataLoadCompleted = true;
                    EventBus.Publish(new FiltersDataLoaded());
                    _filtersProcessingInProgress = false;
                }
            });

            // When the connection check reports offline, nothing is applied and the close event
            // reports false; online, Apply runs first and the close event reports true.
            ApplyCommand = new ActionCommand<IFiltersViewModel>(async () =>
            {
                if (_interopService.GetInternetConnectionState())
                {
                    await Apply();
                    EventBus.Publish(new FiltersDialogCloseRequested(true));
                }
                else // Offline, nothing to do
                {
                    EventBus.Publish(new FiltersDialogCloseRequested(false));
                }
            }, this, UICommands.ManagedFiltersDialogApply);
            CancelCommand = new ActionCommand<IFiltersViewModel>(()=> EventBus.Publish(new FiltersDialogCloseRequested(false)), this, UICommands.ManagedFiltersDialogCancel);
            ClearAllFilterCommand = new ActionCommand<IFiltersViewModel>(() =>
            {
                try
                {
                    // The handler is muted while ClearAll resets the items. The single event
                    // published in finally then triggers exactly one invalidate and recount, even
                    // if ClearAll throws.
                    _filtersProcessingInProgress = true;
                    FilterItemViewModel.ClearAll();
                }
                finally
                {
                    _filtersProcessingInProgress = false;
                    EventBus.Publish(new TaskFilterParameterChanged());
                }
                
            }, this, UICommands.ClearAllFilters);
            SaveFilterCommand = new ActionCommand<IFiltersViewModel>(() =>
            {
                // Clones the set and swaps in the filters from GetFilters(true), so the saved copy
                // reflects the items' present values without altering the live FilterSet.
                var normalizedFilterSet = (FilterSet)FilterSet.Clone();
                normalizedFilterSet.Filters = FilterItemViewModel.GetFilters(true);
                _domainDialogService.ShowSaveFiltersDialog(new SaveFilterViewModel(EventBus,
                    UserContext,
                    Logger,
                    _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId,
                    normalizedFilterSet,
                    checkForExistance: async (title, tdId) => await _filterSetService.IsFilterSetExists(tdId,title),
                    saveFilterSet: async (tdId, title, filterSet) => await _filterSetService.SaveNewFilterSet(new ManagedTasksFilterSet()
                    {
                        TaskDefinitionId = tdId,
                        Title = title,
                        FilterSet = filterSet
                    }))
                );
            }, this, UICommands.ManagedFiltersDialogOpenSaveFilterDialog);
            // Opens the edit dialog for the saved filter passed in. Afterwards it reloads the list
            // and restores the selection, with DataLoadCompleted false for the whole time.
            EditFilterCommand = new ParameteredRelayCommand<IFiltersViewModel, ISavedFilterViewModel>(async  model =>
           {
               DataLoadCompleted = false;
               try
               {
                   // Captured before the list is rebuilt so the same entry can be found again
                   // afterwards. First throws if no entry is selected.
                   var selectedFilter = SavedFilters.First(a => a.IsSelected);
                   // Load Quick Filters here
                   var currentFilterSetEither = await new TeamTaskFilterSetProvider(_tasksViewModel, featureService, apiGW, userService).GetFilterSet(true);
                   await currentFilterSetEither.Match(async currentFilterSet =>
                    {
                        // Stored sets are JSON with embedded type names. The binder restricts
                        // which types this deserialization may create.
                        var filterSet = JsonConvert.DeserializeObject<FilterSet>(model.TasksFilterSet.FilterSet,
                            new JsonSerializerSettings()
                            {
                                TypeNameHandling = TypeNameHandling.Objects,
                                SerializationBinder = new FilterSetSerializationBinder()
                            });
                        // Apply current instance of IQuick=true on Edit Filter Form!
                        foreach (var abstractTaskFilter in filterSet.Filters)
                        {
                            // Each stored filter pushes its values into the matching filters of
                            // the fresh set. The fresh set then carries the saved values on top of
                            // the current definitions.
                            abstractTaskFilter.MergeFilterValuesTo(currentFilterSet.Filters);
                        }
                        filterSet.CopyQuickFiltersTo(currentFilterSet);
                        var filterItemViewModel = new FilterItemViewModel(EventBus,
                            UserContext,
                            Logger,
                            currentFilterSet, isManaged: true);
                        var editFilterViewModel = _editFilterVMFactory(_tasksViewModel,
                            filterItemViewModel,
                            model,
                            (filterSet) => _filterSetService.UpdateFilterSet(filterSet as ManagedTasksFilterSet),
                            (title, tdId) => _filterSetService.IsFilterSetExists(tdId, title),
                            (tdId, title, filterSet) => _filterSetService.SaveNewFilterSet(new ManagedTasksFilterSet()
                            {
                                TaskDefinitionId = tdId,
                                Title = title,
                                FilterSet = filterSet
                            }));
                        // The list is reloaded after this call returns, so edits or saves made in
                        // the dialog show up.
                        _domainDialogService.ShowEditFiltersDialog(editFilterViewModel);
                        // Refresh saved Filter list
                        await LoadSavedFilters();

                        // LoadSavedFilters always selects the current-filters entry at index 0.
                        // That is cleared here and the entry with the same Id and TaskDefinitionId
                        // as the earlier selection is re-selected.
                        SavedFilters[0].IsSelected = false;
                        SavedFilters.First(a => a.TasksFilterSet.Id == selectedFilter.TasksFilterSet.Id && a.TasksFilterSet.TaskDefinitionId == selectedFilter.TasksFilterSet.TaskDefinitionId)
                            .IsSelected = true;
                    }, _ => Task.CompletedTask);
               }
               finally
               {
                   // Restores DataLoadCompleted even when a step above throws.
                   DataLoadCompleted = true;
               }
            }, this, UICommands.ManagedFiltersDialogEditSavedFilter);
            
            // Remembers the selection before removal. If the deleted entry was selected, the first
            // remaining entry becomes selected; HeadOrNone does nothing when the list is empty.
            DeleteFilterCommand = new ParameteredRelayCommand<IFiltersViewModel, ISavedFilterViewModel>(async model =>
            {
                var isSelected = model.IsSelected;
                await _filterSetService.DeleteFilterSet(model.TasksFilterSet.Id);
                SavedFilters.Remove(model);
                if(isSelected)
                    SavedFilters.HeadOrNone().IfSome(filterSet => filterSet.IsSelected = true);
            }, this, UICommands.ManagedFiltersDialogDeleteSavedFilter);
            // Rebuilds the chosen entry's stored set and offers it in the save dialog. The list is
            // reloaded only when the dialog returns true.
            SaveCurrentFilterCommand = new ParameteredRelayCommand<IFiltersViewModel, ISavedFilterViewModel>(async model =>
            {
                var filterSet = JsonConvert.DeserializeObject<FilterSet>(model.TasksFilterSet.FilterSet,
                    new JsonSerializerSettings()
                    {
                        TypeNameHandling = TypeNameHandling.Objects,
                        SerializationBinder = new FilterSetSerializationBinder()
                    });
                if (_domainDialogService.ShowSaveFiltersDialog(new SaveFilterViewModel(EventBus,
                    UserContext,
                    Logger,
                    _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId,
                    filterSet,
                    checkForExistance: async (title, tdId) => await _filterSetService.IsFilterSetExists(tdId,title),
                    saveFilterSet: async (tdId, title, filterSet) => await _filterSetService.SaveNewFilterSet(new ManagedTasksFilterSet()
                    {
                        TaskDefinitionId = tdId,
                        Title = title,
                        FilterSet = filterSet
                    }))))
                    await LoadSavedFilters();
            }, this, UICommands.ManagedFiltersDialogSaveCurrentFilter);
            // Runs before the background load is likely to have set FilterSet; when FilterSet is
            // null the recount just leaves AffectedTasks null.
            CalculateAffectedTasks();
        }
        /// <summary>
        /// Rebuilds SavedFilters from every stored set, keeps those for the selected task
        /// definition and sorts them by Title. For example, stored sets "B" and "A" for definition
        /// 5 and "C" for 7, with 5 selected, give [current, A, B]. It needs FilterSet and
        /// FilterItemViewModel to exist.
        /// </summary>
        public async Task LoadSavedFilters()
        {
            var tasksFilters = await _filterSetService.GetAllFilterSets(CancellationToken);
            SavedFilters = new ObservableCollection<ISavedFilterViewModel>(tasksFilters.Filter(a => a.TaskDefinitionId == _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId)
                .OrderBy(a => a.Title)
                .Select(tasksFilterSet => new TeamSavedFilterViewModel(EventBus, UserContext, _userService, _apiGW, _featureService, Logger, _tasksViewModel, tasksFilterSet)));
            // The current-filters entry is stored as serialized JSON like the saved sets, so Apply
            // and the edit flow can treat it the same way.
            var defaultFilterSet = (FilterSet)FilterSet.Clone();
            
            defaultFilterSet.Filters = FilterItemViewModel.GetFilters(true);

            SavedFilters.Insert(0, new TeamSavedFilterViewModel(EventBus,
                UserContext,
                _userService,
                _apiGW,
                _featureService,
                Logger,
                _tasksViewModel,
                new TasksFilterSet()
                {
                    Title = ResourceHandler.GetResource<string>("FiltersDialog.SelectedGeneralFilters"),
                    TaskDefinitionId = _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId,
                    FilterSet = JsonConvert.SerializeObject(defaultFilterSet, new JsonSerializerSettings()
                    {
                        TypeNameHandling = TypeNameHandling.Objects //Needs for deserialization to FilterValue<List<string>>
                    })
                })
            {
                // Marked as the current entry and selected by default, so Apply uses the on-screen
                // filters unless the user picks a saved set.
                IsCurrentFilter = true,
                IsSelected = true
            });
            // SavedFilters is replaced, not mutated, so bindings need this notification to see the
            // new collection.
            OnPropertyChanged(nameof(SavedFilters));
        }

        /// <summary>
        /// Uses the parent logger itself instead of creating a derived one.
        /// </summary>
        protected override ILogger CreateLogger(ILogger parentLogger) => Logger = parentLogger;

        /// <summary>
        /// Uses the selected list entry, including the current-filters entry at index 0. Its JSON
        /// is rebuilt, merged into freshly loaded definitions and assigned as FilterSet. If the
        /// provider fails, FilterSet is left unchanged.
        /// </summary>
        private async Task Apply()
        {
            var selectedFilterSet = SavedFilters?.FirstOrDefault(a => a.IsSelected);
            if (selectedFilterSet != null)
            {
                (await new TeamTaskFilterSetProvider(_tasksViewModel, _featureService, _apiGW, _userService).GetFilterSet(true))
                .Match(currentFilterSet =>
                {
                    FilterSet = JsonConvert.DeserializeObject<FilterSet>(selectedFilterSet.TasksFilterSet.FilterSet,
                        new JsonSerializerSettings()
                        {
                            TypeNameHandling = TypeNameHandling.Objects,
                            SerializationBinder = new FilterSetSerializationBinder()
                        });
                    foreach (var abstractTaskFilter in FilterSet.Filters)
                    {
                        abstractTaskFilter.MergeFilterValuesTo(currentFilterSet.Filters);
                    }
                    // Drops filters with no value so that only filters carrying a value are stored
                    // in the applied set.
                    FilterSet.Filters = FilterSet.Filters.Filter(a => !a.IsEmpty).ToArray();
                }, error =>
                {
                    // Do nothing, just close
                });
                return;
            }
            // Just select current Filters
            FilterSet.Filters = FilterItemViewModel.GetFilters(false);
        }

        /// <summary>
        /// Fire-and-forget recount. It clears AffectedTasks, builds a search from the present item
        /// values and stores the server's Total.
        /// </summary>
        private void CalculateAffectedTasks()
            => Task.Run(async () =>
            {
                try
                {
                    AffectedTasks = null;
                    if (FilterSet != null)
                    {
                        // A TaskDefinitionId of -1 becomes None; any other id is passed on as
                        // Some.
                        var selectedTD = _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId == -1
                            ? Option<long>.None
                            : Some(_tasksViewModel.SelectedTaskDefinition.TaskDefinitionId);
                        var taskDefinitions = _tasksViewModel.TaskDefinitions;
                        // Management rules and statuses are gathered for every task definition in
                        // the list, not only the selected one, and both feed the search filter.
                        var managementRules = await _apiGW.GetTaskDefinitionsManagementRulesAsync(Logger, 
                            new TaskDefinitionIdsDTO(taskDefinitions.Map(td => td.TaskDefinitionId).ToArray(), true), 
                            CancellationTokenSource?.Token ?? CancellationToken.None);
                        var statuses = DTOTransformations.TaskStatusesToDTOs(taskDefinitions.Bind(tdDTO => tdDTO.Statuses.Values));
                        // Works on a clone with GetFilters(false) so the live FilterSet is not
                        // changed by the recount.
                        var filterSet = FilterSet.Clone() as FilterSet;
                        filterSet.Filters = FilterItemViewModel.GetFilters(false);
                        // The contact id falls back to 0 when sync settings are absent. The ids to
                        // request depend on the selected definition, the filter set and a feature
                        // flag.
                        var filterDTO = ManagedTasksSearchBuilder.GetFilterDTO(_userService.SyncSettings.Match(a => a.ContactId, () => 0),
                            selectedTD.GetTdIdsToRequest(taskDefinitions.Map(a => a.TaskDefinitionId).ToArray(), filterSet, _featureService.IsFeatureAvaiable(AppFeatures.TD_filtering_windows_opx485)),
                            managementRules, statuses,
                            filterSet, string.Empty);
                        // Only Total from the response is used.
                        var tasksDto = await _apiGW.GetManagedTasksAsync(Logger,
                            new TasksSearchDTO(filterDTO, System.Array.Empty<TasksSearchSortDTO>(), int.MaxValue, 0),
                            CancellationTokenSource?.Token ?? CancellationToken.None);
                        AffectedTasks = tasksDto.Total;
                    }
                }
                catch
                {
                    // Any failure, including cancellation, leaves AffectedTasks null and marks
                    // FilterSet as outdated.
                    FilterSet.IsOutdated = true;
                }
            });
    }
}
