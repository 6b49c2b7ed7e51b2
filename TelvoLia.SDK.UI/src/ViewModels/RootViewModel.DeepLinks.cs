/*
 * Runs deep links inside the root view model and holds the navigation pane state. A stored link
 * becomes a sequence of app states. Each state is checked for availability and then opened one
 * step at a time on the UI thread; managed links are first cut down to a single reachable step. A
 * link that needs a different login goes through server and portal look-ups, an edit-mode check
 * and a confirmation dialog before the user is signed out. The same class builds its logger
 * context, logs machine memory and version figures, and keeps the Tasks, Forms, Settings and
 * Dashboards sections of the pane from being open at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Serilog;
using static LanguageExt.Prelude;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DataModels;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Dashboards;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Login;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Synchronization;
using LanguageExt.Pretty;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Views.Dialogs;
using TelvoLia.SDK.UI.Views.Pages;

namespace TelvoLia.SDK.UI.ViewModels;

public partial class RootViewModel : ViewModelBase, IRootViewModel
{
    private async Task ExecuteDeepLinkSequence(DeepLinkSequence sequence)
    {
        // Steps run in order on the UI thread, as the bus hands the link over on a pool thread, and
        // each one awaits the previous step's navigation. If the link asks for a sync and a sync
        // has started, the remaining steps are dropped and the link is kept for the run after that
        // sync. The progress flag is reset in finally, so a failing step still clears it.
        try
        {
            IsDeepLinkExecutionInProgress = true;
            foreach (AppState step in sequence.Sequence)
            {
                // UIInvokeAsync yields the task that MoveToAppState returns, so the first await
                // waits for the call to be dispatched and the second waits for that step's
                // navigation to finish.
                await await UIInvokeAsync(() => MoveToAppState(sequence.DeepLink, step));
                if (sequence.DeepLink.Sync && SyncInProgress)
                    return;
            }

            // Both copies of the link are cleared only after every step has run. An early return
            // for a sync keeps them, so the link can be replayed later.
            _deepLinkService.SetDeepLinkSequenceToNone();
            _startupParameters.DeepLink = None;
        }
        finally
        {
            IsDeepLinkExecutionInProgress = false;
        }
    }

    /// <summary>
    /// Collapses the sequence to a single target step. The team-task check runs first: when no team
    /// task is available for the loaded definitions, the result is Default no matter what the link
    /// asks for.
    /// </summary>
    private async Task<Arr<AppState>> OptimizeDeepLinkSequence(DeepLinkSequence sequence)
    {
        // if Arr contains Default, then the current user doesn't have any Team Tasks, since tasks subordinates are resolved on server.
        if (!await _taskManagementService.IsTeamTaskAvailable(TasksViewModel.TaskDefinitions
                .Select(a => a.TaskDefinitionId).ToArray(), CancellationToken))
            return new List<AppState> { AppState.Default }.ToArr();

        // Walks from the deepest step back toward the start, so the most specific step that can be
        // reached wins. Example: for [MyTasks, TaskDefinition, EditTaskResponse], if the task is
        // found, the result is [EditTaskResponse]. If only the definition is found, the result is
        // [TaskDefinition].
        foreach (var step in sequence.Sequence.Reverse())
        {
            // Only EditTaskResponse, TaskDefinition and Task can pass this check. Every other step
            // returns false and is skipped, so a sequence made only of those other steps ends at
            // Default.
            if (await IsManagedDeepLinkStepAvailable(sequence.DeepLink, step))
                return new List<AppState> { step }.ToArr();
        }

        // Also reached for an empty sequence, since the loop then never runs.
        return new List<AppState> { AppState.Default }.ToArr();
        
    }

    /// <summary>
    /// A step passes only when the id it needs is present in the link and the entity exists. A
    /// missing id gives false without any service call.
    /// </summary>
    private async Task<bool> IsManagedDeepLinkStepAvailable(ParsedDeepLink deepLink, AppState state)
    {
        return state switch
        {
            AppState.EditTaskResponse => await deepLink.TaskId.MatchAsync(
                async taskId => (await _tasksService.GetTask(taskId, CancellationToken)).IsSome,
                () => false),

            AppState.TaskDefinition => await deepLink.TaskDefinitionId.MatchAsync(
                    async taskDefinitionId => (await _tasksService.GetTaskDefinition(taskDefinitionId, CancellationToken)).IsSome,
                    () => false),

            AppState.Task => await IsTaskViewDeepLinkStepAvailable(),

            _ => false
        };

        // Passes in two ways: Management mode with an existing task, or View mode with a response
        // id and a usable form. Example: View mode with a response id but no form id fails, and
        // Management mode with an unknown task fails too, because the second test needs View mode.
        async Task<bool> IsTaskViewDeepLinkStepAvailable()
        {
            if (deepLink.TaskViewMode.Match(tvm => tvm == TaskViewMode.Management, () => false) &&
                await deepLink.TaskId.MatchAsync(
                    async taskId => (await _tasksService.GetTask(taskId, CancellationToken)).IsSome,
                    () => false))
                return true;

            return deepLink.TaskViewMode.Match(tmv => tmv == TaskViewMode.View && deepLink.ResponseId.IsSome, () => false)
                && await deepLink.FormId.MatchAsync(
                    async formId => await _formsService.IsFormAvailableForUsage(formId, CancellationToken), 
                    () => false);
        }
    }

    /// <summary>
    /// Each state navigates where its name says: home, the tasks list, a task definition, a task,
    /// a task's form, the forms list, a form, or a new, viewed or edited response.
    /// </summary>
    private async Task MoveToAppState(ParsedDeepLink deepLink, AppState state)
    {
        // Set before the switch, so the field holds the current link for every state, Default
        // included.
        this.deepLink = deepLink;
        switch (state)
        {
            case AppState.Default:
                MoveToDefaultPage(true);
                break;

            case AppState.MyTasks:
                TasksExpanded = true;
                // isDeepLinkManaged picks between the managed tasks navigation and the plain tasks
                // list.
                if (isDeepLinkManaged)
                    await NavigateTasksTo();
                else
                    await NavigateToTasks(false);
                break;

            case AppState.TaskDefinition:
                // Without an id in the link, the first definition is taken.
                await deepLink.TaskDefinitionId
                    .Match(id => TasksViewModel.TaskDefinitions.Find(a => a.TaskDefinitionId == id),
                        () => TasksViewModel.TaskDefinitions.HeadOrNone())
                    .IfSomeAsync(td => NavigateToTaskDefinition(isDeepLinkManaged, td, () => Task.CompletedTask));
                // An id that matches no loaded definition gives None, so nothing opens and, unlike
                // the task and form states, no not-found notice is shown.
                break;

            case AppState.Task:
            case AppState.ViewTaskResponse:
            case AppState.EditTaskResponse:
                // The task lookup is awaited before the view opens. A task's form is opened for the
                // form states only; a missing task shows the default page.
                var task = await NavigateToTask(isDeepLinkManaged);
                if (task.IsNone)
                {
                    ShowDeepLinkTargetNotFound();
                    break;
                }

                // The null fallback is never used here, because the None case has already left the
                // switch.
                var taskVM = task.IfNoneUnsafe((ITaskViewModel)null);
                if (state == AppState.Task)
                    await NavigateToTask(isDeepLinkManaged, taskVM.TaskDefinition, taskVM, () => Task.CompletedTask);
                else
                    await NavigateToTask(isDeepLinkManaged, taskVM.TaskDefinition, taskVM);
                break;

            case AppState.Forms:
                // Setting FormsExpanded after the command also collapses Tasks and deselects
                // Settings through that property's setter.
                NavigateToFormsCommand.Execute(null);
                FormsExpanded = true;
                break;

            case AppState.Form:
                // A form that cannot be resolved shows the not-found notice instead of navigating.
                GetManagedForm().Match(form => NavigateToForm(form, () => { }), () => ShowDeepLinkTargetNotFound());
                break;

            case AppState.NewResponse:
                NavigateToCachedResponse();
                break;

            case AppState.ViewResponse:
                // The flag picks read-only (false) or edit (true) for the same response lookup.
                OpenResponseByDeeplink(false);
                break;

            case AppState.EditResponse:
                OpenResponseByDeeplink(true);
                break;
        }

    }

    /// <summary>
    /// Checks that the link's final state can be opened: the referenced entity must exist and its
    /// tab must be visible. postSync lets a Default link that requested a sync pass once the sync
    /// has finished. Any state not listed passes.
    /// </summary>
    private async Task<bool> CheckLinkTargetAvailability(DeepLinkSequence sequence, bool postSync = false)
    {
        // Example for Default: a link with Sync set fails on the first check, because postSync is
        // false, and passes when checked again with postSync true. Managed links in Management
        // mode skip the entity and tab checks for TaskDefinition, Task and EditTaskResponse, but
        // not for ViewTaskResponse. In the other cases the service check is awaited before the tab
        // flag is read.
        return sequence.DeepLink.AppState switch
        {
            AppState.Default => postSync || !sequence.DeepLink.Sync,
            
            AppState.Forms => FormsTabVisible,
            AppState.MyTasks => TasksTabVisible,
            AppState.NewResponse => await FormAvailable(sequence) && FormsTabVisible,
            AppState.TaskDefinition => IsDeepLinkManaged(sequence.DeepLink)
                                       || (await TaskDefinitionAvailable(sequence) && TasksTabVisible),
            
            AppState.Task => IsDeepLinkManaged(sequence.DeepLink) || 
                             (await TaskAvailable(sequence) && TasksTabVisible),
            
            AppState.EditTaskResponse =>IsDeepLinkManaged(sequence.DeepLink) || 
                                (await TaskAvailable(sequence) && TasksTabVisible),
            
            AppState.ViewTaskResponse => await TaskAvailable(sequence) && TasksTabVisible,

            AppState.ViewResponse => await ResponseAvailable(sequence) && FormsTabVisible,
            AppState.EditResponse => await ResponseAvailable(sequence) && FormsTabVisible,
            AppState.Form => await FormAvailable(sequence) && FormsTabVisible,

            _ => true
        };
    }

    /// <summary>
    /// True only when a view mode is present and it is Management.
    /// </summary>
    private static bool IsDeepLinkManaged(ParsedDeepLink deepLink)
    {
        return deepLink.TaskViewMode.Match(mode => mode == TaskViewMode.Management, () => false);
    }

    /// <summary>
    /// A missing form id gives false without a service call.
    /// </summary>
    private async Task<bool> FormAvailable(DeepLinkSequence sequence)
    {
        return await sequence.DeepLink.FormId.MatchAsync(
            formId => _formsService.IsFormAvailableForUsage(formId, CancellationToken),
            () => false);
    }

    private async Task<bool> ResponseAvailable(DeepLinkSequence sequence)
    {
        // The response check also requires the form, so a response whose form is no longer usable
        // counts as unavailable. A missing response or form id yields false without any call.
        return await sequence.DeepLink.ResponseId.MatchAsync(
            async responseId => await FormAvailable(sequence)
                && (await _responsesService.GetResponses(sequence.DeepLink.FormId.IfNone(0), CancellationToken)).Any(response => response.OnlineId == responseId),
            () => false);
    }
    
    /// <summary>
    /// The checks stop at the first failure, in this order: task id present, definition id present,
    /// definition exists, task exists.
    /// </summary>
    private async Task<bool> TaskAvailable(DeepLinkSequence sequence)
    {
        return await sequence.DeepLink.TaskId.MatchAsync(
            async taskId => sequence.DeepLink.TaskDefinitionId.IsSome
                && await TaskDefinitionAvailable(sequence)
                && (await _tasksService.GetTask(taskId, CancellationToken)).IsSome,
            () => false);
    }
    
    private async Task<bool> TaskDefinitionAvailable(DeepLinkSequence sequence)
    {
        return await sequence.DeepLink.TaskDefinitionId.MatchAsync(
            async tdId => (await _tasksService.GetTaskDefinition(tdId, CancellationToken)).IsSome,
            () => false);
    }

    /// <summary>
    /// While a sync runs, only a notification is shown. Otherwise, with a stored sequence, the
    /// server's auth settings and then the portal settings are fetched. Each failure gives its own
    /// notification, and the dialog is reached only after both succeed and the edit-mode check
    /// passes. With no stored sequence, nothing happens.
    /// </summary>
    private void PerformDeepLinkLogout(LogoutNeeded @event)
    {
        switch (SyncInProgress)
        {
            case true:
                NegativeNotification(NotificationTypes.DeepLinkCannotBeProcessedDueToSyncInProgress);
                break;

            default:
                _deepLinkService.DeepLinkSequence.IfSome(async sequence =>
                {
                    (await _userService.GetServerAuthSettings(sequence.DeepLink.ServerURL,
                        CancellationTokenSource?.Token ?? CancellationToken.None)).Match(async settings =>
                    {
                        (await _userService.GetPortalSettings(sequence.DeepLink.ServerURL, sequence.DeepLink.PortalId,
                            CancellationTokenSource?.Token ?? CancellationToken.None)).Match(
                            portalSettings =>
                            {
                                // A portal that is not available offline ends the flow here with a
                                // notification.
                                if (portalSettings.AvailableOffline == false)
                                {
                                    NegativeNotification(NotificationTypes.DeepLinkPortalIsNotAvailableOffline);
                                    return;
                                }

                                // The check runs on the UI thread. A false result means a dialog
                                // has already told the user why, so the logout dialog is skipped.
                                if (!UIInvoke(CheckVotingState))
                                    return;

                                UIInvoke(() => ShowDeepLinkLogoutDialog());
                            }, error => NegativeNotification(NotificationTypes.DeepLinkPortalNotFound));
                    }, error => NegativeNotification(NotificationTypes.DeepLinkServerNotFound));
                });
                break;
        }
    }

    /// <summary>
    /// Decides from the current app state whether a deep link may take over. NewResponse and
    /// EditTaskResponse block only while the voting page is shown; ViewTaskResponse and
    /// EditResponse always block. Task and ViewResponse go back one page and then allow; any other
    /// state allows.
    /// </summary>
    private bool CheckVotingState()
    {
        switch (_navigationService.CurrentAppState)
        {
            case AppState.NewResponse:
            case AppState.EditTaskResponse:
                if (IsOnVoting())
                {
                    ShowCannotProcessDeepLinkDueToEditModeDialog();
                    return false;
                }
                break;
            
            case AppState.ViewTaskResponse:
            case AppState.EditResponse:
                ShowCannotProcessDeepLinkDueToEditModeDialog();
                return false;

            case AppState.Task:
            case AppState.ViewResponse:
                _navigationService.GoBack();
                break;
        }

        return true;
    }

    /// <summary>
    /// Reads the main frame's content on the UI thread, so it is accurate even when called from
    /// another thread.
    /// </summary>
    private bool IsOnVoting() => this.UIInvoke(() => MainWindow.Instance.RootFrame.Content is VotingPage);

    /// <summary>
    /// A single OK button; the close callback does nothing.
    /// </summary>
    private void ShowCannotProcessDeepLinkDueToEditModeDialog()
    {
        new CustomDialog(EventBus, new CustomDialogRequest(
                ResourceHandler.GetResource<string>("DeepLink.CannotProcessDeepLinkDueToEditModeDialog.Title"),
                ResourceHandler.GetResource<string>("DeepLink.CannotProcessDeepLinkDueToEditModeDialog.Message"),
                new[]
                {
                    CommonDialogs.CustomDialogButtonExtensions.GetOkButton(CustomDialogButtonKind.POSITIVE, true)
                })
            , kind => Task.CompletedTask)
            .ShowDialogEx();
    }

    /// <summary>
    /// Positive runs the sign-out in a fixed order: the login prefill event is published,
    /// communications are cancelled, the user lifetime scope is ended, storages are closed,
    /// sign-out is awaited, bus handlers are removed, and only then is the login page shown.
    /// Neutral discards the link the same way a completed sequence does. Any other kind does
    /// nothing.
    /// </summary>
    private void ShowDeepLinkLogoutDialog()
    {
        var dialog = new CustomDialog(EventBus, GetDeepLinkLogoutDialogRequest(), async kind =>
        {
            switch (kind)
            {
                case CustomDialogButtonKind.POSITIVE:
                    EventBus.Publish(new LoginPrefillNeeded());

                    _userService.CancelAllCommunications();

                    EventBus.EndLifetimeScope(UserContext);

                    _dmStorageManager.CloseAllStorages();

                    await _userService.UserSignOut(CancellationTokenSource?.Token ?? CancellationToken.None);

                    UnsubscribeBusinessLayerEvents();
                    _navigationService.NavigateTo<ILoginPage>();

                    break;
                case CustomDialogButtonKind.NEUTRAL:
                    NegativeNotification(NotificationTypes.DeepLinkCannotBeProcessed);
                    _startupParameters.DeepLink = None;
                    _deepLinkService.SetDeepLinkSequenceToNone();
                    break;
            }
        });

        dialog.ShowDialogEx();
    }

    /// <summary>
    /// Removes the four business-layer bus handlers of this class, then has the settings view model
    /// drop its own.
    /// </summary>
    public void UnsubscribeBusinessLayerEvents()
    {
        EventBus.Unsubscribe<LogoutNeeded>(PerformDeepLinkLogout); 
        EventBus.Unsubscribe<DeepLinkExecutionNeeded>(OnDeepLinkExecutionNeeded);
        EventBus.Unsubscribe<DeepLinkValidationFailed>(NotifyDeepLinkValidationFailed);
        EventBus.Unsubscribe<SyncRequested>(OnSyncRequested);


        SettingsViewModel.UnsubscribeEvents();
    }

    /// <summary>
    /// Runs on the UI thread. Tasks may be null and is skipped then; the other lists are cleared
    /// directly. Each page's DataContext is detached only if that page exists.
    /// </summary>
    public void DoPostLogoutCleanup()
    {
        UIInvoke(() =>
        {
            TasksViewModel.Tasks?.Clear();
            FormsViewModel.Forms.Clear();
            TasksViewModel.TaskDefinitions.Clear();

            // ReSharper disable twice HeuristicUnreachableCode
            if (_settingsPage is not null)
            {
                _settingsPage.DataContext = null;
            }
            if (FormsPage is not null)
            {
                FormsPage.DataContext = null;
            }

            if (TasksPage is not null)
            {
                TasksPage.DataContext = null;
            }
        });
    }

    /// <summary>
    /// The positive button carries the logout label and is the default; the neutral one is a
    /// non-default cancel, which maps to the discard branch of ShowDeepLinkLogoutDialog.
    /// </summary>
    private CustomDialogRequest GetDeepLinkLogoutDialogRequest()
    {
        return new CustomDialogRequest(
            ResourceHandler.GetResource<string>("DeepLink.GetDeepLinkLogoutDialog.Title"),
            ResourceHandler.GetResource<string>("DeepLink.GetDeepLinkLogoutDialog.Message"),
            new[]
            {
                new CustomDialogButton(
                    CustomDialogButtonKind.POSITIVE,
                    ResourceHandler.GetResource<string>("DeepLink.GetDeepLinkLogoutDialog.LogoutButtonLabel"),
                    IsDefault: true),
                CommonDialogs.CustomDialogButtonExtensions.GetCancelButton(CustomDialogButtonKind.NEUTRAL, false)                        
            });
    }

    #region ILogSource

    /// <summary>
    /// Each context entry is supplied as a lambda rather than a fixed value. The form id is null
    /// when no form is selected. The definition id becomes the text "not defined" when
    /// TasksViewModel is null, and null when it exists but no definition is selected.
    /// </summary>
    protected override ILogger CreateLogger(ILogger parrentLogger)
    {
        return parrentLogger
            .ForFuncContext("TasksExpanded", () => TasksExpanded)
            .ForFuncContext("FormsExpanded", () => FormsExpanded)
            .ForFuncContext("SelectedForm.Id", () => 
                SelectedForm.MatchUnsafe(formVM => formVM.Model.Id, ()=> default(long?)))
            .ForFuncContext("SelectedTaskDefinition.TaskDefinitionId",
                ()      => TasksViewModel == null 
                        ? (object)"not defined"
                        : SelectedTaskDefinition?.Model.TaskDefinitionId);
    }

    /// <summary>
    /// Used memory is computed here and written into the message text, not passed as a template
    /// property, so only seven arguments fill the seven placeholders. Example: 17179869184 total
    /// and 6442450944 available physical bytes log 10737418240 used.
    /// </summary>
    private void LogEnvironmentInformation()
    {
        var osInfo = Environment.OSVersion;
        var bit = Environment.Is64BitOperatingSystem ? "64" : "32";
        var appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        var myComputer = new ComputerInfo();

        Logger.Information(
        "Environment. OSName:{osVersionString}, OSVersion:{osVersion}, " +
            "OSArchitecture:{bit}, AppVersion:{appVersion}, Total physical memory: {totalPhysicalMemory}," +
            " Total virtual memory: {totalVirtualMemory}, Available physical memory: {availablePhysicalMemory}," +
            $" Used physical memory: {myComputer.TotalPhysicalMemory - myComputer.AvailablePhysicalMemory}," +
            $" Used virtual memory: {myComputer.TotalVirtualMemory - myComputer.AvailableVirtualMemory}",
            osInfo.VersionString, osInfo.Version,
            bit, appVersion, myComputer.TotalPhysicalMemory, myComputer.TotalVirtualMemory,
            myComputer.AvailablePhysicalMemory);
    }

    /// <summary>
    /// The machine's memory figures, read with GlobalMemoryStatusEx as the Visual Basic
    /// ComputerInfo does; that class is part of Windows Forms, which this project does not use.
    /// </summary>
    private sealed class ComputerInfo
    {
        /// <summary>
        /// Sequential layout keeps the field order of the native structure: two 32-bit fields
        /// followed by seven 64-bit ones.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length, MemoryLoad;
            public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

        /// <summary>
        /// The native call requires Length to hold the structure's size before it is made, so the
        /// field is set in its initializer.
        /// </summary>
        private MemoryStatusEx _status = new() { Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf<MemoryStatusEx>() };

        /// <summary>
        /// The figures are read once, at construction; a new instance is needed for fresh values.
        /// </summary>
        public ComputerInfo() => GlobalMemoryStatusEx(ref _status);

        public ulong TotalPhysicalMemory => _status.TotalPhys;
        public ulong AvailablePhysicalMemory => _status.AvailPhys;
        public ulong TotalVirtualMemory => _status.TotalVirtual;
        public ulong AvailableVirtualMemory => _status.AvailVirtual;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Prefers the login from the sync settings and falls back to the account's username when there
    /// are no settings or the login is null.
    /// </summary>
    public string Username
    {
        get
        {
            return _userService.SyncSettings
                .Match(
                    Some: a => a.Login ?? _userService.Account.Username,
                    None: () => _userService.Account.Username);
        }
    }

    public ICustomLinksViewModel CustomLinksViewModel { get; private set; }
    /// <summary>
    /// False when the view model is null, because the lifted comparison with a null count is false.
    /// </summary>
    public bool CustomLinksAvailable => CustomLinksViewModel?.Items.Count > 0;

    /// <summary>
    /// Like the other tab flags, false until sync settings exist.
    /// </summary>
    public bool FormsTabVisible => _userService.SyncSettings.Match(
        Some: a => a.FormsTabVisible,
        None: () => false);

    public bool TasksTabVisible => _userService.SyncSettings.Match(
        Some: a => a.TasksTabVisible,
        None: () => false);

    public bool DashboardsTabVisible => _userService.SyncSettings.Match(
        Some: a => a.DashboardsTabVisible,
        None: () => false);

    public IFormsViewModel FormsViewModel { get; }
    public ITasksViewModel TasksViewModel { get; }
    public ITasksViewModel ManagedTasksViewModel { get; }
    public IDashboardsViewModel DashboardsViewModel { get; }
    public ISettingsViewModel SettingsViewModel { get; }

    public Option<IFormViewModel> SelectedForm
    {
        get => FormsViewModel.SelectedForm;
        set
        {
            Logger.Information("[UI] executing command: {command}", UICommands.NavPaneSelectForm);

            // A None value is replaced with FormsViewModel.GetSelectedForm() instead of clearing
            // the selection.
            FormsViewModel.SelectedForm = value
                .Match(formVM => Some(formVM), () => FormsViewModel.GetSelectedForm());


            // Navigation happens only when a form ends up selected and the forms page is already
            // current. The change notification below is raised in every case.
            SelectedForm.IfSome(_ =>
            {
                if (FormsSelected)
                    UpdateAppState(this.NavigateTo<IFormsPage>());
            });

            OnPropertyChanged(nameof(SelectedForm));
        }
    }

    public ITaskDefinitionViewModel SelectedTaskDefinition
    {
        get => TasksViewModel?.SelectedTaskDefinition;
        set
        {
            // Null only raises the notification, leaving the current selection unchanged.
            if (value == null)
            {
                OnPropertyChanged(nameof(SelectedTaskDefinition));
                return;
            }

            Logger.Information("[UI] executing command: {command}", UICommands.NavPaneSelectTaskDefinition);

            // The task count is refreshed on the outgoing definition before it is replaced. The
            // load flag is raised with Send priority around the switch and cleared after the
            // notification.
            TasksViewModel.SelectedTaskDefinition?.UpdateTasksCount();
            this.UIInvoke(() => TasksViewModel.TasksLoadInProgress = true, DispatcherPriority.Send);
            TasksViewModel.SelectedTaskDefinition = value;
            ManagedTasksViewModel.SelectedTaskDefinition = value;
            
            if (TasksTabVisible)
                UpdateAppState(this.NavigateTo<ITasksPage>());
            
            OnPropertyChanged(nameof(SelectedTaskDefinition));
            this.UIInvoke(() => TasksViewModel.TasksLoadInProgress = false, DispatcherPriority.Send);

            // Picking an unmanaged definition while team tasks are shown switches back to My
            // Tasks, since a definition that is not managed cannot list team tasks.
            if (!SelectedTaskDefinition.Managed && IsTeamTasksSelected)
            {
                SwitchToMyTasksCommand.Execute(null);
            }
        }
    }

    public double NavPaneContentMaxHeight
    {
        get => _navpaneContentMaxHeight;
        set
        {
            // The nav pane size setters raise a notification on every set, even when the value is
            // unchanged.
            _navpaneContentMaxHeight = value;
            OnPropertyChanged(nameof(NavPaneContentMaxHeight));
        }
    }

    public double NavPaneFixedRowsHeight
    {
        get => _navpaneFixedRowsHeight;
        set
        {
            _navpaneFixedRowsHeight = value;
            OnPropertyChanged(nameof(NavPaneFixedRowsHeight));
        }
    }

    public int NavPaneWidth
    {
        get => _navpaneWidth;
        set
        {
            _navpaneWidth = value;
            OnPropertyChanged(nameof(NavPaneWidth));
        }
    }

    /// <summary>
    /// Expanding collapses Forms and deselects Settings. Collapsing changes neither. Those setters
    /// run with false, so they do not call back into this one. TasksSelected and FormsSelected are
    /// re-raised because bindings read them together with the expanded state.
    /// </summary>
    public bool TasksExpanded
    {
        get => _tasksExpanded;
        set
        {
            _tasksExpanded = value;
            if (value)
            {
                FormsExpanded = false;
                SettingsSelected = false;
            }

            OnPropertyChanged(nameof(TasksExpanded));
            OnPropertyChanged(nameof(TasksSelected));
            OnPropertyChanged(nameof(FormsSelected));
        }
    }

    /// <summary>
    /// Both flags depend on the current page, not on the expanded flags, and are read on the UI
    /// thread.
    /// </summary>
    public bool TasksSelected => this.UIInvoke(() => CurrentPage is ITasksPage);
    public bool FormsSelected => this.UIInvoke(() => CurrentPage is IFormsPage);

    public bool FormsExpanded
    {
        get => _formsExpanded;
        set
        {
            _formsExpanded = value;
            if (value)
            {
                TasksExpanded = false;
                SettingsSelected = false;
            }

            OnPropertyChanged(nameof(FormsExpanded));
            OnPropertyChanged(nameof(TasksSelected));
            OnPropertyChanged(nameof(FormsSelected));
        }
    }

    public double TasksTabOpacity
    {
        get => _tasksTabOpacity;
        set
        {
            _tasksTabOpacity = value;
            OnPropertyChanged(nameof(TasksTabOpacity));
        }
    }

    public double FormsTabOpacity
    {
        get => _tasksTabOpacity;
        set
        {
            _tasksTabOpacity = value;
            OnPropertyChanged(nameof(FormsTabOpacity));
        }
    }

    public bool TabsMetadataLoaded
    {
        get => _tabsMetadataLoaded;
        set
        {
            _tabsMetadataLoaded = value;
            OnPropertyChanged(nameof(TabsMetadataLoaded));
        }
    }

    public bool FormsMetadataLoaded
    {
        get => _formsMetadataLoaded;
        set
        {
            _formsMetadataLoaded = value;
            OnPropertyChanged(nameof(FormsMetadataLoaded));
        }
    }

    public bool TaskDefinitionsMetadataLoaded
    {
        get => _taskDefinitionsMetadataLoaded;
        set
        {
            _taskDefinitionsMetadataLoaded = value;
            OnPropertyChanged(nameof(TaskDefinitionsMetadataLoaded));
        }
    }

    /// <summary>
    /// Selecting Settings also clears Dashboards, which publishes DashboardsStateChanged(false)
    /// through that setter.
    /// </summary>
    public bool SettingsSelected
    {
        get => _settingsSelected;
        set
        {
            _settingsSelected = value;
            if (value)
            {
                FormsExpanded = false;
                TasksExpanded = false;
                DashboardsSelected = false;
            }

            OnPropertyChanged(nameof(SettingsSelected));
            OnPropertyChanged(nameof(TasksSelected));
            OnPropertyChanged(nameof(FormsSelected));
        }
    }

    /// <summary>
    /// The state event is published on every set, including when the value does not change.
    /// Selecting Dashboards clears Settings, and that setter runs with false, so it does not call
    /// back into this one.
    /// </summary>
    public bool DashboardsSelected
    {
        get => _dashboardsSelected;
        set
        {
            _dashboardsSelected = value;
            if (value)
            {
                FormsExpanded = false;
                TasksExpanded = false;
                SettingsSelected = false;
            }

            OnPropertyChanged(nameof(DashboardsSelected));
            OnPropertyChanged(nameof(TasksSelected));
            OnPropertyChanged(nameof(FormsSelected));
            OnPropertyChanged(nameof(SettingsSelected));

            EventBus.Publish(new DashboardsStateChanged(DashboardsSelected));
        }
    }

    public bool CustomLinksPanelSelected
    {
        get => _customLinksPanelSelected;
        set
        {
            _customLinksPanelSelected = value;
            OnPropertyChanged(nameof(CustomLinksPanelSelected));
        }
    }

    public bool NavPaneShifted
    {
        get => _navPaneShifted;
        set
        {
            // Only a real change is logged, but the notification is raised on every set.
            if (_navPaneShifted != value)
                Logger.Information("[UI] executing command: {command}, newValue: {newValue}. ", UICommands.NavPaneShift, value);
            _navPaneShifted = value;
            OnPropertyChanged(nameof(NavPaneShifted));
        }
    }

    public bool NavPaneExpanded
    {
        get => _navPaneExpanded;
        set
        {
            // Logged only on a change; the notification and the NavPaneExpandedStateChanged event
            // go out on every set.
            if (_navPaneExpanded != value)
                Logger.Information("[UI] executing command: {command}, newValue: {newValue}. ", UICommands.NavPaneExpand, value);
            _navPaneExpanded = value;
            OnPropertyChanged(nameof(NavPaneExpanded));

            EventBus.Publish(new NavPaneExpandedStateChanged(value));
        }
    }

    public int NavPaneShift
    {
        get => _navpaneShift;
        set
        {
            _navpaneShift = value;
            OnPropertyChanged(nameof(NavPaneShift));
        }
    }

    
    public bool UploadStageStarted
    {
        get => _uploadStageStarted;
        set
        {
            _uploadStageStarted = value;
            OnPropertyChanged(nameof(UploadStageStarted));
        }
    }

    #endregion
}
