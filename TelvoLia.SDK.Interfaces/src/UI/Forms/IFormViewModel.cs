/*
 * Declares the contract for a single form's view model. It ties a Form model to its file manager,
 * its responses service and a sorted observable collection of IResponseViewModel. Settable flags
 * track whether data models, resources and responses have loaded, and other flags mark the form as
 * inactive or an old version. The navigation members create or open a response and pair it with a
 * query string, and GetPageUrl builds a page address from a page index and a query.
 */
using System;
using System.Security;
using System.Windows.Data;
using System.Windows.Input;
using LanguageExt;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Voting;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services.Forms;

namespace TelvoLia.SDK.Interfaces.UI.Forms;

#nullable disable
public interface IFormViewModel : IViewModelBase
{
  bool DataModelsLoaded { get; set; }
  DateTime ExpireDate { get; }
  IFileManager FileManager { get; }
  IFormsViewModel FormsViewModel { get; }
  bool HaveNotUploadedResponses { get; }
  bool IsDownloaded { get; }
  bool IsInactive { get; set; }
  bool IsOldVersion { get; set; }
  bool Loading { get; set; }
  bool ResponsesLoaded { get; set; }
  Form Model { get; set; }
  bool NewVersionAvailable { get; }
  bool IsVisible { get; }
  /// <summary>
  /// LanguageExt Option, so a form can hold no prefill at all; when present it carries a page index
  /// and query per IResponsePrefillInfo.
  /// </summary>
  Option<IResponsePrefillInfo> PrefillInfo { get; set; }
  bool ResourcesLoaded { get; set; }
  ISortedObservableCollection<IResponseViewModel> Responses { get; }
  int ResponsesCount { get; }
  IResponsesService ResponsesService { get; }
  string Title { get; }
  NativeVotingConfig NativeVotingConfig { get; }

  void AddResponse(IFormViewModel formViewModel, Option<Action<IResponseViewModel>> onSaveAction);
  IResponseViewModel NavigateToNewResponse(IFormViewModel formViewModel, string uid, Option<Action<IResponseViewModel>> onSaveAction, TelvoLia.SDK.UI.Voting.VotingTaskDTO taskDTO);
  void NavigateToNewResponse(IResponseViewModel responseViewModel, string query, TelvoLia.SDK.UI.Voting.VotingTaskDTO taskDTO);
  (IResponseViewModel, string) GetResponseAndQuery(IFormViewModel formViewModel, string uid, TelvoLia.SDK.UI.Voting.VotingTaskDTO taskDTO);
  bool IsNotAvailableVisible { get; }
  bool IsNotSyncedProperlyVisible { get; }
  bool IsUptodateVisible { get; }
  /// <summary>
  /// includeJsBridgeName defaults to true, so callers that omit it get that variant.
  /// </summary>
  string GetPageUrl(int pageIndex, string query, bool includeJsBridgeName = true);
  System.Threading.Tasks.Task LoadReponses();
  void NotifyResponseListUpdated();
  void SetFormFileManager();
  void UpdatedFilteringOnView(ListCollectionView view);
  void UpdateFormState();
  ICommand AddResponseCommand { get; }
}
