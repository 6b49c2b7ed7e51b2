/*
 * Declares the contract for the settings view model. It holds the UserSettings entity, read-only
 * option and status flags, alert messages, and commands for update, help, language change and a
 * one-off full sync. Only ChangeLanguageWithSync and ExportToPDFManualDelay are settable, and
 * LoadContent is asynchronous.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using TelvoLia.SDK.DTO.Entities;

namespace TelvoLia.SDK.Interfaces.UI;

public interface ISettingsViewModel : IViewModelBase
{
  UserSettings Settings { get; }
  string AppVersion { get; }
  bool ForceFullSync { get; }
  bool UploadWhenOnline { get; }
  bool Autosave { get; }
  bool UpdateAvailable { get; }
  bool UnsupportedOsVersion { get; }
  string ChangeLanguageText { get; }
  bool IsMultilingualAvailable { get; }
  bool ChangeLanguageWithSync { get; set; }
  string LastUploadAlertMessage { get; }
  string LastDownloadAlertMessage { get; }
  long ExportToPDFManualDelay { get; set; }
  bool ExportToPDFFeatureEnabled { get; }
  bool ForceFullSyncAsSingleActionEnabled { get; }
  ICommand UpdateCommand { get; }
  ICommand HelpCommand { get; }
  ICommand ChangeLanguageCommand { get; }
  ICommand ForceFullSyncAsSingleActionCommand { get; }

  void UnsubscribeEvents();
  Task LoadContent();
}
