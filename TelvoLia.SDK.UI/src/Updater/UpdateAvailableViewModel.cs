/*
 * Backs the update-available window with the offered appcast item, its change-log text and version
 * strings. Both commands publish an `AppUpdateAction`, which `UpdateAvailableWindow` listens for
 * to close itself and record the user's choice.
 */
using System;
using System.Reflection;
using NetSparkle;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.ViewModels;

namespace TelvoLia.SDK.UI.Updater
{
	public class UpdateAvailableViewModel : AbstractViewModel
	{
		public UpdateAvailableViewModel(IEventBus eventBus, AppCastItem appCastItem, string changeLogText) : base(eventBus)
		{
			AppCastItem = appCastItem;
			ChangeLogText = changeLogText;
			RemindMeLaterCommand = new ActionCommand<UpdateAvailableViewModel>(() =>
			{
				EventBus.Publish(new AppUpdateAction(AppUpdateEvents.RemindMeLater));
			}, this, UICommands.AppUpdateRemindMeLater);
			InstallUpdateCommand = new ActionCommand<UpdateAvailableViewModel>(() =>
			{
				EventBus.Publish(new AppUpdateAction(AppUpdateEvents.InstallUpdate));
			}, this, UICommands.AppUpdateInstallUpdate);
		}

		public AppCastItem AppCastItem { get; }
		public string ChangeLogText { get; }

		/// <summary>
		/// Null when no appcast item was given, leaving a blank version in the comparison text.
		/// </summary>
		public string NewVersion => AppCastItem?.Version;

		public string CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

		public string VersionComparisonText => $"SurveyDesk for Windows Desktop {NewVersion} is now available " +
									 $"(you have {CurrentVersion}).";

		public ActionCommand<UpdateAvailableViewModel> RemindMeLaterCommand { get; }
		public ActionCommand<UpdateAvailableViewModel> InstallUpdateCommand { get; }
	}
}
