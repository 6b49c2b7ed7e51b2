/*
 * Connects the root view model to the application event bus and the main window, and picks which
 * form to start when the user asks for a new one. BindEvents registers each handler once. Two
 * logout handlers are registered with no scope, one permanent and one one-time. All other handlers
 * are scoped to UserContext. When a start-form request arrives, OnStartFormRequsted works out the
 * current selection and builds the sorted list of startable items. It starts a lone item straight
 * away. Otherwise it ranks recently used items from the usage history and shows a dialog on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Autofac;
using LanguageExt;
using MahApps.Metro.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;
using Serilog.Configuration;
using ToastNotifications;
using ToastNotifications.Messages;
using TelvoLia.Common;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DataModels;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Stats;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Controls;
using TelvoLia.SDK.UI.Services;
using TelvoLia.SDK.UI.Timers;
using TelvoLia.SDK.UI.ViewModels.Dashboards;
using TelvoLia.SDK.UI.ViewModels.Forms;
using static LanguageExt.Prelude;


namespace TelvoLia.SDK.UI.ViewModels
{
    public partial class RootViewModel : ViewModelBase, IRootViewModel
    {
        #region Fields

        /// <summary>
        /// Sets up the subscriptions that belong to the view model. The two main-window handlers at
        /// the end are attached on every call, so repeated calls would stack them.
        /// </summary>
        private void BindEvents()
        {
            // The filter guards against a second logout while one is under way.
            EventBus.Subscribe<LogoutByUnauthorizedRequested>(
                OnLogoutByUnauthorizedRequested,
                @event => !LogoutStarted,
                SubscriptionLifetime.Permanent,
                null);

            // The old timer is disposed before its field is overwritten, so only the newest
            // interval keeps a live timer in this field. _logoutExpiration stores the new interval
            // in seconds.
            EventBus.Subscribe<ForceLogoutIntervalUpdated>(
                @event =>
                {
                    _loginExpirationTimer?.Dispose();
                    _logoutExpiration = @event.Seconds;
                    _loginExpirationTimer = new ForceLogoutTimer(EventBus, 1000, _logoutExpiration);
                },
                SubscriptionLifetime.Scoped,
                UserContext);

            // Unlike the user-scoped subscriptions below, this one has a one-time lifetime and no
            // scope.
            EventBus.Subscribe<ForceLogoutByUserInactivityRequested>(
                OnForceLogoutByUserInactivityRequested,
                SubscriptionLifetime.OneTime,
                null
            );

            EventBus.Subscribe<DeepLinkValidationFailed>(
                NotifyDeepLinkValidationFailed,
                SubscriptionLifetime.Scoped,
                UserContext);

            EventBus.Subscribe<LogoutNeeded>(
                PerformDeepLinkLogout,
                SubscriptionLifetime.Scoped,
                UserContext);
            
            EventBus.Subscribe<DeepLinkExecutionNeeded>(
                OnDeepLinkExecutionNeeded,
                SubscriptionLifetime.Scoped,
                UserContext);

            // The bound states are refreshed only after the sync routine has finished, so upload-all
            // and sync availability reflect the new sync state.
            EventBus.Subscribe<SyncStateChanged>(async @event =>
                {
                    await SyncStateChangedPerformRoutine(@event);
                    InvalidateAll();
                },
                SubscriptionLifetime.Scoped,
                UserContext);

            // The bound callout flag simply mirrors the open state carried by the event.
            EventBus.Subscribe<SyncCalloutStateChanged>(
                @event => { 
                    IsSyncCalloutOpened = @event.IsOpen; 
                },
                SubscriptionLifetime.Scoped,
                UserContext);

            // The switch requests reuse the view model's own commands and pass this view model as
            // the parameter, so they take the same path as the UI.
            EventBus.Subscribe<StartFormRequested>(OnStartFormRequsted, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<SwitchToMyTasksRequested>(@event => SwitchToMyTasksCommand.Execute(this), SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<SwitchToTeamTasksRequested>(@event => SwitchToTeamTasksCommand.Execute(this), SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<TaskModified>(@event => { InvalidateAll(); }, SubscriptionLifetime.Scoped, UserContext);

            // Upload-all requests always run without a sub-type, which means everything.
            EventBus.Subscribe<UploadAllRequested>(@event => UploadAllCommand.Execute(Option<SyncSubType>.None), SubscriptionLifetime.Scoped, UserContext);
            // Upload-all progress and sync progress, stage and substage each feed their own update
            // handler.
            EventBus.Subscribe<UploadAllProgressChanged>(UpdateUploadAllProgress, SubscriptionLifetime.Scoped, UserContext);

            EventBus.Subscribe<SyncProgressChanged>(UpdateSyncProgress, SubscriptionLifetime.Scoped, UserContext);

            EventBus.Subscribe<SyncSubstageChanged>(UpdateSyncSubstage, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<SyncStageChanged>(UpdateSyncStage, SubscriptionLifetime.Scoped, UserContext);

            // Each metadata and data loading stage has its own handler, so loading progress can be
            // tracked one stage at a time.
            EventBus.Subscribe<TabsMetadataLoaded>(OnTabsMetadataLoaded, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<TDMetadataLoaded>(OnTDMetadataLoaded, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<FormsMetadataLoaded>(OnFormsMetadataLoaded, SubscriptionLifetime.Scoped, UserContext);
            
            EventBus.Subscribe<DataModelLoaded>(OnDataModelLoaded, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<TDTasksLoaded>(OnTDTasksLoaded, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<FormResponsesLoaded>(OnFormResponsesLoaded, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<FormResourcesLoaded>(OnFormDependenciesLoaded, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<FormDataModelsLoaded>(OnFormDataModelsLoaded, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<FormLoadCompleted>(OnFormLoadCompleted, SubscriptionLifetime.Scoped, UserContext);

            EventBus.Subscribe<NavigateToDashboardsRequested>(OnNavigateToDashboardsRequested, SubscriptionLifetime.Scoped, UserContext);

            // These events carry nothing the view model needs, so each one only triggers a full
            // re-evaluation of bound state.
            EventBus.Subscribe<RootVMInvalidationRequested>(@event => { InvalidateAll(); }, SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<ResponseListUpdated>(@event => { InvalidateAll(); }, SubscriptionLifetime.Scoped, UserContext);

            EventBus.Subscribe<SyncRequested>(OnSyncRequested, SubscriptionLifetime.Scoped, UserContext);

            EventBus.Subscribe<InternetConnectionStateChanged>(@event => { InvalidateAll(); }, SubscriptionLifetime.Scoped, UserContext);
            
            // The brushes are made and stored on the UI thread, which owns the views that show them.
            EventBus.Subscribe<BrandChanged>(
                @event => UIInvoke(() => Branding(_brandingManager, @event.AppColor)), SubscriptionLifetime.Scoped, UserContext);

            // The filter means select-all acts only while the tasks view is active. If no active
            // tasks view model is found, nothing happens.
            EventBus.Subscribe<SelectAllTasksRequested>(
                @event =>
                {
                    var tasksViewModelOpt = GetActiveTasksViewModel();
                    tasksViewModelOpt.IfSome(vm => vm.SelectAllCommand.Execute(vm));
                }, 
                @event => TasksSelected,
                SubscriptionLifetime.Scoped,
                UserContext);

            EventBus.Subscribe<ClearTasksSelectionRequested>(
                @event =>
                {
                    var tasksViewModelOpt = GetActiveTasksViewModel();
                    tasksViewModelOpt.IfSome(vm =>
                    {
                        // The select-all flag is reset before the selection is cleared, so the
                        // view model no longer reports select-all as in progress.
                        vm.AllTasksSelectionInProgress = false;
                        vm.BulkActionsViewModel.ClearSelectionCommand.Execute(vm.BulkActionsViewModel);
                    });
                },
                @event => TasksSelected,
                SubscriptionLifetime.Scoped,
                UserContext);

            // Window handlers are attached inside UIInvoke because the main window belongs to the
            // UI thread.
            UIInvoke(() =>
            {
                Window window = System.Windows.Application.Current.MainWindow;
                // A state change or deactivation re-raises the two window-state-dependent
                // visibility properties so bindings re-read them.
                window.StateChanged += (sender, args) =>
                {
                    this.OnPropertyChanged(nameof(UploadAllCalloutNotificationVisibilityAccordingToWindowState));
                    this.OnPropertyChanged(nameof(SyncCalloutNotificationVisibilityAccordingToWindowState));
                };

                window.Deactivated += (sender, args) =>
                {
                    this.OnPropertyChanged(nameof(UploadAllCalloutNotificationVisibilityAccordingToWindowState));
                    this.OnPropertyChanged(nameof(SyncCalloutNotificationVisibilityAccordingToWindowState));
                };

                // Resizing or moving the window hides both callout notifications outright rather
                // than re-evaluating them.
                window.SizeChanged += (sender, args) =>
                {
                    UploadAllCalloutNotificationVisibility = false;
                    SyncCalloutNotificationVisibility = false;
                };
                window.LocationChanged += (sender, args) =>
                {
                    UploadAllCalloutNotificationVisibility = false;
                    SyncCalloutNotificationVisibility = false;
                };
            });
        }

        #endregion

        #region Methods

        #region Event handlers

        private async Task OnStartFormRequsted(StartFormRequested @event)
        {
            // The selection is chosen only when exactly one of the forms or tasks views is active.
            // For example, on the forms view with a selected form, the result is Some of that
            // form. On the tasks view, a selected definition whose id is -1 gives None. If both
            // views are active or neither is, the result is None.
            var selection = (FormsSelected, TasksSelected) switch
            {
                (true, false ) => FormsViewModel.SelectedForm.Match<Option<IViewModelBase>>(
                    formVM => Some<IViewModelBase>(formVM),
                    () => None),
                (false, true) when TasksViewModel.SelectedTaskDefinition.TaskDefinitionId != -1 => 
                    Some<IViewModelBase>(TasksViewModel.SelectedTaskDefinition),
                _ => None
            };

            // The selection is handed to every item builder, which can use it to single out the
            // selected entry.
            var items = GetStartFormItems(selection);

            // A single item starts immediately, with no history lookup and no dialog. An empty
            // list falls through to the dialog branch with nothing to show.
            if (items.Length == 1)
                items.Head().Start();
            else
            {
                var recentStartFormItems = await GetRecentStartFormItems(items);
                // Recent items are removed from the main list only when all three recent slots are
                // filled. For example, with 10 items and 3 recent matches, the dialog lists 7 plus
                // 3 recent. With only 2 recent matches, it lists all 10 plus the 2 recent. Except
                // works on the same instances, because the recent items come from items.
                var startFormItemsWithoutRecent = recentStartFormItems.Count() < 3 
                    ? items 
                    : items.Except(recentStartFormItems);
                
                // If the dialog returns None, nothing starts.
                UIInvoke(
                    () => _domainDialogService.ShowStartFormDialog(startFormItemsWithoutRecent, recentStartFormItems)
                        .IfSome(itemToStart => itemToStart.Start()));
            }
        }

        /// <summary>
        /// An active item gets an empty message. An inactive item gets the "synchronizing" text
        /// while a sync runs, and the "sync required" text otherwise.
        /// </summary>
        private string GetDisabledStartFormItemMessage(bool isInactive) => isInactive
            ? SyncInProgress
                ? AbstractViewModel.GetResource("Tasks.SyncCallout.Synchronizing")
                : AbstractViewModel.GetResource("Tasks.SyncRequired")
            : string.Empty;

        /// <summary>
        /// The definition counts as enabled when it has no attached form, or when its attached form
        /// is present and active. An attached form whose FormViewModel is null counts as disabled
        /// because of the true default.
        /// </summary>
        private static bool GetTDState(ITaskDefinitionViewModel tdVM) => !tdVM.HasAttachedForm || !(tdVM.FormViewModel?.IsInactive ?? true);

        /// <summary>
        /// Combines the visible forms with task definitions that both allow task creation and have
        /// an attached form. The whole list is then sorted by title.
        /// </summary>
        private IStartFormItemViewModel[] GetStartFormItems(Option<IViewModelBase> selection) =>
            FormsViewModel.Forms
                .Filter(formVM => formVM.IsVisible)
                .Map(formVM => CreateFormStartItem(formVM, selection))
                .Append(
                    TasksViewModel.TaskDefinitions
                        .Filter(tdVM => tdVM.Model.CreateTask && tdVM.HasAttachedForm)
                        .Map(tdVM => CreateTaskDefinitionStartItem(tdVM, selection))
                )
                .OrderBy(item => item.Title)
                .ToArray();

        /// <summary>
        /// Lists with fewer than 5 items get no recent section. Otherwise history entries are
        /// grouped by type, id and name, then ranked by use count, with ties broken by lower-cased
        /// name. The top 3 are mapped back to current items. For example, history counts A×4, B×2,
        /// C×2, D×1 give A, B, C. If B is no longer in the list, it is dropped and only A and C
        /// remain. Missing history also yields an empty result.
        /// </summary>
        private async Task<IEnumerable<IStartFormItemViewModel>> GetRecentStartFormItems(IStartFormItemViewModel[] startFormItems) =>
            startFormItems.Length < 5
                ? System.Array.Empty<IStartFormItemViewModel>()
                : await _settingsService.GetUsageHistory()
                    .Match(
                        history => 
                            history.GroupBy(item => (item.ItemType, item.ItemId, item.Name))
                                .Map(group => (ItemType: group.Key.ItemType, Name: group.Key.Name, ItemId: group.Key.ItemId, Count: group.Count()))
                                .OrderByDescending(total => total.Count)
                                .ThenBy(total => total.Name.ToLower())
                                .Take(3)
                                .Map(total =>  GetStartFormItemById(total.ItemType, total.ItemId, startFormItems))
                                .Filter(item => item.IsSome)
                                .Bind(item => item),
                        () => System.Array.Empty<IStartFormItemViewModel>()
                    );

        /// <summary>
        /// A history entry of type Form matches only form items. Any other type matches only
        /// non-form items. The first item with the same id wins, and no match gives None.
        /// </summary>
        private static Option<IStartFormItemViewModel> GetStartFormItemById(UsageHistoryItemType type, long id, IStartFormItemViewModel[] startFormItems) =>
            startFormItems.Find(item => item.IsForm == (type == UsageHistoryItemType.Form) && item.Id == id);

        #region Navigation

        /// <summary>
        /// The command is executed on the UI thread, because the event may be published from
        /// another thread.
        /// </summary>
        private void OnNavigateToDashboardsRequested(NavigateToDashboardsRequested @event) => 
            UIInvoke(() => NavigateToDashboardsCommand.Execute(null));

        #endregion

        #endregion

        #endregion
    }
}
