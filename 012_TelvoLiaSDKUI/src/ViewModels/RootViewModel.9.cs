using LanguageExt;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO.Common;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Events;
using TelvoLia.SDK.DTO.Events.Interview;
using TelvoLia.SDK.DTO.Events.Task;
using TelvoLia.SDK.DTO.Events.Team;
using TelvoLia.SDK.DTO.Events.Ticket;
using TelvoLia.SDK.DTO.Interviewing.Catalogues;
using TelvoLia.SDK.DTO.Interviewing.InterviewOverview;
using TelvoLia.SDK.DTO.Responses;
using TelvoLia.SDK.DTO.Synchronization;
using TelvoLia.SDK.DTO.SyncReports;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Events.Abstractions;
using TelvoLia.SDK.Events.Application;
using TelvoLia.SDK.Events.Common;
using TelvoLia.SDK.Events.Interview;
using TelvoLia.SDK.Events.Task;
using TelvoLia.SDK.Interfaces.Factories;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Attachments;
using TelvoLia.SDK.Interfaces.UI.Catalogues;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.InterviewOverview;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Services.Abstractions;
using TelvoLia.SDK.UI.Services.Implementations;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.UI.States;
using TelvoLia.SDK.UI.Views.ControlsVer2;
using TelvoLia.SDK.UI.Views.Custom;
using TelvoLia.SDK.UI.Views.Windows;
using TelvoLia.SDK.UI.ViewModels.Filtering;
using TelvoLia.SDK.UI.ViewModels.TaskManagement;

namespace TelvoLia.SDK.UI.ViewModels
{
    public partial class RootViewModel : 
        ViewModelBase,
        IRootViewModel
    {
        /// <summary>
        /// Applies a completed sync: marks metadata loaded, reloads forms and task lists, queues
        /// the result callout, records the state on the user's sync, and only on success replays
        /// any pending deep link.
        /// </summary>
        private async Task DoSync(SyncInfo syncInfo)
        {
            Synced = true;
            FormsMetadataLoaded = true;
            TaskDefinitionsMetadataLoaded = true;
            TabsMetadataLoaded = true;
            
            // Every form reloads its metadata concurrently; the lists below are invalidated only
            // after all reloads finish.
            await FormsViewModel.Forms.Map(f => f.ReloadMetadata()).WhenAll();

            TasksViewModel.TaskDefinitions.Iter(td =>
            {
                td.Loading = false;
                td.UpdateTDState();
            });

            TasksViewModel.AllTasksTD.IsInactive = false;

            FormsViewModel.InvalidateAll();

            // Waits for the forms list refresh handlers before the task lists are invalidated.
            await EventBus.PublishAndWait(new FormsListRefreshRequested());

            TasksViewModel.InvalidateAll(); 
        
            // Not awaited, so task content loads while the remaining steps run and its failures
            // are not observed here.
            TasksViewModel.LoadContentAsync(Prelude.None, Prelude.None).ConfigureAwait(false);

            EventBus.Publish(new SyncCalloutStateChangeRequested(false));

            await FormsViewModel.RefreshData();

            // Only enqueues the callout; ShowCalloutHandler displays it on its next tick.
            ShowSyncCalloutNotification(syncInfo.SyncState);

            _userService
                .Sync
                .IfSome(
                    (Action<Sync>)(
                        sync =>
                        {
                            sync.State = syncInfo.SyncState;
                        }));

            InvalidateAll();

            // The deep link runs after the sync state and views are updated, so its steps see
            // refreshed data.
            if (syncInfo.SyncState == SyncState.Success)
                await _deepLinkService
                    .DeepLinkSequence
                    .Match(
                        Some: async (sequence) =>
                        {
                            if (syncInfo.SyncState == SyncState.Success)
                                await ExecuteDeepLinkSequence(sequence);
                        },
                        None: async () => {});
        }

        /// <summary>
        /// Polls every 200 ms and shows queued callouts one at a time, each for at least its
        /// Lifetime in milliseconds. Ends only when the token is cancelled, which throws from
        /// Task.Delay.
        /// </summary>
        private async Task ShowCalloutHandler()
        {
            while (true)
            {
                await Task.Delay(200, CancellationTokenSource?.Token ?? default);

                // For example, a 3000 ms callout stays up for about 15 ticks before the next one
                // is taken.
                if (_currentCalloutNotification != null
                        && (DateTime.Now - _calloutNotificationShowStarted).TotalMilliseconds < _currentCalloutNotification.Lifetime)
                    continue;

                // Both callouts are hidden on every tick once the current one has expired, so an
                // empty queue leaves nothing shown.
                SyncCalloutNotificationVisibility = false;
                UploadAllCalloutNotificationVisibility = false;

                if (_calloutNotificationsQueue.TryDequeue(out var notification))
                {
                    _currentCalloutNotification = notification;

                    CalloutNotificationMessage = _currentCalloutNotification.Message;

                    _calloutNotificationShowStarted = DateTime.Now;

                    // A target other than these two still becomes current and holds the slot for
                    // its lifetime without showing either callout.
                    switch (_currentCalloutNotification.Target)
                    {
                        case CalloutNotificationTarget.UploadAll:
                            UploadAllCalloutNotificationVisibility = true;
                            break;
                        case CalloutNotificationTarget.Sync:
                            SyncCalloutNotificationVisibility = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Replays a deep link as a sequence of app states, one per step, then checks the target
        /// and clears the pending link.
        /// </summary>
        private async Task ExecuteDeepLinkSequence(DeepLinkSequence sequence)
        {
            try
            {
                // Reset in finally, so an exception in any step still clears the flag.
                IsDeepLinkExecutionInProgress = true;

                var dl = new
                {
                    sequence,
                    queue = new Queue<AppState>(sequence.Sequence)
                };

                // Unchecking the switch on the main window moves the task view from list to cards
                // before navigation starts.
                await dl.sequence.DeepLink.TaskViewMode.IfSomeAsync(async tvm => {
                    if (tvm == TaskViewMode.Cards && TasksViewModel.TaskViewMode == TaskViewMode.List)
                    {
                        await UIInvokeAsync(
                            () =>
                            {
                                ((MainWindow)Application.Current.MainWindow).TaskViewModeSwitchCheckbox.IsChecked = false;
                            });
                    }
                });

                while(dl.queue.Count > 0)
                {
                    var state = dl.queue.Dequeue();

                    // When the sequence has no DeepLinkRecord step but opens settings or an
                    // interview overview, each step goes through the switch below. Any other step
                    // in such a sequence sets no state but is still logged.
                    if (!dl.sequence.Sequence.Contains(AppState.DeepLinkRecord)
                        && dl.sequence.Sequence.Any(a => a == AppState.SettingsViewOpen || a == AppState.InterviewOverviewOpen))
                    {
                        await UIInvokeAsync(
                            async () =>
                            {
                                switch (state)
                                {
                                    case AppState.SettingsViewOpen:
                                        _appStateManager.SetState(AppState.SettingsViewOpen);

                                        // A new settings list view model is created on each such
                                        // step.
                                        var slVM = _settingsListViewModelFactory.CreateViewModel();
                                        SettingsViewModel.CurrentViewModel = slVM;
                                        break;
                                    case AppState.InterviewOverviewOpen:
                                        _appStateManager.SetState(AppState.InterviewOverviewOpen);

                                        await OpenInterviewOverviewHandler();
                                        break;
                                }
                            });
                    }
                    else
                    {
                        await UIInvoke(
                            () => _appStateManager.SetState(state));
                    }

                    Logger.Information($"DEEP LINK STEP EXECUTED: {state:F}");
                }

                // Runs after all steps; a false result shows a negative notification but the link
                // is still cleared.
                var deepLink = await CheckLinkTargetAvailability(sequence, true);

                if (!deepLink)
                {
                    NegativeNotification(NotificationTypes.DeepLinkNotAvailable);
                }

                // Both the service and the startup parameters are cleared so the same link is not
                // replayed by a later sync.
                _deepLinkService.SetDeepLinkSequenceToNone();
                _startupParameters.DeepLink = Prelude.None;
            }
            finally
            {
                IsDeepLinkExecutionInProgress = false;
            }
        }
    }
}
