/*
 * Rebuilds saved task filter sets against the current task definitions, statuses and custom
 * property values, and runs text search, quick filters, default sorting and several bindable flags
 * of the task list view model. RebuildFilters loads all reference data once. For each stored set
 * it then deserializes the JSON, refreshes labels and property paths, prunes stale values through
 * UpdateGeneralFilterValues, flags outdated sets and writes the JSON back. Search goes through
 * ISearchable: Apply stores the phrase and installs FilterByText as the text predicate, Clear
 * removes both, and each then refreshes the task views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using LanguageExt;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelvoLia.Common;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.DataModels;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Services;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.DataModels;
using ValueType = TelvoLia.SDK.DTO.ValueType;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.Interfaces.Services.Sync;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public partial class MyTasksViewModel : ViewModelBase, IMyTasksViewModel, ISearchable
    {
        /// <summary>
        /// Every filter set and every reference list is loaded before the loop, so all sets are
        /// checked against one snapshot instead of querying the services per set. Each set is saved
        /// back through UpdateFilterSet even when nothing in it changed.
        /// </summary>
        public async Task RebuildFilters()
        {
            var allFilterSets = await _tasksFilterSetService.GetAllFilterSets(CancellationToken);
            var allTaskDefinitions = (await _tasksService.GetAllTaskDefinitions(CancellationToken)).ToList();
            var allStatuses = (await _tasksService.GetAllTaskStatuses(CancellationToken)).ToList();
            var allCustomProperties = (await _tasksService.GetAllTaskDefinitionsCustomProperties(CancellationToken)).ToList();
            var allCustomPropertiesValues = (await _tasksService.GetAllCustomPropertiesValues(CancellationToken)).ToList();
            
            foreach (var taskFilterSets in allFilterSets)
            {
                FilterSet filterSet;

                // Only properties of this set's task definition that are marked as filterable are
                // kept, ordered by Id. This order gives the index written into each custom
                // filter's PropertyName below.
                var customProperties = allCustomProperties.Filter(a => a.TaskDefinitionId == taskFilterSets.TaskDefinitionId && a.Filter).OrderBy(a => a.Id).ToList();
                
                var toRemove = new List<AbstractTaskFilter>();
                
                // Type names stored in the JSON select the concrete filter classes, and
                // FilterSetSerializationBinder maps those names to types during deserialization.
                filterSet = JsonConvert.DeserializeObject<FilterSet>(taskFilterSets.FilterSet, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Objects, SerializationBinder = new FilterSetSerializationBinder() })!;
                

                // Iterates over a copy of the filter array, so the set's Filters can be replaced
                // after the loop.
                foreach (var filter in filterSet.Filters.ToList())
                {
                    if (filter.PropertyName == "RawDueDate")
                    {
                        bool requireDueDate;

                        // A TaskDefinitionId of -1 marks a set that spans all definitions. A due
                        // date then counts as required only if every definition requires it.
                        if (taskFilterSets.TaskDefinitionId == -1)
                            requireDueDate = allTaskDefinitions.All(a => a.RequireDueDate);
                        else 
                            requireDueDate = allTaskDefinitions.First(a => a.TaskDefinitionId == taskFilterSets.TaskDefinitionId).RequireDueDate;
                        
                        //Task Definition no longer requires Due Date
                        if (!requireDueDate)
                        {
                            filterSet.IsOutdated = true;
                        }
                    }
                    
                    // Matched by PropertyId among this definition's filterable properties. The
                    // result is null when no property matches.
                    var property = customProperties.FirstOrDefault(a => a.PropertyId == filter.PropertyId);
                    // Status, TaskDefinitionName and RawDueDate are built-in filters. Any other
                    // filter must map to a live custom property, or the set is marked outdated.
                    if (filter.PropertyName != "Status" &&
                        filter.PropertyName != "TaskDefinitionName" &&
                        filter.PropertyName != "RawDueDate")
                    {
                        //Task Custom Properties or Questions were deleted
                        if (property == null)
                        {
                            filterSet.IsOutdated = true;
                        }
                        else
                        {
                            //Task Custom Properties Labels changed
                            filter.Label = property.Title;

                            //Task Custom Properties changed Position in the TaskDefinition
                            var index = customProperties.IndexOf(property);
                            // Rewrites the binding path to the property's current position. For
                            // example, the third filterable property by Id becomes
                            // CustomPropertiesViewModelsFiltered[2].
                            filter.PropertyName = $"{nameof(ITaskViewModel.CustomPropertiesViewModelsFiltered)}[{index}]";
                        }
                    }
                    
                    //Task Definition Question Answer/Value was deleted
                    if (property?.QuestionId == -1)
                    {
                        // Reached when the matched property has QuestionId -1. The filter's values
                        // are then left as they are.
                        filterSet.IsOutdated = true;
                    }
                    else if (filter.FilterType == TaskFilterType.General && !toRemove.Contains(filter))
                    {
                        // Only General filters have their value lists refreshed, and the cleaned
                        // list is handed back to the filter through Configure.
                        var values = UpdateGeneralFilterValues(taskFilterSets.TaskDefinitionId, filterSet, filter,
                            allStatuses, allCustomPropertiesValues, property!);
                        
                        filter.Configure(values);
                    }
                }

                // The remaining filters are copied into a new array that replaces the set's
                // Filters.
                var updatedFilters = filterSet.Filters.ToList();

                toRemove.Iter(a => updatedFilters.Remove(a));

                filterSet.Filters = updatedFilters.ToArray();

                // Serialized with type names again so that the next deserialization can restore
                // the concrete filter classes.
                taskFilterSets.FilterSet =
                    JsonConvert.SerializeObject(filterSet, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Objects });

                // Each set is persisted as soon as it is processed, so an exception in a later set
                // leaves the earlier sets already saved.
                await _tasksFilterSetService.UpdateFilterSet(taskFilterSets);
            }
        }

        /// <summary>
        /// Reads the filter's current configuration and, depending on its element type, drops
        /// values whose status, task definition or custom property answer no longer exists, then
        /// refreshes the display labels of the rest. Any removal marks the whole set outdated. A
        /// configuration of any other type is returned unchanged.
        /// </summary>
        private object UpdateGeneralFilterValues(long taskDefinitionId, FilterSet filterSet,
            IAbstractTaskFilter filter, IList<MyTaskStatus> allStatuses, IList<MyTaskPropertyValue> allCustomPropertiesValues,
            TaskDefinitionCustomProperty taskDefinitionCustomProperty)
        {
            var config = filter.GetConfiguration();

            if (config is IEnumerable<FilterValueViewModel<MyTaskStatus>> statuses)
            {
                var statusValues = statuses.ToList();

                var statusValuesToRemove = new List<FilterValueViewModel<MyTaskStatus>>();

                //Task Status could be deleted, it will hide the Task Filter
                var allTaskStatuses = allStatuses.Filter(a => taskDefinitionId == -1 || a.TaskDefinitionId == taskDefinitionId).ToList();

                foreach (var statusValue in statusValues)
                {
                    // Entries flagged IsEmptyValue skip the lookup and are always kept.
                    if (!statusValue.IsEmptyValue)
                    {
                        // Matched by StatusId within the statuses of this definition, or within
                        // the statuses of all definitions when the set's id is -1.
                        var status = allTaskStatuses.FirstOrDefault(a => a.StatusId == statusValue.PropertyId);

                        if (status == null)
                        {
                            filterSet.IsOutdated = true;
                            // Removal is deferred until after the loop because the list cannot be
                            // changed while it is being enumerated.
                            statusValuesToRemove.Add(statusValue);
                            continue;
                        }

                        //Task Status label could be changed
                        statusValue.DisplayValue = status.Title;
                    }
                }

                statusValuesToRemove.Iter(a => statusValues.Remove(a));

                // Returns a copied list, so the filter sees the change only after Configure is
                // called with it.
                return statusValues;
            }
            else if (config is IEnumerable<FilterValueViewModel<TaskDefinition>> taskDefinitions)
            {
                var tdValues = taskDefinitions.ToList();

                var tdValuesToRemove = new List<FilterValueViewModel<TaskDefinition>>();

                //Task Definition could be deleted, it will hide the Task Filter
                foreach (var tdValue in tdValues)
                {
                    if (!tdValue.IsEmptyValue)
                    {
                        // Checked against the view model's TaskDefinitions collection, not against
                        // the definition list loaded in RebuildFilters.
                        var status = TaskDefinitions.FirstOrDefault(a => a.TaskDefinitionId == tdValue.PropertyId);

                        if (status == null)
                        {
                            filterSet.IsOutdated = true;
                            tdValuesToRemove.Add(tdValue);
                            continue;
                        }

                        //Task Definition label could be changed
                        tdValue.DisplayValue = status.Title;
                    }
                }

                tdValuesToRemove.Iter(a => tdValues.Remove(a));

                return tdValues;
            }
            //It means that it is a Custom Property or a Custom Property Question
            else if (config is IList<FilterValueViewModel<CustomPropertyViewModel>> customPropertyValues)
            {
                // Unlike the two branches above, this branch removes entries from the
                // configuration list itself instead of from a copy.
                var cpValuesToRemove = new List<FilterValueViewModel<CustomPropertyViewModel>>();

                foreach (var customPropertyValue in customPropertyValues)
                {
                    //It can be a Question or a Custom Property
                    if (!customPropertyValue.IsEmptyValue)
                    {
                        // A stored value counts as still present only if it matches both the
                        // ValueId and the TaskId of the filter entry.
                        var value = allCustomPropertiesValues.FirstOrDefault(a =>
                            a.ValueId == customPropertyValue.ValueId && a.TaskId == customPropertyValue.TaskId);

                        //Task Question Answer/Value was deleted
                        if (value == null)
                        {
                            filterSet.IsOutdated = true;
                            cpValuesToRemove.Add(customPropertyValue);
                            continue;
                        }
                        else
                        {
                            //Task Definition Question was deleted/changed
                            if (taskDefinitionCustomProperty == null || taskDefinitionCustomProperty.QuestionId != customPropertyValue.QuestionId)
                            {
                                filterSet.IsOutdated = true;
                                cpValuesToRemove.Add(customPropertyValue);
                                continue;
                            }
                            
                            //Question answer changed
                            if (taskDefinitionCustomProperty.AnswerId != customPropertyValue.AnswerId)
                            {
                                // For example, a value saved with AnswerId 5 is dropped once the
                                // property reports AnswerId 6. Only when the QuestionId and
                                // AnswerId both match does DisplayValue take the stored value
                                // text.
                                filterSet.IsOutdated = true;
                                cpValuesToRemove.Add(customPropertyValue);
                                continue;
                            }
                            else customPropertyValue.DisplayValue = value.Value;
                        }
                    }
                }

                cpValuesToRemove.Iter(a => customPropertyValues.Remove(a));

                return customPropertyValues;
            }
            
            // Any other configuration type passes through without checks.
            return config;
        }
        
        /// <summary>
        /// Sorts newest assignment first, with no custom property used as the sort key.
        /// </summary>
        public void SetDefaultSorting()
        {
            TasksSortField = TasksSortFields.AssignDate;
            TasksSortDirection = TasksSortDirection.Descending;
            TasksSortFieldCustomProperty = string.Empty;
        }

        /// <summary>
        /// Turning search on disables column reordering, stores the phrase and installs
        /// FilterByText as the predicate. Each task's searchable-property dictionary is rebuilt
        /// before UpdateSortingOnViews refreshes the views.
        /// </summary>
        void ISearchable.Apply(string? text)
        {
            CanUserReorderGridColumns = false;

            _filterByTextPhrase = text;
            _filterByText = FilterByText;
            
            Tasks.Iter(a => a.InitSearchablePropertiesDictionary());
                    
            UpdateSortingOnViews();
        }

        /// <summary>
        /// Reverses Apply: reordering is allowed again, the phrase and predicate are cleared, and
        /// each task's SearchPhrase is reset before its dictionary is rebuilt.
        /// </summary>
        void ISearchable.Clear()
        {
            CanUserReorderGridColumns = true;
            _filterByTextPhrase = null;
            _filterByText = null;
            
            Tasks.Iter(a =>
            {
                a.SearchPhrase = null;
                a.InitSearchablePropertiesDictionary();
            });
                    
            UpdateSortingOnViews();
        }

        /// <summary>
        /// Search is reported as unavailable while a sync is running.
        /// </summary>
        bool ISearchable.SearchAvailableDuringSync => false;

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
        /// The selected definition's title is substituted into the resource format string. A null
        /// selection inserts an empty string.
        /// </summary>
        public string EmptySearchResultLabel => String.Format(GetResource("ContextSearch.EmptySearchResultLabel"), SelectedTaskDefinition?.Title);
        
        /// <summary>
        /// Records the phrase on the task, then searches the general properties, whose matches go
        /// into FoundProperties, and the custom properties. Both searches always run, so both found
        /// collections are refreshed even when the first search matches.
        /// </summary>
        private bool FilterByText(ITaskViewModel task)
        {
            task.SearchPhrase = _filterByTextPhrase;
            task.IsGeneralPropertyFound = task.Search(_filterByTextPhrase, task.FoundProperties);
            
            bool foundInCustomProps = SearchInCustomProperties(_filterByTextPhrase, task);

            return task.IsGeneralPropertyFound || foundInCustomProps;
        }

        /// <summary>
        /// Only string, big-text and email values are searched, case-insensitively, and null values
        /// are skipped. FoundCustomProperties is cleared first and then holds every match. For
        /// example, the phrase "acme" matches a value "ACME Ltd".
        /// </summary>
        public static bool SearchInCustomProperties(string? searchPhrase, ITaskViewModel task)
        {
            bool found = false;
            
            var customProperties = task.CustomPropertiesViewModelsFiltered.Where(a =>
                a.Definition.ValueType.In(ValueType.STRING, ValueType.BIG_TEXT, ValueType.EMAIL));
                    
            task.FoundCustomProperties.Clear();
                    
            customProperties
                .Filter(a => a.Value != null && a.Value.Contains(searchPhrase!, StringComparison.InvariantCultureIgnoreCase) == true)
                .Iter(a =>
                {
                    found = true;
                    task.FoundCustomProperties.Add(a);
                });
                    
            return found;
        }
        
        /// <summary>
        /// Set by Apply and Clear. Each change notifies the grid binding.
        /// </summary>
        public bool CanUserReorderGridColumns
        {
            get => _canUserReorderGridColumns; 
            private set
            {
                _canUserReorderGridColumns = value;
                OnPropertyChanged(nameof(CanUserReorderGridColumns));
            }
        }
        #region sortting
        
        public void SetSortingFieldAndDirection(TasksSortFields sortField, TasksSortDirection direction, Option<string> customProperty)
        {
        }

        #endregion

        /// <summary>
        /// Stores the selection, notifies SelectedTaskDefinition and asks the root view model to
        /// invalidate. Content loads only when startLoadingImmediatly is true; otherwise the
        /// returned task is already complete.
        /// </summary>
        public Task SetSelectedTaskDefinition(ITaskDefinitionViewModel taskDefinitionViewModel, bool startLoadingImmediatly)
        {
            _taskDefinitionFilterViewModel = taskDefinitionViewModel;
            OnPropertyChanged(nameof(SelectedTaskDefinition));

            EventBus.Publish(new RootVMInvalidationRequested());

            return startLoadingImmediatly ? LoadContentAsync(GetSelectedTDId(), Option<SelectedTaskContext>.None) : Task.CompletedTask;
        }

        /// <summary>
        /// The id -1 means all task definitions and is passed to loading as None instead of as an
        /// id.
        /// </summary>
        private Option<long> GetSelectedTDId() => 
            SelectedTaskDefinition.TaskDefinitionId == -1
                ? Option<long>.None
                : SelectedTaskDefinition.TaskDefinitionId;

        /// <summary>
        /// With no sync settings, or with an empty tab name, the plain label is used. Otherwise the
        /// result is the prefix label, a space and the lowercased tab name, so prefix P and tab
        /// name "Jobs" give "P jobs".
        /// </summary>
        public string GetAllTasksTDLabel()
        {
            return string.IsNullOrEmpty(_userService.SyncSettings.Match(a =>
                    a.TasksTabName ?? string.Empty, () => string.Empty))
                ? GetResource("Tasks.AllTasksLabel")
                : GetResource("Tasks.AllTasksPrefixLabel") + ' ' + _userService.SyncSettings.Match(a =>
                    a.TasksTabName.ToLower(), () => string.Empty);
        }
        
        /// <summary>
        /// Clears every quick filter flag. Views are not refreshed here, so callers such as
        /// ShowRecent do that themselves.
        /// </summary>
        public void ResetQuickFilters()
        {
            OpenTasksFilterApplied = false;
            NotUploadedTasksFilterApplied = false;
            OverdueTasksFilterApplied = false;
            UnassignedTasksFilterApplied = false;
            UnreadTasksFilterApplied = false;
            RecentTasksFilterApplied = false;
        }

        /// <summary>
        /// Runs on the UI thread: it clears the task and quick filters, enables only the recent
        /// filter, then re-sorts and invalidates so the views show the new result.
        /// </summary>
        public void ShowRecent()
        {
            UIInvoke(() =>
            {
                ResetTasksFilters(false);
                ResetQuickFilters();
                RecentTasksFilterApplied = true;

                UpdateSortingOnViews();
                InvalidateAll();
            });
        }
        /// <summary>
        /// Each of these toolbar-overflow flags stores its value and notifies its binding.
        /// </summary>
        public bool UploadActionIsInToolbarOverflow
        {
            get => _uploadActionIsInToolbarOverflow;
            set
            {
                _uploadActionIsInToolbarOverflow = value;
                OnPropertyChanged(nameof(UploadActionIsInToolbarOverflow));
            }
        }
        
        public bool ChangeDueDateActionIsInToolbarOverflow
        {
            get => _changeDueDateActionIsInToolbarOverflow;
            set
            {
                _changeDueDateActionIsInToolbarOverflow = value;
                OnPropertyChanged(nameof(ChangeDueDateActionIsInToolbarOverflow));
            }
        }
        
        public bool ChangeStatusActionIsInToolbarOverflow
        {
            get => _changeStatusActionIsInToolbarOverflow;
            set
            {
                _changeStatusActionIsInToolbarOverflow = value;
                OnPropertyChanged(nameof(ChangeStatusActionIsInToolbarOverflow));
            }
        }
        
        public bool UnassignActionIsInToolbarOverflow
        {
            get => _unassignActionIsInToolbarOverflow;
            set
            {
                _unassignActionIsInToolbarOverflow = value;
                OnPropertyChanged(nameof(UnassignActionIsInToolbarOverflow));
            }
        }
        
        /// <summary>
        /// Unlike the neighbouring setters, this one raises no PropertyChanged for itself and
        /// instead invalidates the whole view model.
        /// </summary>
        public bool IsTeamTasksSelected
        {
            get => _teamTasksSelected;
            set
            {
                _teamTasksSelected = value;
                InvalidateAll();
            }    
        }

        /// <summary>
        /// A custom tab name from sync settings wins. Missing settings or a null name fall back to
        /// the Tasks.TabLabel resource.
        /// </summary>
        public string TasksLabel => _userService.SyncSettings
            .Match(a => a.TasksTabName ?? ResourceHandler.GetResource<string>("Tasks.TabLabel"),
                () => ResourceHandler.GetResource<string>("Tasks.TabLabel"));

        /// <summary>
        /// Joins the "My" resource, a space and TasksLabel. The team label below is built the same
        /// way.
        /// </summary>
        public string MyTasksTabLabel => ResourceHandler.GetResource<string>("My") + ' ' + TasksLabel;

        public string TeamTasksTabLabel => ResourceHandler.GetResource<string>("Team") + ' ' + TasksLabel;

        public bool AllTasksSelected
        {
            get => _allTasksSelected;
            set
            {
                _allTasksSelected = value;
                OnPropertyChanged(nameof(AllTasksSelected));
            }
        }

        public bool AllTasksSelectionInProgress { get => false; set {} }
        public bool BulkActionsFeatureAvailable => true;
    }
}
