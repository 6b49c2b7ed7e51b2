/*
 * View model for a task filter dialog. It edits one filter set through an inner
 * FilterItemViewModel and lists the saved filter sets of the selected task definition. At index 0
 * of that list it adds an entry built from the filters being edited. Apply writes either the
 * selected saved entry or the edited filters back into the live filter set, and Apply and Cancel
 * both publish a close request. LoadSavedFilters must run before the delete and edit commands,
 * because both index SavedFilters[0] and expect that current entry to be there.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.UI.Commands;

namespace TelvoLia.SDK.UI.ViewModels.Tasks.Filters;

public class FiltersViewModel : ViewModelBase, IMyTasksFiltersViewModel
{
    private readonly ITasksViewModel _tasksViewModel;
    private readonly IFilterSetService<TasksFilterSet> _filterSetService;
    private readonly IDomainDialogService _domainDialogService;
    private readonly EditFilterVMFactory _editFilterVMFactory;
    private bool _clearAllButtonVisible;
    private bool _isFiltersTabSelected;


    public IFilterItemViewModel FilterItemViewModel { get; }
    public ICommand ApplyCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SaveFilterCommand { get; }
    public ICommand ClearAllFilterCommand { get; }
    public ICommand DeleteFilterCommand { get; }
    public ICommand EditFilterCommand { get; }
    public ICommand SaveCurrentFilterCommand { get; }



    /// <summary>
    /// Reads and writes go straight through to FilterItemViewModel, so assigning a new set here
    /// replaces what the filter editor works on.
    /// </summary>
    public IFiltersSet FilterSet
    {
        get { return FilterItemViewModel.FilterSet; }
        set { FilterItemViewModel.FilterSet = value; }
    }


    /// <summary>
    /// Recomputed on every read by scanning all tasks; there is no cached value or backing field.
    /// </summary>
    public long? AffectedTasks => GetAffectedTasksCount();

    public bool ShowAffectedTasks => true;

    protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;

    public int FiltersAppliedCount => FilterSet.GetAppliedFiltersCount();

    public bool IsFiltersTabSelected
    {
        get => _isFiltersTabSelected;
        set
        {
            _isFiltersTabSelected = value;
            OnPropertyChanged(nameof(IsFiltersTabSelected));
        }
    }

    public Window Presenter { get; set; }

    public bool ClearAllButtonVisible
    {
        get => _clearAllButtonVisible;
        set
        {
            _clearAllButtonVisible = value;
            OnPropertyChanged(nameof(ClearAllButtonVisible));
        }
    }


    public ObservableCollection<ISavedFilterViewModel> SavedFilters { get; private set; }

    public bool DataLoadCompleted => true;

    public FiltersViewModel(
        IEventBus eventBus, 
        IUserContext userContext, 
        ILogger logger, 
        IMyTasksViewModel tasksViewModel, 
        IFeatureService featureService, 
        IDomainDialogService domainDialogService, 
        EditFilterVMFactory editFilterVMFactory,  
        IFilterSetService<TasksFilterSet> filterSetService, 
        IFiltersSet filterSet) 
        : base(eventBus, userContext, logger)
    {
        // The injected filter set is wrapped rather than copied into this class; every later read
        // of FilterSet goes through this inner view model.
        FilterItemViewModel = new FilterItemViewModel(eventBus, UserContext, logger, filterSet, isManaged: false);
        _tasksViewModel = tasksViewModel;
        _domainDialogService = domainDialogService;
        _editFilterVMFactory = editFilterVMFactory;
        _filterSetService = filterSetService;

        // Apply runs before the close event is published, so whoever handles the close with true
        // already sees the updated FilterSet. Cancel publishes false and leaves FilterSet
        // untouched.
        ApplyCommand = new ActionCommand<IFiltersViewModel>(() =>
        {
            Apply();
            EventBus.Publish(new FiltersDialogCloseRequested(true));
        }, new Some<IFiltersViewModel>(this), UICommands.FiltersDialogApply);

        CancelCommand = new ActionCommand<IFiltersViewModel>(
            () => { EventBus.Publish(new FiltersDialogCloseRequested(false)); }, new Some<IFiltersViewModel>(this), UICommands.FiltersDialogCancel);

        ClearAllFilterCommand = new ActionCommand<IFiltersViewModel>(() =>
        {
            FilterItemViewModel.ClearAll();
        }, new Some<IFiltersViewModel>(this), UICommands.FiltersDialogClearAllFilter);

        SaveFilterCommand = new ActionCommand<IFiltersViewModel>(() =>
        {
            // Cloning keeps the live filter set unchanged while the copy takes the edited filters
            // for saving.
            var currentFilterSet = (FilterSet)FilterSet.Clone();

            currentFilterSet.Filters = FilterItemViewModel.GetFilters(true);

            // The callbacks take (title, tdId), but the service methods are called with (tdId,
            // title), so the arguments are swapped here and must stay in this order.
            _domainDialogService.ShowSaveFiltersDialog(
                new SaveFilterViewModel(EventBus, UserContext, Logger, _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId, currentFilterSet,
                    async (title, tdId) => await _filterSetService.IsFilterSetExists(tdId, title),
                    async (tdId, title, filterSet) =>
                        await _filterSetService.SaveNewFilterSet(new TasksFilterSet
                        {
                            TaskDefinitionId = tdId,
                            Title = title,
                            FilterSet = filterSet
                        })));
        }, new Some<IFiltersViewModel>(this), UICommands.FiltersDialogOpenSaveFilterDialog);

        DeleteFilterCommand = new ParameteredRelayCommand<IFiltersViewModel, ISavedFilterViewModel>(async model =>
        {
            // Read before the delete because the model is removed from the list afterwards.
            var isSelected = model.IsSelected;

            // The service delete is awaited before the list is changed, so if it throws,
            // SavedFilters stays as it was.
            await _filterSetService.DeleteFilterSet(model.TasksFilterSet.Id);

            SavedFilters.Remove(model);

            if (isSelected)
            {
                // Selection falls back to entry 0, the current-filter entry inserted by
                // LoadSavedFilters, so a selected row always remains after a selected row is
                // deleted.
                SavedFilters[0].IsSelected = true;
            }
        }, new Some<IFiltersViewModel>(this), UICommands.FiltersDialogDeleteSavedFilter);

        EditFilterCommand = new ParameteredRelayCommand<IFiltersViewModel, ISavedFilterViewModel>(async model =>
        {
            // Remembered before the reload below, which rebuilds SavedFilters and resets
            // selection. First throws if nothing is selected.
            var selectedFilter = SavedFilters.First(a => a.IsSelected);
            var filterSet =
                await new MyTaskFilterSetProvider(_tasksViewModel, featureService).GetFilterSet(true);

            // Only a successful provider result opens the editor; the other branch completes
            // without doing anything.
            await filterSet.Match(MatchAsync,
                _ => Task.CompletedTask);

            async Task MatchAsync(IFiltersSet currentFilterSet)
            {
                // The saved set is restored from JSON with type names and the binder. Its values
                // are then merged into the freshly provided set, and its quick filters are copied
                // over. The editor therefore starts from the current filter definitions, carrying
                // the saved values.
                var defaultFilterSet = JsonConvert.DeserializeObject<FilterSet>(model.TasksFilterSet.FilterSet,
                    new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, SerializationBinder = new FilterSetSerializationBinder() });

                defaultFilterSet.Filters.Iter(a => a.MergeFilterValuesTo(currentFilterSet.Filters));
                defaultFilterSet.CopyQuickFiltersTo(currentFilterSet);

                var filterViewModel = new FilterItemViewModel(EventBus, UserContext, Logger, currentFilterSet, false);

                // The factory gets three callbacks: update the existing set, check a title for a
                // task definition, and save as new.
                var vm = _editFilterVMFactory.Invoke(
                    _tasksViewModel,
                    filterViewModel,
                    model,
                    async filterSet => await _filterSetService.UpdateFilterSet(filterSet as TasksFilterSet),
                    async (title, tdId) => await _filterSetService.IsFilterSetExists(tdId, title),
                    async (tdId, title, filterSet) =>
                        await _filterSetService.SaveNewFilterSet(new TasksFilterSet
                        {
                            TaskDefinitionId = tdId,
                            Title = title,
                            FilterSet = filterSet
                        }));

                _domainDialogService.ShowEditFiltersDialog(vm);

                // Reloading re-creates every entry and marks entry 0 as selected.
                await LoadSavedFilters();

                // Entry 0 is deselected, and the entry that was selected before the edit is found
                // again by Id and TaskDefinitionId, so the user's choice survives the reload.
                SavedFilters[0].IsSelected = false;
                SavedFilters.First(a => a.TasksFilterSet.Id == selectedFilter.TasksFilterSet.Id &&
                                        a.TasksFilterSet.TaskDefinitionId ==
                                        selectedFilter.TasksFilterSet.TaskDefinitionId).IsSelected = true;
            }
        }, new Some<IFiltersViewModel>(this), UICommands.FiltersDialogEditSavedFilter);

        SaveCurrentFilterCommand = new ParameteredRelayCommand<IFiltersViewModel, ISavedFilterViewModel>(async model =>
        {
            // The chosen entry's stored JSON, for example the current-filter entry, becomes the
            // starting set of the save dialog.
            var defaultFilterSet = JsonConvert.DeserializeObject<FilterSet>(model.TasksFilterSet.FilterSet,
                new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Objects,
                    SerializationBinder = new FilterSetSerializationBinder()
                });

            // The list is reloaded only when the dialog returns true, so a cancelled save leaves
            // SavedFilters as it is.
            if (_domainDialogService.ShowSaveFiltersDialog(
                new SaveFilterViewModel(EventBus, UserContext, Logger, _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId, defaultFilterSet,
                    async (title, tdId) => await _filterSetService.IsFilterSetExists(tdId, title),
                    async (tdId, title, filterSet) =>
                        await _filterSetService.SaveNewFilterSet(new TasksFilterSet
                        {
                            TaskDefinitionId = tdId,
                            Title = title,
                            FilterSet = filterSet
                        }))))
            {
                await LoadSavedFilters();
            }
        }, new Some<IFiltersViewModel>(this), UICommands.FiltersDialogSaveCurrentFilter);

        // Computed properties such as AffectedTasks raise no change notifications of their own.
        // This handler is the only place in this class that reacts to edits of filter parameters.
        // The subscription is tied to UserContext with a scoped lifetime.
        EventBus.Subscribe<TaskFilterParameterChanged>(@event =>
        {
            InvalidateAll();
        }, SubscriptionLifetime.Scoped, UserContext);
    }


    public async Task LoadSavedFilters()
    {
        // All stored sets are fetched. Only those of the selected task definition are kept,
        // ordered by title.
        var filterSets = await _filterSetService.GetAllFilterSets(CancellationToken);

        // A new collection instance replaces the old one rather than being changed in place, which
        // is why OnPropertyChanged is raised at the end.
        SavedFilters = new ObservableCollection<ISavedFilterViewModel>(filterSets
            .Filter(a => a.TaskDefinitionId == _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId)
            .OrderBy(a => a.Title)
            .Select(tasksFilterSet => new SavedFilterViewModel(EventBus, UserContext, Logger, _tasksViewModel, tasksFilterSet)));

        // The current entry is built from the edited filters, not from the applied FilterSet, so
        // Apply on this entry uses what the user has entered so far.
        var defaultFilterSet = (FilterSet)FilterSet.Clone();
        defaultFilterSet.Filters = FilterItemViewModel.GetFilters(true);


        // The title comes from resources and no Id is set. This entry's JSON is written with type
        // names but without the binder that the deserializing code uses.
        var defaultSet = new SavedFilterViewModel(EventBus, UserContext, Logger, _tasksViewModel, new TasksFilterSet
        {
            Title = ResourceHandler.GetResource<string>("FiltersDialog.SelectedGeneralFilters"),
            TaskDefinitionId = _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId,
            FilterSet = JsonConvert.SerializeObject(defaultFilterSet, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects })
        })
        {
            IsCurrentFilter = true,
            IsSelected = true
        };

        // Inserted first and selected, so a fresh load applies the current edits unless the user
        // picks a saved entry.
        SavedFilters.Insert(0, defaultSet);

        OnPropertyChanged(nameof(SavedFilters));
    }


    private void Apply()
    {
        // The null-conditional lets Apply work before LoadSavedFilters has ever run; in that case
        // the else branch is used.
        var selectedFilter = SavedFilters?.FirstOrDefault(a => a.IsSelected);

        if (selectedFilter is not null)
        {
            FilterSet = JsonConvert.DeserializeObject<FilterSet>(selectedFilter.TasksFilterSet.FilterSet,
                new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, SerializationBinder = new FilterSetSerializationBinder() });

            // Empty filters are dropped after deserialization; a set of three filters with one
            // empty ends up with two.
            FilterSet.Filters = FilterSet.Filters.Filter(a => !a.IsEmpty).ToArray();
        }
        else
        {
            // Without a selected entry, the editor's filters are written directly into the live
            // set.
            FilterSet.Filters = FilterItemViewModel.GetFilters(false);
        }
    }

    private long? GetAffectedTasksCount()
    {
        // A TaskDefinitionId of -1 counts tasks of every definition; any other value counts only
        // that definition's tasks.
        var tasks = (_tasksViewModel.SelectedTaskDefinition.TaskDefinitionId != -1L ?
            _tasksViewModel.Tasks.Filter(task => task.TaskDefinitionId == _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId) :
            _tasksViewModel.Tasks);

        // A clone is used so that counting never changes the live filter set.
        var filterSet = (FilterSet)FilterSet.Clone();

        filterSet.Filters = FilterItemViewModel.GetFilters(true);

        // Example: 10 tasks, 4 of the selected definition, and 3 of those pass FilterTask with the
        // edited filters gives 3.
        return tasks.Count(task => _tasksViewModel.FilterTask(filterSet, task, false));
    }
}
