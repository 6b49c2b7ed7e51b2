/*
 * Declares the operations of a voting session as a flat set of methods that take only strings,
 * numbers and booleans. Simple getters and setters exchange values directly, such as results,
 * traces, label, status, mode and autosave. Longer operations return void and take integer success
 * and failure callback ids, so their outcome must come back through those ids and not through a
 * return value. Complex arguments, such as data model parameters, sub-responses, settings, dialog
 * buttons, attachments and tasks, are passed as strings, several of them named as JSON.
 */
using System.Windows;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Voting;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.UI.Forms;

namespace TelvoLia.SDK.Interfaces.UI;

#nullable disable
public interface IVotingManager
{
  /// <summary>
  /// Save and Load take a string callback, unlike most asynchronous members below, which take
  /// integer ids.
  /// </summary>
  void Save(string callBack);
  void Load(string callBack);
  void Close();
  void Redirect(int pageIndex);
  int GetPageIndex();
  bool IsEditing();
  void AddFileChangeListener(string files);
  void RemoveFileChangeListener();
  /// <summary>
  /// The file members address an attachment by question id and answer id, and AttachFile also takes
  /// a type and an options string.
  /// </summary>
  void AttachFile(string type, long questionId, long answerId, string options);
  void DownloadFile(long questionId, long answerId);
  void ShareFile(long questionId, long answerId);
  void DeleteFile(long questionId, long answerId, bool shouldConfirm);
  void DownloadFileCancel(long questionId, long answerId);
  void Edit();
  void Log(string severity, string message);
  bool GetAutosaveOption();
  void SetAutosaveOption(bool autosave);
  void SetBackButtonEnabled(bool isEnabled);
  /// <summary>
  /// The Get and Set pairs for results, traces, label and status exchange whole values; status is
  /// an int with no range fixed here.
  /// </summary>
  string GetResults();
  void SetResults(string results);
  string GetTraces();
  void SetTraces(string traces);
  string GetLabel();
  void MarkAsChanged();
  bool IsChanged();
  string GetState();
  string GetMode();
  void SetLabel(string label);
  int GetStatus();
  void SetStatus(int status);
  /// <summary>
  /// The three data model loaders share one shape: a JSON parameter string plus success and failure
  /// callback ids.
  /// </summary>
  void LoadDataModelsFilters(string jsonParams, int successCallbackId, int failureCallbackId);
  void LoadDataModelsFinalSelect(string jsonParams, int successCallbackId, int failureCallbackId);
  void LoadDataModel(string jsonParams, int successCallbackId, int failureCallbackId);
  void GetDataModelValues(string options, int successCallbackId, int cancelCallbackId);
  void OpenGallery(string jsonParams);
  void RequestExternalResources(long formId, int successCallbackId, int failureCallbackId);
  /// <summary>
  /// date is a double, not a DateTime, so callers pass a numeric value whose unit this interface
  /// does not fix.
  /// </summary>
  void CreateResponse(long formId, string title, string results, int status, double date, int successCallbackId, int failureCallbackId);
  /// <summary>
  /// The Ex variants insert an attachments string just before the callback ids, and otherwise match
  /// CreateResponse and UpdateResponse.
  /// </summary>
  void CreateResponseEx(long formId, string title, string results, int status, double date, string attachments, int successCallbackId, int failureCallbackId);
  /// <summary>
  /// Updating differs from creating by the responseOfflineId, which names the response to change.
  /// </summary>
  void UpdateResponse(long formId, string responseOfflineId, string title, string results, int status, double date, int successCallbackId, int failureCallbackId);
  void UpdateResponseEx(long formId, string responseOfflineId, string title, string results, int status, double date, string attachments, int successCallbackId, int failureCallbackId);
  void RedirectToForm(string submitAndCopyInfo);
  /// <summary>
  /// GoToVoting and GoToSubFormVoting take formId as an int, while the other members take form ids
  /// as long.
  /// </summary>
  void GoToVoting(int formId, int pageIndex, string responseOfflineId, bool readOnly, string query, int callbackId);
  /// <summary>
  /// Create and update pass one JSON string, while GetSubResponse addresses a sub-response by sub
  /// form id and offline id.
  /// </summary>
  void CreateSubResponse(string subResponseJson, int successCallbackId, int failureCallbackId);
  void UpdateSubResponse(string subResponseJson, int successCallbackId, int failureCallbackId);
  void GetSubResponse(long subFormId, string subResponseOfflineId, int successCallbackId, int failureCallbackId);
  void GoToSubFormVoting(int formId, string responseOfflineId, string masterResponseOfflineId, string settingsJson, int callbackId, int failureCallbackId);
  void BackToMasterVoting(string customDataJson);
  bool IsSubVoting();
  string GetSubFormConfig();
  /// <summary>
  /// Unlike the other callbacks, the barcode scan takes its success and cancel ids as strings.
  /// </summary>
  void RequestBarcodeScan(string successCallbackId, string cancelCallbackId);
  void UseDefaultBackButtonLogic();
  /// <summary>
  /// The buttons arrive as one JSON string, and a single callbackId serves the whole dialog.
  /// </summary>
  void ShowDialog(string title, string message, string buttonsJson, int callbackId);
  string GetResponse();
  void GetExternalResponse(long formId, string responseOfflineId, int successCallbackId, int cancelCallbackId);
  void GetResponsesForForm(long formId, int successCallbackId, int failureCallbackId);
  string GetTask();
  void GetTaskDefinition(long formId, int callbackId);
  /// <summary>
  /// limit and offset are both long and page through the tasks of one form.
  /// </summary>
  void GetTasksByFormId(long formId, long limit, long offset, int callbackId);
  void UpdateTask(string taskDTO);
  bool CheckResponseExistence(long formId, string responseOfflineId);
  void SetVotingData(string key, string value);
  string GetVotingData(string key);
  void SaveAndExit();
  bool IsFormGalleryUsed();
  void PrepareForExportToPdfCallback();
  void HideNativeSpinner();
  void HideNativeToolbar();
  void DownloadAllFiles();
  bool IsDownloadAllButtonVisible();
  string GetAccessToken();
  string GetServerUrl();
  void GetRespondentResults(long formId, string offlineRespondentId, int successCallbackId, int failureCallbackId);
  void DeleteResponse(long formId, string offlineRespondentId, int successCallbackId, int failureCallbackId);
  bool IsPDFExport();
  /// <summary>
  /// Each content getter takes binary and downloadIfAbsent flags, and the External variants add
  /// formId and responseOfflineId before the question and answer ids.
  /// </summary>
  void GetAttachmentContent(long questionId, long answerId, bool binary, bool downloadIfAbsent, int successCallbackId, int failureCallbackId);
  void GetAttachmentContentFromUrl(long questionId, long answerId, bool binary, bool downloadIfAbsent, int successCallbackId, int failureCallbackId);
  /// <summary>
  /// SetAttachmentContent passes the content as a string plus an extension and a binary flag, while
  /// SetAttachmentMarkupContent passes only the markup string.
  /// </summary>
  void SetAttachmentContent(long questionId, long answerId, string extension, bool binary, string content, int successCallbackId, int failureCallbackId);
  void SetAttachmentMarkupContent(long questionId, long answerId, string markupContent, int successCallbackId, int failureCallbackId);
  void GetExternalAttachmentContent(long formId, string responseOfflineId, long questionId, long answerId, bool binary, bool downloadIfAbsent, int successCallbackId, int failureCallbackId);
  void GetExternalAttachmentContentFromUrl(long formId, string responseOfflineId, long questionId, long answerId, bool binary, bool downloadIfAbsent, int successCallbackId, int failureCallbackId);
  /// <summary>
  /// Every file storage call is scoped by a context string; Get, Update and Delete also take a key,
  /// and Update adds a parameters string.
  /// </summary>
  void FileStorageList(string context, int successCallbackId, int failureCallbackId);
  void FileStorageGet(string key, string context, int successCallbackId, int failureCallbackId);
  void FileStorageUpdate(string key, string context, string parameters, int successCallbackId, int failureCallbackId);
  void FileStorageDeleteAll(string context, int successCallbackId, int failureCallbackId);
  void FileStorageDelete(string key, string context, int successCallbackId, int failureCallbackId);
  /// <summary>
  /// Feature toggles come back as strings, either one feature by name or all of them at once.
  /// </summary>
  string FeatureToggleGetFeature(string featureName);
  string FeatureToggleGetFeatures();
}
