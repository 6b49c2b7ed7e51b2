/*
 * Decides when a get-more prompt is shown and raises the download limit when the prompt is used. A
 * sync-state subscription keeps IsSyncing current, which hides the prompt while a sync runs. The
 * injected delegate is called again on every read of Visible and Count, so these always reflect
 * its latest count, limit and lock state. The command adds the feature service's limit to the
 * stored one, saves it and then requests a full sync.
 */
using System;
using System.Windows.Input;
using LanguageExt;
using Serilog;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Commands;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels
{
    public class GetMoreViewModel : ViewModelBase, IGetMoreViewModel
    {
        private readonly Func<(long Count, long Limit, bool IsLocked)> _getParams;
        private readonly IFeatureService _featureService;

        private bool _isSyncing;

        public GetMoreViewModel(IEventBus eventBus, IUserContext userContext, ISettingsService settingsService,
            IFeatureService featureService, Func<(long Count, long Limit, bool IsLocked)> getParams,
            ILogger parrentLogger) : base(eventBus, userContext, parrentLogger)
        {
            _featureService = featureService;
            _getParams = getParams;
            EventBus.Subscribe(
                (Action<SyncStateChanged>)(@event =>
                {
                    // Only the Started state counts as syncing, so any other state lets the prompt
                    // show again if its other conditions hold.
                    IsSyncing = @event.State.In(SyncState.Started);
                    InvalidateAll();
                }),
                SubscriptionLifetime.Scoped,
                UserContext);

            GetMoreCommand = new RelayCommand<IGetMoreViewModel>(async @_ =>
                {
                    var (limit, exceeded) = _featureService.GetItemDownloadLimitations();
                    if (!exceeded) return;

                    var settings = settingsService.GetSettings();
                    // A stored limit of zero or less falls back to the service limit. With a
                    // service limit of 100, a stored 0 becomes 200 and a stored 300 becomes 400.
                    var currentLimit = settings.ItemsDownloadLimit > 0 ? settings.ItemsDownloadLimit : limit;
                    var newLimit = settings with { ItemsDownloadLimit = currentLimit + limit };

                    await settingsService.UpdateSettings(newLimit);
                    EventBus.Publish(new SyncRequested(SyncType.Full, SyncTriggeredBy.GetMore));
                },
                this,
                UICommands.GetMoreItems,
                Some(() => true));
        }

        public bool IsSyncing
        {
            get { return _isSyncing; }
            set
            {
                _isSyncing = value;
                InvalidateAll();
            }
        }

        public ICommand GetMoreCommand { get; }

        public bool Visible
        {
            get
            {
                if (!_featureService.IsFeatureAvaiable(AppFeatures.win_getMore_opx647) || IsSyncing)
                    return false;

                var (count, limit, isLocked) = _getParams();
                if (!isLocked) return false;

                var (exceedLimit, isTolCount) = _featureService.GetItemDownloadLimitations();

                // Needs the service's flag, a Limit above the service's first value, and a Limit
                // above Count. For example, service values (100, true) with Count 120, Limit 500
                // and a lock give true.
                return isTolCount && limit > exceedLimit && limit > count;
            }
        }

        public long Count => _getParams().Item1;
    }
}
