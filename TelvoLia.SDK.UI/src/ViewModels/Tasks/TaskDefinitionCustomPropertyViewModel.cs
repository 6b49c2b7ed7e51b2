/*
 * Wraps one custom property of a task definition so it can be chosen as the sort key for the task
 * list. Its command sets the tasks view model's sort field to CustomProperty, with an indexed
 * binding path, saves both values into the settings record, and then asks the tasks view model to
 * re-sort its views.
 */
using System.Windows;
using System.Windows.Input;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.DataModels;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.DataModels;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Commands;
using static LanguageExt.Prelude;
using Serilog;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;

public class TaskDefinitionCustomPropertyViewModel : ViewModelBase, ITaskDefinitionCustomPropertyViewModel
{
    private readonly ITasksViewModel _tasksViewModel;
    private readonly string _fieldName;
    private bool _isChecked;

    public TaskDefinitionCustomPropertyViewModel(IEventBus eventBus,
        IUserContext userContext,
        ISettingsService settingsService, 
        TaskDefinitionCustomProperty customProperty,
        ITasksViewModel tasksViewModel,
        int index,
        ILogger logger) : base(eventBus, userContext, logger)
    {
        CustomProperty = customProperty;
        Index = index;
        _tasksViewModel = tasksViewModel;
        // Property path used as the sort key. For example, Index 3 gives
        // "CustomPropertiesViewModels[3].ParsedValue", so Index must match the property's position
        // in the task items' CustomPropertiesViewModels.
        _fieldName = $"CustomPropertiesViewModels[{Index}].ParsedValue";

        ChangeSortFieldCommand = new ActionCommand<ITaskDefinitionCustomPropertyViewModel>(async () =>
        {
            _tasksViewModel.TasksSortField = TasksSortFields.CustomProperty;
            _tasksViewModel.TasksSortFieldCustomProperty = _fieldName;
            var settings = await settingsService.GetSettingsAsync();
            // The settings record is copied with only the two sort fields replaced, so other
            // stored settings are kept.
            await settingsService.UpdateSettings(settings with
            {
                TasksSortField = _tasksViewModel.TasksSortField,
                TasksSortFieldCustomProperty = _tasksViewModel.TasksSortFieldCustomProperty
            });
            // Re-sorting happens only after the settings update has been awaited.
            _tasksViewModel.UpdateSortingOnViews();
        }, Some<ITaskDefinitionCustomPropertyViewModel>(this), UICommands.TaskDefinitionCustomPropertyChangeSortField);
    }

    /// <summary>
    /// Adds the property's Id and Title to the log context through lambdas, with null-conditional
    /// access in case CustomProperty is not yet set.
    /// </summary>
    protected override ILogger CreateLogger(ILogger parrentLogger) => parrentLogger
        .ForFuncContext(nameof(CustomProperty.Id), () => CustomProperty?.Id)
        .ForFuncContext(nameof(CustomProperty.Title), () => CustomProperty?.Title);

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    public TaskDefinitionCustomProperty CustomProperty { get; }
    public int Index { get; }

    public ICommand ChangeSortFieldCommand { get; }
}
