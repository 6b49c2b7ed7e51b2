/*
 * Wraps a TaskDefinition model for the task list, holding its statuses, custom properties, task
 * count and form view model. It also works out whether the definition is inactive and which sync
 * indicator to show. The id -1 marks an all-tasks entry whose count and indicators are built from
 * the other definitions returned by the _getTaskDefinitions delegate. UpdateTDState recomputes
 * IsInactive from Loading, ContactManagerLoaded and FormLoaded, publishing
 * TasksInvalidationRequested when the result is active and TDStateChanged every time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanguageExt;
using Serilog;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.ViewModels;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;

public class
    TaskDefinitionViewModel : GenericViewModel<TelvoLia.SDK.DTO.Entities.Tasks.TaskDefinition>,
    ITaskDefinitionViewModel
{
    private IDictionary<long, MyTaskStatus> _statuses;
    private long _tasksCount;

    private readonly Func<IEnumerable<ITaskDefinitionViewModel>> _getTaskDefinitions;
    private readonly ITaskDefinitionsViewModel _taskDefinitionsViewModel;

    private readonly ITasksService _tasksService;
    private readonly ISyncService _syncService;
    private readonly IUserService _userService;

    public TaskDefinitionViewModel(
        IEventBus eventBus,
        IUserContext userContext,
        IUserService userService,
        ISyncService syncService,
        ILogger logger,
        TelvoLia.SDK.DTO.Entities.Tasks.TaskDefinition model,
        IEnumerable<MyTaskStatus> statuses,
        IEnumerable<TaskDefinitionCustomProperty> customProperties,
        ITasksService tasksService,
        Func<IEnumerable<ITaskDefinitionViewModel>> getTaskDefinitions,
        IFormViewModel formViewModel
    ) : base(eventBus, userContext, logger, model)
    {
        _userService = userService;
        _getTaskDefinitions = getTaskDefinitions;
        _tasksService = tasksService;
        _syncService = syncService;
        FormViewModel = formViewModel;

        SetStatuses(statuses);
        SetCustomProperties(customProperties);
        UpdateTasksCount();
    }

    public TaskDefinitionViewModel(
        IEventBus eventBus,
        IUserContext userContext,
        ILogger logger,
        TelvoLia.SDK.DTO.Entities.Tasks.TaskDefinition model,
        IEnumerable<MyTaskStatus> statuses,
        IEnumerable<TaskDefinitionCustomProperty> customProperties,
        ITaskDefinitionsViewModel taskDefinitionsViewModel,
        ITasksService tasksService,
        IFormViewModel formViewModel
        ) : base(eventBus, userContext, logger, model)
    {
        // Unlike the first constructor, this one stores the definitions view model and sets no
        // user service, sync service or definitions delegate.
        _taskDefinitionsViewModel = taskDefinitionsViewModel;
        _tasksService = tasksService;
        FormViewModel = formViewModel;


        SetStatuses(statuses);
        SetCustomProperties(customProperties);
        UpdateTasksCount();
    }
       

    public void SetStatuses(IEnumerable<MyTaskStatus> statuses)
    {
        // OrderedStatuses is sorted by Id while the dictionary is keyed and sorted by StatusId;
        // ToDictionary throws if two statuses share a StatusId.
        OrderedStatuses = statuses.OrderBy(a => a.Id).ToArray();
        _statuses = new SortedDictionary<long, MyTaskStatus>(
            statuses.ToDictionary(a => a.StatusId)
        );
    }

    public bool IsAllTasksTD => TaskDefinitionId == -1;

    public override string AutomationId => $"taskDefinitionId_{Model.TaskDefinitionId}";

    protected override ILogger CreateLogger(ILogger parrentLogger)
    {
        return parrentLogger;
    }
    private bool _loading;
    /// <summary>
    /// Setting Loading does not recompute IsInactive; that only happens when UpdateTDState runs.
    /// </summary>
    public bool Loading
    {
        get { return _loading; }
        set {
            _loading = value;
            OnPropertyChanged("Loading");
        }
    }

    private bool _isInactive;
    public bool IsInactive
    {
        get { return _isInactive; }
        set 
        {
            _isInactive = value;
            Logger.Debug($"DEBUG !!!! TD state changed: {Title} => IsInactive: {IsInactive}; HasForm: {HasAttachedForm}; FormVM: {FormViewModel?.IsInactive ?? false}");
            OnPropertyChanged("IsInactive");
        }
    }

    private bool _contactManagerLoaded;

    public bool ContactManagerLoaded
    {
        get { return _contactManagerLoaded; }
        set 
        { 
            _contactManagerLoaded = value;
            UpdateTDState();
            OnPropertyChanged("ContactManagerLoaded");
        }
    }
    
    public void UpdateTDState()
    {
        // For example, Loading false, ContactManagerLoaded true and no attached form (FormId 0, so
        // FormLoaded is true) gives IsInactive false, and TasksInvalidationRequested is published
        // below.
        this.UIInvoke(() =>IsInactive = Loading || !ContactManagerLoaded || !FormLoaded);
        Logger.Debug($"DEBUG !!! TD {Title} state updated => IsInactive: {IsInactive}; Loading: {Loading}; CM: {ContactManagerLoaded}; Form: {FormLoaded};");
        
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
        
        if (!IsInactive)
        {
            EventBus.Publish(new TasksInvalidationRequested());
        }
        EventBus.Publish(new TDStateChanged());
    }


    public IFormViewModel FormViewModel { get; private set; }

    public void SetFormViewModel(IFormViewModel formViewModel)
    {         
        // FormLoaded depends on the form view model, so the state is recomputed whenever it is
        // replaced.
        FormViewModel = formViewModel;
        UpdateTDState();
        OnPropertyChanged(string.Empty);
    }

    public bool HasAttachedForm => Model.FormId > 0;

    /// <summary>
    /// With no form attached this is true; with a form attached but no view model yet, the null
    /// falls back to inactive and the result is false.
    /// </summary>
    public bool FormLoaded => !HasAttachedForm || !(FormViewModel?.IsInactive ?? true);


    public long TaskDefinitionId => Model.TaskDefinitionId;

    public bool Managed => Model.Managed;

    public IDictionary<long, MyTaskStatus> Statuses => _statuses;
    public IEnumerable<MyTaskStatus> OrderedStatuses { get; private set; }
    public IDictionary<long, TaskDefinitionCustomProperty> CustomProperties { get; private set; }
    public string Title => Model.Title.Trim();

    public void SetCustomProperties(IEnumerable<TaskDefinitionCustomProperty> customProperties)
    {
        CustomProperties = new SortedDictionary<long, TaskDefinitionCustomProperty>
        (
            customProperties.ToDictionary(a => a.PropertyId, a => a)
        );
    }

    public bool IsClosedTaskStatus(long statusId)
    {
        MyTaskStatus status;
        // A status id that is not in the dictionary counts as not closed.
        return Statuses.TryGetValue(statusId, out status) && status.Closed;
    }

    public long TasksCount
    {
        get => _tasksCount;
        set 
        { 
            _tasksCount = value;
            OnPropertyChanged("TasksCount");
            // IsEmpty and TasksCountFormatted are derived from the count, so they are notified
            // together with it.
            OnPropertyChanged("IsEmpty");
            OnPropertyChanged("TasksCountFormatted");
        }
    }
    
    public string TasksCountFormatted =>
        _tasksCount.ToString();
    
    /// <summary>
    /// The all-tasks entry is never reported as empty, whatever its count.
    /// </summary>
    public bool IsEmpty => Model.TaskDefinitionId != -1 && _tasksCount == 0L;
    
    public bool IsNotAvailableVisible
    {
        get
        {
            // No "not available" indicator is shown while a sync is running.
            if (_syncService.IsSyncInProgress)
            { 
                return false;
            }
            if (IsAllTasksTD)
            {
                // For the all-tasks entry, a "not synced properly" indicator on any other
                // definition takes precedence; otherwise this shows if any other definition shows
                // "not available".
                var taskDefinitions = _getTaskDefinitions().Filter(td => !td.IsAllTasksTD).ToList();
                
                if (taskDefinitions.Any(td => td.IsNotSyncedProperlyVisible))
                {
                    return false;
                }
                
                return taskDefinitions.Any(td => td.IsNotAvailableVisible);
            }
            // A definition with an attached form but no form view model yet counts as not
            // available.
            if (Model.FormId > 0 && FormViewModel == null)
            {
                return true;
            }

            return FormViewModel != null && FormViewModel.Model.Status == FormStatus.Incomplete;
        }
    }
    
    public bool IsNotSyncedProperlyVisible
    {
        get
        {
            if (IsAllTasksTD)
            {
                // Only definitions that have a form and at least one task are considered, and none
                // of them count while a sync is in progress.
                return _getTaskDefinitions()
                    .Filter(td => !td.IsAllTasksTD)
                    .Filter(td => td.Model.FormId > 0 && !td.IsEmpty)
                    .Any(a => !_syncService.IsSyncInProgress && a.FormViewModel != null && a.FormViewModel.NewVersionAvailable);
            }
            return !_syncService.IsSyncInProgress && FormViewModel != null && FormViewModel.NewVersionAvailable;
        }
    }
    
    public bool IsUptodateVisible
    {
        get
        {
            if (IsAllTasksTD)
            {
                // When there are no other definitions, All returns true, so the all-tasks entry
                // then shows as up to date.
                return _getTaskDefinitions()
                    .Filter(td => !td.IsAllTasksTD)
                    .All(a => !a.IsNotAvailableVisible && !a.IsNotSyncedProperlyVisible);
            }
            return !IsNotAvailableVisible && !IsNotSyncedProperlyVisible; 
        }
    }

    public void UpdateTasksCount()
    {
        // The count is filled in asynchronously, after the awaited service call completes rather
        // than when this method returns.
        this.UIInvokeAsync(async () =>
        {
            if (IsAllTasksTD)
            {
                var allTasks = await _tasksService.GetAllTasks(CancellationToken);
                // Tasks are counted by distinct TaskId, so a task returned more than once is
                // counted only once.
                TasksCount = allTasks.DistinctBy(a => a.TaskId).Count();
            }
            else
            {
                // The contact id comes from the sync settings, falling back to -1 when there are
                // none.
                TasksCount = await _tasksService.GetTasksCount(
                                _userService.SyncSettings.Match(a => a.ContactId, () => -1), 
                                TaskDefinitionId, 
                                Statuses,
                                CancellationToken);
            }
        });
    }
}
