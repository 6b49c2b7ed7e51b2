/*
 * Lets the user name the current filter set for a task definition and save a copy of it. Typing a
 * title enables saving only for a non-blank title and clears any earlier "name exists" warning.
 * Save checks the trimmed name with checkForExistance. If the name is free, it cleans up a clone
 * of the set, serializes it to JSON and passes it to saveFilterSet. It then publishes
 * CloseSaveFilterDialog(true). Cancel publishes the same event with false.
 */
using LanguageExt;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.UI.Commands;
using ILogger = Serilog.ILogger;

namespace TelvoLia.SDK.UI.ViewModels.Tasks.Filters
{
	public class SaveFilterViewModel : ViewModelBase, ISaveFilterViewModel
	{
		private string _title;
		private bool _isFilterExist;
		private bool _isSaveButtonEnabled;

		public string Title
		{
			get => _title;
			set
			{
				_title = value;
				OnPropertyChanged(nameof(Title));
				// A title made only of whitespace leaves saving disabled.
				IsSaveButtonEnabled = _title.Trim().Length > 0;
				// Any edit hides the warning about an existing name until the next save attempt.
				IsFilterExist = false;
			}
		}

		public bool IsFilterExist
		{
			get => _isFilterExist;
			set
			{
				_isFilterExist = value;
				OnPropertyChanged(nameof(IsFilterExist));
			}
		}

		public bool IsSaveButtonEnabled
		{
			get => _isSaveButtonEnabled;
			set
			{
				_isSaveButtonEnabled = value;
				OnPropertyChanged(nameof(IsSaveButtonEnabled));
			}
		}

		public System.Windows.Input.ICommand SaveCommand { get; }
		public System.Windows.Input.ICommand CancelCommand { get; }

		public SaveFilterViewModel(
			IEventBus eventBus,
			IUserContext userContext,
			ILogger logger,
			long taskDefinitionId,
			FilterSet filterSet,
			Func<string, long, Task<bool>> checkForExistance,
			Func<long, string, string, Task> saveFilterSet)
			: base(eventBus, userContext, logger)
		{
			SaveCommand = new ActionCommand<ISaveFilterViewModel>(async () =>
			{
				IsFilterExist = false;
				string filterName = Title.Trim();
				IsFilterExist = await checkForExistance(filterName, taskDefinitionId);

				if (IsFilterExist == false && string.IsNullOrEmpty(Title) == false)
				{
					// Filters is reassigned on the clone, so filterSet's own array is not
					// replaced. Empty filters are dropped from the saved copy.
					FilterSet newFilterSet = (FilterSet)filterSet.Clone();
					newFilterSet.Filters = newFilterSet.Filters.Filter(a => a.IsEmpty == false).ToArray();
					newFilterSet.IsOutdated = false;

					foreach (var filter in newFilterSet.Filters.Filter(a => a.FilterType == TaskFilterType.General))
					{
						// For General filters the configuration is treated as a list of value view
						// models, and the filter is configured again with only the selected
						// values.
						var src = filter.GetConfiguration() as System.Collections.Generic.IEnumerable<FilterValueViewModelBase>;
						var selected = src.Filter(a => a.IsSelected);
						filter.Configure(selected);
					}

					await saveFilterSet(
						taskDefinitionId,
						filterName,
						JsonConvert.SerializeObject(
							newFilterSet,
							new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects }));
					// The dialog closes only after a save. If the name already exists,
					// IsFilterExist stays true and nothing is saved.
					EventBus.Publish(new CloseSaveFilterDialog(true));
				}
			}, this, UICommands.FiltersDialogSaveFilterSave);

			CancelCommand = new ActionCommand<ISaveFilterViewModel>(() => EventBus.Publish(new CloseSaveFilterDialog(false)), this, UICommands.FiltersDialogSaveFilterCancel);
		}

		protected override ILogger CreateLogger(ILogger parrentLogger) => parrentLogger;
	}
}
