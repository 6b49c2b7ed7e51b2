/*
 * Declares the view model of the web-based voting view; it is also an Autofac ILifetimeScope, so
 * dependencies can be resolved from it. It holds voting state, mode and enabled flags, the query
 * and label, and visibility or enabled flags for the edit, download-all, back and export-to-PDF
 * controls, each with a command. GetQuestionsIds returns a page's question ids asynchronously, and
 * GetExportToPdfFilename returns an Option because there may be no name.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Autofac;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI.Gallery;

namespace TelvoLia.SDK.Interfaces.UI;

#nullable disable
public interface IWebView : IViewModelBase, ILifetimeScope
{
  bool IsLoading { get; set; }
  bool ShowSpinner { get; }
  /// <summary>
  /// ShowSpinner is read-only, while ShowNativeSpinner can be set, so outside code controls only
  /// the native spinner.
  /// </summary>
  bool ShowNativeSpinner { get; set; }
  bool IsToolbarVisible { get; set; }
  VotingState VotingState { get; set; }
  VotingMode VotingMode { get; }
  bool VotingEnabled { get; set; }
  string Query { get; }
  string Label { get; }
  ICommand BackButtonPressedCommand { get; }
  ICommand CancelAllDownloadsCommand { get; }
  bool EditButtonVisible { get; }
  bool DownloadAllButtonVisible { get; }
  bool DownloadAllButtonEnabled { get; }
  bool BackButtonEnabled { get; }
  bool ExportToPdfVisible { get; }
  bool ExportToPdfEnabled { get; }
  bool ExportToPDFDebugMode { get; set; }
  string ExportToPdfButtonToolTip { get; }
  bool CancelExportToPdfVisible { get; }
  bool IsExportToolbarEnabled { get; }
  IGalleryViewModel GalleryModel { get; }

  ICommand SwitchViewToEditModeCommand { get; }
  ICommand VotingDownloadAllAttachmentsCommand { get; }
  ICommand VotingGoBackCommand { get; }
  ICommand ExportToPdfCommand { get; }
  ICommand CancelExportToPdfCommand { get; }

  void OpenDevTool();
  AppState GetNewAppState(VotingMode votingMode);
  Task<long[]> GetQuestionsIds(int pageIndex);
  Task<Option<string>> GetExportToPdfFilename();
}
