/*
 * Shows the update offer as a modal WPF dialog over the main window. It sets the UI language and
 * binds to its view model, then waits for an `AppUpdateAction` from the view model's commands. On
 * that event it unsubscribes, closes, maps the action to NetSparkle's result and raises
 * `UserResponded`.
 */
using System;
using System.Windows;
using NetSparkle.Enums;
using NetSparkle.Interfaces;
using NetSparkle;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.UI.Localization;

namespace TelvoLia.SDK.UI.Updater
{
	public partial class UpdateAvailableWindow : Window, IUpdateAvailable
	{
		public UpdateAvailableWindow(UpdateAvailableViewModel viewModel)
		{
			InitializeComponent();
			// Announces the system language before binding so localized text matches it.
			viewModel.EventBus.Publish(new LanguageChanging(Localization.Localization.SystemLanguage.LangId));
			ViewModel = viewModel;
			DataContext = ViewModel;
			Result = UpdateAvailableResult.None;

			// Stays subscribed until `NotifyUserResponded` removes it, so each window handles one
			// response.
			viewModel.EventBus.Subscribe<AppUpdateAction>(NotifyUserResponded, SubscriptionLifetime.Permanent);
			// Owner and centering apply only when the main window is active; the `DisableWindow`
			// call here is paired with `EnableWindow` in `NotifyUserResponded`.
			if (Application.Current.MainWindow.IsActive)
			{
				Owner = Application.Current.MainWindow;
				WindowStartupLocation = WindowStartupLocation.CenterOwner;
				this.DisableWindow();
			}
		}

		private void NotifyUserResponded(AppUpdateAction @event)
		{
			// Runs on the application dispatcher because closing a WPF window and updating its
			// state must happen on the UI thread.
			Application.Current.Dispatcher.Invoke(() =>
			{
				ViewModel.EventBus.Unsubscribe<AppUpdateAction>(NotifyUserResponded);
				this.Close();

				// Any other action value leaves the result as `None`.
				Result = @event.Action switch
				{
					AppUpdateEvents.RemindMeLater => UpdateAvailableResult.RemindMeLater,
					AppUpdateEvents.InstallUpdate => UpdateAvailableResult.InstallUpdate,
					_ => UpdateAvailableResult.None
				};
				this.EnableWindow();
				UserResponded?.Invoke(this, new EventArgs());
			});
		}

		public UpdateAvailableViewModel ViewModel { get; }
		public UpdateAvailableResult Result { get; set; }
		public AppCastItem CurrentItem => ViewModel.AppCastItem;

		public event EventHandler UserResponded;

		public void BringToFront() { }
		public void HideReleaseNotes() { }
		public void HideRemindMeLaterButton() { }
		public void HideSkipButton() { }

		/// <summary>
		/// `ShowDialog` makes NetSparkle's `Show` block until the window closes.
		/// </summary>
		void IUpdateAvailable.Show()
		{
			base.ShowDialog();
		}

		void IUpdateAvailable.Close() => base.Close();
	}
}
