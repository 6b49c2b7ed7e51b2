/*
 * Presents one stored task filter set as a selectable list entry that counts how many loaded tasks
 * it matches. The constructor parses the stored JSON once to answer IsOutdated, then starts a
 * background count. That count parses the JSON again, drops empty filters, narrows tasks to the
 * selected definition unless its id is -1, and publishes the result through AffectedTasks with a
 * change notification.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.DTO.Entities.Tasks;

namespace TelvoLia.SDK.UI.ViewModels.Tasks.Filters
{
    public class SavedFilterViewModel : ViewModelBase, ISavedFilterViewModel
    {
        private readonly ITasksViewModel _tasksViewModel;
        private bool _isSelected;
        private FilterSet _filterSet;

        public SavedFilterViewModel(IEventBus eventBus, IUserContext userContext, ILogger logger, ITasksViewModel tasksViewModel, IFilterSet tasksFilterSet)
                    : base(eventBus, userContext, logger)
        {
            _tasksViewModel = tasksViewModel;
            TasksFilterSet = tasksFilterSet;
            Title = tasksFilterSet.Title;
            // A null count means the background calculation has not finished yet.
            AffectedTasks = null;
            // Embedded type names are resolved through FilterSetSerializationBinder. This copy
            // keeps its empty filters and only backs IsOutdated.
            _filterSet = JsonConvert.DeserializeObject<FilterSet>(TasksFilterSet.FilterSet, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, SerializationBinder = new FilterSetSerializationBinder() });
            CalculateAffectedTasks();
        }

        public bool IsCurrentFilter { get; set; }
        public string Title { get; set; }
        public long? AffectedTasks { get; set; }
        public IFilterSet TasksFilterSet { get; }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
        public bool IsOutdated => _filterSet.IsOutdated;


        protected override ILogger CreateLogger(ILogger parentLogger)
        {
            return parentLogger;
        }

        private void CalculateAffectedTasks()
        {
            // The task is fire-and-forget, so exceptions inside it are not observed here, and the
            // final notification is raised from a thread-pool thread.
            _ = Task.Run(() =>
            {
                var filterSet = JsonConvert.DeserializeObject<FilterSet>(TasksFilterSet.FilterSet, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, SerializationBinder = new FilterSetSerializationBinder() });

                // Only non-empty filters reach FilterTask. For example, three filters with one
                // empty leaves two.
                filterSet.Filters = filterSet.Filters.Filter(a => !a.IsEmpty).ToArray();

                // An id of -1 counts every loaded task; any other id counts only tasks of that
                // definition.
                var tasks = _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId == -1L ?
                    _tasksViewModel.Tasks : _tasksViewModel.Tasks.Filter(task => task.TaskDefinitionId == _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId);
                AffectedTasks = tasks.Count(task => _tasksViewModel.FilterTask(filterSet, task, false));
                OnPropertyChanged("AffectedTasks");
            });
        }
    }
}
