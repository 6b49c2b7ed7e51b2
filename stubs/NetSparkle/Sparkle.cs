// Stand-in for the NetSparkle updater package (not served here): Sparkle as 012 SparkleAppUpdater
// drives it. CheckForUpdatesQuietly reads the appcast (RSS: each <item> has an <enclosure> with
// url and sparkle:version attributes, a <title> and a sparkle:releaseNotesLink; names are matched
// without their XML namespace) and keeps the items newer than the running program.
// ShowUpdateNeededUI offers them; on InstallUpdate the installer is downloaded with the progress
// window, and on InstallAndRelaunch it is run (msiexec for .msi) and the program restarts.
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;
using NetSparkle.Enums;
using NetSparkle.Interfaces;

namespace NetSparkle
{
    public class Sparkle(string appcastUrl, Icon applicationIcon, SecurityMode securityMode)
    {
        private List<AppCastItem> _updates = new();

        /// <summary>Always Unsafe: neither appcast nor installer is checked for a signature.</summary>
        public SecurityMode SecurityMode { get; } = securityMode;

        public bool ShowsUIOnMainThread { get; set; }

        public IUIFactory UIFactory { get; set; }

        public LogWriter LogWriter { get; set; } = new();

        /// <summary>Added to the installer's command line (to msiexec's for an .msi).</summary>
        public string CustomInstallerArguments { get; set; } = string.Empty;

        public IDownloadProgress ProgressWindow { get; private set; }

        public event EventHandler DownloadError;

        public async Task<UpdateInfo> CheckForUpdatesQuietly()
        {
            try
            {
                using var httpClient = new HttpClient();
                var appcast = XDocument.Parse(await httpClient.GetStringAsync(appcastUrl));
                var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
                _updates = appcast.Descendants().Where(e => e.Name.LocalName == "item").Select(ToAppCastItem)
                    .Where(item => Version.TryParse(item.Version, out var version) && version > currentVersion)
                    .OrderBy(item => Version.Parse(item.Version))
                    .ToList();
                LogWriter.PrintMessage("Appcast {0}: {1} update(s) newer than {2}", appcastUrl, _updates.Count, currentVersion);
                return new UpdateInfo(_updates.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable, _updates);
            }
            catch (Exception ex)
            {
                LogWriter.PrintMessage("Could not read the appcast {0}: {1}", appcastUrl, ex.Message);
                return new UpdateInfo(UpdateStatus.CouldNotDetermine);
            }
        }

        private static AppCastItem ToAppCastItem(XElement item)
        {
            string Element(string name) => item.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
            var enclosure = item.Elements().FirstOrDefault(e => e.Name.LocalName == "enclosure");
            string Attribute(string name) => enclosure?.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;
            return new AppCastItem
            {
                Title = Element("title"),
                Version = Attribute("version") ?? Element("version"),
                ReleaseNotesLink = Element("releaseNotesLink"),
                DownloadLink = Attribute("url")
            };
        }

        /// <summary>Offers the updates found by the last check; returns at once, the window shows on the UI thread.</summary>
        public void ShowUpdateNeededUI(bool isUpdateAlreadyDownloaded) => OnUIThread(() =>
        {
            var form = UIFactory.CreateSparkleForm(this, _updates.ToArray(), applicationIcon, isUpdateAlreadyDownloaded);
            if (form == null)
                return;
            form.UserResponded += (_, _) =>
            {
                // Started once the offer's window has gone.
                if (form.Result == UpdateAvailableResult.InstallUpdate)
                    OnUIThread(() => DownloadAndInstall(form.CurrentItem));
            };
            form.Show();
        });

        private void OnUIThread(Action action)
        {
            if (ShowsUIOnMainThread && Application.Current?.Dispatcher is { } dispatcher)
                dispatcher.BeginInvoke(action);
            else
                action();
        }

        private void DownloadAndInstall(AppCastItem item)
        {
            var uri = new Uri(item.DownloadLink);
            var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(uri.LocalPath));
            ProgressWindow = UIFactory.CreateProgressWindow(item, applicationIcon);
            using var webClient = new WebClient();
            webClient.DownloadProgressChanged += ProgressWindow.OnDownloadProgressChanged;
            webClient.DownloadFileCompleted += (_, e) =>
            {
                if (e.Cancelled)
                    return;
                if (e.Error != null)
                {
                    LogWriter.PrintMessage("Download of {0} failed: {1}", uri, e.Error.Message);
                    DownloadError?.Invoke(this, EventArgs.Empty);
                    return;
                }
                ProgressWindow.FinishedDownloadingFile(File.Exists(file) && new FileInfo(file).Length > 0);
            };
            ProgressWindow.InstallAndRelaunch += (_, _) => Install(file);
            webClient.DownloadFileAsync(uri, file);
            ProgressWindow.ShowDialog();
            // Closed before the end (cancelled): the download stops.
            if (webClient.IsBusy)
                webClient.CancelAsync();
        }

        private void Install(string file)
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            if (extension is not (".msi" or ".exe"))
            {
                UIFactory.ShowUnknownInstallerFormatMessage(Path.GetFileName(file), applicationIcon);
                return;
            }
            var installer = extension == ".msi"
                ? $"msiexec /i \"{file}\" {CustomInstallerArguments}"
                : $"\"{file}\" {CustomInstallerArguments}";
            LogWriter.PrintMessage("Running {0}", installer);
            // cmd waits for the installer, then starts the program again.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c start \"\" /wait {installer} & start \"\" \"{Environment.ProcessPath}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
            Application.Current?.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
    }

    /// <summary>The updater's log; 012 AppUpdaterLogger sends it to Serilog.</summary>
    public class LogWriter
    {
        public virtual void PrintMessage(string message, params object[] arguments) =>
            Trace.WriteLine(string.Format(message, arguments));
    }
}
