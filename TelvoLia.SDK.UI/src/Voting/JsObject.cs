/*
 * Wraps an IVotingManager in a COM-visible class so that COM clients can call voting operations
 * through it. Each member forwards its arguments unchanged to the wrapped manager and returns that
 * manager's result, so the class keeps no state beyond that reference. Calls come in two shapes.
 * Getters and setters answer at once with a string, bool or int. Void operations take callback ids
 * and leave the outcome to be reported by the manager. Structured values cross the boundary only
 * as plain strings, and several parameters are named as JSON.
 */
using System.Runtime.InteropServices;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.UI.Voting;

/// <summary>
/// AutoDual makes the runtime generate a dual class interface for the public members, so COM
/// callers can bind late through IDispatch or early through the vtable. ComVisible(true) exposes
/// the type even when the assembly default hides types from COM. Adding, removing or reordering
/// public members changes that generated interface.
/// </summary>
[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public sealed class JsObject : IVotingManager
{
    /// <summary>
    /// This is the only field. It is set once in the constructor and never replaced, so every call
    /// through this wrapper reaches the same manager.
    /// </summary>
    private readonly IVotingManager _votingManager;

    /// <summary>
    /// No null check is made here, so a null manager only surfaces on the first forwarded call, as
    /// a NullReferenceException.
    /// </summary>
    public JsObject(IVotingManager votingManager) => _votingManager = votingManager;

    public void Close() => _votingManager.Close();

    /// <summary>
    /// The page index is passed through as given, and this wrapper does no range check against the
    /// page count.
    /// </summary>
    public void Redirect(int pageIndex) => _votingManager.Redirect(pageIndex);

    /// <summary>
    /// Save and Load take their callback as a string rather than the int ids used by most
    /// asynchronous members here. The string is passed on untouched.
    /// </summary>
    public void Save(string callBack) => _votingManager.Save(callBack);

    public void Load(string callBack) => _votingManager.Load(callBack);

    public int GetPageIndex() => _votingManager.GetPageIndex();

    public bool IsEditing() => _votingManager.IsEditing();

    /// <summary>
    /// The file list arrives as one string and is not split or parsed here.
    /// RemoveFileChangeListener takes no argument, so it cannot name a single listener.
    /// </summary>
    public void AddFileChangeListener(string files) => _votingManager.AddFileChangeListener(files);

    public void RemoveFileChangeListener() => _votingManager.RemoveFileChangeListener();

    public void AttachFile(string type, long questionId, long answerId, string options)
        => _votingManager.AttachFile(type, questionId, answerId, options);

    public void DownloadFile(long questionId, long answerId)
        => _votingManager.DownloadFile(questionId, answerId);

    public void ShareFile(long questionId, long answerId)
        => _votingManager.ShareFile(questionId, answerId);

    /// <summary>
    /// shouldConfirm is forwarded as is, so whether any prompt appears is decided by the manager.
    /// </summary>
    public void DeleteFile(long questionId, long answerId, bool shouldConfirm)
        => _votingManager.DeleteFile(questionId, answerId, shouldConfirm);

    public void DownloadFileCancel(long questionId, long answerId)
        => _votingManager.DownloadFileCancel(questionId, answerId);

    public void Edit() => _votingManager.Edit();

    /// <summary>
    /// Results and traces are read and written as whole strings and are neither cached nor
    /// validated here. A GetResults call right after SetResults returns whatever the manager then
    /// holds.
    /// </summary>
    public string GetResults() => _votingManager.GetResults();

    public void SetResults(string results) => _votingManager.SetResults(results);

    public string GetTraces() => _votingManager.GetTraces();

    public void SetTraces(string traces) => _votingManager.SetTraces(traces);

    public string GetLabel() => _votingManager.GetLabel();

    public void MarkAsChanged() => _votingManager.MarkAsChanged();

    public bool IsChanged() => _votingManager.IsChanged();

    public string GetState() => _votingManager.GetState();

    public void SetLabel(string label) => _votingManager.SetLabel(label);

    public string GetMode() => _votingManager.GetMode();

    public int GetStatus() => _votingManager.GetStatus();

    public void SetStatus(int status) => _votingManager.SetStatus(status);

    /// <summary>
    /// Each data-model call pairs a success id with a failure id (a cancel id for
    /// GetDataModelValues), both ints passed on unchanged. Because the methods are void, an outcome
    /// cannot come back through the return value.
    /// </summary>
    public void LoadDataModelsFilters(string jsonParams, int successCallbackId, int failureCallbackId)
        => _votingManager.LoadDataModelsFilters(jsonParams, successCallbackId, failureCallbackId);

    public void LoadDataModelsFinalSelect(string jsonParams, int successCallbackId, int failureCallbackId)
        => _votingManager.LoadDataModelsFinalSelect(jsonParams, successCallbackId, failureCallbackId);

    public void LoadDataModel(string jsonParams, int successCallbackId, int failureCallbackId)
        => _votingManager.LoadDataModel(jsonParams, successCallbackId, failureCallbackId);

    public void GetDataModelValues(string jsonParams, int successCallbackId, int cancelCallbackId)
        => _votingManager.GetDataModelValues(jsonParams, successCallbackId, cancelCallbackId);

    public void OpenGallery(string jsonParams) => _votingManager.OpenGallery(jsonParams);

    public void RedirectToForm(string submitAndCopyInfo) => _votingManager.RedirectToForm(submitAndCopyInfo);

    public bool GetAutosaveOption() => _votingManager.GetAutosaveOption();

    public void SetAutosaveOption(bool autosave) => _votingManager.SetAutosaveOption(autosave);

    public void Log(string severity, string message) => _votingManager.Log(severity, message);

    /// <summary>
    /// Unlike the int callback ids used elsewhere, the barcode scan takes its success and cancel
    /// ids as strings.
    /// </summary>
    public void RequestBarcodeScan(string successCallbackId, string cancelCallbackId)
        => _votingManager.RequestBarcodeScan(successCallbackId, cancelCallbackId);

    public void RequestExternalResources(long formId, int successCallbackId, int failureCallbackId)
        => _votingManager.RequestExternalResources(formId, successCallbackId, failureCallbackId);

    /// <summary>
    /// date is passed as a double, and its unit is not defined here. The Ex variant adds an
    /// attachments string and otherwise forwards the same arguments in the same order.
    /// </summary>
    public void CreateResponse(long formId, string title, string results, int status, double date, int successCallbackId, int failureCallbackId)
        => _votingManager.CreateResponse(formId, title, results, status, date, successCallbackId, failureCallbackId);

    public void CreateResponseEx(
        long formId,
        string title,
        string results,
        int status,
        double date,
        string attachments,
        int successCallbackId,
        int failureCallbackId)
        => _votingManager.CreateResponseEx(formId, title, results, status, date, attachments, successCallbackId, failureCallbackId);

    /// <summary>
    /// Arguments are forwarded by position, and title and results are both strings. Reordering them
    /// here or in IVotingManager would still compile but silently swap the two values, so this list
    /// must stay aligned with the manager's signature.
    /// </summary>
    public void UpdateResponse(long formId, string responseOfflineId, string title, string results, int status, double date, int successCallbackId, int failureCallbackId)
        => _votingManager.UpdateResponse(formId, responseOfflineId, title, results, status, date, successCallbackId, failureCallbackId);

    public void UpdateResponseEx(
        long formId,
        string responseOfflineId,
        string title,
        string results,
        int status,
        double date,
        string attachments,
        int successCallbackId,
        int failureCallbackId)
        => _votingManager.UpdateResponseEx(formId, responseOfflineId, title, results, status, date, attachments, successCallbackId, failureCallbackId);

    /// <summary>
    /// formId is an int here and in GoToSubFormVoting, but a long in most other members. Nothing is
    /// converted, so each signature simply matches the manager's.
    /// </summary>
    public void GoToVoting(int formId, int pageIndex, string responseOfflineId, bool readOnly, string query, int callbackId)
        => _votingManager.GoToVoting(formId, pageIndex, responseOfflineId, readOnly, query, callbackId);

    public void CreateSubResponse(string subResponseJson, int successCallbackId, int failureCallbackId)
        => _votingManager.CreateSubResponse(subResponseJson, successCallbackId, failureCallbackId);

    public void UpdateSubResponse(string subResponseJson, int successCallbackId, int failureCallbackId)
        => _votingManager.UpdateSubResponse(subResponseJson, successCallbackId, failureCallbackId);

    public void GetSubResponse(long subFormId, string subResponseOfflineId, int successCallbackId, int failureCallbackId)
        => _votingManager.GetSubResponse(subFormId, subResponseOfflineId, successCallbackId, failureCallbackId);

    public void GoToSubFormVoting(int formId, string responseOfflineId, string masterResponseOfflineId, string settingsJson, int callbackId, int failureCallbackId)
        => _votingManager.GoToSubFormVoting(formId, responseOfflineId, masterResponseOfflineId, settingsJson, callbackId, failureCallbackId);

    /// <summary>
    /// The wrapper keeps no record of sub-voting, so IsSubVoting and GetSubFormConfig always query
    /// the manager after this call.
    /// </summary>
    public void BackToMasterVoting(string customDataJson) => _votingManager.BackToMasterVoting(customDataJson);

    public bool IsSubVoting() => _votingManager.IsSubVoting();

    public string GetSubFormConfig() => _votingManager.GetSubFormConfig();

    public void UseDefaultBackButtonLogic() => _votingManager.UseDefaultBackButtonLogic();

    /// <summary>
    /// buttonsJson describes the whole button set as one string, and a single callbackId serves all
    /// of the buttons.
    /// </summary>
    public void ShowDialog(string title, string message, string buttonsJson, int callbackId)
        => _votingManager.ShowDialog(title, message, buttonsJson, callbackId);

    public string GetResponse() => _votingManager.GetResponse();

    public string GetTask() => _votingManager.GetTask();

    public void UpdateTask(string taskDTO) => _votingManager.UpdateTask(taskDTO);

    /// <summary>
    /// This is a synchronous bool check, unlike the callback-based response members around it.
    /// </summary>
    public bool CheckResponseExistence(long formId, string responseOfflineId)
        => _votingManager.CheckResponseExistence(formId, responseOfflineId);

    public void SetVotingData(string key, string value)
        => _votingManager.SetVotingData(key, value);

    public string GetVotingData(string key)
        => _votingManager.GetVotingData(key);

    public void SaveAndExit() => _votingManager.SaveAndExit();

    public bool IsFormGalleryUsed() => _votingManager.IsFormGalleryUsed();

    public void PrepareForExportToPdfCallback() => _votingManager.PrepareForExportToPdfCallback();

    public void SetBackButtonEnabled(bool isEnabled) => _votingManager.SetBackButtonEnabled(isEnabled);

    public void HideNativeSpinner() => _votingManager.HideNativeSpinner();

    public void DownloadAllFiles() => _votingManager.DownloadAllFiles();

    public bool IsDownloadAllButtonVisible() => _votingManager.IsDownloadAllButtonVisible();

    public void HideNativeToolbar() => _votingManager.HideNativeToolbar();

    public string GetAccessToken() => _votingManager.GetAccessToken();

    public void GetTaskDefinition(long formId, int callbackId)
        => _votingManager.GetTaskDefinition(formId, callbackId);

    /// <summary>
    /// limit and offset are longs forwarded unchanged, and no paging bounds are checked in this
    /// wrapper.
    /// </summary>
    public void GetTasksByFormId(long formId, long limit, long offset, int callbackId)
        => _votingManager.GetTasksByFormId(formId, limit, offset, callbackId);

    public string GetServerUrl() => _votingManager.GetServerUrl();

    public void GetRespondentResults(long formId, string offlineRespondentId, int successCallbackId, int failureCallbackId)
        => _votingManager.GetRespondentResults(formId, offlineRespondentId, successCallbackId, failureCallbackId);

    public void DeleteResponse(long formId, string offlineRespondentId, int successCallbackId, int failureCallbackId)
        => _votingManager.DeleteResponse(formId, offlineRespondentId, successCallbackId, failureCallbackId);

    public bool IsPDFExport() => _votingManager.IsPDFExport();

    /// <summary>
    /// binary and downloadIfAbsent are plain flags passed through. The External variants place
    /// formId and responseOfflineId ahead of the question and answer ids, and the FromUrl variants
    /// keep the same argument lists as their counterparts.
    /// </summary>
    public void GetAttachmentContent(long questionId, long answerId, bool binary, bool downloadIfAbsent, int successCallbackId, int failureCallbackId)
        => _votingManager.GetAttachmentContent(questionId, answerId, binary, downloadIfAbsent, successCallbackId, failureCallbackId);

    public void GetExternalAttachmentContent(long formId, string responseOfflineId, long questionId, long answerId, bool binary, bool downloadIfAbsent, int successCallbackId, int failureCallbackId)
        => _votingManager.GetExternalAttachmentContent(formId, responseOfflineId, questionId, answerId, binary, downloadIfAbsent, successCallbackId, failureCallbackId);

    /// <summary>
    /// content is a string even when binary is true, so binary data has to arrive already encoded
    /// as text. extension is forwarded as given.
    /// </summary>
    public void SetAttachmentContent(long questionId, long answerId, string extension, bool binary, string content, int successCallbackId, int failureCallbackId)
        => _votingManager.SetAttachmentContent(questionId, answerId, extension, binary, content, successCallbackId, failureCallbackId);

    public void SetAttachmentMarkupContent(long questionId, long answerId, string markupContent, int successCallbackId, int failureCallbackId)
        => _votingManager.SetAttachmentMarkupContent(questionId, answerId, markupContent, successCallbackId, failureCallbackId);

    public void GetExternalResponse(long formId, string responseOfflineId, int successCallbackId, int failureCallbackId)
        => _votingManager.GetExternalResponse(formId, responseOfflineId, successCallbackId, failureCallbackId);

    public void GetResponsesForForm(long formId, int successCallbackId, int failureCallbackId)
        => _votingManager.GetResponsesForForm(formId, successCallbackId, failureCallbackId);

    public void GetAttachmentContentFromUrl(long questionId, long answerId, bool binary, bool downloadIfAbsent, int successCallbackId, int failureCallbackId)
        => _votingManager.GetAttachmentContentFromUrl(questionId, answerId, binary, downloadIfAbsent, successCallbackId, failureCallbackId);

    public void GetExternalAttachmentContentFromUrl(long formId, string responseOfflineId, long questionId, long answerId, bool binary, bool downloadIfAbsent, int successCallbackId, int failureCallbackId)
        => _votingManager.GetExternalAttachmentContentFromUrl(formId, responseOfflineId, questionId, answerId, binary,  downloadIfAbsent, successCallbackId, failureCallbackId);

    /// <summary>
    /// FileStorage members address entries by a key within a context string. FileStorageList and
    /// FileStorageDeleteAll act on a whole context, and the parameters argument of
    /// FileStorageUpdate is a single opaque string.
    /// </summary>
    public void FileStorageList(string context, int successCallbackId, int failureCallbackId)
        => _votingManager.FileStorageList(context, successCallbackId, failureCallbackId);

    public void FileStorageGet(string key, string context, int successCallbackId, int failureCallbackId)
        => _votingManager.FileStorageGet(key, context, successCallbackId, failureCallbackId);

    public void FileStorageUpdate(string key, string context, string parameters, int successCallbackId, int failureCallbackId)
        => _votingManager.FileStorageUpdate(key, context, parameters, successCallbackId, failureCallbackId);

    public void FileStorageDeleteAll(string context, int successCallbackId, int failureCallbackId)
        => _votingManager.FileStorageDeleteAll(context, successCallbackId, failureCallbackId);

    public void FileStorageDelete(string key, string context, int successCallbackId, int failureCallbackId)
        => _votingManager.FileStorageDelete(key, context, successCallbackId, failureCallbackId);

    /// <summary>
    /// Feature lookups are synchronous and return strings. FeatureToggleGetFeatures returns every
    /// feature in one string that the caller must parse.
    /// </summary>
    public string FeatureToggleGetFeature(string featureName) => _votingManager.FeatureToggleGetFeature(featureName);

    public string FeatureToggleGetFeatures() => _votingManager.FeatureToggleGetFeatures();
}
