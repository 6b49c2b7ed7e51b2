/*
 * Drives an assignee filter dialog for a task definition's contact view. It builds one filter per
 * filterable column, fetching each column's selectable values and the matching assignee count from
 * the services under the current selections. Every selection change rebuilds the whole filter list
 * and the count, keeping the changed column's filter in place. SaveFilterState takes a snapshot
 * that CancelFilterChanges restores. IsApplyButtonEnabled is cleared by SaveFilterState and set
 * again by any selection change or clear-all.
 */
namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using TelvoLia.Common;
    using TelvoLia.Common.Extensions;
    using TelvoLia.SDK.Core;
    using TelvoLia.SDK.DAL.Extensions;
    using TelvoLia.SDK.DTO;
    using TelvoLia.SDK.DTO.Entities.DataModels;
    using TelvoLia.SDK.Interfaces;
    using TelvoLia.SDK.Interfaces.Services.Tasks;
    using TelvoLia.SDK.Interfaces.UI.Tasks;
    using TelvoLia.SDK.UI.Collections;
    using TelvoLia.SDK.UI.Commands;
    using TelvoLia.SDK.UI.Extensions;

    public class FilterAssigneeViewModel : ViewModelBase, IMyTaskFilterAssigneeViewModel
    {
        private long _filteredAssigneeCount;
        /// <summary>
        /// Count captured by SaveFilterState so CancelFilterChanges can restore it without asking
        /// the service again.
        /// </summary>
        private long _savedFilteredAssigneeCount;
        private bool _isApplyButtonEnabled = false;

        /// <summary>
        /// Cloned filters from the last SaveFilterState; while null, CancelFilterChanges returns
        /// without changes.
        /// </summary>
        private IEnumerable<IFilterViewModel> _savedState;

        private readonly ITasksService _tasksService;
        private readonly IAssigneeFiltersService _assigneeFiltersService;
        /// <summary>
        /// StartLoadContent replaces the contents, never the instance, so anything bound to Filters
        /// keeps the same collection.
        /// </summary>
        private readonly ThreadSafeObservableCollection<IFilterViewModel> _filters = new();

        public FilterAssigneeViewModel(IEventBus eventBus,
                                      IUserContext userContext,
                                      ILogger logger,
                                      ITaskDefinitionViewModel taskDefinitionViewModel,
                                      ITasksService tasksService,
                                      IAssigneeFiltersService assigneeFiltersService) : base(eventBus, userContext, logger)
        {
            _tasksService = tasksService ?? throw new ArgumentNullException(nameof(tasksService));
            _assigneeFiltersService = assigneeFiltersService ?? throw new ArgumentNullException(nameof(assigneeFiltersService));

            // These ids are read once here, and every service query in LoadFilters uses them.
            TaskDefinitionId = taskDefinitionViewModel.TaskDefinitionId;
            ContactManagerModelId = taskDefinitionViewModel.Model.ContactManagerModelId;
            ContactManagerViewId = taskDefinitionViewModel.Model.GetContactManagerViewId();

            // The load is not awaited, so the constructor returns before Filters is filled and the
            // count is set.
            StartLoadContent();
            ClearAllFiltersCommand = new ActionCommand<IFilterAssigneeViewModel>(
                () =>
                {
                    foreach (var filter in Filters)
                    {
                        // The flag stops each filter from raising SelectedValueChanged, so
                        // clearing several filters triggers the single reload below instead of one
                        // per filter.
                        filter.ClearAllInProgress = true;
                        filter.SelectedValue = null;
                        filter.ClearAllInProgress = false;
                    }
                    // The default -1 matches no column, so every filter is rebuilt, with values no
                    // longer narrowed by the cleared selections.
                    StartLoadContent();
                    IsApplyButtonEnabled = true;
                },
                this,
                UICommands.ClearAllFilters);
        }

        /// <summary>
        /// The parent logger is used unchanged instead of a derived one.
        /// </summary>
        protected override ILogger CreateLogger(ILogger parrentLogger)
        {
            return parrentLogger;
        }

        public ICommand ClearAllFiltersCommand { get; }
        public long TaskDefinitionId { get; }
        public long ContactManagerModelId { get; }
        public long ContactManagerViewId { get; }

        /// <summary>
        /// Stays -1 until a caller sets it, and would then appear as -1 in
        /// FormattedAssigneeCountText.
        /// </summary>
        public long InitialAssigneeCount { get; set; } = -1;

        public long FilteredAssigneeCount
        {
            get => _filteredAssigneeCount;
            private set
            {
                _filteredAssigneeCount = value;
                OnPropertyChanged(nameof(FilteredAssigneeCount));
                // The text is built from the count, so it is notified as well.
                OnPropertyChanged(nameof(FormattedAssigneeCountText));
            }
        }

        /// <summary>
        /// This value raises no notification by itself; StartLoadContent and CancelFilterChanges
        /// raise it after replacing the filters.
        /// </summary>
        public bool IsClearButtonEnabled =>
            Filters.Any(a => a.SelectedValue != null);

        public string FormattedAssigneeCountText =>
            $"{FilteredAssigneeCount} {AbstractViewModel.GetResource("FilterAssigneeDialog.ContactsOutOf")} {InitialAssigneeCount} {AbstractViewModel.GetResource("FilterAssigneeDialog.Found")}";

        public ObservableCollection<IFilterViewModel> Filters => _filters;
        public bool IsLoading => false;

        public IDictionary<long, BaseType> ContactManagerColumnTypes { get; } = new Dictionary<long, BaseType>();

        public bool IsApplyButtonEnabled
        {
            get => _isApplyButtonEnabled;
            set
            {
                _isApplyButtonEnabled = value;
                OnPropertyChanged(nameof(IsApplyButtonEnabled));
            }
        }

        public async Task StartLoadContent(long columnIdToLeaveUnchanged = -1)
        {
            var filters = await LoadFilters(columnIdToLeaveUnchanged);
            // The clear happens only after the await, so LoadFilters still reads the old filters'
            // selections and the old list stays visible during the load.
            _filters.Clear();
            _filters.AddRange(filters);
            OnPropertyChanged(nameof(Filters));
            OnPropertyChanged(nameof(IsClearButtonEnabled));
        }

        public void SaveFilterState()
        {
            // Cloning keeps later edits to the live filters out of the snapshot; a clone of a
            // filter with a selection lists only that one value.
            _savedState = Filters.Map(a => a.Clone()).ToArray();
            _savedFilteredAssigneeCount = FilteredAssigneeCount;
            IsApplyButtonEnabled = false;
        }

        public void CancelFilterChanges()
        {
            if (_savedState is null)
            {
                return;
            }

            Filters.Clear();
            _savedState.Iter(filter =>
            {
                // The saved clones were built through the constructor and have no subscribers, so
                // the same reload-and-enable handler that LoadFilters attaches is added here.
                filter.SelectedValueChanged += (object sender, ICMValue value) =>
                {
                    StartLoadContent(filter.ColumnId);
                    IsApplyButtonEnabled = true;
                };

                Filters.Add(filter);
                filter.InvalidateAll();
            });

            // The count comes from the snapshot, not from a new service query.
            FilteredAssigneeCount = _savedFilteredAssigneeCount;
            OnPropertyChanged(nameof(Filters));
            OnPropertyChanged(nameof(IsClearButtonEnabled));
        }

        private async Task<ObservableCollection<IFilterViewModel>> LoadFilters(long columnIdToLeaveUnchanged)
        {
            var columns = await _assigneeFiltersService.GetColumns(ContactManagerModelId, ContactManagerViewId);
            var filters = await _tasksService.GetTaskDefinitionFilterColumns(TaskDefinitionId, CancellationToken);
            var filterColumns = await _assigneeFiltersService.GetFilterColumns(columns, TaskDefinitionId, CancellationToken);
            // The count is based on the selections of the filters shown before this rebuild, with
            // unselected filters passed as null values.
            FilteredAssigneeCount = await _assigneeFiltersService.GetFilteredAssigneeCount(Filters.Map(a => new AssigneeAppliedFilters(a.SelectedValue, a.ColumnName)), TaskDefinitionId, ContactManagerModelId, ContactManagerViewId);

            async Task<IFilterViewModel> CreateAssigneeFilter(DataModelColumn column)
            {
                // Example: selecting a value in column 7 calls StartLoadContent(7); column 7's
                // existing filter is returned as is, while every other column is re-queried under
                // the new selection.
                if (columnIdToLeaveUnchanged == column.ColumnId)
                {
                    var filter = Filters.FirstOrDefault(filter => filter.ColumnId == columnIdToLeaveUnchanged);

                    if (filter is not null)
                    {
                        return filter;
                    }
                }

                // This column's values are narrowed by the selections of all current filters.
                var values = await _assigneeFiltersService.GetValues(Filters.Map(a => new AssigneeAppliedFilters(a.SelectedValue, a.ColumnName)), column, TaskDefinitionId, ContactManagerModelId, ContactManagerViewId);

                // Matching is by column name; a carried-over selection makes the new filter list
                // only that value.
                var currentSelectedValue = Filters.FirstOrDefault(filter => filter.ColumnName == column.ColumnId.GetColumnNameById())?.SelectedValue;
                var filterViewModel = new FilterViewModel(EventBus, UserContext, Logger, column.ColumnId.GetColumnNameById(), column.ColumnId, column.Name, values, currentSelectedValue);

                filterViewModel.SelectedValueChanged += (sender, value) =>
                {
                    // Clearing passes -1, so the cleared column is rebuilt too and its full value
                    // list is fetched again; a non-null value keeps that column's filter as it is.
                    StartLoadContent(value is null ? -1 : filterViewModel.ColumnId);
                    IsApplyButtonEnabled = true;
                };

                return filterViewModel;
            }

            // The filter view models for all columns are built concurrently and awaited together.
            return new ObservableCollection<IFilterViewModel>(
                await filterColumns.Select((Func<DataModelColumn, Task<IFilterViewModel>>)CreateAssigneeFilter).WhenAll());

        }
    }
}
