/*
 * Backs a dialog for reassigning a task to another assignee from a contact-manager data model. The
 * constructor reads the task definition's ids and starts an asynchronous load. The load queries
 * the model with any selected filter values and rebuilds the assignee list. It then re-applies the
 * text filter and publishes a load-completed event carrying the current assignee. Picking an
 * assignee goes through each item's command into CurrentAssignee, which moves the check mark and
 * the tracked id. ShowConfirmationDialog then asks for confirmation and hands the chosen id to the
 * caller's callback.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ToastNotifications.Messages;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DataModels.Exceptions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.DataModels;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Views.Dialogs;
using static LanguageExt.Prelude;
using Serilog;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public class ReassignMyTaskViewModel : ViewModelBase, IReassignMyTaskViewModel
    {
        /// <summary>
        /// The selected item; _currentAssigneeId mirrors its id and survives reloads, so the
        /// selection can be found again among freshly built items.
        /// </summary>
        private IAssigneeViewModel _currentAssignee;
        private string _filter;
        private long _currentAssigneeId;
        /// <summary>
        /// Assignee the task had when the dialog opened; the change button stays disabled while the
        /// selection equals it.
        /// </summary>
        private readonly long _initialAssigneeId;
        private readonly ThreadSafeObservableCollection<IAssigneeViewModel> _assignees;
        private bool _cmHasFilters;
        private bool _isFiltersApplied;
        private readonly IFilterAssigneeViewModel _filterAssigneeViewModel;
        /// <summary>
        /// Caller-supplied handler that receives the pressed button and the selected assignee id
        /// from the confirmation dialog.
        /// </summary>
        private readonly Func<CustomDialogButtonKind, long, Task> _confirmationAction;
        private readonly string _summary;
        private readonly ITasksService _tasksService;
        private readonly IDomainDialogService _domainDialogService;
        private readonly IDataModelsService _dataModelsService;
        protected override ILogger CreateLogger(ILogger parrentLogger) => parrentLogger;

        public ReassignMyTaskViewModel(IEventBus eventBus,
            IUserContext userContext,
            long initialAssigneeId,
            ITaskDefinitionViewModel taskDefinitionViewModel,
            ITasksService tasksService,
            IDomainDialogService domainDialogService,
            IDataModelsService dataModelsService,
            IFilterAssigneeViewModel filterAssigneeViewModel,
            string summary,
            ILogger logger,
            Func<CustomDialogButtonKind, long, Task> confirmationAction) : base(eventBus, userContext, logger)
        {
            _assignees = new ThreadSafeObservableCollection<IAssigneeViewModel>();
            _tasksService = tasksService;
            _domainDialogService = domainDialogService;
            _dataModelsService = dataModelsService;
            _summary = summary;
            _initialAssigneeId = initialAssigneeId;
            _currentAssigneeId = initialAssigneeId;

            (TaskDefinitionId,
                ContactManagerModelId,
                ContactManagerViewId) = (
                taskDefinitionViewModel.TaskDefinitionId,
                taskDefinitionViewModel.Model.ContactManagerModelId,
                taskDefinitionViewModel.Model.GetContactManagerViewId()
            );

            _filterAssigneeViewModel = filterAssigneeViewModel;

            StartLoadContent();

            OpenAssigneeFilterDialogCommand = new ActionCommand<IReassignTaskViewModel>(() =>
            {
                // The filter state is saved before the dialog opens, and the list is reloaded only
                // when the dialog reports true.
                _filterAssigneeViewModel.SaveFilterState();
                if (_domainDialogService.ShowFilterAssigneeDialog(_filterAssigneeViewModel))
                    StartLoadContent();
            }, Some<IReassignTaskViewModel>(this), UICommands.OpenAssigneeFilterDialog);

            ClearAllFiltersCommand = new ActionCommand<IReassignTaskViewModel>(() =>
            {
                // Clearing runs the filter view model's own command first, so the reload that
                // follows builds an empty filter.
                _filterAssigneeViewModel.ClearAllFiltersCommand.Execute(this);
                StartLoadContent();
            }, Some<IReassignTaskViewModel>(this), UICommands.ClearAllFilters);
            _confirmationAction = confirmationAction;
        }

        /// <summary>
        /// The confirmation dialog is shown modally with the task summary as its text. The result
        /// is read only after it closes, and it is true only if the positive button was pressed.
        /// </summary>
        public bool ShowConfirmationDialog()
        {
            var dialogResult = false;

            GetReassignConfirmationDialog(_summary, async buttonKind =>
            {
                // Set before the await, so the flag is already in place when the dialog returns,
                // even if the callback is still running.
                dialogResult = buttonKind == CustomDialogButtonKind.POSITIVE;
                await _confirmationAction.Invoke(buttonKind, CurrentAssignee.AssigneeId);
            }).ShowDialogEx();

            return dialogResult;
        }

        public ReassignConfirmationDialog GetReassignConfirmationDialog(string label,
            Func<CustomDialogButtonKind, Task> onButtonPressed)
        {
            var request = GetReassignConfirmationDialogRequest(label);
            return new ReassignConfirmationDialog(EventBus, request, onButtonPressed);
        }

        /// <summary>
        /// Builds a dialog request with a resource title, the given label as body, a positive
        /// Reassign button and a neutral Cancel button.
        /// </summary>
        private static CustomDialogRequest GetReassignConfirmationDialogRequest(string label)
        {
            return new CustomDialogRequest(ResourceHandler.GetResource<string>("ReassignTaskDialog.DialogTitle"), label,
                new CustomDialogButton(CustomDialogButtonKind.POSITIVE,
                    ResourceHandler.GetResource<string>("ReassignTaskDialog.ReassignButtonLabel"), true),
                new CustomDialogButton(CustomDialogButtonKind.NEUTRAL,
                    ResourceHandler.GetResource<string>("ReassignTaskDialog.CancelButtonLabel"), false));
        }

        /// <summary>
        /// Runs unawaited from the constructor and both filter commands. It clears the list, waits
        /// for the new items and then does the UI-bound work through UIInvoke.
        /// </summary>
        private async Task StartLoadContent()
        {
            _assignees.Clear();
            _assignees.AddRange(await LoadContentAsync());

            UIInvoke(() =>
            {
                OnPropertyChanged(nameof(Assignees));
                // Setting Filter to empty and back to its old value rebuilds the view's predicate,
                // so the typed search text applies to the new items.
                var current = Filter;
                Filter = string.Empty;
                Filter = current;
                EventBus.Publish(new ReassignContactsLoadCompleted(CurrentAssignee));
            });
        }

        public ObservableCollection<IAssigneeViewModel> Assignees => _assignees;
        public long TaskDefinitionId { get; }
        public long ContactManagerModelId { get; }
        public long ContactManagerViewId { get; }
        public ICommand OpenAssigneeFilterDialogCommand { get; }

        /// <summary>
        /// Each assignment installs a new case-insensitive substring predicate on the default view
        /// of Assignees. For example, "ann" becomes "ANN" and matches "Joanna" as "JOANNA". A null
        /// filter becomes an empty string, which matches every item.
        /// </summary>
        public string Filter
        {
            get => _filter;
            set
            {
                _filter = value;
                OnPropertyChanged(nameof(Filter));
                if (CollectionViewSource.GetDefaultView(Assignees) is ListCollectionView view)
                {
                    if (view.IsLiveFiltering == false)
                        view.IsLiveFiltering = true;

                    // Clearing the predicate before assigning a new one makes the view treat the
                    // new predicate as a change and refresh.
                    view.Filter = null;
                    // The cast assumes every item is the nested AssigneeViewModel.
                    view.Filter = a => (a as AssigneeViewModel).AssigneeTitle.ToUpper()
                        .Contains(_filter == null ? string.Empty : _filter.ToUpper());
                }
            }
        }

        public IAssigneeViewModel CurrentAssignee
        {
            get => _currentAssignee;
            // The previous item is unchecked before the new one is checked, so at most one item
            // shows as checked through this setter.
            set
            {
                if (_currentAssignee != null)
                {
                    _currentAssignee.IsChecked = false;
                }

                _currentAssignee = value;

                if (_currentAssignee != null)
                {
                    _currentAssignee.IsChecked = true;
                }

                // -1 marks no selection.
                _currentAssigneeId = _currentAssignee != null ? _currentAssignee.AssigneeId : -1;
                InvalidateAll();
            }
        }

        /// <summary>
        /// True only when something is selected and it differs from the assignee the dialog opened
        /// with.
        /// </summary>
        public bool IsChangeButtonEnabled => CurrentAssignee is not null && CurrentAssignee.AssigneeId != _initialAssigneeId;
        public bool IsFiltersButtonEnabled => CMHasFilters;

        public bool CMHasFilters
        {
            get => _cmHasFilters;
            private set
            {
                _cmHasFilters = value;
                OnPropertyChanged(nameof(CMHasFilters));
            }
        }

        /// <summary>
        /// Fetches the task definition's filter columns to decide whether the filter button is
        /// useful. It then selects every row of the contact-manager view, using index 0 to
        /// int.MaxValue, formatted with the model's name formula.
        /// </summary>
        private async Task<ObservableCollection<IAssigneeViewModel>> LoadContentAsync()
        {
            var filterColumns = await _tasksService.GetTaskDefinitionFilterColumns(TaskDefinitionId, CancellationToken);
            CMHasFilters = filterColumns.Any();

            var queryProcessor = _dataModelsService.GetDataModelQueryProcessor();

            var result = new ObservableCollection<IAssigneeViewModel>();

            (await _dataModelsService.GetDataModel(ContactManagerModelId, ContactManagerViewId, CancellationToken))
                .IfSome(async cm =>
                {
                    var response = await queryProcessor.ProcessFinalSelectQuery(
                        new DataModelQuery()
                        {
                            ListId = ContactManagerModelId,
                            ViewId = ContactManagerViewId,
                            ValuesFormat = cm.NameFormula,
                            IndexStart = 0,
                            IndexEnd = int.MaxValue,
                            Filters = BuildQueryFilters()
                        }, $"{TaskDefinitionId}");

                    // On success, each returned item becomes an AssigneeViewModel, with its Id
                    // parsed as a long and its Value as the title. An item starts checked when its
                    // id equals the remembered selection. Errors are only logged, and an empty
                    // result adds nothing.
                    response.Match(value =>
                    {
                        var items = value as FinalSelectQueryResponse;
                        items.Items.Map(a => new AssigneeViewModel(EventBus, UserContext, Logger, long.Parse(a.Id), a.Value, this)
                        {
                            IsEnabled = true,
                            IsChecked = _currentAssigneeId == long.Parse(a.Id)
                        }).Iter(result.Add);
                    }, error =>
                    {
                        Logger.Error(error.Message);
                    }, () => { });
                });

            // A negative count means nothing has been recorded yet, so only the first load stores
            // the unfiltered total.
            if (_filterAssigneeViewModel.InitialAssigneeCount < 0)
            {
                _filterAssigneeViewModel.InitialAssigneeCount = result.Count;
            }

            // The selection is restored by id against the new objects. If the id is not in the new
            // list, CurrentAssignee keeps its previous object.
            var currentAssignee = result.FirstOrDefault(a => a.AssigneeId == _currentAssigneeId);
            if (currentAssignee != null)
            {
                CurrentAssignee = currentAssignee;
            }
            
            return result;
        }

        /// <summary>
        /// Combines every filter with a selected value into an AND of case-sensitive equality
        /// nodes. For example, column 5 = "A" and column 7 = "B" gives And(5 == "A", 7 == "B").
        /// With no selection it returns an OR node with no children and clears IsFiltersApplied.
        /// </summary>
        private QueryFilter BuildQueryFilters()
        {
            if (_filterAssigneeViewModel.Filters != null)
            {
                var selectedFilters = _filterAssigneeViewModel.Filters.Filter(a => a.SelectedValue != null);

                if (selectedFilters.Any())
                {
                    IsFiltersApplied = true;
                    return new QueryFilter
                    {
                        Logic = FilterLogic.And,
                        Nodes = selectedFilters.Map(a =>
                            new QueryFilter
                            {
                                ColumnId = $"{a.ColumnId}",
                                Operator = Operators.Equals,
                                Value = new List<string> { a.SelectedValue.Value },
                                IsCaseSensitive = true
                            }).ToArray()
                    };
                }
            }

            IsFiltersApplied = false;

            return new QueryFilter
            {
                Logic = FilterLogic.Or,
                Nodes = []
            };
        }

        /// <summary>
        /// Setting this also raises a change for AppliedFiltersText, because that text is derived
        /// from the same filter selection.
        /// </summary>
        public bool IsFiltersApplied
        {
            get => _isFiltersApplied;
            set
            {
                _isFiltersApplied = value;
                OnPropertyChanged(nameof(IsFiltersApplied));
                OnPropertyChanged(nameof(AppliedFiltersText));
            }
        }

        /// <summary>
        /// Resource prefix followed by the labels of the filters that have a selected value, joined
        /// with commas, for example "… Region,Status".
        /// </summary>
        public string AppliedFiltersText =>
            ResourceHandler.GetResource<string>("ReassignTaskDialog.AppliedFilters") +
                " " + _filterAssigneeViewModel.Filters.Filter(a => a.SelectedValue is not null)
                                                  .Map(a => a.Label)
                                                  .Join(",");

        public ICommand ClearAllFiltersCommand { get; }

        public bool IsLoading => false;

        /// <summary>
        /// One selectable row in the assignee list. Its command writes the command parameter into
        /// the parent's CurrentAssignee, which is how a click changes the selection.
        /// </summary>
        public class AssigneeViewModel : ViewModelBase, IAssigneeViewModel
        {
            private bool _isChecked;

            public AssigneeViewModel(IEventBus eventBus, IUserContext userContext, ILogger logger, long assigneeId, string assigneeTitle, IReassignTaskViewModel parentViewModel) : base(eventBus, userContext, logger)
            {
                AssigneeId = assigneeId;
                AssigneeTitle = assigneeTitle;
                CurrentAssigneeChangedCommand = new RelayCommand<IAssigneeViewModel>(a => parentViewModel.CurrentAssignee = a,
                    new LanguageExt.Some<IAssigneeViewModel>(this), UICommands.CurrentAssigneeChanged);
            }

            protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;
            public ICommand CurrentAssigneeChangedCommand { get; }
            public long AssigneeId { get; }
            public string AssigneeTitle { get; }

            public bool IsEnabled { get; set; }

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }
    }
}
