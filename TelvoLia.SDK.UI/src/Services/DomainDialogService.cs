/*
 * Shows modal dialogs for the domain's workflows. Each dialog is resolved from the Autofac scope;
 * where it needs one, its view model is resolved first and passed in as a typed parameter. A
 * confirmed ShowDialogEx returns the dialog's result, and a cancelled one returns None or false.
 * Camera-based dialogs go through GetCameraDialog first, which checks that a camera is available.
 * When there is none, it publishes a warning on the event bus.
 */
using Autofac;
using LanguageExt;
using TelvoLia.Common;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Gallery;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.UI.Extensions;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Services;

public partial class DomainDialogService(IEventBus eventBus, IComponentContext scope, IResourceHandler resourceHandler) : IDomainDialogService
{
    /// <summary>
    /// Yields None both when no camera is found and when the scan dialog is cancelled.
    /// </summary>
    public Option<string> ShowBarcodeScanDialog()
        => GetCameraDialog<IBarcodeCameraDialog>().Match(
           dialog => dialog.ShowDialogEx()
           ? dialog.Barcode
           : None,
           () => None);

    /// <summary>
    /// The camera dialog, or None after a warning when no camera is found; the unshown window is
    /// closed then, so it does not keep the application running.
    /// </summary>
    private Option<T> GetCameraDialog<T>() where T : ICommonCameraDialog
    {
        // The dialog must be resolved before availability can be checked, because CameraAvailable
        // is read from the dialog instance.
        var dialog = scope.Resolve<T>();
        if (dialog.CameraAvailable)
            return dialog;
        dialog.Close();
        // The warning's message and title come from resources. The caller only gets None and shows
        // nothing itself.
        eventBus.Publish(new WarningDialogRequested(
            resourceHandler.GetResource<string>(ResourceKeys.Voting.CameraNotFoundDialogMessage),
            resourceHandler.GetResource<string>(ResourceKeys.Voting.CameraNotFoundDialogTitle)));
        return None;
    }

    public Option<string> ShowCameraDialog()
        => GetCameraDialog<ICameraDialog>().Match(
            dialog => dialog.ShowDialogEx()
            ? dialog.Filename
            : None,
            () => None);

    /// <summary>
    /// The selected date is read only after the dialog is confirmed.
    /// </summary>
    public Option<DateTime> ShowChangeDueDateDialog()
    {
        var dialog = scope.Resolve<IChangeDueDateDialog>();
        return dialog.ShowDialogEx() ? dialog.SelectedDate : None;
    }

    public Option<MyTaskStatus> ShowChangeStatusDialog(
        long? currentStatusId,
        bool allResponsesSubmitted,
        ITaskDefinitionViewModel taskDefinitionViewModel)
    {
        // TypedParameter matches constructor arguments by type, which works here because the
        // status id, the flag and the task definition view model all have different types.
        var dialog = scope.Resolve<IChangeStatusDialog>(
            TypedParameter.From(
                scope.Resolve<IChangeTaskStatusViewModel>(
                    TypedParameter.From(currentStatusId),
                    TypedParameter.From(allResponsesSubmitted),
                    TypedParameter.From(taskDefinitionViewModel))));
        return dialog.ShowDialogEx() ? dialog.Status : None;
    }

    /// <summary>
    /// Only confirmation is reported. No selected value is returned.
    /// </summary>
    public bool ShowChangeLanguageDialog()
    {
        var dialog = scope.Resolve<IChangeLanguageDialog>();
        return dialog.ShowDialogEx();
    }

    /// <summary>
    /// Returned without being shown, so the caller decides when and how to display it.
    /// </summary>
    public ICopyResponseDialog GetCopyResponseDialog()
    {
        return scope.Resolve<ICopyResponseDialog>();
    }
    public Option<long> ShowReassignDialog(IReassignTaskViewModel viewModel)
    {
        var dialog = scope.Resolve<IReassignDialog>(TypedParameter.From(viewModel));
        return dialog.ShowDialogEx() ? dialog.AssigneeId : None;
    }

    public Option<IStartFormItemViewModel> ShowStartFormDialog(IEnumerable<IStartFormItemViewModel> items, IEnumerable<IStartFormItemViewModel> recentItems)
    {
        // Both lists share one type, so they are wrapped in a single parameter object; as two
        // typed parameters they could not be told apart.
        var dialog = scope.Resolve<IStartFormDialog>(
            TypedParameter.From(
                scope.Resolve<IStartFormViewModel>(TypedParameter.From(new StartFromViewModelParameters(items, recentItems)))));
        return dialog.ShowDialogEx() ? dialog.SelectedItem : None;
    }
    public bool ShowFiltersDialog(IFiltersViewModel viewModel, bool filtersAlreadyLoaded)
    {
        var dialog = scope.Resolve<IFiltersDialog>(TypedParameter.From(viewModel));
        // The event is published after the dialog is resolved and before it is shown.
        if (filtersAlreadyLoaded)
        {
            eventBus.Publish(new FiltersDataLoaded());
        }
        return dialog.ShowDialogEx();
    }
    public bool ShowSaveFiltersDialog(ISaveFilterViewModel viewModel)
    {
        var dialog = scope.Resolve<ISaveFilterDialog>(TypedParameter.From(viewModel));
        return dialog.ShowDialogEx();
    }

    public bool ShowEditFiltersDialog(IEditFilterViewModel viewModel)
    {
        var dialog = scope.Resolve<IEditFilterDialog>(TypedParameter.From(viewModel));
        return dialog.ShowDialogEx();
    }

    public bool ShowFilterAssigneeDialog(IFilterAssigneeViewModel viewModel)
    {
        var dialog = scope.Resolve<IFilterAssigneeDialog>(TypedParameter.From(viewModel));
        return dialog.ShowDialogEx();
    }

    public Option<IEnumerable<int>> ShowPageSelectionDialog(int pageCount)
    {
        // The page count reaches the view model, and the same view model instance is handed to the
        // dialog. The result is later read from it.
        var vm = scope.Resolve<IPageSelectionViewModel>(TypedParameter.From(pageCount));
        var dialog = scope.Resolve<IPageSelectionDialog>(TypedParameter.From(vm));
        // Set before showing, so the dialog opens with every page selected.
        vm.AllPagesSelected = true;
        return dialog.ShowDialogEx() ? vm.SelectedPages : None;
    }
}
