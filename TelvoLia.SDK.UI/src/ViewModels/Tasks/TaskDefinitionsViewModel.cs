using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Extensions;
using LanguageExt;
using static LanguageExt.Prelude;
using Serilog;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public class TaskDefinitionsViewModel : ViewModelBase, ITaskDefinitionsViewModel
    {
        private readonly SemaphoreSlim _loadSemaphore = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<long, ITaskDefinitionViewModel> _tdViewModelsCache = new ConcurrentDictionary<long, ITaskDefinitionViewModel>();
        
        private readonly ThreadSafeObservableCollection<ITaskDefinitionViewModel> _taskDefinitions = new ThreadSafeObservableCollection<ITaskDefinitionViewModel>();
        public ObservableCollection<ITaskDefinitionViewModel> TaskDefinitions => _taskDefinitions;

        private readonly ITaskDefinitionViewModel _allTasksTD;
        public ITaskDefinitionViewModel AllTasksTD => _allTasksTD;
        
        private readonly ITasksService _tasksService;
        private readonly FormFactory _formVMFactory;
        private readonly IFormsService _formsService;
        private readonly IUserService _userService;
        
        public TaskDefinitionsViewModel
            (IEventBus eventBus, IUserContext userContext, IUserService userService, ILogger logger
            , FormFactory formVMFactory, ITasksService tasksService, IFormsService formsService) 
            : base (eventBus, userContext, logger)
        {
            _userService = userService;
            _formVMFactory = formVMFactory;
            _formsService = formsService;
            _tasksService = tasksService;
            
            // The id -1 keys the "all tasks" entry in the cache, so it must not clash with a real
            // task definition id.
            _allTasksTD = GetTaskDefinitionViewModel(new TaskDefinition { Title = GetAllTasksTDLabel(), TaskDefinitionId = -1 }
                                               , new List<MyTaskStatus> { }, new List<TaskDefinitionCustomProperty>(), None);
        }
        
        public async Task StartLoadTaskDefinitions()
        {
            try
            {
                await _loadSemaphore.WaitAsync();
                // The semaphore is held until the async lambda finishes, so two loads cannot
                // interleave their Clear and AddRange on the UI thread.
                var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Application.Current.InvokeIfRequired(async () =>
                {
                    try
                    {
                        _taskDefinitions.Clear();
                        _taskDefinitions.AddRange(await LoadTaskDefinitions());
                        OnPropertyChanged(nameof(TaskDefinitions));
                        // The "all tasks" entry counts as managed when at least one loaded definition
                        // is managed; this runs after AddRange, so it sees the new list.
                        _allTasksTD.Model.Managed = TaskDefinitions.Any(a => a.Managed);
                    }
                    finally
                    {
                        loaded.TrySetResult(true);
                    }
                }, DispatcherPriority.Normal);
                await loaded.Task;
            }
            finally 
            { 
                _loadSemaphore.Release();
            }
        }
        
        private string GetAllTasksTDLabel() =>
            !String.IsNullOrEmpty(_userService.SyncSettings.Match(a => a.TasksTabName, () => string.Empty)) 
                ? $"{GetResource("Tasks.AllTasksPrefixLabel")} {_userService.SyncSettings.Match(a => a.TasksTabName, () => string.Empty).ToLower()}" 
                : GetResource("Tasks.AllTasksLabel");
        
        private async Task<IEnumerable<ITaskDefinitionViewModel>> LoadTaskDefinitions()
        {
            var result = new ThreadSafeObservableCollection<ITaskDefinitionViewModel>();
            try
            {
                // Statuses, custom properties and the form for each definition are fetched in
                // parallel, and the results keep the order sorted by title.
                result.AddRange(
                    await (await _tasksService.GetAllTaskDefinitions(CancellationToken))
                    .OrderBy(td => td.Title)
                    .Map(async td =>
                    {
                        try
                        {
                            return GetTaskDefinitionViewModel(td, await _tasksService.GetTaskDefinitionStatuses(td.TaskDefinitionId, CancellationToken),
                                                              await _tasksService.GetTaskDefinitionCustomProperties(td.TaskDefinitionId, CancellationToken),
                                                              await GetFormViewModel(td)); 
                        }
                        catch (Exception) { throw; }
                    })
                    .WhenAll(CancellationTokenSource?.Token ?? default));
            }             
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Error("An error occured during task definitions loading: " + ex.Message);
            }
            
            // The "all tasks" entry is always inserted first, even when loading failed or was
            // cancelled, so the list never ends up empty.
            result.Insert(0, _allTasksTD);
            return result;
        }

        private async Task<Option<IFormViewModel>> GetFormViewModel(TaskDefinition taskDefinition) =>
            (await _formsService.GetForm(taskDefinition.FormId)).Match(form => Some(_formVMFactory.Invoke(form)),
                                                                       () => Option<IFormViewModel>.None);
        
        public ITaskDefinitionViewModel GetTaskDefinitionViewModel (
            TaskDefinition model, IEnumerable<MyTaskStatus> statuses, IEnumerable<TaskDefinitionCustomProperty> customProperties,
            Option<IFormViewModel> formViewModel) =>
            _tdViewModelsCache.AddOrUpdate(model.TaskDefinitionId,
                tdId => new TaskDefinitionViewModel(EventBus, UserContext, Logger, model, statuses, customProperties, this, 
                                                    _tasksService, formViewModel.MatchUnsafe(formVM => formVM, () => default)),
                (tdId, tdViewModel) =>
                {
                    tdViewModel.Model = model;
                    tdViewModel.SetCustomProperties(customProperties);
                    tdViewModel.SetStatuses(statuses);
                    tdViewModel.SetFormViewModel(formViewModel.MatchUnsafe(formVM => formVM, () => default));
                    return tdViewModel;
                });
        
        public override void InvalidateAll()
        {
            base.InvalidateAll();
            TaskDefinitions.Iter(td => td.InvalidateAll());
        }

        /// <summary>
        /// The parent logger is used unchanged, with no extra context added.
        /// </summary>
        protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;

        public void UpdateTaskCounters() => TaskDefinitions.Iter(td => td.UpdateTasksCount());

        public bool IsDueDateRequired => TaskDefinitions.Any(td => td.Model.RequireDueDate);
        /// <summary>
        /// CreateTask is compared with true, so a null value counts as not allowed.
        /// </summary>
        public bool IsTaskCreationAvailable => TaskDefinitions.Any(tdVM => tdVM.Model.CreateTask == true);

        public IEnumerable<ITaskDefinitionViewModel> GetTDsAvailableForTaskCreation() => 
            TaskDefinitions.Filter(tdVM => tdVM.Model.CreateTask == true
                                           && tdVM.HasAttachedForm);

        public Option<ITaskDefinitionViewModel> GetTDByFormId(long formId) =>
            TaskDefinitions.ToArray()
                           .Find(td => td.HasAttachedForm
                                       && (td.FormViewModel is not null)
                                       && td.FormViewModel.Model.FormId == formId); 
        
        /// <summary>
        /// FormViewModel is checked for null as well as HasAttachedForm, so null is never yielded.
        /// </summary>
        public IEnumerable<IFormViewModel> GetBoundFormViewModels() =>
            TaskDefinitions.Filter(tdVM => tdVM.HasAttachedForm && tdVM.FormViewModel is not null)
                           .Map(tdVM => tdVM.FormViewModel);
    }
}
