/*
 * Connects the voting page's script to the form, response, settings and navigation services, and
 * reports each outcome back by running a script call that names a success or a failure callback by
 * its id. The create and update entry points store a response, set the upload-when-online flag and
 * reply with the response's offline id. The sub-voting entry points check the sub-response JSON
 * and its link to a master response. They then open a sub form over the current voting page. When
 * that sub form returns, control navigates back to the master page, the script is notified, and a
 * postponed save-and-exit may run. The public entry points are mostly async void, so the script
 * never waits on them and learns the outcome only through the callbacks.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Input;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Voting;
using TelvoLia.SDK.UI.Views.Dialogs;
using Newtonsoft.Json;
using LanguageExt.UnsafeValueAccess;
using System.Windows;
using TelvoLia.Common.Extensions;
using LanguageExt;
using Newtonsoft.Json.Linq;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Views.Pages;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Voting
{
    public partial class WpfWebView : WebEngineBase, IVotingManager
    {
        /// <summary>
        /// Awaits the query and serializes whichever side of the Either it holds with
        /// _serializerSettings. It sends that JSON to the matching waSurvey method, then caches the
        /// same method name and JSON under the form signature and jsonParams.
        /// </summary>
        private async Task HandleQueryAsync(Task<Either<ErrorResponse, Response>> task, int successCallbackId, int failureCallbackId, string jsonParams)
        {
            var response = await task;
            response.Match(
                Right: a =>
                {
                    var script = JsonConvert.SerializeObject(a, _serializerSettings);

                    NotifyDataModelAsync(NOTIFY_SUCCESS, script, successCallbackId, failureCallbackId);
                    _dmCache.PutResource(GetFormSignature(), jsonParams, new DMCachedResult(NOTIFY_SUCCESS, script));
                },
                Left: a =>
                {
                    var script = JsonConvert.SerializeObject(a, _serializerSettings);
                    NotifyDataModelAsync(NOTIFY_FAILURE, script, successCallbackId, failureCallbackId);
                    _dmCache.PutResource(GetFormSignature(), jsonParams, new DMCachedResult(NOTIFY_FAILURE, script));
                });
        }

        /// <summary>
        /// The JSON is placed into the script as a raw literal, so it must already be valid JSON.
        /// The script is started without waiting for its result.
        /// </summary>
        private void NotifyDataModelAsync(string methodName, string json, int successCallbackId, int failureCallbackId)
        {
            Logger.Log("Voting", json);

            _webEngine.ExecuteScriptAsync($"waSurvey.{methodName}({json}, {successCallbackId}, {failureCallbackId});");
        }

        /// <summary>
        /// Works like NotifyDataModelAsync, but the call takes a single callback id instead of a
        /// success and failure pair.
        /// </summary>
        private void NotifyTasksAsync(string methodName, string json, int callbackId)
        {
            Logger.Log("Voting", json);

            _webEngine.ExecuteScriptAsync($"waSurvey.{methodName}({json}, {callbackId});");
        }
        
        /// <summary>
        /// submitAndCopyInfo must deserialize to a non-null DTO, because dto! is then dereferenced.
        /// The attachments array holds (QuestionId, AnswerId) pairs for every mapping entry whose
        /// source type is "FILE". The flow is: leave the voting view, build the dialog, start the
        /// copy, show the dialog, await the copy, then dispose.
        /// </summary>
        public async void RedirectToForm(string submitAndCopyInfo)
        {
            var dto = JsonConvert.DeserializeObject<SubmitAndCopyDTO>(submitAndCopyInfo);
            var copy = new SubmitAndCopyState
            {
                Owner = this,
                dto = dto,
                attachments = dto!.ResultsMapping
                    .Filter(a => a.From.Type == "FILE")
                    .Map(a => (a.From.QuestionId, a.From.AnswerId))
                    .ToArray(),
                cts = new CancellationTokenSource()
            };
            
            // Leaves the voting view before the copy dialog is built and shown.
            VotingGoBackCommand.Execute(this);

            // The dialog is created on the UI thread and stored in the state before CopyResponse
            // starts, so the state's callbacks run with copyDlg already set.
            copy.copyDlg = UIInvoke(copy.CreateCopyDialog);
            // The copy keeps the answers the mapping allows and only the selected attachments; it
            // is opened once it is stored.
            var copyResponseTask = ResponseModel.FormViewModel.ResponsesService.CopyResponse(ResponseModel.Model,
                _ => Task.CompletedTask,
                copy.CopyResponseAsync,
                copy.IsAttachmentSelected,
                copy.cts);

            // Closing the dialog without a result cancels the copy.
            UIInvoke(copy.ShowCopyDialog);
            
            // Dispose runs only after the copy task completes. If the task throws, the exception
            // leaves this async void method before Dispose is reached.
            await copyResponseTask;
            
            Dispose();
        }

        /// <summary>
        /// Reads the settings synchronously and logs the value before returning it.
        /// </summary>
        public bool GetAutosaveOption()
        {
            var settings = _settingsService.GetSettings();
            var autosave = settings.Autosave;

            Logger.Log("Voting", autosave.ToString());

            return autosave;
        }

        /// <summary>
        /// Fetches the current settings and writes back a copy in which only Autosave is changed.
        /// The other fields keep the values just fetched.
        /// </summary>
        public async void SetAutosaveOption(bool autosave)
        {
            Logger.Log("Voting", autosave.ToString());

            var settings = await _settingsService.GetSettingsAsync();

            await _settingsService.UpdateSettings(
                settings with
                {
                    Autosave = autosave
                });
        }

        /// <summary>
        /// A null or empty message is dropped, and nothing is logged for it.
        /// </summary>
        public void Log(string severity, string message)
        {
            if (String.IsNullOrEmpty(message))
                return;

            Logger.Log(severity, $"Voting-JS:internal {message}");
        }

        /// <summary>
        /// The Right value is already JSON, so it is passed unquoted. The Left message is also
        /// placed into the failure script as it is.
        /// </summary>
        public async void RequestExternalResources(long formId, int successCallbackId, int failureCallbackId)
        {
            var results = await LoadFormResouces(formId);
            results.Match(
                Right: resourcesJson => { ExecuteNotifySuccessWithJsonResult(resourcesJson, successCallbackId, failureCallbackId); },
                Left: errorMessage => { ExecuteNotifyFailure(errorMessage, successCallbackId, failureCallbackId); });
        }
        
        /// <summary>
        /// Has no attachments parameter, so it passes an empty JSON array and no master id. On
        /// success the offline id goes back quoted as a script string.
        /// </summary>
        public async void CreateResponse(long formId, string title, string results, int status, double date, int successCallbackId, int failureCallbackId)
        {
            var createResult = await CreateNewResponseInBackground(formId, title, results, status, date, "[]", null);
            createResult.Match(
                Right: offlineId =>
                {
                    TriggerUploadWhenOnlineFlag();
                    ExecuteNotifySuccess(offlineId, successCallbackId, failureCallbackId);
                },
                Left: errorMessage => { ExecuteNotifyFailure(errorMessage, successCallbackId, failureCallbackId); });
        }

        /// <summary>
        /// This method only ever sets the flag to true. Every successful create or update in this
        /// file calls it.
        /// </summary>
        private void TriggerUploadWhenOnlineFlag() => _uploadWhenOnlineForcedByJsAPICall = true;

        /// <summary>
        /// Same as CreateResponse, except that the caller's attachments JSON is passed through.
        /// </summary>
        public async void CreateResponseEx(long formId, string title, string results, int status, double date, string attachments, int successCallbackId, int failureCallbackId)
        {
            var createResult = await CreateNewResponseInBackground(formId, title, results, status, date, attachments, null);
            createResult.Match(
                Right: offlineId =>
                {
                    TriggerUploadWhenOnlineFlag();
                    ExecuteNotifySuccess(offlineId, successCallbackId, failureCallbackId);
                },
                Left: errorMessage => { ExecuteNotifyFailure(errorMessage, successCallbackId, failureCallbackId); });
        }

        /// <summary>
        /// Updates the response with this offline id, using an empty attachments array and no
        /// master id. Success replies with the offline id that the update returns.
        /// </summary>
        public async void UpdateResponse(long formId, string responseOfflineId, string title, string results, int status,
            double date, int successCallbackId, int failureCallbackId)
        {
            var updateResult = await UpdateResponseInBackground(formId, responseOfflineId, title, results, status, date, "[]", null);
            updateResult.Match(
                Right: offlineId =>
                {
                    TriggerUploadWhenOnlineFlag();
                    ExecuteNotifySuccess(offlineId, successCallbackId, failureCallbackId);
                },
                Left: errorMessage => { ExecuteNotifyFailure(errorMessage, successCallbackId, failureCallbackId); });
        }

        /// <summary>
        /// Same as UpdateResponse, except that the caller's attachments JSON is passed through.
        /// </summary>
        public async void UpdateResponseEx(long formId, string responseOfflineId, string title, string results, int status, double date,
            string attachments, int successCallbackId, int failureCallbackId)
        {
            var updateResult = await UpdateResponseInBackground(formId, responseOfflineId, title, results, status, date, attachments, null);
            updateResult.Match(
                Right: offlineId =>
                {
                    TriggerUploadWhenOnlineFlag();
                    ExecuteNotifySuccess(offlineId, successCallbackId, failureCallbackId);
                },
                Left: errorMessage => { ExecuteNotifyFailure(errorMessage, successCallbackId, failureCallbackId); });
        }

        /// <summary>
        /// A new sub-response must name its master. Unparseable JSON or a missing
        /// MasterRespondentOfflineId both get INVALID_SUB_RESPONSE, and nothing is stored in either
        /// case.
        /// </summary>
        public async void CreateSubResponse(string subResponseJson, int successCallbackId, int failureCallbackId)
        {
            var subResponse = ParseSubResponse(subResponseJson);
            if (subResponse == null || string.IsNullOrEmpty(subResponse.MasterRespondentOfflineId))
            {
                NotifySubVotingFailure(successCallbackId, failureCallbackId, "INVALID_SUB_RESPONSE");
                return;
            }

            // A null ResultsJson becomes an empty array. The master offline id is passed as the
            // last argument, which is the slot the plain create methods leave null.
            var createResult = await CreateNewResponseInBackground(subResponse.FormId, subResponse.Title,
                subResponse.ResultsJson ?? "[]", (int)subResponse.Status, subResponse.Date, subResponse.AttachmentsJson,
                subResponse.MasterRespondentOfflineId);
            
            createResult.Match(
                Right: offlineId =>
                {
                    TriggerUploadWhenOnlineFlag();
                    ExecuteNotifySuccess(offlineId, successCallbackId, failureCallbackId);
                },
                Left: errorMessage => { ExecuteNotifyFailure(errorMessage, successCallbackId, failureCallbackId); });
        }

        /// <summary>
        /// An update needs the sub-response's own OfflineId. The stored response must also still
        /// exist and belong to the same master, which GetSubResponseMasterError checks before
        /// anything is written.
        /// </summary>
        public async void UpdateSubResponse(string subResponseJson, int successCallbackId, int failureCallbackId)
        {
            var subResponse = ParseSubResponse(subResponseJson);
            if (subResponse == null || string.IsNullOrEmpty(subResponse.OfflineId))
            {
                NotifySubVotingFailure(successCallbackId, failureCallbackId, "INVALID_SUB_RESPONSE");
                return;
            }

            var metadataError = await GetSubResponseMasterError(subResponse.OfflineId, subResponse.MasterRespondentOfflineId);
            if (metadataError.IsSome)
            {
                metadataError.IfSome(error => NotifySubVotingFailure(successCallbackId, failureCallbackId, error));
                return;
            }

            var updateResult = await UpdateResponseInBackground(subResponse.FormId, subResponse.OfflineId,
                subResponse.Title, subResponse.ResultsJson, (int)subResponse.Status, subResponse.Date,
                subResponse.AttachmentsJson, subResponse.MasterRespondentOfflineId);
            updateResult.Match(
                Right: offlineId =>
                {
                    TriggerUploadWhenOnlineFlag();
                    ExecuteNotifySuccess(offlineId, successCallbackId, failureCallbackId);
                },
                Left: errorMessage => { ExecuteNotifyFailure(errorMessage, successCallbackId, failureCallbackId); });
        }

        /// <summary>
        /// Returns None when the check passes, and otherwise an error code for the script. A
        /// response that is missing or marked Deleted gives NO_RESPONSE. For example, stored master
        /// "A" with requested "B" gives MASTER_MISMATCH, and requested "A" gives None.
        /// </summary>
        private async Task<Option<string>> GetSubResponseMasterError(string responseOfflineId, string masterResponseOfflineId)
        {
            var response = await _responsesService.GetResponse(responseOfflineId);
            var nonDeletedResponse = response.Filter(response => !response.Deleted);
            
            return nonDeletedResponse.Match(
                response => IsMasterMismatch(response, masterResponseOfflineId) ? Some("MASTER_MISMATCH") : None,
                () => Some("NO_RESPONSE"));
        }

        /// <summary>
        /// A stored response with an empty MasterOfflineId always counts as a mismatch, even when
        /// the requested master is also empty.
        /// </summary>
        private static bool IsMasterMismatch(FormResponse response, string? masterResponseOfflineId) =>
            (string.IsNullOrEmpty(response.MasterOfflineId) || response.MasterOfflineId != masterResponseOfflineId);

        /// <summary>
        /// Only a JsonException is turned into null, after logging the input and the message. Any
        /// other exception from Parse propagates to the caller.
        /// </summary>
        private SubResponseData? ParseSubResponse(string subResponseJson)
        {
            try
            {
                return SubResponseData.Parse(subResponseJson);
            }
            catch (JsonException ex)
            {
                Logger.Error($"Invalid sub-response {subResponseJson}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Loads the sub-response with all of its metadata. When it is found, the async branch runs
        /// without GetSubResponse awaiting it, so its errors are reported by NotifySubResponse
        /// itself.
        /// </summary>
        public async void GetSubResponse(long subFormId, string subResponseOfflineId, int successCallbackId, int failureCallbackId)
        {
            var response = await _responsesService.GetResponseWithAllMetadata(subFormId, subResponseOfflineId);
            response.Match(
                async response => await NotifySubResponse(response, subFormId, subResponseOfflineId,
                    successCallbackId, failureCallbackId),
                () => NotifySubVotingFailure(successCallbackId, failureCallbackId, "NO_RESPONSE")
            );
        }

        /// <summary>
        /// Any exception while building or serializing the extended info is logged. Its message is
        /// then sent to the failure callback as a JSON string.
        /// </summary>
        private async Task NotifySubResponse(FormResponse response,
            long subFormId, string subResponseOfflineId, int successCallbackId, int failureCallbackId)
        {
            try
            {
                var dto = await GetExtendedResponseInfo(response);
                ExecuteNotifySuccessWithJsonResult(JsonConvert.SerializeObject(dto, _serializerSettings),
                    successCallbackId, failureCallbackId);
            }
            catch (Exception ex)
            {
                Logger.Error($"getSubResponse({subFormId}, {subResponseOfflineId}) failed: {ex.Message}");
                ExecuteNotifyFailure(JsonConvert.SerializeObject(ex.Message), successCallbackId, failureCallbackId);
            }
        }

        /// <summary>
        /// The guard is set before the first await, so a second call made while the form loads
        /// returns at once. The FORM_SYNCING and NO_FORM replies leave it set as well.
        /// </summary>
        public async void GoToVoting(int formId, int pageIndex, string responseOfflineId, bool readOnly, string query, int callbackId)
        {
            if (_goToVotingTriggered)
                return;
                
            _goToVotingTriggered = true;
            Log("VERBOSE", $"goToVoting({formId}, {pageIndex}, {responseOfflineId}, {readOnly}, {query})");
            
            var form = await _formsService.GetForm(formId);
            form.Match(
                async form =>
                {
                    // An Incomplete form cannot be opened; the callback receives FORM_SYNCING
                    // instead.
                    if (form.Status is FormStatus.Incomplete)
                    {
                        // The result is passed as a quoted script string, "FORM_SYNCING", so the
                        // callback receives that text.
                        ExecuteScript($"javascript:waSurvey._notifyCallbackWithResult({callbackId}, {"\"FORM_SYNCING\""});");
                        return;
                    }
                        
                    // The form view model is obtained before this view is closed, and navigation
                    // happens only after Close.
                    var formViewModel = _viewModelService.GetFormViewModel(form, true);
                    Close();
                    
                    await NavigateToResponse(pageIndex, responseOfflineId, readOnly, query, formViewModel);
                },
                () => ExecuteScript($"javascript:waSurvey._notifyCallbackWithResult({callbackId}, {"\"NO_FORM\""});"));
        }

        /// <summary>
        /// An empty offline id opens a new response. Otherwise the response is looked up first, and
        /// if it does not exist nothing is opened and no callback is made.
        /// </summary>
        private async Task NavigateToResponse(int pageIndex, string responseOfflineId, bool readOnly, string? query, IFormViewModel formViewModel)
        {
            if (string.IsNullOrEmpty(responseOfflineId))
            {
                NavigateToNewResponse(pageIndex, query, formViewModel);
            }
            else
            {
                var response = await _responsesService.GetResponse(responseOfflineId, CancellationToken);
                response.IfSome(_ => NavigateToExistingResponse(pageIndex, readOnly, query, formViewModel, responseOfflineId));
            }
        }

        /// <summary>
        /// The new response is started on the UI thread, with the page index and query handed to
        /// the state object.
        /// </summary>
        private void NavigateToNewResponse(int pageIndex, string? query, IFormViewModel formViewModel)
        {
            UIInvoke(() =>
            {
                new AddResponseState { formViewModel = formViewModel, pageIndex = pageIndex, query = query }.AddResponse();
            });
        }

        /// <summary>
        /// Opens the existing response on the UI thread. readOnly is passed through to the state,
        /// together with the page index and query.
        /// </summary>
        private void NavigateToExistingResponse(int pageIndex, bool readOnly, string? query, IFormViewModel formViewModel, string responseOfflineId)
        {
            UIInvoke(() =>
            {
                new OpenResponseState
                {
                    Owner = this, formViewModel = formViewModel, pageIndex = pageIndex, query = query,
                    responseOfflineId = responseOfflineId, readOnly = readOnly
                }.OpenResponse();
            });
        }
        
        /// <summary>
        /// Picks ViewCommand for read-only access and EditCommand otherwise.
        /// </summary>
        private static ICommand GetResponseCommand(IResponseViewModel responseVM, bool readOnly) =>
            readOnly ? responseVM.ViewCommand : responseVM.EditCommand;
        
        /// <summary>
        /// The checks run in order, and the first one that fails replies and stops. An empty-string
        /// id gives NO_RESPONSE. A null id with no master gives INVALID_SUB_RESPONSE. A non-null id
        /// whose master does not match gives that error. If this view is not the current page, the
        /// reply is NOT_AVAILABLE, and a missing form gives NO_FORM. Example: id null with master
        /// "M1" skips the master check and, if all else passes, opens a new sub-response.
        /// </summary>
        public async void GoToSubFormVoting(int formId, string? responseOfflineId, string masterResponseOfflineId, string settingsJson,
            int callbackId, int failureCallbackId)
        {
            Log("VERBOSE", $"goToSubFormVoting({formId}, {responseOfflineId}, {masterResponseOfflineId}, {settingsJson})");
            
            if (responseOfflineId == string.Empty)
            {
                NotifySubVotingFailure(callbackId, failureCallbackId, "NO_RESPONSE");
                return;
            }
            if (responseOfflineId == null && string.IsNullOrEmpty(masterResponseOfflineId))
            {
                NotifySubVotingFailure(callbackId, failureCallbackId, "INVALID_SUB_RESPONSE");
                return;
            }

            if (responseOfflineId != null)
            {
                var metadataError = await GetSubResponseMasterError(responseOfflineId, masterResponseOfflineId);
                if (metadataError.IsSome)
                {
                    metadataError.IfSome(error => NotifySubVotingFailure(callbackId, failureCallbackId, error));
                    return;
                }
            }
            
            // The master page is captured here and used later as the navigation target when the
            // sub-voting returns.
            var masterPage = _navigationService.CurrentPage.Filter(IsOwnPage);
            if (masterPage.IsNone)
            {
                NotifySubVotingFailure(callbackId, failureCallbackId, "NOT_AVAILABLE");
                return;
            }
            
            SubVotingSettings settings;
            try
            {
                settings = SubVotingSettings.Parse(settingsJson);
            }
            catch (JsonException ex)
            {
                Logger.Error($"goToSubFormVoting: invalid settings {settingsJson}: {ex.Message}");
                // Invalid settings JSON is logged rather than reported to the script, and whatever
                // Parse returns for null is used instead.
                settings = SubVotingSettings.Parse(null);
            }
            
            var form = await _formsService.GetForm(formId);
            form.Match(
                form => OpenSubFormVoting(form, formId, Optional(responseOfflineId),
                    masterResponseOfflineId, settings, masterPage.ValueUnsafe(), callbackId, failureCallbackId),
                () => NotifySubVotingFailure(callbackId, failureCallbackId, "NO_FORM"));
        }

        /// <summary>
        /// An Incomplete form gives FORM_SYNCING. With an offline id, the response view model must
        /// belong to formId, or the reply is NO_RESPONSE. Without one, a new sub-response is
        /// started.
        /// </summary>
        private void OpenSubFormVoting(Form form, int formId, Option<string> responseOfflineId, string masterResponseOfflineId,
            SubVotingSettings settings, IPage masterPage, int callbackId, int failureCallbackId)
        {
            if (form.Status is FormStatus.Incomplete)
            {
                NotifySubVotingFailure(callbackId, failureCallbackId, "FORM_SYNCING");
                return;
            }
            
            var formViewModel = _viewModelService.GetFormViewModel(form, true);
            responseOfflineId.Match(
                    offlineId => _viewModelService.GetResponseViewModel(offlineId)
                        .Filter(response => response.FormViewModel.Model.FormId == formId)
                        .Match(response => OpenSubFormResponse(formId, formViewModel, Some(response), masterResponseOfflineId, settings, masterPage,
                            callbackId, failureCallbackId),
                            () => NotifySubVotingFailure(callbackId, failureCallbackId, "NO_RESPONSE")),
                    () => OpenNewSubFormResponse(form, formId, formViewModel, masterResponseOfflineId, settings, masterPage,
                        callbackId, failureCallbackId));
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the condition reads (SingleVoting and any response
        /// exists) or ResponsesLimit &lt;= count. Example: a limit of 3 with 3 responses is
        /// refused, and so is a single-voting form with 1 response, whatever its limit.
        /// </summary>
        private void OpenNewSubFormResponse(Form form, int formId, IFormViewModel formViewModel,
            string masterResponseOfflineId, SubVotingSettings settings, IPage masterPage, int callbackId,
            int failureCallbackId)
        {
            if (form is { SingleVoting: true }
                && formViewModel.Responses.Any()
                || form.ResponsesLimit <= formViewModel.Responses.Count)
            {
                NotifySubVotingFailure(callbackId, failureCallbackId, "RESPONSE_LIMIT");
                return;
            }

            // None for the response view model means the launch state starts a new sub-response
            // rather than opening one.
            OpenSubFormResponse(formId, formViewModel, None, masterResponseOfflineId, settings, masterPage,
                callbackId, failureCallbackId);
        }

        /// <summary>
        /// The return callback captures the master page and both callback ids, so the result of the
        /// sub-voting reaches the script call that started it.
        /// </summary>
        private void OpenSubFormResponse(int formId, IFormViewModel formViewModel,
            Option<IResponseViewModel> responseViewModel, string masterResponseOfflineId,
            SubVotingSettings settings, IPage masterPage, int callbackId, int failureCallbackId)
        {
            var subVoting = new SubVotingParameters(settings.SubFormConfigJson, settings.PageIndex, settings.ReadOnly,
                masterResponseOfflineId,
                returnResult => OnSubVotingReturned(masterPage, callbackId, failureCallbackId, returnResult));
            
            // The launch state is built and started on the UI thread with every value it needs set
            // up front.
            UIInvoke(() => new SubVotingLaunchState
            {
                Owner = this, masterPage = masterPage, callbackId = callbackId, failureCallbackId = failureCallbackId,
                formId = formId, responseViewModel = responseViewModel, subVoting = subVoting,
                formViewModel = formViewModel, settings = settings
            }.Launch());
        }

        /// <summary>
        /// True only for a VotingPage whose WpfWebView compares equal to this instance.
        /// </summary>
        private bool IsOwnPage(IPage page) =>
            page is VotingPage votingPage && votingPage.WpfWebView == this;
        
        /// <summary>
        /// Tests the current page with the same check that GoToSubFormVoting uses to find the
        /// master page.
        /// </summary>
        private bool IsDisplayed() => _navigationService.CurrentPage.Exists(IsOwnPage);

        /// <summary>
        /// Navigates back to the master page on the UI thread and passes an action to NavigateTo.
        /// That action clears _subVotingOpened, notifies the script, and then runs a postponed
        /// SaveAndExit.
        /// </summary>
        private void OnSubVotingReturned(IPage masterPage, int callbackId, int failureCallbackId,
            SubVotingResult result)
        {
            Log("VERBOSE", $"Returning from sub-voting: {result.Reason}, response: {result.ResponseOfflineId}");
            
            UIInvoke(() => _navigationService.NavigateTo(masterPage, Some<Action>(() =>
                {
                    _subVotingOpened = false;
                
                    NotifySubVotingReturned(callbackId, failureCallbackId, result.CustomData,
                        new { Reason = result.Reason.ToString(), ResponseOfflineId = result.ResponseOfflineId });

                    if (_saveAndExitPostponed)
                    {
                        // The flag is cleared before SaveAndExit is called, so the postponed save
                        // runs once for this return.
                        _saveAndExitPostponed = false;
                        SaveAndExit();
                    }
                })));
        }

        /// <summary>
        /// The error code is serialized so the script gets a string literal. For example, NO_FORM
        /// arrives as "NO_FORM" in quotes.
        /// </summary>
        private void NotifySubVotingFailure(int callbackId, int failureCallbackId, string error) =>
            ExecuteNotifyFailure(JsonConvert.SerializeObject(error), callbackId, failureCallbackId);
            
        /// <summary>
        /// customDataJson is serialized again, so the script receives it as a string rather than an
        /// object. info is serialized without _serializerSettings.
        /// </summary>
        private void NotifySubVotingReturned(int callbackId, int failureCallbackId, string customDataJson, object info) =>
            ExecuteScript(
                $"javascript:waSurvey._notifySubVotingReturned({JsonConvert.SerializeObject(customDataJson)}, " +
                $"{JsonConvert.SerializeObject(info)}, {callbackId}, {failureCallbackId});");

        /// <summary>
        /// Returns null when there is no sub-voting or when the sub-voting has no config.
        /// </summary>
        public string? GetSubFormConfig() =>
            _subVoting.Bind(a => a.ConfigJson).Fold((string?)null, (_, a) => a);

        /// <summary>
        /// True only while _subVoting holds a value.
        /// </summary>
        public bool IsSubVoting() => _subVoting.IsSome;

        /// <summary>
        /// The custom data goes back with the result; leaving runs the same way as the back button.
        /// </summary>
        public void BackToMasterVoting(string customDataJson)
        {
            // Both values are set before the back command is queued on the UI thread.
            _backToMasterRequested = true;
            _subVotingCustomData = customDataJson;
            UIInvoke(() => VotingGoBackCommand.Execute(this));
        }
        
        /// <summary>
        /// Returning is possible only in sub-voting; the result goes back to the master once.
        /// </summary>
        protected override bool TryReturnToMasterVoting(SubVotingReturnReason reason) =>
            _subVoting.Match(a => new SubVotingReturnState { Owner = this, reason = reason }.ReturnToMaster(a), () => false);
        
        /// <summary>
        /// A response in New mode whose Id is still 0 or less reports no offline id. Example: New
        /// mode with Id 0 gives null, and Id 5 gives the offline id.
        /// </summary>
        private string? GetSavedResponseOfflineId() =>
            VotingMode == VotingMode.New && ResponseModel.Model.Id <= 0 ? null : ResponseModel.Model.OfflineId;

        /// <summary>
        /// Runs the back command directly, without any custom data.
        /// </summary>
        public void UseDefaultBackButtonLogic()
        {
            VotingGoBackCommand.Execute(this);
        }

        /// <summary>
        /// buttonsJson must deserialize to a non-null request, because of the ! operator. Its Title
        /// and Message are then replaced by the arguments. The click callback passes the button
        /// kind as a quoted string, and the dialog is shown on the UI thread.
        /// </summary>
        public void ShowDialog(string title, string? message, string buttonsJson, int callbackId)
        {
            Log("VERBOSE", $"showDialog({title}, {message}, {buttonsJson})");

            var buttons = JsonConvert.DeserializeObject<CustomDialogRequest>(buttonsJson)! with
            {
                Title = title,
                Message = message
            };
                        
            UIInvoke(() => new CustomDialog(EventBus, buttons,
                buttonKind =>
                {
                    Log("VERBOSE", $"Dialog button clicked: {buttonKind}");
                    _webEngine.ExecuteScriptAsync($"javascript:waSurvey._onDialogButtonClick(\"{buttonKind}\", {callbackId})");
                    return Task.CompletedTask;
                }, null).ShowDialogEx());
        }
        
        /// <summary>
        /// Starts the script on the web engine without waiting for its result.
        /// </summary>
        protected override void ExecuteScript(string script) => _webEngine.ExecuteScriptAsync(script);
        
        /// <summary>
        /// The response is wrapped in single quotes, so it reaches the script as a string.
        /// </summary>
        private void ExecuteNotifySuccess(string response, int successCallbackId, int failureCallbackId) =>
            ExecuteScript($"{BackendJsVariable}.{NOTIFY_SUCCESS}('{response}', {successCallbackId}, {failureCallbackId});");

        /// <summary>
        /// The response is inserted unquoted, so it must already be JSON.
        /// </summary>
        private void ExecuteNotifySuccessWithJsonResult(string response, int successCallbackId, int failureCallbackId) =>
            ExecuteScript($"{BackendJsVariable}.{NOTIFY_SUCCESS}({response}, {successCallbackId}, {failureCallbackId});");
        
        /// <summary>
        /// The response is inserted unquoted, which is why callers serialize plain messages first.
        /// </summary>
        private void ExecuteNotifyFailure(string response, int successCallbackId, int failureCallbackId) =>
            ExecuteScript($"{BackendJsVariable}.{NOTIFY_FAILURE}({response}, {successCallbackId}, {failureCallbackId});");

        /// <summary>
        /// A negative OnlineId is sent as null. For example, -1 gives null and 42 gives 42. The
        /// offline id is null for an unsaved new response.
        /// </summary>
        public string GetResponse()
        {
            long? onlineId = ResponseModel.Model.OnlineId >= 0 ? ResponseModel.Model.OnlineId : null;

            return JsonConvert.SerializeObject(
                new ResponseInfo(
                    onlineId,
                    GetSavedResponseOfflineId(),
                    ResponseModel.FormViewModel.Model.FormId,
                    GetMasterResponseOfflineId()), 
                _serializerSettings);
        }

        /// <summary>
        /// Gives the master offline id only while sub-voting and when the parameters carry one.
        /// </summary>
        private Option<string> SubVotingMasterResponseOfflineId =>
            _subVoting.Bind(a => a.MasterResponseOfflineId);
    }
}
