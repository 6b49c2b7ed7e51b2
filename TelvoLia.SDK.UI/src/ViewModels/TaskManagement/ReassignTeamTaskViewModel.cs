/*
 * Shows a paged list of people who can take over one team task. The list is loaded through the API
 * gateway for the task's definition and can be narrowed by contact-manager filters chosen in a
 * dialog. Each load takes a new version number, and pages are added on the UI thread only while
 * that version is still the latest, so a later load from the filter dialog or from clearing
 * filters supersedes an earlier one. A load that is not replaced selects the initial assignee
 * again and publishes a completion event. Typing in Filter narrows the loaded list on the client
 * without reloading.
 */
using LanguageExt;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Builders;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.ViewModels.Tasks;
using TelvoLia.SDK.UI.ViewModels.Tasks.Filters;
using ILogger = Serilog.ILogger;

namespace TelvoLia.SDK.UI.ViewModels.TaskManagement
{
	using TelvoLia.SDK.DTO;

	public class ReassignTeamTaskViewModel : ViewModelBase, IReassignTeamTaskViewModel
	{
		private IAssigneeViewModel _currentAssignee;
		/// <summary>
		/// The assignee the task has when the dialog opens. Its row is disabled, and selecting it
		/// keeps the Change button off.
		/// </summary>
		private readonly long _initialAssigneeId;
		private string _filter;
		private bool _isLoading;
		private readonly long _taskId;
		private bool _cmHasFilters;
		private bool _isFiltersApplied;
		/// <summary>
		/// Each LoadContentAsync increments this value and compares its own copy against it. For
		/// example, load A takes 1, then clearing filters starts load B with 2, and A's next page
		/// check sees 2 != 1 and stops.
		/// </summary>
		private int _loadVersion;
		private readonly IFilterAssigneeViewModel _filterAssigneeViewModel;
		private readonly IDomainDialogService _domainDialogService;
		private readonly IApiGW _apiGW;
		private readonly ThreadSafeObservableCollection<IAssigneeViewModel> _assignees = new ThreadSafeObservableCollection<IAssigneeViewModel>();

		public ReassignTeamTaskViewModel(IEventBus eventBus, IUserContext userContext, IApiGW apiGW, ILogger logger, IDomainDialogService domainDialogService, IFilterAssigneeViewModel filterAssigneeViewModel, ITaskDefinitionViewModel taskDefinitionViewModel, TaskAssigneeId initialAssigneeId, TaskId taskId)
			: base(eventBus, userContext, logger)
		{
			_apiGW = apiGW;
			_domainDialogService = domainDialogService;
			_taskId = taskId.Value;
			_initialAssigneeId = initialAssigneeId.Value;

			(TaskDefinitionId, ContactManagerModelId, ContactManagerViewId) = (taskDefinitionViewModel.TaskDefinitionId, taskDefinitionViewModel.Model.ContactManagerModelId, taskDefinitionViewModel.Model.GetContactManagerViewId());

			_filterAssigneeViewModel = filterAssigneeViewModel;

			// The first load runs with no filters and is started without being awaited, so the
			// constructor returns while assignees are still arriving.
			LoadContentAsync(Option<DataModelFilterValueDTO[]>.None);

			OpenAssigneeFilterDialogCommand = new ActionCommand<IReassignTaskViewModel>
			(
				() =>
				{
					// Filter state is saved before the dialog opens, and the selected filters are
					// read and reloaded only when the dialog returns true.
					_filterAssigneeViewModel.SaveFilterState();
					if (_domainDialogService.ShowFilterAssigneeDialog(_filterAssigneeViewModel))
					{
						DataModelFilterValueDTO[] filters = ManagedTaskReassignFilterBuilder.GetSelectedFilters(_filterAssigneeViewModel.Filters, _filterAssigneeViewModel.ContactManagerColumnTypes);
						// This is true only when at least one filter is selected. The setter also
						// raises a change for AppliedFiltersText.
						IsFiltersApplied = filters.Any();
						LoadContentAsync(filters);
					}
				},
				this,
				UICommands.OpenAssigneeFilterDialog
			);

			ClearAllFiltersCommand = new ActionCommand<IReassignTaskViewModel>
			(
				() =>
				{
					_filterAssigneeViewModel.ClearAllFiltersCommand.Execute(this);
					LoadContentAsync(Option<DataModelFilterValueDTO[]>.None);
				},
				this,
				UICommands.ClearAllFilters
			);
		}

		/// <summary>
		/// Joins the labels of filters with a non-null SelectedValue after the resource prefix, for
		/// example "&lt;prefix&gt; Region,Status".
		/// </summary>
		public string AppliedFiltersText => ResourceHandler.GetResource<string>("ReassignTaskDialog.AppliedFilters") + " " + _filterAssigneeViewModel.Filters.Filter(a => a.SelectedValue is not null).Map(a => a.Label).Join(",");

		public ObservableCollection<IAssigneeViewModel> Assignees => _assignees;

		public bool CMHasFilters
		{
			get { return _cmHasFilters; }
			private set
			{
				_cmHasFilters = value;
				OnPropertyChanged(nameof(CMHasFilters));
			}
		}

		public long ContactManagerModelId { get; }

		public long ContactManagerViewId { get; }

		/// <summary>
		/// The button is enabled only when an assignee is selected and that assignee differs from
		/// the one the task started with.
		/// </summary>
		public bool IsChangeButtonEnabled => CurrentAssignee != null && CurrentAssignee.AssigneeId != _initialAssigneeId;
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

		public bool IsFiltersButtonEnabled => CMHasFilters;

		public bool IsLoading
		{
			get { return _isLoading; }
			set
			{
				_isLoading = value;
				OnPropertyChanged(nameof(IsLoading));
			}
		}

		public long TaskDefinitionId { get; }

		public IAssigneeViewModel CurrentAssignee
		{
			get { return _currentAssignee; }
			set
			{
				// The checked mark moves from the old selection to the new one, so at most one
				// assignee shows as checked.
				if (_currentAssignee != null) { _currentAssignee.IsChecked = false; }
				_currentAssignee = value;
				if (_currentAssignee != null) { _currentAssignee.IsChecked = true; }
				InvalidateAll();
			}
		}

		public string Filter
		{
			get
			{ return _filter; }
			set
			{
				_filter = value;
				OnPropertyChanged(nameof(Filter));
				// Filtering happens on the default view of Assignees. Live filtering is switched
				// on once, and Filter is set to null before being reassigned so that every item is
				// tested again. The match ignores case through ToUpper, and a null filter becomes
				// an empty string, which matches everyone. For example, "an" matches "Dana".
				if (CollectionViewSource.GetDefaultView(Assignees) is ListCollectionView lcv)
				{
					if (lcv.IsLiveFiltering == false) { lcv.IsLiveFiltering = true; }
					lcv.Filter = null;
					lcv.Filter = (a => (a as IAssigneeViewModel).AssigneeTitle.ToUpper().Contains(_filter == null ? string.Empty : _filter.ToUpper()));
				}
			}
		}

		public ICommand OpenAssigneeFilterDialogCommand { get; }

		public ICommand ClearAllFiltersCommand { get; }

		public bool ShowConfirmationDialog() => true;

		protected override ILogger CreateLogger(ILogger parentLogger) => Logger = parentLogger;

		private async Task LoadContentAsync(Option<DataModelFilterValueDTO[]> filters)
		{
			int version = Interlocked.Increment(ref _loadVersion);
			IsLoading = true;
			UIInvoke(() => Assignees.Clear());
			int offset = 0;
			try
			{
				// The filter definitions are fetched only to set CMHasFilters, which drives
				// IsFiltersButtonEnabled. When there is no token source, a default
				// CancellationToken is used.
				var teamFiltersDTO = await _apiGW.GetTaskDefinitionContactFiltersAsync(Logger, TaskDefinitionId, CancellationTokenSource?.Token ?? new CancellationToken());
				CMHasFilters = (teamFiltersDTO.Items?.Length ?? 0) > 0;

				while (true)
				{
					// Requests a page of 100 at the current offset for this task, with the chosen
					// filter array, or null when there are no filters.
					ContactFilterCriteriaDTO assigneeFilterDTO = new ContactFilterCriteriaDTO(
						filters.MatchUnsafe(a => a, () => null),
						100,
						offset,
						string.Empty,
						new[] { _taskId });

					DataModelRowsDTO assigneesDTO = await _apiGW.GetTaskDefinitionContactsAsync(Logger, assigneeFilterDTO, TaskDefinitionId, CancellationTokenSource?.Token ?? new CancellationToken());
					// Paging ends on an empty page, or as soon as a newer load has started.
					if ((assigneesDTO.Items?.Length ?? 0) == 0 || version != Volatile.Read(ref _loadVersion)) { break; }

					// Each row takes its title from Fields[1] of the returned row, and the initial
					// assignee's row is disabled.
					IEnumerable<ReassignMyTaskViewModel.AssigneeViewModel> assigneeVMs = assigneesDTO.Items.Map(assigneeDTO =>
						new ReassignMyTaskViewModel.AssigneeViewModel(EventBus, UserContext, Logger, assigneeDTO.Id.Value, assigneeDTO.Fields[1].FormattedValue, this) { IsEnabled = assigneeDTO.Id.Value != _initialAssigneeId });

					// The version is checked again on the UI thread because a newer load may have
					// cleared the list after the earlier check.
					UIInvoke(() => { if (version == Volatile.Read(ref _loadVersion)) { _assignees.AddRange(assigneeVMs); } });

					// Offsets run 0, 100, 200 and so on until a page comes back empty.
					offset += 100;
				}
			}
			catch (OperationCanceledException) { }
			catch (Exception ex) { Logger.Error(ex, "Failed to load reassign assignees for task definition {TaskDefinitionId}", TaskDefinitionId); }
			finally
			{
				// A load replaced by a newer one leaves all of this to the newer load.
				if (version == Volatile.Read(ref _loadVersion))
				{
					// A negative count means it has not been set yet, so only the first completed
					// load records its count.
					if (_filterAssigneeViewModel.InitialAssigneeCount < 0) { _filterAssigneeViewModel.InitialAssigneeCount = Assignees.Count; }
					// Selection falls back to the initial assignee after every load that was not
					// replaced, even a cancelled one. It is null if that assignee was filtered out.
					CurrentAssignee = Assignees.FirstOrDefault(a => a.AssigneeId == _initialAssigneeId);
					EventBus.Publish(new ReassignContactsLoadCompleted(CurrentAssignee));
					IsLoading = false;
				}
			}
		}
	}
}
