// Stand-in for the NetSparkle updater package (not served here): the UI contracts that 012
// Updater (UIFactory, UpdateAvailableWindow, AppUpdateDownloadWindow) implements, with the
// members Sparkle and SparkleAppUpdater call, and the enums they use.
using System.Drawing;
using System.Net;
using NetSparkle.Enums;

namespace NetSparkle.Interfaces
{
    public interface IUIFactory
    {
        IDownloadProgress CreateProgressWindow(AppCastItem item, Icon applicationIcon);
        IUpdateAvailable CreateSparkleForm(Sparkle sparkle, AppCastItem[] updates, Icon applicationIcon, bool isUpdateAlreadyDownloaded = false);
        void ShowDownloadErrorMessage(string message, string appcastUrl, Icon applicationIcon = null);
        void ShowUnknownInstallerFormatMessage(string downloadFileName, Icon applicationIcon = null);
    }

    /// <summary>The offer of an update; UserResponded is raised once Result holds the user's answer.</summary>
    public interface IUpdateAvailable
    {
        UpdateAvailableResult Result { get; }
        AppCastItem CurrentItem { get; }
        event EventHandler UserResponded;
        void Show();
        void Close();
    }

    /// <summary>The download window; InstallAndRelaunch is raised when the user asks to install.</summary>
    public interface IDownloadProgress
    {
        event EventHandler InstallAndRelaunch;
        bool ShowDialog();
        void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e);
        void FinishedDownloadingFile(bool isDownloadedFileValid);
        void ForceClose();
    }
}

namespace NetSparkle.Enums
{
    /// <summary>Unsafe: appcast and installer are taken without a signature check (the only mode here).</summary>
    public enum SecurityMode
    {
        Unsafe
    }

    public enum UpdateAvailableResult
    {
        None,
        InstallUpdate,
        RemindMeLater
    }
}

// Imported by WpfWebView.ResponseInfoAndCommands.cs; nothing in it is used.
namespace NetSparkleUpdater.Enums { internal static class NamespaceMarker { } }
