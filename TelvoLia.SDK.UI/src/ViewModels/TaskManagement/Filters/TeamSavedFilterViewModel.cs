/*
 * View model for one saved team task filter: it takes the filter's title, deserializes its JSON
 * filter set with type names checked by FilterSetSerializationBinder, and starts counting matching
 * tasks in the background once built. The count fetches all task definitions, their management
 * rules and statuses, builds a search filter from them and the user's contact id, and publishes
 * the total through AffectedTasks. If any step throws, the filter is marked outdated and
 * IsOutdated is raised instead.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.Core.Services.TaskManagement;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

namespace TelvoLia.SDK.UI.ViewModels.TaskManagement.Filters;

public class TeamSavedFilterViewModel : ViewModelBase, ISavedFilterViewModel {
    private readonly ITasksViewModel _tasksViewModel;
    private bool _isSelected;
    private readonly FilterSet _filterSet;
    private long? _affectedTasks;
    private readonly IFeatureService _featureService;
    private readonly IApiGW _apiGW;
    private readonly IUserService _userService;

    public TeamSavedFilterViewModel(
        IEventBus eventBus, IUserContext userContext,
        IUserService userService, IApiGW apiGW, IFeatureService featureService,
        ILogger logger,
        ITasksViewModel tasksViewModel,
        IFilterSet tasksFilterSet
    ) : base(eventBus, userContext, logger) {
        _userService = userService;
        _apiGW = apiGW;
        _tasksViewModel = tasksViewModel;
        _featureService = featureService;
        TasksFilterSet = tasksFilterSet;
        Title = tasksFilterSet.Title;
        // Starts at null so the UI shows no count until the background search finishes; it stays
        // null if the search fails.
        AffectedTasks = null;
        // _filterSet backs IsOutdated, and the failure path of CalculateAffectedTasks sets its
        // flag; a parse error here throws out of the constructor.
        _filterSet = JsonConvert.DeserializeObject<FilterSet>(TasksFilterSet.FilterSet,
            new JsonSerializerSettings {
                TypeNameHandling = TypeNameHandling.Objects,
                SerializationBinder = new FilterSetSerializationBinder()
            })!;
        // Called last because the background work reads TasksFilterSet and _filterSet, which must
        // be assigned first.
        CalculateAffectedTasks();
    }

    public bool IsCurrentFilter { get; set; }
    public string Title { get; set; }

    public long? AffectedTasks {
        get => _affectedTasks;
        set {
            _affectedTasks = value;
            OnPropertyChanged(nameof(AffectedTasks));
        }
    }

    public IFilterSet TasksFilterSet { get; }

    new public bool IsSelected {
        get => _isSelected;
        set {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// Hides the base member and reflects the flag on _filterSet, which is set when the background
    /// count fails.
    /// </summary>
    new public bool IsOutdated => _filterSet.IsOutdated;

    /// <summary>
    /// The parent logger is reused as is.
    /// </summary>
    protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;

    private void CalculateAffectedTasks() {
        // The task is not awaited, so the constructor returns at once and the change events below
        // are raised from a thread-pool thread.
        Task.Run(async () => {
            try {
                // A separate copy is used to build the request, so _filterSet changes only on
                // failure.
                var filterSet = JsonConvert.DeserializeObject<FilterSet>(TasksFilterSet.FilterSet,
                    new JsonSerializerSettings {
                        TypeNameHandling = TypeNameHandling.Objects,
                        SerializationBinder = new FilterSetSerializationBinder()
                    });
                // An id of -1 becomes None; any other id becomes Some.
                var selectedTD = _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId == -1
                    ? Option<long>.None
                    : _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId;

                // Page size int.MaxValue with offset 0 fetches every definition in one call;
                // without a CancellationTokenSource the default token means no cancellation.
                var taskDefinitionsDto = await _apiGW.GetTaskDefinitionsAsync(
                    Logger,
                    int.MaxValue, 0, false,
                    CancellationTokenSource?.Token ?? default);

                var managementRules = await _apiGW.GetTaskDefinitionsManagementRulesAsync(Logger,
                    new TaskDefinitionIdsDTO(
                        taskDefinitionsDto.TaskDefinitions.Map(td => td.Id).ToArray(),
                        true
                    ),
                    CancellationTokenSource?.Token ?? default);
                // Flattens the statuses of every definition into one sequence.
                var statuses =
                    taskDefinitionsDto.TaskDefinitions.Bind<TaskDefinitionDTO, TaskStatusDTO>(tdDTO =>
                        tdDTO.Statuses);

                // Contact id falls back to 0 when no sync settings exist; the definition ids
                // depend on the selection, the filter and the feature flag.
                var filterDTO =
                    ManagedTasksSearchBuilder.GetFilterDTO(
                        _userService.SyncSettings.Match(a => a.ContactId, () => 0),
                        selectedTD.GetTdIdsToRequest(
                            taskDefinitionsDto.TaskDefinitions.Map(a =>
                                a.Id).ToArray(),
                            filterSet!,
                            _featureService.IsFeatureAvaiable(AppFeatures.TD_filtering_windows_opx485)),
                        managementRules,
                        statuses,
                        filterSet,
                        string.Empty);

                var tasksDto = await _apiGW.GetManagedTasksAsync(Logger,
                    new TasksSearchDTO(filterDTO,
                        [],
                        int.MaxValue, 0), CancellationTokenSource?.Token ?? default);

                // Only the total is kept; the returned tasks are discarded.
                AffectedTasks = tasksDto.Total;
            } catch {
                // Any exception, such as a failed call or parse, marks the filter outdated instead
                // of surfacing an error.
                _filterSet.IsOutdated = true;
                OnPropertyChanged(nameof(IsOutdated));
            }
        });
    }
}
