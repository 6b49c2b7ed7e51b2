/*
 * Shows dialogs for task and form actions and returns the user's choice. Option results hold a
 * chosen value or None, while bool results report the dialog outcome.
 */
namespace TelvoLia.SDK.Interfaces.Services;

using LanguageExt;
using System;
using System.Collections.Generic;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

public interface IDomainDialogService
{
    Option<DateTime> ShowChangeDueDateDialog();

    /// <summary>
    /// Takes the current status id, which may be null, and whether all responses are submitted,
    /// alongside the task definition view model.
    /// </summary>
    Option<MyTaskStatus> ShowChangeStatusDialog(long? currentStatusId, bool allResponsesSubmitted,
        ITaskDefinitionViewModel taskDefinitionViewModel);

    Option<string> ShowCameraDialog();

    Option<string> ShowBarcodeScanDialog();

    bool ShowChangeLanguageDialog();

    Option<long> ShowReassignDialog(IReassignTaskViewModel viewModel);

    Option<IStartFormItemViewModel> ShowStartFormDialog(IEnumerable<IStartFormItemViewModel> items,
        IEnumerable<IStartFormItemViewModel> recentItems);

    bool ShowFiltersDialog(IFiltersViewModel viewModel, bool filtersAlreadyLoaded);

    bool ShowSaveFiltersDialog(ISaveFilterViewModel viewModel);

    bool ShowEditFiltersDialog(IEditFilterViewModel viewModel);

    bool ShowFilterAssigneeDialog(IFilterAssigneeViewModel viewModel);
    /// <summary>
    /// Returns a dialog object instead of showing one and returning a choice, unlike the other
    /// members.
    /// </summary>
    ICopyResponseDialog GetCopyResponseDialog();
    /// <summary>
    /// Returns the chosen page numbers for a document of pageCount pages, or None.
    /// </summary>
    Option<System.Collections.Generic.IEnumerable<int>> ShowPageSelectionDialog(int pageCount);
}
