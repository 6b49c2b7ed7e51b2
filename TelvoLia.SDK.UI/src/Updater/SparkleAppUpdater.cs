/*
 * Wraps a NetSparkle updater behind `IAppUpdater`, routing its UI through `UIFactory` and its
 * logging through the updater logger. `CheckForNewVersion` runs the quiet check, and if an update
 * exists it downloads the release notes and asks NetSparkle to show the update window.
 * `CheckForNewVersionQuietly` only reports the check's result. Download failures close the
 * progress window, show an error and publish a cancellation event.
 */
using Autofac.Features.AttributeFilters;
using System;
using System.Threading.Tasks;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using Serilog;

namespace TelvoLia.SDK.UI.Updater
{
	public class SparkleAppUpdater : IAppUpdater
	{
		readonly ILogger _logger;
		private readonly IHttpClient _httpClient;
		private readonly NetSparkle.Sparkle _sparkle;
		private readonly IEventBus _eventBus;

		public SparkleAppUpdater(IEventBus eventBus, IHttpClient httpClient, [KeyFilter("updaterLogger")] ILogger logger)
		{
			_eventBus = eventBus;
			_httpClient = httpClient;
			_logger = logger;
			// TELVOLIA_APPCAST_URL, when set, points the update check at another appcast (e.g. on this machine).
			_sparkle = new NetSparkle.Sparkle(Environment.GetEnvironmentVariable("TELVOLIA_APPCAST_URL") ?? "https://updates.example/appcast.xml", null, NetSparkle.Enums.SecurityMode.Unsafe)
			{
				ShowsUIOnMainThread = true,
				UIFactory = new UIFactory(_eventBus),
				LogWriter = new AppUpdaterLogger(_logger),
				CustomInstallerArguments = string.Empty
			};
			// Silent mode adds `/quiet`, but only on the per-user branch below; a machine-wide
			// install keeps empty installer arguments.
			var silentUpdateArgs = WinApiImports.GetSilentUpdateState() is true ? " /quiet " : string.Empty;

			bool isAppInstalledJustForMe = WinApiImports.IsAppInstalledJustForMe();
			if (isAppInstalledJustForMe)
				_sparkle.CustomInstallerArguments = $"{" ALLUSERS=2 MSIINSTALLPERUSER=1 " + silentUpdateArgs}";

			// Closes progress, then `UIFactory.ShowDownloadErrorMessage` shows a warning through
			// the download view model, and finally listeners learn the download was cancelled.
			_sparkle.DownloadError += delegate
			{
				_sparkle.ProgressWindow.ForceClose();
				_sparkle.UIFactory.ShowDownloadErrorMessage(string.Empty, string.Empty);
				_eventBus.Publish(new AppUpdateDownloadCanceled());
			};
		}

		public async Task<NetSparkle.UpdateInfo> CheckForNewVersion()
		{
			try
			{
				var updateInfo = await this.CheckForNewVersionQuietly();

				if (updateInfo.Status is NetSparkle.Enums.UpdateStatus.UpdateAvailable)
				{
					// Each update's `ReleaseNotesLink` is overwritten with the fetched notes text,
					// which `UIFactory` then hands to the view model as change-log text; all
					// fetches are awaited before the window is shown.
					await updateInfo.Updates.Map(async update =>
					{
						string changeLogText = await _httpClient.GetStringAsync(update.ReleaseNotesLink);
						return update.ReleaseNotesLink = changeLogText;
					}).WhenAll();

					_sparkle.ShowUpdateNeededUI(false);
				}

				return updateInfo;
			}
			catch (Exception ex)
			{
				// Failures inside `CheckForNewVersionQuietly` are logged there and rethrown, so
				// they reach this log a second time before being rethrown again.
				_logger.Error("An exception occured during check for updates: " + ex.Message + " " + ex.StackTrace);
				throw;
			}
		}

		public async Task<NetSparkle.UpdateInfo> CheckForNewVersionQuietly()
		{
			try
			{
				return await _sparkle.CheckForUpdatesQuietly();
			}
			catch (Exception ex)
			{
				_logger.Error("An exception occured during check for updates: " + ex.Message + " " + ex.StackTrace);
				throw;
			}
		}
	}
}
