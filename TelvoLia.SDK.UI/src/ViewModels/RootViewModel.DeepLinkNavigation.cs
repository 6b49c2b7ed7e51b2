/*
 * Carries out the navigation steps of the parsed deep link held in the deepLink field, locating
 * the targeted task definition, task, form or response and opening it on the tasks or forms page.
 * Lookups read the link's optional TaskId, FormId and ResponseId and return Option values. A
 * missing id, or a target absent from the loaded view-model lists, ends in
 * ShowDeepLinkTargetNotFound, which notifies the user and moves to the default page. Opening
 * actions run as callbacks passed to navigation. The link's CustomParameters, when present, become
 * the form's prefill info before a response is filled out, added, edited or viewed.
 */
using LanguageExt;
using PdfSharp.Drawing;
using ToastNotifications;
using TelvoLia.Common;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.ViewModels.Forms;
using TelvoLia.SDK.UI.ViewModels.Tasks;
using TelvoLia.SDK.UI.Views;
using System.Drawing;
using System.Net.Sockets;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using static LanguageExt.Prelude;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;
using Task = System.Threading.Tasks.Task;

namespace TelvoLia.SDK.UI.ViewModels;

public partial class RootViewModel : ViewModelBase, IRootViewModel
{
    /// <summary>
    /// The deep link whose steps are being executed.
    /// </summary>
    private ParsedDeepLink deepLink;

    /// <summary>
    /// Evaluated on every read, so it follows whichever link is currently assigned to deepLink.
    /// </summary>
    private bool isDeepLinkManaged => IsDeepLinkManaged(deepLink);

    /// <summary>
    /// The link's target cannot be opened: the user is told and the default page is shown.
    /// </summary>
    private Unit ShowDeepLinkTargetNotFound()
    {
        NegativeNotification(NotificationTypes.DeepLinkTargetNotFound);
        MoveToDefaultPage(true);
        return Unit.Default;
    }

    /// <summary>
    /// A managed link resets the managed selection to AllTasksTD, navigates, then publishes
    /// TDListRefreshRequested and waits for it; both branches end by calling SwitchToTeamTasks with
    /// the same flag.
    /// </summary>
    private async Task NavigateTasksTo()
    {
        // navigate to managed task tab, clear out selected task TD, then navigate to tasks page
        if (isDeepLinkManaged)
        {
            await ManagedTasksViewModel.SetSelectedTaskDefinition(TasksViewModel.AllTasksTD, false);
            NavigateTo<ITasksPage>();
            await EventBus.PublishAndWait(new TDListRefreshRequested());
        }
        else
        {
            await NavigateToTasks(isDeepLinkManaged);

        }

        await SwitchToTeamTasks(isDeepLinkManaged);
    }

    /// <summary>
    /// Searches the managed or unmanaged task list by the link's TaskId; a link without a TaskId,
    /// or an id not in the list, yields None.
    /// </summary>
    private async Task<Option<ITaskViewModel>> NavigateToTask(bool managed)
    {
        return await deepLink.TaskId.MatchAsync(async taskid => 
            (managed ? ManagedTasksViewModel : TasksViewModel).Tasks.Find(task => task.TaskId == taskid),
            () => None);
    }


    private async Task NavigateToTaskDefinition(bool managed,
        ITaskDefinitionViewModel td, Func<Task> onNavigationCompleted)
    {
        TasksExpanded = true;
        if (managed)
        { 
            await NavigateTasksTo();
        }
        // Both task view models receive td, but the flag is true only for the one matching
        // managed; for example, managed = true passes false here and true on the next line.
        await TasksViewModel.SetSelectedTaskDefinition(td, !managed);
        await ManagedTasksViewModel.SetSelectedTaskDefinition(td, managed);
        // Runs after the definition is selected, so a callback can rely on the selection being in
        // place.
        await (onNavigationCompleted?.Invoke());
        OnPropertyChanged(nameof(SelectedTaskDefinition));
    }

    private async Task NavigateToTask(bool managed, ITaskDefinitionViewModel td, ITaskViewModel task, Func<Task> onNavigationCompleted)
    {
        // The callback selects the task and shows its details in the view model that matches
        // managed, then runs the caller's callback.
        await NavigateToTaskDefinition(managed, td,
            async () =>
            {
                (managed ? ManagedTasksViewModel : TasksViewModel).SelectedTask = task;

                (managed ? ManagedTasksViewModel : TasksViewModel).TaskDetailsViewVisible = true;
                await (onNavigationCompleted?.Invoke());
            });

    }

    private async Task NavigateToTask(bool managed, ITaskDefinitionViewModel td, ITaskViewModel task)
    {
        await NavigateToTask(managed, td, task, async () =>
        {
            if (managed)
            {
                // A managed task opens only if it has a non-empty ResponseOfflineId; otherwise the
                // target counts as not found.
                if (!string.IsNullOrEmpty(task.ResponseOfflineId))
                {
                    await task.ViewTaskResponse(task);
                }
                else
                {
                    ShowDeepLinkTargetNotFound();
                }
            }
            else
            {
                var form = task.FormResponseViewModel.FormViewModel;
                // Custom parameters become prefill info built with 0 and those parameters; a link
                // without them sets PrefillInfo to None, replacing any earlier prefill.
                form.PrefillInfo = deepLink.CustomParameters
                    .Match(
                        customParams =>
                            Some(new ResponsePrefillInfo(0, customParams) as IResponsePrefillInfo),
                        () => None);

                // Filling out is preferred over viewing; if neither button is visible, the target
                // counts as not found.
                if (task.FilloutButtonVisible)
                {
                    task.FilloutFormCommand.Execute(task);
                }
                else if (task.ViewFormButtonVisible)
                {
                    task.ViewFormCommand.Execute(task);
                }
                else
                {
                    ShowDeepLinkTargetNotFound();
                }
            }
        });
    }
    private Unit NavigateToForm(IFormViewModel form, Action onNavigationCompleted)
    {
        // select the form even if we are not enlisted
        FormsViewModel.StartLoadContent(); // ensure forms page is loaded for smoother transition
        // The callback is handed to NavigateTo and not run by this method.
        NavigateTo<IFormsPage>(Some(onNavigationCompleted)); // navigate to forms page
        SelectedForm = Some(form);
        FormsExpanded = true;

        return Unit.Default;
    }
    /// <summary>
    /// Opens a new response on the link's form, with prefill applied first; a form that cannot be
    /// found shows the not-found path.
    /// </summary>
    private Unit NavigateToCachedResponse()
    {
        return GetManagedForm().Match(form =>
                NavigateToForm(form, () =>
                {
                    form.PrefillInfo = deepLink.CustomParameters
                        .Match(
                            customParams =>
                                Some(new ResponsePrefillInfo(0, customParams) as IResponsePrefillInfo),
                            () => None);
                    form.AddResponseCommand.Execute(form); // opens new response page
                }),
            () => ShowDeepLinkTargetNotFound());
    }

    /// <summary>
    /// Requires both the form and the response; either missing leads to the not-found path.
    /// </summary>
    private Unit OpenResponseByDeeplink(bool editMode)
    {
        return GetManagedForm().Match(form =>
        {
            var response = GetResponse(form);
            // The result of this Match is discarded; the method returns the outer Match's Unit.
            response.Match(
                response =>
                {
                    NavigateToForm(form, () =>
                    {
                        form.PrefillInfo = deepLink.CustomParameters
                            .Match(
                                customParams =>
                                    Some(new ResponsePrefillInfo(0, customParams) as IResponsePrefillInfo),
                                () => None);

                        // Edit mode runs EditCommand only when it is visible; otherwise the
                        // response is opened with ViewCommand, so editMode = true can still end in
                        // viewing.
                        if (editMode && response.EditCommandVisibility)
                        {
                            response.EditCommand.Execute(response); // opens new response page
                        }
                        else
                        {
                            response.ViewCommand.Execute(response);
                        }
                    });
                },
                () =>
                {
                    ShowDeepLinkTargetNotFound();
                });
        }, () => ShowDeepLinkTargetNotFound());
    }

    /// <summary>
    /// Finds the form VM of the deep link by its form id; a link without one finds none.
    /// </summary>
    private Option<IFormViewModel> GetManagedForm()
    {
        // The comparison is on Model.FormId of each loaded form view model.
        return deepLink.FormId.Match(formId =>
            FormsViewModel.Forms.Find(formVM => formVM.Model.FormId == formId),
            () => Option<IFormViewModel>.None);
    }

    /// <summary>
    /// Compares ResponseId with each response's Model.OnlineId; a link without a ResponseId yields
    /// None.
    /// </summary>
    private Option<IResponseViewModel> GetResponse(IFormViewModel form)
    {
        // find the response of a given id
        return deepLink.ResponseId.Match(
            responseId =>
                form.Responses.Find(task => task.Model.OnlineId == responseId),
            () => None);
    }
}
