using LanguageExt;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services.DeepLinkEngine;
using TelvoLia.SDK.Interfaces.Services.DeepLinkEngine.Actions;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using static LanguageExt.Prelude;
using Language = TelvoLia.SDK.DTO.Language;
using Task = System.Threading.Tasks.Task;

namespace TelvoLia.SDK.UI.ViewModels;

public record SelectedLanguageChanged(Language NewValue, Language PreviousValue);

public partial class RootViewModel : ViewModelBase, IRootViewModel
{
    public async Task ProcessDeepLinkState(ParsedDeepLink deepLink, AppState state)
    {
        // Filters on both task views are reset and their data invalidated before any navigation,
        // so whichever page the link opens shows unfiltered, fresh tasks.
        TasksViewModel.ResetTasksFilters(false);
        ManagedTasksViewModel.ResetTasksFilters(false);
        TasksViewModel.InvalidateAll();
        ManagedTasksViewModel.InvalidateAll();

        var isDeepLinkManaged = IsDeepLinkManaged(deepLink);
        switch (state)
        {
            case AppState.InvalidState:
                // An invalid link falls back to the default page, unless the app is in a voting
                // state, which is left as it is.
                if (!_navigationService.CurrentAppState.IsVotingState)
                    MoveToDefaultPage(true);
                break;
            case AppState.Task:
                //Notice that we don't select ANY task definition, so the focus is on the tasks tree only. 

                //Handle deep link case when relating to a managed task
                if (isDeepLinkManaged)
                {
                    // A managed task link expands the tasks tree and returns early, skipping the
                    // my-tasks switch and the selection resets below.
                    TasksExpanded = true;
                    await MoveTaskForFormPinPad();
                    break;
                }

                //Handle deep link case when relating to a non-managed task
                if (IsTeamTasksSelected)
                    SwitchToMyTasksCommand.Execute(null); //Ensure that view is focued on my tasks, NOT team tasks.

                // Clearing both selections before navigating keeps the focus on the tasks tree
                // rather than on a task definition or a form.
                SelectedTaskDefinition = null; //Un-select any selected task definition.
                SelectedForm = None; // Ensure forms is not selected ! 
                await NavigateToTasks(false); //Ensure view is focused on tasks view.
                TasksExpanded = true;

                // Raised by hand after navigation so bindings pick up the cleared selection.
                OnPropertyChanged(nameof(SelectedTaskDefinition));
                break;
            case AppState.Forms:
                SelectedTaskDefinition = null;
                NavigateToFormsCommand.Execute(null);
                FormsExpanded = true;
                // Forms view asks listeners to reapply filtering after the filters were reset
                // above.
                EventBus.Publish(new UpdateFiltering());
                break;
            case AppState.ResponseAction:
                // Only the two auto-close actions are sent on; none, any other value or a missing
                // action does nothing.
                deepLink.ResponseAction.Match(
                    Some: ra => //Update or Close Complete action. i.e. autocloseAndRefresh / autocloseandnotify
                        ra switch
                        {
                            ResponseActions.AutoCloseAndRefresh =>
                                Send(new ProcessTaskActionFromDeepLink(deepLink, ra)),
                            ResponseActions.AutoCloseAndNotify =>
                                Send(new ProcessTaskActionFromDeepLink(deepLink, ra)),
                            ResponseActions.None => RightNow<ResponseActions>(_ => _),
                            _ => RightNow<ResponseActions>(_ => _)
                        },
                    None: () => RightNow<ResponseActions>(_ => _)
                );

                break;
            case AppState.ViewTask:
                // Each view-task state looks the task definition up, managed or not, and runs its
                // own handler for the found and not-found cases.
                var taskDefinition = GetTaskDefinitionForDeepLink(isDeepLinkManaged);
                await taskDefinition.Match(
                    Some: HandleViewTask,
                    None: HandleViewTaskIfNone
                );
                break;
            case AppState.ViewTaskSucceed:
                taskDefinition = GetTaskDefinitionForDeepLink(isDeepLinkManaged);
                await taskDefinition.Match(
                    Some: HandleViewTaskSucceed,
                    None: HandleViewTaskSucceedIfNone
                );
                break;
            case AppState.ViewTaskFail:
                taskDefinition = GetTaskDefinitionForDeepLink(isDeepLinkManaged);
                await taskDefinition.Match(
                    Some: HandleViewTaskFail,
                    None: HandleViewTaskFailNone
                );
                break;
            case AppState.ViewTaskFinish:
                await GetTaskDefinitionForDeepLink(isDeepLinkManaged).MatchAsync(
                    Some: HandleViewTaskFinish,
                    None: HandleViewTaskFinishIfNone
                );
                break;
        }
    }

    private async Task<bool> IsTaskDefinitionFormValid(long formId, ITaskDefinitionViewModel tdVM)
    {
        // A form view model already attached to the task definition is accepted as valid without a
        // service call.
        if (tdVM.FormViewModel is not null)
            return true;

        var form = await _formsService.GetForm(formId);

        // Only the first returned form is checked; an empty result counts as not valid.
        return form.HeadOrNone()
            .Match(
                Some: frmDef =>
                {
                    var formDef = frmDef;

                    // Validate Form Module
                    return Module.UserConstants.Constants.FormModule == (int)formDef.Module;
                },
                None: () => false
            );
    }
}
