/*
 * Serves as the updater's download progress window by implementing IDownloadProgress. It turns
 * those callbacks into event bus messages for the view model, and turns the view model's cancel
 * and install events back into window actions. Progress and a valid finish are published to the
 * bus. A cancel closes the window, and install re-enables the owner and raises InstallAndRelaunch
 * for whoever created the window. When the main window is active at construction it becomes the
 * owner and stays disabled until this window closes.
 */
using System;
using System.Windows;
using NetSparkle.Interfaces;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Updater;

public partial class AppUpdateDownloadWindow : Window, IDownloadProgress
{
    public AppUpdateDownloadWindow(AppUpdateDownloadViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;

        DataContext = ViewModel;
        ViewModel.EventBus.Subscribe<AppUpdateDownloadCanceled>(@event =>
        {
            // Bus handlers run on whatever thread publishes, so Close and re-enabling the owner
            // are marshalled through the application dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Close();
                this.EnableWindow();
            });
        }, SubscriptionLifetime.Permanent);
        ViewModel.EventBus.Subscribe<AppUpdateInstallAndRelaunch>(@event =>
        {
            Application.Current.Dispatcher.Invoke(this.EnableWindow);
            // The event is raised on the publishing thread, not through the dispatcher, and this
            // window is left open.
            InstallAndRelaunch?.Invoke(this, new EventArgs());
        }, SubscriptionLifetime.Permanent);
        // Both subscriptions end with the window, however it is closed, and the owner is restored
        // then too, as a forced close leaves the cancel event no handler.
        Closed += (_, _) =>
        {
            this.EnableWindow();
            ViewModel.EventBus.Unsubscribe<AppUpdateDownloadCanceled>();
            ViewModel.EventBus.Unsubscribe<AppUpdateInstallAndRelaunch>();
        };
        if (Application.Current.MainWindow.IsActive)
        {
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.DisableWindow();
        }
    }

    public AppUpdateDownloadViewModel ViewModel { get; }

    public event EventHandler InstallAndRelaunch;

    public bool DisplayErrorMessage(string errorMessage)
    {
        return true;
    }

    bool IDownloadProgress.ShowDialog()
    {
        // The WPF ShowDialog result is a nullable bool; only an explicit true counts, so a close
        // with no result gives false.
        return base.ShowDialog() == true;
    }

    public void FinishedDownloadingFile(bool isDownloadedFileValid)
    {
        // An invalid file publishes nothing, so the view model stays in its progress state and
        // never shows as downloaded.
        if (isDownloadedFileValid) 
            ViewModel.EventBus.Publish(new AppUpdateDownloadCompleted());
    }

    public void ForceClose()
    {
        Close();
    }

    public void OnDownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
    {
        // Byte counts and percent pass through unchanged; formatting happens in the view model's
        // labels.
        ViewModel.EventBus.Publish(new AppUpdateDownloadProgressChanged(e.BytesReceived, e.TotalBytesToReceive, e.ProgressPercentage));
    }

    public void SetDownloadAndInstallButtonEnabled(bool shouldBeEnabled)
    {
        
    }
}
