/*
 * Supplies NetSparkle with this application's own WPF windows. `CreateProgressWindow` remembers
 * the download view model it builds, so a later download error can show its warning on that same
 * window. `CreateSparkleForm` builds the update-available window for a single update. The
 * remaining notification hooks are left empty, so those NetSparkle messages are not shown.
 */
using System;
using System.Drawing;
using System.Linq;
using NetSparkle.Interfaces;
using NetSparkle;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.SDK.UI.Updater
{
	public class UIFactory : IUIFactory
	{
		private readonly IEventBus _eventBus;
		private AppUpdateDownloadViewModel _appUpdateDownloadViewModel;

		public UIFactory(IEventBus eventBus)
		{
			_eventBus = eventBus;
		}

		public IDownloadProgress CreateProgressWindow(AppCastItem item, Icon applicationIcon)
		{
			_appUpdateDownloadViewModel = new AppUpdateDownloadViewModel(_eventBus, item);
			return new AppUpdateDownloadWindow(_appUpdateDownloadViewModel);
		}

		public IUpdateAvailable CreateSparkleForm(Sparkle sparkle, AppCastItem[] updates, Icon applicationIcon, bool isUpdateAlreadyDownloaded = false)
		{
			// Reversing and taking the head selects the last array element, e.g. `[a, b]` gives
			// `b`; an empty array returns null.
			return updates
				.AsEnumerable()
				.Reverse()
				.HeadOrNone()
				.Match(update =>
				{
					// `ReleaseNotesLink` holds note text rather than a link once
					// `SparkleAppUpdater.CheckForNewVersion` has replaced it.
					var updateViewModel = new UpdateAvailableViewModel(_eventBus, update, update.ReleaseNotesLink);
					return new UpdateAvailableWindow(updateViewModel);
				}, () => null as UpdateAvailableWindow);
		}

		public void Init() { }

		public void ShowCannotDownloadAppcast(string appcastUrl, Icon applicationIcon = null) { }

		public void ShowDownloadErrorMessage(string message, string appcastUrl, Icon applicationIcon = null)
		{
			// Does nothing if no progress window has been created yet, since the view model is
			// then null.
			_appUpdateDownloadViewModel?.ShowWarningDialog("The update cannot be downloaded due to an error. Please, try again.", "Download failed");
		}

		public void ShowToast(AppCastItem[] updates, Icon applicationIcon, Action<AppCastItem[]> clickHandler) { }

		public void ShowUnknownInstallerFormatMessage(string downloadFileName, Icon applicationIcon = null) { }

		public void ShowVersionIsSkippedByUserRequest(Icon applicationIcon = null) { }

		public void ShowVersionIsUpToDate(Icon applicationIcon = null) { }
	}
}
