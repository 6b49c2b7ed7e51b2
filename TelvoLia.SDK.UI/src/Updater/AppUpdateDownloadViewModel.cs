/*
 * Holds the state of the update download window. Download progress events from the event bus fill
 * the byte counts and the percent, and a completion event sets IsDownloaded; each is followed by
 * InvalidateAll so that bound views refresh. The two commands publish events rather than acting
 * directly. Cancel first opens a custom dialog and hands it the callback that publishes
 * AppUpdateDownloadCanceled, while install publishes AppUpdateInstallAndRelaunch at once. The size
 * and percent labels are computed each time they are read, from the stored fields.
 */
using System;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.ViewModels;

namespace TelvoLia.SDK.UI.Updater;

public class AppUpdateDownloadViewModel : AbstractViewModel
{
    public AppUpdateDownloadViewModel(IEventBus eventBus, NetSparkle.AppCastItem appCastItem) : base(eventBus)
    {
        _appCastItem = appCastItem;

        // The four resource strings fill the dialog's message, title and two button labels. The
        // final delegate is what the dialog is given to publish the cancel event, so this command
        // never cancels anything by itself.
        CancelCommand = new ActionCommand<AppUpdateDownloadViewModel>(() => ShowCustomCancelDialog(
            GetResource("App.DownloadUpdate.CancelDialog.Message"),
            GetResource("App.DownloadUpdate.CancelDialog.Title"),
            GetResource("App.DownloadUpdate.CancelDialog.CancelButtonLabel"),
            GetResource("App.DownloadUpdate.CancelDialog.ContinueButtonLabel"),
            () => EventBus.Publish(new AppUpdateDownloadCanceled())),
            this);

        InstallUpdateCommand = new ActionCommand<AppUpdateDownloadViewModel>(() => EventBus.Publish(new AppUpdateInstallAndRelaunch()), this);

        // This one is registered without a lifetime argument, unlike the completion subscription
        // below.
        EventBus.Subscribe<AppUpdateDownloadProgressChanged>(OnDownloadProgressChanged);
        // The Permanent lifetime keeps the subscription for as long as the bus lives. A second view
        // model would also react to every completion.
        EventBus.Subscribe<AppUpdateDownloadCompleted>(@event =>
        {
            IsDownloaded = true;
            // The setter notifies only IsDownloaded, and the derived labels raise no notice of
            // their own, so refreshing them is left to InvalidateAll.
            InvalidateAll();
        }, SubscriptionLifetime.Permanent);
    }

    private void OnDownloadProgressChanged(AppUpdateDownloadProgressChanged @event)
    {
        var downloaded = @event.Downloaded;
        var total = @event.Total;
        var percent = @event.Percent;
        Downloaded = downloaded;
        Total = total;
        Percent = percent;
        // Each setter raises its own change notice; InvalidateAll then runs once per event for the
        // computed labels.
        InvalidateAll();
    }

    public ActionCommand<AppUpdateDownloadViewModel> CancelCommand { get; }
    public ActionCommand<AppUpdateDownloadViewModel> InstallUpdateCommand { get; }

    private bool _isDownloaded;
    public bool IsDownloaded
    {
        get => _isDownloaded;
        set
        {
            _isDownloaded = value;
            OnPropertyChanged(nameof(IsDownloaded));
        }
    }
    private long _downloaded;
    public long Downloaded
    {
        get => _downloaded;
        set
        {
            _downloaded = value;
            OnPropertyChanged(nameof(Downloaded));
        }
    }
    private long _total;
    public long Total
    {
        get => _total;
        set
        {
            _total = value;
            OnPropertyChanged(nameof(Total));
        }
    }
    private int _percent;
    public int Percent
    {
        get => _percent;
        set
        {
            _percent = value;
            OnPropertyChanged(nameof(Percent));
        }
    }
    /// <summary>
    /// Bytes become megabytes by dividing by 1024 twice. Downloaded 5242880 and Total 10485760 give
    /// "5.00 MB of 10.00 MB", and once IsDownloaded is set only "10.00 MB" shows. Total is printed
    /// as received from the progress event.
    /// </summary>
    public string DownloadedSizeLabel => IsDownloaded ? $"{Total / 1024d / 1024d:0.00} MB" : $"{Downloaded / 1024d / 1024d:0.00} MB of {Total / 1024d / 1024d:0.00} MB";
    public string DownloadedPercentLabel => $"{Percent}%";

    private readonly NetSparkle.AppCastItem _appCastItem;
}
