/*
 * Builds the set of task filters for the team task list from task definitions, assignees and
 * custom-property values fetched through the API gateway. GetFilterSet fetches the definitions
 * first, then derives status, assignee, definition and date filters from them. When a task
 * definition is selected, it also adds one filter per filterable custom property of that
 * definition. General custom-property filters get their value lists from the server, with a "not
 * specified" entry always first. The current user is added to the assignee list when the server
 * does not return them.
 */
using LanguageExt;
using LanguageExt.Common;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Threading;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.ViewModels.Tasks;
using static LanguageExt.Prelude;
using ValueType = TelvoLia.SDK.DTO.ValueType;

namespace TelvoLia.SDK.UI.ViewModels.TaskManagement;

/// <summary>
/// Supplies ITaskFilterSet from the task view model's selected definition, the feature and user
/// services, and the API gateway.
/// </summary>
public class TeamTaskFilterSetProvider : ITaskFilterSet
{
    /// <summary>
    /// Each label is looked up through the resource handler on every access rather than cached, so
    /// it follows the currently loaded resources.
    /// </summary>
    public static string TaskDefinitionsLabel => AbstractViewModel.ResourceHandler.GetResource<string>("FiltersPage.TaskDefinitionsLabel");

    public static string AssigneeLabel => AbstractViewModel.ResourceHandler.GetResource<string>("FiltersPage.AssigneeLabel");

    public static string StatusesLabel => AbstractViewModel.ResourceHandler.GetResource<string>("FiltersPage.StatusesLabel");

    public static string DueDateLabel => AbstractViewModel.ResourceHandler.GetResource<string>("FiltersPage.DueDateLabel");

    public static string AssignDateLabel => AbstractViewModel.ResourceHandler.GetResource<string>("FiltersPage.AssignDateLabel");

    private readonly ITasksViewModel _tasksViewModel;

    private readonly IApiGW _apiGW;

    /// <summary>
    /// Some(id) only when a real task definition is selected; None when the view model reports the
    /// -1 "no selection" id.
    /// </summary>
    private readonly Option<long> _selectedTaskDefinitionId;

    private readonly IFeatureService _featureService;

    private readonly IUserService _userService;

    public TeamTaskFilterSetProvider(
        ITasksViewModel tasksViewModel,
        IFeatureService featureService,
        IApiGW apiGW,
        IUserService userService)
    {
        _tasksViewModel = tasksViewModel;
        _featureService = featureService;
        _userService = userService;
        _apiGW = apiGW;

        // The -1 id maps to None; any other id converts implicitly to Some(id).
        _selectedTaskDefinitionId = _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId == -1 ? None : _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId;
    }

    /// <summary>
    /// Always returns Right; exceptions from the gateway calls or an unsupported custom value type
    /// propagate out of the task instead of becoming a Left.
    /// </summary>
    public async Task<Either<FilterSetError, IFiltersSet>> GetFilterSet(bool skipExistingFilters = false)
    {
        // One token source is shared by every server call in this build, including the ones made
        // inside the local function below.
        var cts = new CancellationTokenSource();

        // int.MaxValue and 0 are passed here as in the other list requests of this class, so all
        // definitions come back in one call.
        var tdDtos = await _apiGW.GetTaskDefinitionsAsync(_tasksViewModel.Logger, int.MaxValue, 0, true, cts.Token);
        var tdIds = tdDtos.TaskDefinitions.Map(td => td.Id).ToArray();

        var statuses = GetStatuses(tdIds, tdDtos);

        var assigneesFromServer = await GetAssignees(tdIds, cts.Token);

        var tds = GetTaskDefinitions(tdIds, tdDtos);

        // Custom properties are only considered for a selected definition. A property qualifies
        // when Usage.Filter is set and it has a mapped question id above 0; a null MappedFormItem
        // makes the comparison false, so such properties are dropped. Ordering by Id fixes the
        // order of the custom filters appended later.
        var customProperties = _selectedTaskDefinitionId.Match(
            selectedTdId => tdDtos.TaskDefinitions
                .Filter(td => td.Id == selectedTdId)
                .Bind(td => td.CustomProperties)
                .Filter(a => a.Usage.Filter && a.MappedFormItem?.QuestionId > 0)
                .OrderBy(a => a.Id)
                .ToArray(),
            () => []);


        // If the current contact is already in the server list, that list is kept in server order.
        // Otherwise the user is appended under their account name and the whole list is sorted by
        // display name. For example, Bob and Dan plus the user Cara give Bob, Cara, Dan.
        var assignees = assigneesFromServer
            .Find(_currentUserIsAssignee)
            .Match(
                _ => assigneesFromServer,
                () => assigneesFromServer
                    .Concat(new[]
                    {
                        new FilterValueViewModel<TaskAssigneeFilterValueDTO>
                        {
                            // The contact id from sync settings is used for the value, ValueId and
                            // TaskId, so it is 0 when there are no sync settings.
                            DisplayValue = _userService.Account.Username,
                            Value = new(GetSyncSettingContactId(), _userService.Account.Username),
                            ValueId = GetSyncSettingContactId(),
                            TaskId = GetSyncSettingContactId()
                        }
                    })
                    .OrderBy(a => a.DisplayValue)
                    .ToList());

        // Filters are added in a fixed order: status, assignee, definition, optional due date,
        // assign date, then custom properties.
        var filters = new List<IAbstractTaskFilter>();

        // statuses

        filters.Add(new GeneralTaskFilter<TaskStatusDTO>(StatusesLabel)
        {
            PropertyName = "Status",
            Values = statuses
        });

        // assignees

        filters.Add(new GeneralTaskFilter<TaskAssigneeFilterValueDTO>(AssigneeLabel)
        {
            PropertyName = "Assignee",
            Values = assignees,
        });

        // task definitions

        filters.Add(new GeneralTaskFilter<TaskDefinitionDTO>(TaskDefinitionsLabel)
        {
            PropertyName = "TaskDefinitionName",
            Values = tds
        });

        // due date

        if (_tasksViewModel.SelectedTaskDefinition.TaskDefinitionId == -1 && tdDtos.TaskDefinitions.Any(td => td.RequireDueDate) || _tasksViewModel.SelectedTaskDefinition.Model.RequireDueDate)
        {
            // && binds tighter than ||, so this filter is added when no definition is selected and
            // any definition requires a due date, or when the selected definition's model requires
            // one.
            filters.Add(new DateTaskFilter(DueDateLabel) { PropertyName = "RawDueDate" });
        }

        // assign date

        filters.Add(new DateTaskFilter(AssignDateLabel) { PropertyName = "AssignDate" });

        // custom properties

        var filterSet = new FilterSet { Filters = filters.ToArray() };

        // filterSet already holds the built-in filters at this point, so the local function's
        // PropertyId lookup runs against them. WhenAll returns the results in the same order as
        // customProperties.
        var customPropertyFilters = await Task.WhenAll(
            customProperties
                .Select(GetCustomPropertyTaskFilter));

        foreach (var customPropertyFilter in customPropertyFilters)
        {
            filters.Add(customPropertyFilter);
        }

        // The set is rebuilt so that it includes the custom-property filters appended just above.
        filterSet = new FilterSet { Filters = filters.ToArray() };

        return Right<FilterSetError, IFiltersSet>(filterSet);

        // Reuses a filter with the same PropertyId if one exists. A general custom-property filter
        // gets its values refreshed, and any other filter type is returned unchanged. If there is
        // no match, a new filter is created according to the mapped value type.
        async Task<IAbstractTaskFilter> GetCustomPropertyTaskFilter(TaskDefinitionCustomPropertyDTO customProperty)
        {
            var filter = await filterSet.Filters.Find(filter => filter.PropertyId == customProperty.Id)
                .MatchAsync(
            Some: async filter => filter switch
            {
                GeneralTaskFilter<ICustomPropertyViewModel> concreteFilter => await UpdateGeneralCustomPropertyTaskFilter(concreteFilter, customProperty, cts.Token),
                _ => filter
            },
            None: async () =>
            {
                // MappedFormItem is non-null here because the earlier QuestionId > 0 check
                // excluded properties without one.
                var valueType = customProperty.MappedFormItem.ValueType;

                return valueType switch
                {
                    ValueType.DATE => GetDateCustomPropertyTaskFilter(customProperty),
                    ValueType.NUMBER => GetNumericCustomPropertyTaskFilter(customProperty),
                    ValueType.PERCENT => GetNumericCustomPropertyTaskFilter(customProperty),
                    ValueType.AMOUNT => GetNumericCustomPropertyTaskFilter(customProperty),
                    ValueType.NUMBER_NATURAL => GetNumericCustomPropertyTaskFilter(customProperty),
                    ValueType.STRING => await GetGeneralCustomPropertyTaskFilter(customProperty, cts.Token),
                    ValueType.BIG_TEXT => await GetGeneralCustomPropertyTaskFilter(customProperty, cts.Token),
                    ValueType.EMAIL => await GetGeneralCustomPropertyTaskFilter(customProperty, cts.Token),
                    _ => throw new NotSupportedException($"Value type {customProperty.MappedFormItem.ValueType:F} is not supported")
                };
            });

            return filter;
        }
    }

    /// <summary>
    /// Produces a pick-list filter keyed by the property id and titled by the property title.
    /// </summary>
    private async Task<AbstractTaskFilter> GetGeneralCustomPropertyTaskFilter(TaskDefinitionCustomPropertyDTO customProperty, CancellationToken cancellationToken)
    {
        var generalCustomPropertyTaskFilter = new GeneralTaskFilter<ICustomPropertyViewModel>(customProperty.Title)
        {
            PropertyId = customProperty.Id,
            PropertyName = customProperty.Title,
            Values = await GetGeneralCustomPropertyFilterValues(customProperty.Id, cancellationToken)
        };

        return generalCustomPropertyTaskFilter;
    }

    /// <summary>
    /// The old values are captured before being replaced, so that MergeValues can apply them to the
    /// freshly fetched list.
    /// </summary>
    private async Task<AbstractTaskFilter> UpdateGeneralCustomPropertyTaskFilter(GeneralTaskFilter<ICustomPropertyViewModel> filter, TaskDefinitionCustomPropertyDTO customProperty, CancellationToken cancellationToken)
    {
        var currentValues = filter.Values;
        filter.Values = await GetGeneralCustomPropertyFilterValues(customProperty.Id, cancellationToken);
        filter.MergeValues(currentValues);

        return filter;
    }

    /// <summary>
    /// The empty "not specified" entry always comes first. It is followed by the server's distinct
    /// non-empty strings in server order, so "a", "", "a", "b" becomes NotSpecified, a, b. Each
    /// ValueId is the string's hash code.
    /// </summary>
    private async Task<IList<FilterValueViewModel<ICustomPropertyViewModel>>> GetGeneralCustomPropertyFilterValues(long propertyId, CancellationToken cancellationToken)
    {
        IEnumerable<FilterValueViewModel<ICustomPropertyViewModel>> values =
        [
            GetGeneralCustomPropertyFilterEmptyValue()
        ];

        var customPropertyValuesDto = await _apiGW.GetTasksPropertyValues(_tasksViewModel.Logger, propertyId, int.MaxValue, 0, string.Empty, cancellationToken);

        return values
            .Append(customPropertyValuesDto.Values
                .Distinct()
                .Filter(val => !string.IsNullOrEmpty(val))
                .Map(value => new FilterValueViewModel<ICustomPropertyViewModel>
                {
                    Value = new CustomPropertyViewModel { Value = value },
                    DisplayValue = value,
                    IsEmptyValue = false,
                    PropertyId = propertyId,
                    ValueId = value.GetHashCode()
                }))
                .ToArray()
                .ToList();
    }

    /// <summary>
    /// Shared by NUMBER, PERCENT, AMOUNT and NUMBER_NATURAL properties. The QuestionId falls back
    /// to -1 when no form item is mapped.
    /// </summary>
    private static IAbstractTaskFilter GetNumericCustomPropertyTaskFilter(TaskDefinitionCustomPropertyDTO customProperty) => new NumericTaskFilter(customProperty.Title)
    {
        PropertyId = customProperty.Id,
        PropertyName = customProperty.Title,
        QuestionId = customProperty.MappedFormItem?.QuestionId ?? -1
    };

    private static IAbstractTaskFilter GetDateCustomPropertyTaskFilter(TaskDefinitionCustomPropertyDTO customProperty) => new DateTaskFilter(customProperty.Title)
    {
        PropertyId = customProperty.Id,
        PropertyName = customProperty.Title,
        QuestionId = customProperty.MappedFormItem?.QuestionId ?? -1
    };

    /// <summary>
    /// long.MinValue in PropertyId, ValueId and TaskId marks this entry, together with
    /// IsEmptyValue, apart from real values.
    /// </summary>
    private static FilterValueViewModel<ICustomPropertyViewModel> GetGeneralCustomPropertyFilterEmptyValue()
    {
        return new FilterValueViewModel<ICustomPropertyViewModel>
        {
            Value = new CustomPropertyViewModel(),
            DisplayValue = AbstractViewModel.ResourceHandler.GetResource<string>("FiltersPage.NotSpecifiedLabel"),
            IsEmptyValue = true,
            PropertyId = long.MinValue,
            ValueId = long.MinValue,
            TaskId = long.MinValue
        };
    }

    /// <summary>
    /// Flattens the statuses of every listed definition and sorts them by title. No deduplication
    /// is done, so equal titles from different definitions each appear.
    /// </summary>
    private static List<FilterValueViewModel<TaskStatusDTO>> GetStatuses(long[] tdIds, TaskDefinitionsDTO taskDefinitionsDTO) => taskDefinitionsDTO.TaskDefinitions
        .Filter(td => tdIds.Contains(td.Id))
        .Bind(td => td.Statuses)
        .OrderBy(status => status.Title)
        .Map(status => new FilterValueViewModel<TaskStatusDTO>
        {
            Value = status,
            DisplayValue = status.Title,
            ValueId = status.Id,
            TaskId = status.Id,
        })
        .ToList();

    /// <summary>
    /// Definitions are sorted by title, and each id doubles as ValueId and TaskId.
    /// </summary>
    private static List<FilterValueViewModel<TaskDefinitionDTO>> GetTaskDefinitions(long[] tdIds, TaskDefinitionsDTO taskDefinitionsDTO) => taskDefinitionsDTO.TaskDefinitions
        .Filter(td => tdIds.Contains(td.Id))
        .OrderBy(status => status.Title)
        .Map(td => new FilterValueViewModel<TaskDefinitionDTO>
        {
            Value = td,
            DisplayValue = td.Title,
            ValueId = td.Id,
            TaskId = td.Id,
        })
        .ToArray()
        .ToList();

    /// <summary>
    /// Asks the server for assignees of the given definitions. Each contact id becomes both ValueId
    /// and TaskId.
    /// </summary>
    private async Task<IList<FilterValueViewModel<TaskAssigneeFilterValueDTO>>> GetAssignees(long[] tdIds, CancellationToken cancellationToken)
    {
        var assigneesFromServer = await _apiGW.GetAssigneesAsync(_tasksViewModel.Logger, new TaskAssigneeFilterValuesRequestDTO(int.MaxValue, 0, string.Empty, tdIds), cancellationToken);

        return assigneesFromServer.Items.Map(assignee => new FilterValueViewModel<TaskAssigneeFilterValueDTO>()
        {
            Value = assignee,
            ValueId = assignee.ContactId,
            TaskId = assignee.ContactId,
            DisplayValue = assignee.Name,
        }).ToList();
    }

    /// <summary>
    /// Compares against the sync-settings contact id, which is 0 when sync settings are absent.
    /// </summary>
    private bool _currentUserIsAssignee(FilterValueViewModel<TaskAssigneeFilterValueDTO> assignee) => assignee.Value.ContactId == GetSyncSettingContactId();

    /// <summary>
    /// True only when no definition is selected and the named feature flag reports as available.
    /// </summary>
    private bool VisibleDueDateFilter() => _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId == -1 && _featureService.IsFeatureAvaiable(AppFeatures.task_details_Windows_opx398);

    /// <summary>
    /// Returns 0 when SyncSettings is None.
    /// </summary>
    private long GetSyncSettingContactId() => _userService.SyncSettings.Match(a => a.ContactId, () => 0);
}
