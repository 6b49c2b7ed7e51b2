/*
 * Finishes a sync in the UI and runs the callout notification loop for the root view model. DoSync
 * reloads form responses, resets the task definitions and refreshes the form and task lists in a
 * fixed order. It then records the sync state and, only after a successful sync, runs any pending
 * deep link sequence. ShowCalloutHandler polls a queue and shows one notification at a time until
 * its lifetime runs out.
 */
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
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.UI.ViewModels.TaskManagement;

namespace TelvoLia.SDK.UI.ViewModels
{
    public partial class RootViewModel : 
        ViewModelBase,
        IRootViewModel
    {
        /// <summary>
        /// The form reload and the forms list refresh are awaited, so the task list is invalidated
        /// only after both finish.
        /// </summary>
        private async Task DoSync(SyncInfo syncInfo)
        {
            Synced = true;
            FormsMetadataLoaded = true;
            TaskDefinitionsMetadataLoaded = true;
            TabsMetadataLoaded = true;
            
            // Every form reloads its responses concurrently; the lists below are invalidated only
            // after all reloads finish.
            await FormsViewModel.Forms.Map(f => f.LoadReponses()).WhenAll();

            // Each definition's Loading flag is cleared and its state recomputed before the task
            // lists are invalidated.
            TasksViewModel.TaskDefinitions.Iter(td =>
            {
                td.Loading = false;
                td.UpdateTDState();
            });

            TasksViewModel.AllTasksTD.IsInactive = false;

            FormsViewModel.InvalidateAll();

            // This is awaited, so TasksViewModel.InvalidateAll runs only after the returned task
            // completes.
            await EventBus.PublishAndWait(new FormsListRefreshRequested());

            TasksViewModel.InvalidateAll(); 
        
            // This call is not awaited, so DoSync continues while the task content loads.
            TasksViewModel.LoadContentAsync(Prelude.None, Prelude.None).ConfigureAwait(false);

            EventBus.Publish(new SyncCalloutStateChangeRequested(false));

            await FormsViewModel.RefreshData();

            ShowSyncCalloutNotification(syncInfo.SyncState);

            // The state is stored only when the user service holds a Sync value; otherwise nothing
            // happens.
            _userService
                .Sync
                .IfSome(
                    sync =>
                    {
                        sync.State = syncInfo.SyncState;
                    });

            InvalidateAll();

            // Deep links run only on success; the None branch completes at once.
            if (syncInfo.SyncState == SyncState.Succeeded)
                await _deepLinkService
                    .DeepLinkSequence
                    .Match(
                        Some: async (sequence) =>
                        {
                            if (syncInfo.SyncState == SyncState.Succeeded)
                                await ExecuteDeepLinkSequence(sequence);
                        },
                        None: async () => {});
        }

        private async Task ShowCalloutHandler()
        {
            while (true)
            {
                // A cancelled token makes Task.Delay throw, which ends the loop; the default token
                // never cancels.
                await Task.Delay(200, CancellationTokenSource?.Token ?? default);

                // With a Lifetime of 3000, the notification stays up until a tick finds at least
                // 3000 ms elapsed, so at most about one extra 200 ms tick.
                if (_currentCalloutNotification != null
                        && (DateTime.Now - _calloutNotificationShowStarted).TotalMilliseconds < _currentCalloutNotification.Lifetime)
                    continue;

                // Both callouts are hidden on every tick once nothing is active, so an empty queue
                // leaves them hidden.
                SyncCalloutNotificationVisibility = false;
                UploadAllCalloutNotificationVisibility = false;

                if (_calloutNotificationsQueue.TryDequeue(out var notification))
                {
                    _currentCalloutNotification = notification;
                    OnPropertyChanged(nameof(CalloutImage));

                    CalloutNotificationMessage = _currentCalloutNotification.Message;

                    _calloutNotificationShowStarted = DateTime.Now;

                    // A notification with any other target stays current but shows no callout for
                    // its lifetime.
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
    }
}
