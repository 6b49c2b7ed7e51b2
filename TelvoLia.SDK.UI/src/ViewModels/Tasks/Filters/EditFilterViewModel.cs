/*
 * Backs the dialog that edits a saved task filter, exposing clear-all, save, save-as and cancel as
 * ActionCommands bound to UICommands ids. Save copies the current filters from the filter item
 * view model into its filter set and serializes that set to JSON with type names. It stores the
 * JSON on the saved filter's TasksFilterSet, awaits the injected saveFilter delegate, then
 * publishes CloseEditDialog(true). Save As works on a clone handed to a SaveFilterViewModel in a
 * separate dialog, so the saved filter is left as it is. Cancel publishes CloseEditDialog(false);
 * closing the dialog is left to whoever handles that event.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.UI.Commands;

namespace TelvoLia.SDK.UI.ViewModels.Tasks.Filters;

public class EditFilterViewModel : ViewModelBase, IEditFilterViewModel
{
    private readonly ITasksViewModel _tasksViewModel;
    private readonly ISavedFilterViewModel _savedFilterViewModel;
    private readonly IDomainDialogService _domainDialogService;

    public EditFilterViewModel(
        IEventBus eventBus,
        IUserContext userContext,
       ILogger logger,
       ITasksViewModel tasksViewModel,
       IDomainDialogService domainDialogService,
       IFilterItemViewModel filterItemViewModel,
       ISavedFilterViewModel savedFilterViewModel,
       Func<IFilterSet, Task> saveFilter,
       Func<string, long, Task<bool>> checkForExistance,
       Func<long, string, string, Task> saveFilterSetAs) 
        : base(eventBus, userContext, logger)
    {
        _tasksViewModel = tasksViewModel;
        _domainDialogService = domainDialogService;
        FilterItemViewModel = filterItemViewModel;
        _savedFilterViewModel = savedFilterViewModel;
        // The title is copied once here; later changes to the saved filter's title are not
        // reflected.
        Title = _savedFilterViewModel.Title;

        ClearAllFilterCommand = new ActionCommand<IEditFilterViewModel>(() => FilterItemViewModel.ClearAll(),
            this,
            UICommands.EditFilterDialogClearAll);
                                                                          

        SaveFilterCommand = new ActionCommand<IEditFilterViewModel>(
            async () =>
            {
                // This log is written before Filters is refreshed below, so it shows the filter
                // set as it was before the save.
                Logger.Debug("Save Filter Command for {FilterType} {Filter})",
                    FilterItemViewModel.FilterSet.GetType().Name,
                    JsonConvert.SerializeObject(FilterItemViewModel.FilterSet));

                FilterItemViewModel.FilterSet.Filters = FilterItemViewModel.GetFilters(true);
                // TypeNameHandling.Objects writes each object's type name into the JSON, which
                // lets the concrete filter types be restored when it is read back.
                _savedFilterViewModel.TasksFilterSet.FilterSet = JsonConvert.SerializeObject(FilterItemViewModel.FilterSet,
                    new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.Objects
                    });
                // The close event is published only after the save has been awaited; if saveFilter
                // throws, the dialog is not told to close.
                await saveFilter(_savedFilterViewModel.TasksFilterSet);
                EventBus.Publish(new CloseEditDialog(true));
            },
            this,
            UICommands.EditFilterDialogSave);

        SaveAsFilterCommand = new ActionCommand<IEditFilterViewModel>(
            () =>
            {
                // A clone is used so that filling in Filters for Save As does not change the
                // filter set being edited; the cast throws if Clone returns something other than a
                // FilterSet.
                var filterSet = (FilterSet)FilterItemViewModel.FilterSet.Clone();
                filterSet.Filters = FilterItemViewModel.GetFilters(true);
                var saveFilterViewModel = new SaveFilterViewModel(
                                            EventBus,
                                            UserContext,
                                            Logger,
                                            _tasksViewModel.SelectedTaskDefinition.TaskDefinitionId,
                                            filterSet,
                                            checkForExistance,
                                            saveFilterSetAs);   

                // The edit dialog is not closed here; the save-as dialog is shown on top of it.
                _domainDialogService.ShowSaveFiltersDialog(saveFilterViewModel);
            },
            this,
            UICommands.EditFilterDialogSaveAs);

        CancelCommand = new ActionCommand<IEditFilterViewModel>(
            () =>
            {
                EventBus.Publish(new CloseEditDialog(false));
            },
            this,
            UICommands.EditFilterDialogCancel);
    }

    /// <summary>
    /// The parent logger is reused as-is rather than wrapped.
    /// </summary>
    protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;

    public Window Presenter { get; set; }

    public ICommand SaveFilterCommand { get; }
    public ICommand SaveAsFilterCommand { get; }
    public ICommand ClearAllFilterCommand { get; }
    public ICommand CancelCommand { get; }
    public string Title { get; set; }

    public IFilterItemViewModel FilterItemViewModel { get; }
}
