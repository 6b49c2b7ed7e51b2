/*
 * Builds the filter set for the tasks page from the current state of the tasks view model.
 * GetFilterSet clones the view model's FilterSet, copies its four quick-filter visibility flags,
 * then assembles a fresh filter list in a fixed order: statuses, task definition, due date, assign
 * date, then custom properties. For each of these it calls AddOrUpdateFilter on the existing
 * filters with a condition, a matcher, a builder for a new filter and a callback for a matched
 * one. The result replaces the clone's Filters and is returned as a completed Right.
 */
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using ValueType = TelvoLia.SDK.DTO.ValueType;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;

/// <summary>
/// Set of filters specific to Tasks.
/// </summary>
public class MyTaskFilterSetProvider : ITaskFilterSet
{
    private readonly ITasksViewModel _tasksViewModel;
    private readonly IFeatureService _featureService;

    /// <summary>
    /// localization constants
    /// </summary>
    public static string StatusesLabel => AbstractViewModel.ResourceHandler.GetResource<string>("FiltersPage.StatusesLabel");
    /// <summary>
    /// Resolved from the resource handler on every access; the filter builders and matchers below
    /// all use these same labels.
    /// </summary>
    public static string TaskDefinitionsLabel => AbstractViewModel.ResourceHandler.GetResource<string>("FiltersPage.TaskDefinitionsLabel");
    public static string DueDateLabel => AbstractViewModel.ResourceHandler.GetResource<string>("FiltersPage.DueDateLabel");
    public static string AssignDateLabel => AbstractViewModel.ResourceHandler.GetResource<string>("FiltersPage.AssignDateLabel");

    /// <summary>
    /// initializes the filter set provider
    /// </summary>
    /// <param name="tasksViewModel">tasks view model.</param>
    /// <param name="featureService">feature service.</param>
    public MyTaskFilterSetProvider(ITasksViewModel tasksViewModel, IFeatureService featureService)
    {
        _tasksViewModel = tasksViewModel;
        _featureService = featureService;
    }

    /// <summary>
    /// Runs synchronously; the Task only wraps a result that is already computed.
    /// </summary>
    public Task<Either<FilterSetError, IFiltersSet>> GetFilterSet(bool skipExistingFilters = false)
    {

        // The view model's FilterSet is cast to FilterSet after cloning, so it must be a FilterSet
        // or the cast throws.
        var tasksFilterSet = (FilterSet)_tasksViewModel.FilterSet.Clone();
        tasksFilterSet.OpenTasksFilterVisibility = _tasksViewModel.OpenTasksFilterVisibility;
        tasksFilterSet.OverdueTasksFilterVisibility = _tasksViewModel.OverdueTasksFilterVisibility;
        tasksFilterSet.CreatedByMeTasksFilterVisibility = _tasksViewModel.CreateByMeTasksFilterVisibility;
        tasksFilterSet.RecentTasksFilterVisibility = _tasksViewModel.RecentTasksFilterVisibility;

        // A TaskDefinitionId of -1 on the selection makes statuses come from every entry in
        // TaskDefinitions rather than from the selected definition alone.
        var statusesSource = _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId != -1
            ? _tasksViewModel.SelectedTaskDefinition.Statuses.Values
            : _tasksViewModel.TaskDefinitions.Bind(a => a.Statuses.Values);
        // DistinctBy keeps the first status for each title. For example, two definitions that both
        // have "Open" yield a single "Open" value carrying the first one's StatusId and AnswerId.
        // The values are sorted by title.
        var statusesFilterValues = statusesSource.Map(status => new FilterValueViewModel<MyTaskStatus>
            {
                DisplayValue = status.Title
                , Value = status
                , PropertyId = status.StatusId
                , AnswerId = status.AnswerId
            }
        ).DistinctBy(a => a.DisplayValue).OrderBy(a => a.DisplayValue);

        // When skipExistingFilters is set, or Filters is null, the matchers have nothing to match
        // against.
        var existingFilters =
            skipExistingFilters || tasksFilterSet.Filters == null
                ? new List<IAbstractTaskFilter>()
                : new List<IAbstractTaskFilter>(tasksFilterSet.Filters);

        // Collects the output in the order the blocks below run; it is not merged with
        // tasksFilterSet.Filters until the end.
        var filters = new List<AbstractTaskFilter>();

        // Statuses
        existingFilters.AddOrUpdateFilter<GeneralTaskFilter<MyTaskStatus>>(
            () => true
            , x => x.FilterType == TaskFilterType.General && x.Label == StatusesLabel && x.PropertyName == "Status"
            , () =>
            {
                // Matched by the localized label as well as the property name, so an existing
                // filter saved under different label text won't match.
                var filter = new GeneralTaskFilter<MyTaskStatus>(StatusesLabel) { PropertyName = "Status" };
                filter.Values = new List<FilterValueViewModel<MyTaskStatus>>(statusesFilterValues);
                filters.Add(filter);
            }
            , (existingFilter => filters.Add(existingFilter)));

        // Task Definition
        existingFilters.AddOrUpdateFilter<GeneralTaskFilter<TaskDefinition>>(
            () => _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId == -1
                  && _featureService.IsFeatureAvaiable(AppFeatures.TD_filtering_windows_opx485)
            , x => x.FilterType == TaskFilterType.General && x.Label == TaskDefinitionsLabel && x.PropertyName == "TaskDefinitionName" && x is GeneralTaskFilter<TaskDefinition>
            , () =>
            {
                // The entry whose TaskDefinitionId is -1 is left out of the selectable values.
                filters.Add(new GeneralTaskFilter<TaskDefinition>(TaskDefinitionsLabel) {
                    PropertyName = "TaskDefinitionName",
                    Values = new List<FilterValueViewModel<TaskDefinition>>(_tasksViewModel.TaskDefinitions
                        .Filter(a => a.TaskDefinitionId != -1)
                        .Map(td => new FilterValueViewModel<TaskDefinition>
                        {
                            DisplayValue = td.Title,
                            Value = td.Model,
                            PropertyId = td.TaskDefinitionId
                        }))
                });
            }
            , (existingTDFilter =>
            {
                filters.Add(existingTDFilter);
            }));

        //Due-Date
        existingFilters.AddOrUpdateFilter<DateTaskFilter>(
            () => (_tasksViewModel.SelectedTaskDefinition.TaskDefinitionId == -1 && _tasksViewModel.TaskDefinitions.Any(a => a.Model.RequireDueDate)) || _tasksViewModel.SelectedTaskDefinition.Model.RequireDueDate
            , a => a.FilterType == TaskFilterType.Date && a.PropertyName == "RawDueDate"
            , () => filters.Add(new DateTaskFilter(DueDateLabel) { PropertyName = "RawDueDate" })
            , (existingFilter => filters.Add(existingFilter)));

        //Assign-Date
        existingFilters.AddOrUpdateFilter<DateTaskFilter>(
            () => true
            , a => a.FilterType == TaskFilterType.Date && a.PropertyName == "AssignDate"
            , () => filters.Add(new DateTaskFilter(AssignDateLabel) { PropertyName = "AssignDate" })
            , (existingFilter => filters.Add(existingFilter)));

        // Custom-property filters exist only when one specific task definition is selected.
        if (_tasksViewModel.SelectedTaskDefinition.TaskDefinitionId != -1)
        {
            var filteredTaskViewModels =
                _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId != -1
                ? _tasksViewModel.Tasks.Filter(a => a.TaskDefinitionId == _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId).ToArray()
                : [];

            // Maps each PropertyId to its non-blank values across the selected definition's tasks,
            // with duplicates by text removed and the rest sorted. For example, the values "b",
            // "a", "b" and "  " give "a", "b".
            var cpValues = filteredTaskViewModels
                .Bind(a => a.CustomPropertiesViewModels)
                .Filter(a => !string.IsNullOrWhiteSpace(a.Value))
                .GroupBy(a => a.Definition.PropertyId)
                .ToDictionary(a => a.Key, a=> a.DistinctBy(propertyValue => propertyValue.Value).OrderBy(propertyValue => propertyValue.Value).AsEnumerable());

            // Properties flagged for filtering are sorted by Id and numbered before those with
            // QuestionId -1 are removed. The indices can therefore skip: with three properties
            // where the second has QuestionId -1, the indices are 0 and 2.
            var customProperties = _tasksViewModel.SelectedTaskDefinition.CustomProperties.Values
                .Filter(a => a.Filter)
                .OrderBy(a => a.Id)
                .Map((index, cp) => (
                    index,
                    Property: cp))
                .Filter(a => a.Property.QuestionId != -1);

            // A single "not specified" entry, marked IsEmptyValue with PropertyId long.MinValue.
            // The same array is passed to every text property's filter.
            var emptyValue = new[]
            {
                new FilterValueViewModel<CustomPropertyViewModel>
                {
                    Value = new CustomPropertyViewModel(),
                    DisplayValue = AbstractViewModel.ResourceHandler.GetResource<string>("FiltersPage.NotSpecifiedLabel"),
                    IsEmptyValue = true,
                    PropertyId = long.MinValue
                }
            };

            customProperties
                .Iter(a =>
                {
                    var customProperty = a.Property;
                    // The index from the numbering above goes into the bound property path, so it
                    // has to stay aligned with CustomPropertiesViewModelsFiltered.
                    var propertyName = $"CustomPropertiesViewModelsFiltered[{a.index}]";

                    // Text types get a pick-list filter, DATE gets a date filter, and the four
                    // numeric types get a numeric filter. Any other value type produces no filter.
                    switch (customProperty.ValueType)
                    {
                        case ValueType.EMAIL:
                        case ValueType.STRING:
                        case ValueType.BIG_TEXT:

                            existingFilters.AddOrUpdateFilter<GeneralTaskFilter<CustomPropertyViewModel>>(
                                () => true,
                                c => c.FilterType == TaskFilterType.General && c.Label == customProperty.Title && c.PropertyName == propertyName,
                                () =>
                                {
                                    // The filter is keyed by both title and indexed path, and it
                                    // carries the PropertyId used to look up its values.
                                    var filter = new GeneralTaskFilter<CustomPropertyViewModel>(customProperty.Title) { PropertyName = propertyName, PropertyId = customProperty.PropertyId };
                                    filter.Values = new List<FilterValueViewModel<CustomPropertyViewModel>>(GetFilterValues(cpValues, customProperty.PropertyId, emptyValue));
                                    filters.Add(filter);
                                }
                            , existingFilter => filters.Add(existingFilter));
                            break;

                        case ValueType.DATE:

                            existingFilters.AddOrUpdateFilter<DateTaskFilter>(
                                () => !filters.Any(e => e.FilterType == TaskFilterType.Date && e.PropertyName == propertyName),
                                a => a.FilterType == TaskFilterType.Date && a.PropertyName == propertyName,
                                () =>
                                {
                                    filters.Add(new DateTaskFilter(customProperty.Title) { PropertyName = propertyName, PropertyId = customProperty.PropertyId, QuestionId = customProperty.QuestionId });
                                }
                            , existingFilter => filters.Add(existingFilter));
                            break;

                        case ValueType.NUMBER:
                        case ValueType.PERCENT:
                        case ValueType.NUMBER_NATURAL:
                        case ValueType.AMOUNT:

                            existingFilters.AddOrUpdateFilter<NumericTaskFilter>(
                                () => !filters.Any(x => x.FilterType == TaskFilterType.Numeric && x.PropertyName == propertyName),
                                x => x.FilterType == TaskFilterType.Numeric && x.PropertyName == propertyName,
                                () =>
                                {
                                    filters.Add(new NumericTaskFilter(customProperty.Title) { PropertyName = propertyName, PropertyId = customProperty.PropertyId, QuestionId = customProperty.QuestionId });
                                }
                            , existingFilter => filters.Add(existingFilter));
                            break;
                        default:
                            break;
                    }
                });
        }

        // Replaces any filters the clone carried with only those gathered above.
        tasksFilterSet.Filters = filters.ToArray<IAbstractTaskFilter>();
        return Task.FromResult(Right<FilterSetError, IFiltersSet>(tasksFilterSet));
    }

    /// <summary>
    /// Returns an empty sequence, without even the "not specified" entry, when the property has no
    /// non-blank values. Otherwise the empty-value entries come first, followed by one entry per
    /// value, with identifiers taken from the property definition and the task value model. Value
    /// is not set on these entries.
    /// </summary>
    internal static IEnumerable<FilterValueViewModel<CustomPropertyViewModel>> GetFilterValues(IDictionary<long, IEnumerable<ICustomPropertyViewModel>> cpValues, long propertyId, IEnumerable<FilterValueViewModel<CustomPropertyViewModel>> emptyValue)
    {
        if (!cpValues.TryGetValue(propertyId, out var propertyValues))
            return System.Array.Empty<FilterValueViewModel<CustomPropertyViewModel>>();

        return emptyValue.Append(propertyValues
            .Map(propertyValue => new FilterValueViewModel<CustomPropertyViewModel>
            {
                DisplayValue = propertyValue.Value,
                PropertyId = propertyValue.Definition.PropertyId,
                TaskId = propertyValue.Model.TaskId,
                ValueId = propertyValue.Model.ValueId,
                AnswerId = propertyValue.Definition.AnswerId,
                QuestionId = propertyValue.Definition.QuestionId

            }));
    }
}
