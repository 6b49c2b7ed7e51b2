/*
 * Declares the contract for the application's root view model, which holds shell state shared
 * across pages. It exposes the forms and tasks view models and pages, the selected form or task
 * definition, and flags for which navigation section is selected or expanded. Outside code can set
 * the navigation pane's layout through its heights, width and shift values. Sync and upload
 * progress is tracked through per-stage flags, progress counters and stage text, and read-only
 * visibility flags for callouts and progress sit beside them. Commands cover navigation, sync,
 * upload-all, logout, help and context search.
 */
#nullable disable
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.Interfaces.UI;

public interface IRootViewModel : IViewModelBase
{
  bool Synced { get; set; }
  string Username { get; }
  bool StartFormButtonVisible { get; }
  bool FormsTabVisible { get; }
  bool TasksTabVisible { get; }
  IPage InitialPage { get; }
  string CurrentPageTitle { get; set; }
  IFormsPage FormsPage { get; }
  ITasksPage TasksPage { get; }
  IFormsViewModel FormsViewModel { get; }
  ITasksViewModel TasksViewModel { get; }
  /// <summary>
  /// Declared apart from TasksViewModel, so an implementation may return a different tasks view
  /// model here than the fixed one above; GetActiveTasksViewModel returns an Option instead.
  /// </summary>
  ITasksViewModel CurrentTasksViewModel { get; }
  Option<IFormViewModel> SelectedForm { get; set; }
  ITaskDefinitionViewModel SelectedTaskDefinition { get; set; }
  bool IsTeamTasksSelected { get; }
  /// <summary>
  /// Content max height, fixed rows height and width are all settable here, and
  /// UpdateNavPaneContentMaxHeight below also takes a new height.
  /// </summary>
  double NavPaneContentMaxHeight { get; set; }
  double NavPaneFixedRowsHeight { get; set; }
  int NavPaneWidth { get; set; }
  bool TasksExpanded { get; set; }
  bool TasksSelected { get; }
  bool FormsSelected { get;  }
  bool FormsExpanded { get; set; }
  double TasksTabOpacity { get; set; }
  double FormsTabOpacity { get; set; }
  bool TabsMetadataLoaded { get; set; }
  bool FormsMetadataLoaded { get; set; }
  bool TaskDefinitionsMetadataLoaded { get; set; }
  bool SettingsSelected { get; set; }
  bool CustomLinksPanelSelected { get; set; }
  ICustomLinksViewModel CustomLinksViewModel { get; }
  bool CustomLinksAvailable { get; }
  bool NavPaneShifted { get; set; }
  bool NavPaneExpanded { get; set; }
  int NavPaneShift { get; set; }
  bool IsDeepLinkExecutionInProgress { get; }
  object CurrentContent { get; set; }
  bool UploadStageStarted { get; set; }
  /// <summary>
  /// The three stages are upload, sync settings and download, each with a started flag here and a
  /// completed flag below; only sync settings and download also have an initial-state flag.
  /// </summary>
  bool SyncSettingStageStarted { get; set; }
  bool DownloadStageStarted { get; set; }
  bool SyncSettingStageInitialState { get; set; }
  bool DownloadStageInitialState { get; set; }
  bool UploadStageCompleted { get; set; }
  bool SyncSettingStageCompleted { get; set; }
  bool DownloadStageCompleted { get; set; }
  /// <summary>
  /// Plain ints; the interface fixes no range or scale for these progress values.
  /// </summary>
  int UploadAllProgress { get; set; }
  int SyncProgress { get; set; }
  string UploadAllStage { get; set; }
  SyncStages SyncStage { get; set; }
  string SyncSubStage { get; set; }
  ImageSource CalloutImage { get; }
  bool UploadAllCalloutNotificationVisibility { get; set; }
  /// <summary>
  /// Read-only, unlike the settable UploadAllCalloutNotificationVisibility above, so bindings can
  /// observe it while only the implementation decides its value; the sync pair below follows the
  /// same split.
  /// </summary>
  bool UploadAllCalloutNotificationVisibilityAccordingToWindowState { get; }
  bool SyncCalloutNotificationVisibility { get; set; }
  bool SyncNotSucceedVisibility { get; }
  bool MainProgressVisibility { get; }
  bool SyncCalloutNotificationVisibilityAccordingToWindowState { get; }
  string CalloutNotificationMessage { get; set; }
  /// <summary>
  /// StartFormCommand, LogoutCommand and UploadAllCommand are get-only, while most other commands
  /// here have public setters and can be assigned after construction.
  /// </summary>
  ICommand StartFormCommand { get; }
  ICommand LogoutCommand { get; }
  ICommand ToggleMyTasksList { get; set; }
  ICommand ToggleFormsList { get; set; }
  ICommand NavigateToTasksCommand { get; set; }
  ICommand NavigateToDashboardsCommand { get; set; }
  bool DashboardsSelected { get; set; }
  ICommand NavigateToFormsCommand { get; set; }
  ICommand NavigateToSettingsCommand { get; set; }
  ICommand ToggleCustomLinksVisisbilityCommand { get; set; }
  ICommand StartSyncCommand { get; set; }
  ICommand CancelSyncCommand { get; set; }
  ICommand UploadAllCommand { get; }
  ICommand ShowStopUploadAllDialogCommand { get; set; }
  ICommand ShowStopSyncDialogCommand { get; set; }
  ICommand ToggleNavpaneShiftCommand { get; set; }
  ICommand HelpCommand { get; set; }
  bool IsTasksCollapsed { get; set; }
  bool IsFormsCollapsed { get; set; }
  /// <summary>
  /// Separate read-only counters for responses, tasks and all not-uploaded items, with a visibility
  /// flag for the counter.
  /// </summary>
  int NonUploadedResponsesCount { get; }
  int NonUploadedTasksCount { get; }
  bool UploadAllIsEnabled { get; }
  int NotUploadedItemsCount { get; }
  bool NotUploadedItemsCounterVisible { get; }
  bool SyncIsEnabled { get; }
  bool SyncInProgress { get; }
  bool SyncAnimationInProgress { get; }
  bool SyncImageVisible { get; }
  /// <summary>
  /// The context search group is a support flag, a watermark string, the ISearchService, and
  /// settable apply and clear commands.
  /// </summary>
  bool IsFilterByTextSupport { get; }
  string ContextSearchWatermark { get; }
  ISearchService SearchService { get; }
  ICommand ContextSearchCommand { get; set; }
  ICommand ContextSearchClearCommand { get; set; }
  bool LogoutStarted { get; set; }

  // Methods
  void ShiftNavPane();
  void OverlayNavPane();
  void MinimizeNavPane();
  void UnsubscribeBusinessLayerEvents();
  bool CalloutMayBeShown();
  /// <summary>
  /// onNavigationCompleted defaults to an empty Option and clearSearchIfAvailable to true, so a
  /// bare NavigateTo&lt;TPage&gt;() passes no callback and asks for search clearing; the reached
  /// page is returned as IPage.
  /// </summary>
  IPage NavigateTo<TPage>(Option<Action> onNavigationCompleted = default, bool clearSearchIfAvailable = true) where TPage : IPage;
  void NavigateToInitialPage();
  void DoPostLogoutCleanup();
  Option<ITasksViewModel> GetActiveTasksViewModel();
  /// <summary>
  /// Asynchronous; IsDeepLinkExecutionInProgress is the read-only flag exposed alongside it.
  /// </summary>
  Task ProcessDeepLink();
  void UpdateNavPaneContentMaxHeight(double newHeight);
  void NotifyBrandChanged();
}
