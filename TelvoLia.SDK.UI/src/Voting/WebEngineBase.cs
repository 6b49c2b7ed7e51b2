/*
 * Hosts one form response inside an embedded web page and acts as the bridge between that page and
 * the response's storage. The page calls the public methods in the JS region to read and write
 * results, status, label, traces and mode. It also calls the attachment methods, which stage
 * picked files in the temporary file manager and track them in AddedAttachments and
 * DeletedAttachments until Save writes them to the response store. Download progress comes back
 * through event-bus subscriptions that update TotalDownloads and CompletedDownloads and push
 * attachment JSON to the page. The background create and update methods build responses directly
 * from base64 attachment payloads. Closing runs either CloseWithoutSave or CloseWithSave; the
 * latter sets VotingState to Closing, so the next Save navigates away after persisting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using LanguageExt;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Serilog;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.Common.MimeTypes;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Attachments;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.DTO.Voting;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Gallery;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.ViewModels;
using TelvoLia.SDK.UI.ViewModels.Gallery;
using TelvoLia.SDK.UI.ViewModels.Tasks;
using ZXing.Windows.Compatibility;
using ZXing;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.UI;
using static LanguageExt.Prelude;

// ReSharper disable InconsistentNaming

// ReSharper disable once CheckNamespace
namespace TelvoLia.SDK.UI.Voting
{
    /// <summary>
    /// Subclasses supply the browser-specific parts: loading the page, passing JSON into it,
    /// running scripts, redirecting pages and returning to a master voting. The shared state here
    /// is the response view model, the pending attachment lists, the answers string and the
    /// download counters.
    /// </summary>
    public abstract class WebEngineBase : ViewModelBase, ILifetimeScope
    {
        /// <summary>
        /// Initial and maximum count are both 1, so only one holder runs at a time. AttachFile
        /// waits on it asynchronously and DeleteFile blocks on it, so attaching and deleting never
        /// interleave.
        /// </summary>
        public SemaphoreSlim SaveSemaphore { get; } = new(1, 1);

        protected readonly ITaskService _taskService;
        protected readonly IResponsesService _responsesService;
        protected readonly IWebEngine _webEngine;
        /// <summary>
        /// Raw results JSON handed over by the page through SetResults. Save persists it with
        /// SetResponseAnswers, and GetResults returns "[]" while it is null or empty.
        /// </summary>
        protected string _answers;
        protected readonly IDomainDialogService _domainDialogService;
        protected readonly ITasksService _tasksService;
        protected readonly IAnswersService _answersService;
        protected readonly IFormsService _formsService;
        protected readonly ITemporaryFileManager _temporaryFileManager;
        protected readonly IMainNavigationService _navigationService;
        protected readonly IFileManager _fileManager;
        protected readonly IInteropService _interopService;
        protected readonly IAttachmentDownloader _attachmentDownloader;
        protected readonly Account _account;
        

        /// <summary>
        /// Attachments picked in this session that are not yet saved. Their files live only in the
        /// temporary store until Save runs SaveNewAttachments and then clears this list.
        /// </summary>
        protected List<FormAttachment> AddedAttachments { get; } = new();
        /// <summary>
        /// Attachments marked DeletedOnClient in this session. Save removes their files and
        /// records. GetAttachmentState also reads this list, and the listing methods use it to hide
        /// entries that the response store still holds.
        /// </summary>
        protected List<FormAttachment> DeletedAttachments { get; } = new();
        /// <summary>
        /// Serializes the DTOs sent to the page with camel-case names, for example QuestionId
        /// becomes "questionId".
        /// </summary>
        protected readonly JsonSerializerSettings _serializerSettings = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// In the shown code, callers treat a true result from TryReturnToMasterVoting as "leaving
        /// is handled"; on false they navigate themselves, either back or to the root page.
        /// </summary>
        public abstract void Load(string callBack);
        public abstract void NotifyJsAttachmentChanged(string str);
        protected abstract void UploadWhenOnline();
        public abstract void Dispose();

        protected abstract Task NotifyEvent(string eventName);
        protected abstract void ExecuteScript(string script);
        protected abstract void DoRedirect(int pageIndex, bool reload);
        protected abstract bool TryReturnToMasterVoting(SubVotingReturnReason reason);

        protected WebEngineBase(
            IEventBus eventBus,
            IUserContext userContext,
            Account account,
            IMainNavigationService navigationService,
            IInteropService interopService,
            IAttachmentDownloader attachmentDownloader,
            ILogger logger,
            IResponseViewModel formResponseViewModel,
            VotingMode votingMode,
            IWebEngine webEngine,
            ITaskService taskService,
            IDomainDialogService domainDialogService,
            ITasksService tasksService,
            IFormsService formsService,
            ITemporaryFileManager temporaryFileManager,
            IFileManager fileManager,
            IAnswersService answersService,
            IResponsesService responsesService
        ) : base(eventBus, userContext, logger)
        {
            _account = account;
            _navigationService = navigationService;
            _interopService = interopService;
            _attachmentDownloader = attachmentDownloader;
            _webEngine = webEngine;

            // Opens an event-bus scope for this instance. The attachment subscriptions made in
            // NotifyJsAttachmentChanged pass this as their owner.
            EventBus.BeginLifetimeScope(this);

            // The null check must come first, because the next line dereferences
            // formResponseViewModel.
            ResponseModel = formResponseViewModel ?? throw new ArgumentNullException(nameof(formResponseViewModel));
            FormModel = formResponseViewModel.FormViewModel;
            VotingMode = votingMode;
            _taskService = taskService;
            _formsService = formsService;
            _responsesService = responsesService;
            _domainDialogService = domainDialogService;
            _tasksService = tasksService;
            _answersService = answersService;
            _temporaryFileManager = temporaryFileManager;
            _fileManager = fileManager;
            // The backing field is set directly instead of through IsEditMode, so construction
            // runs no page script, no "modeChanged" event and no spinner update. Any mode other
            // than View, including New, starts editable.
            _isEditMode = VotingMode != VotingMode.View;
            // Clears the temporary store, so files staged by AttachFile and the markup and
            // thumbnail files stored beside them start from an empty store for this response.
            _temporaryFileManager.Clean();
        }

        /// <summary>
        /// Current page of the form. Redirect compares against it to decide on a reload, and
        /// MarkAsChanged copies it into the response model.
        /// </summary>
        protected int PageIndex { get; set; }

        public IFormViewModel FormModel { get; }

        /// <summary>
        /// True only when the form allows editing of responses and this response is already
        /// COMPLETED.
        /// </summary>
        public bool IsAllowEditButtonVisible => FormModel.Model.AllowEditResponses && ResponseModel.Model.Status == ResponseStatus.COMPLETED;

        public long FormId => ResponseModel.Model.FormId;

        public string ResponseIdStr => ResponseModel.Model.OfflineId;

        public VotingMode VotingMode { get; protected set; }

        private bool _isLoading;
        /// <summary>
        /// Setting this refreshes all bindings and then shows or hides the page spinner according
        /// to ShowSpinner.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                InvalidateAll();
                UpdateSpinnerState(ShowSpinner);
            }
        }

        /// <summary>
        /// The bool is lowercased into a JavaScript literal; in edit mode the hide call becomes
        /// "hideSpinner(true)". The script call is not awaited.
        /// </summary>
        protected void UpdateSpinnerState(bool value) => _webEngine.ExecuteScriptAsync(
               value
                   ? "showSpinner()"
                   : "hideSpinner(" + IsEditMode.ToString().ToLower() + ")"
           );

        /// <summary>
        /// False whenever the form's native voting config sets DoNotShowNativeSpinner, so in that
        /// case the page spinner is hidden even while loading.
        /// </summary>
        public bool ShowSpinner => IsLoading && !ResponseModel.FormViewModel.NativeVotingConfig.DoNotShowNativeSpinner;
        public bool ShowNativeSpinner { get; set; }

        private VotingState _votingState;
        /// <summary>
        /// Each assignment raises "stateChanged" in the page and publishes VotingStateChanged with
        /// this instance's hash code, so listeners can tell which engine changed. Save reads the
        /// Closing value to decide whether to navigate away after saving.
        /// </summary>
        public VotingState VotingState
        {
            get => _votingState;
            set
            {
                _votingState = value;
                NotifyEvent("stateChanged");
                EventBus.Publish(new VotingStateChanged(_votingState, GetHashCode()));
            }
        }

        private int _totalDownloads;
        /// <summary>
        /// Negative assignments are clamped to 0. OnAttachmentDownloadCanceled decrements this
        /// counter, so it cannot drop below zero.
        /// </summary>
        public int TotalDownloads
        {
            get => _totalDownloads;
            set
            {
                _totalDownloads = value < 0 ? 0 : value;
                OnPropertyChanged(nameof(TotalDownloads));
                CheckAndClearDownloadCounters();
            }
        }

        private int _completedDownloads;
        /// <summary>
        /// Also clamped at 0. Each set checks the counters and may reset both of them to zero.
        /// </summary>
        public int CompletedDownloads
        {
            get => _completedDownloads;
            set
            {
                _completedDownloads = value < 0 ? 0 : value;
                OnPropertyChanged(nameof(CompletedDownloads));
                CheckAndClearDownloadCounters();
            }
        }

        public IGalleryViewModel GalleryModel { get; private set; }

        /// <summary>
        /// Once every counted download has finished, both counters reset. For example, with Total
        /// 3, an increment of Completed from 2 to 3 sets both to 0 and hides the progress bar. If a
        /// download-all run was flagged, a completion notification is shown once and the flag is
        /// cleared. Because the check is an equality test, it also fires with 0 and 0.
        /// </summary>
        private void CheckAndClearDownloadCounters()
        {
            if (CompletedDownloads == TotalDownloads)
            {
                _completedDownloads = _totalDownloads = 0;
                OnPropertyChanged(nameof(CompletedDownloads));
                OnPropertyChanged(nameof(TotalDownloads));
                DownloadProgressVisible = false;
                if (_downloadAllStarted)
                {
                    _downloadAllStarted = false;
                    PositiveNotification(NotificationTypes.DownloadAllFilesCompleted);
                }
            }
        }

        private bool _downloadProgressVisible;
        /// <summary>
        /// Each change refreshes every binding, not just this property.
        /// </summary>
        public bool DownloadProgressVisible
        {
            get => _downloadProgressVisible;
            set
            {
                _downloadProgressVisible = value;
                InvalidateAll();
            }
        }

        protected bool _isEditMode;
        /// <summary>
        /// The setter raises "modeChanged" in the page and hides the page spinner. Edit() goes
        /// through this setter, while the constructor bypasses it.
        /// </summary>
        public bool IsEditMode
        {
            get => _isEditMode;
            protected set
            {
                _isEditMode = value;
                InvalidateAll();
                NotifyEvent("modeChanged");
                UpdateSpinnerState(false);
            }
        }

        public bool IsViewMode => !IsEditMode;

        public IResponseViewModel ResponseModel { get; }

        public void RemoveFileChangeListener()
        {
        }

        /// <summary>
        /// Seeds the counters from the downloader's record for this response; filesStr is only
        /// logged. Total is set before Completed, so the reset check can fire in between. For
        /// example, if Completed is still 0 from earlier and the new Total is 0, the reset fires.
        /// The button state and the full attachment list are refreshed afterwards.
        /// </summary>
        public async void AddFileChangeListener(string filesStr)
        {
            Logger.Log("Voting", filesStr, "AddFileChangeListener");
            var progress = _attachmentDownloader.GetResponseDownloadsProgress(ResponseModel.Model.OfflineId);
            TotalDownloads = progress.Total;
            CompletedDownloads = progress.Completed;
            DownloadProgressVisible = TotalDownloads != CompletedDownloads;
            await UpdateDownloadAllButtonState();
            await NotifyJsAttachmentChanged();
        }

        /// <summary>
        /// AddedAttachments comes first in the combined sequence, so a pending replacement is found
        /// before the saved attachment for the same question and answer. Without a match, nothing
        /// happens. The dialog runs through UIInvoke.
        /// </summary>
        public void ShareFile(long questionId, long answerId)
        {
            Logger.Log("Voting", $"Attachment share request: Q:{questionId} A:{answerId}", "ShareFile");
            AddedAttachments
                .Append(ResponseModel.Attachments)
                .Find(a => a.QuestionId == questionId && a.AnswerId == answerId)
                .IfSome(async _ => await this.UIInvoke<Task>(async () =>
                {
                    // Both the default extension and the filter come from the attachment name; for
                    // "report.pdf" the filter is "*.pdf files|*.pdf".
                    var dlg = new SaveFileDialog
                    {
                        FileName = _.Name,
                        AddExtension = true,
                        DefaultExt = Path.GetExtension(_.Name),
                        Filter = $"*{Path.GetExtension(_.Name)} files|*{Path.GetExtension(_.Name)}"
                    };

                    // Show save file dialog box
                    var result = dlg.ShowDialogEx();

                    // Process save file dialog box results
                    if (result == true)
                    {
                        // Save document

                        await SaveAttachment(_, dlg.FileName);

                        // Published only after the file has been written, and only when the user
                        // confirmed the dialog.
                        EventBus.Publish(new FileSavedFromVoting());
                    }
                }));
        }

        /// <summary>
        /// Bytes are looked up in the temporary store first, because attachments added this session
        /// live there, and then in the response's stored files. A file found in neither place
        /// yields an empty array. The markup file, named "markup_" plus the local file name, is
        /// resolved the same way.
        /// </summary>
        protected async Task SaveAttachment(FormAttachment attachment, string fileName)
        {
            var data = await (await _temporaryFileManager
                         .GetFileAsByteArray(attachment.LocalFileName))
                         .IfNoneAsync(async () =>
                         {
                             var result = await _fileManager.GetFileAsByteArray(
                                            attachment.ResponseOfflineId,
                                            attachment.LocalFileName,
                                            new CancellationTokenSource().Token
                                        );
                             return result.IfNone(() => System.Array.Empty<byte>());
                         });
            var markupData = await (await _temporaryFileManager
                                   .GetFileAsByteArray("markup_" + attachment.LocalFileName))
                                   .IfNoneAsync(async () =>
                                   {
                                       var result = await _fileManager.GetFileAsByteArray(
                                                      attachment.ResponseOfflineId,
                                                      "markup_" + attachment.LocalFileName,
                                                      new CancellationTokenSource().Token
                                                  );
                                       return result.IfNone(() => System.Array.Empty<byte>());
                                   });
            // With markup present, the markup image is laid over the attachment image with the
            // Over operator and the merged image is written. Otherwise the original bytes are
            // copied unchanged.
            if (markupData.Length != 0)
            {
                using (var image = new MagickImage(data))
                    using (var markup = new MagickImage(markupData))
                    {
                        image.Composite(markup, CompositeOperator.Over);
                        image.Write(fileName);
                    }
            }
            else
            {
                File.WriteAllBytes(fileName, data);
            }
        }

        /// <summary>
        /// Asks the subclass for a reload only when the target is the page already shown; for
        /// example, PageIndex 2 and Redirect(2) gives reload true. The model's page index follows,
        /// and the state is set back to Open.
        /// </summary>
        public void Redirect(int pageIndex)
        {
            var reload = PageIndex == pageIndex;
            PageIndex = pageIndex;
            ResponseModel.Model.PageIndex = pageIndex;
            VotingState = VotingState.Open;
            DoRedirect(pageIndex, reload);
        }

        public virtual async Task Save()
        {
            // A task view model with Id 0 has not been stored yet. It is saved first, so the
            // response and the task update below refer to a stored task, and it is added to the
            // tasks list.
            var task = ResponseModel.TaskViewModel;
            switch (task)
            {
                case MyTaskViewModel tVm when tVm.Id == 0:
                    var newTask = tVm.Model;
                    newTask.Id = await _taskService.SaveNewTask(tVm.Model, CancellationToken);

                    //Notify tasks view
                    ResponseModel.TaskViewModel.TasksViewModel.Tasks.Add(tVm);
                    break;
            }

            EventBus.Publish(new ResponseChanged(ResponseModel.Model.OfflineId, FormId));

            // When a task update is attached, its status is dropped if it would close the task
            // while the definition requires a submitted form and this response is not COMPLETED.
            // For example, a closing status on a draft response publishes None, and the other task
            // fields still go through. PublishAndWait holds Save until the handlers have run.
            await ResponseModel.TaskUpdateDTO.IfSomeAsync(async dto =>
            {
                var td = ResponseModel.TaskViewModel.TaskDefinition;
                var status = td.IsClosedTaskStatus(dto.StatusId)
                             && td.Model.RequireFormSubmissionToCloseTask
                             && ResponseModel.Status != ResponseStatus.COMPLETED
                                 ? Option<long>.None
                                 : dto.StatusId;

                await EventBus.PublishAndWait(
                    new TaskUpdatedFromForm(
                        ResponseModel.TaskViewModel.Id,
                        ResponseModel.TaskDTO.Id,
                        status,
                        dto.Properties,
                        Optional(dto.Summary),
                        Optional(dto.Description)
                    )
                );
            });

            // Marks the response as locally changed and not uploaded, with the update time in UTC
            // ticks, before it is written below.
            ResponseModel.Model.UpdateDate = DateTimeOffset.UtcNow.Ticks;
            ResponseModel.Model.Uploaded = false;
            ResponseModel.Model.UploadStatus = UploadStatus.No;
            ResponseModel.Model.Changed = true;

            // Pending deletions are applied and cleared before new attachments are written, and
            // both lists are emptied so a later Save does not repeat them.
            RemoveDeletedAttachments();
            DeletedAttachments.Clear();
            await SaveNewAttachments();
            AddedAttachments.Clear();

            // A new response without a database Id is inserted, and the assigned Id is written
            // back into the model. It is then added to the form's sorted response list on the UI
            // thread, and list and filter refreshes are published. An existing response is updated
            // in place.
            if (VotingMode == VotingMode.New && ResponseModel.Model.Id == 0)
            {
                var response = ResponseModel.Model;
                response.Id = await _responsesService.SaveNewResponse(ResponseModel.Model, CancellationToken);

                // Forced reload, so ResponseModel.Attachments reflects the rows just written
                // instead of the pre-save list.
                await ResponseModel.LoadAttachments(None, force: true);

                UIInvoke(() =>
                {
                    ResponseModel.FormViewModel.Responses.Add(ResponseModel);
                    ResponseModel.FormViewModel.Responses.Sort();
                    ResponseModel.FormViewModel.NotifyResponseListUpdated();
                    //Trigger binding update on VotingLauncherViewModel
                    EventBus.Publish(new RootVMInvalidationRequested());
                    EventBus.Publish(new UpdateFiltering());
                });
            }
            else
            {
                await _responsesService.UpdateResponse(ResponseModel.Model, CancellationToken);
                await ResponseModel.LoadAttachments(None, force: true);
            }

            // Answers are stored under the response's offline id, separately from the response
            // row.
            await _answersService.SetResponseAnswers(ResponseModel.Model.OfflineId, _answers);

            UIInvoke(() => ResponseModel.FormViewModel.FormsViewModel.OnPropertyChanged("NotUploadedFilterEnabled"));

            // The self-assignment presumably re-runs the Model setter's notifications; the changed
            // flag is cleared only after every write above has finished.
            ResponseModel.Model = ResponseModel.Model;
            ResponseModel.IsChanged = false;
            OnPropertyChanged(nameof(ResponseModel));

            EventBus.Publish(new RootVMInvalidationRequested());
            // Reached after CloseWithSave set Closing. Navigation happens once, guarded by
            // _closed. The return reason is SUBMIT for a completed response and SAVE otherwise.
            // The fallbacks are a master voting, then back navigation that runs the close action,
            // then the root page.
            if (VotingState == VotingState.Closing)
            {
                await UIInvokeAsync(async () =>
                {
                    if (_closed)
                        return;
                    _closed = true;

                    var reason = ResponseModel.Status == ResponseStatus.COMPLETED
                                     ? SubVotingReturnReason.SUBMIT
                                     : SubVotingReturnReason.SAVE;

                    if (TryReturnToMasterVoting(reason))
                        ExecuteResponseCloseAction();
                    else if (_navigationService.CanGoBack())
                        _navigationService.GoBack(Some<Action>(() => ExecuteResponseCloseAction()));
                    else
                        _navigationService.NavigateTo<IRootPage>();
                });
            }

            // The linked task row is reloaded from storage and marked modified, so the response
            // change also counts as a task change.
            if (ResponseModel.TaskDTO != null)
            {
                var taskRows = await _tasksService.GetTask(ResponseModel.TaskDTO.Id, CancellationToken);
                await taskRows.HeadOrNone().IfSomeAsync(UpdateTaskFromResponse);
            }
        }

        /// <summary>
        /// The timestamp is in UTC ticks, and "Response" is the field name passed to
        /// UpdateModifiedTaskFields before the task row is written.
        /// </summary>
        private async Task UpdateTaskFromResponse(MyTask task)
        {
            task.IsModified = true;
            task.Updated = DateTimeOffset.UtcNow.Ticks;
            _taskService.UpdateModifiedTaskFields(task, "Response");
            await _taskService.UpdateTask(task, CancellationToken);
        }

        /// <summary>
        /// Set inside the closing branch of Save, so repeated saves in the Closing state navigate
        /// only once.
        /// </summary>
        protected bool _closed = false;
        /// <summary>
        /// The callback is cleared after it runs, so it fires at most once per response; a bus
        /// invalidation follows.
        /// </summary>
        protected void ExecuteResponseCloseAction()
        {
            ResponseModel.OnResponseClosedAction.IfSome(
                action =>
                {
                    action.Invoke(ResponseModel);
                    ResponseModel.OnResponseClosedAction = None;
                    EventBus.Publish(new RootVMInvalidationRequested());
                }
            );
        }

        // ReSharper disable InconsistentNaming
        public async Task NotifyJsAttachmentChanged(IEnumerable<(FormAttachment attachment, int progress)> attachments, bool bindEvents = false)
        {
            // Every entry is refreshed from the response store when a row exists, but keeps the
            // caller's State, because pending deletions and downloads change the state in memory
            // before any save. The entries are built concurrently and awaited together.
            var dataToSerialize = await attachments.Map(async _ =>
            {
                var attachment = await _responsesService.GetAttachment(_.attachment.Id, CancellationToken).Match(a => a, () => _.attachment);
                attachment.State = _.attachment.State;

                if (bindEvents)
                {
                    // Subscriptions are filtered to this attachment's response and Id and owned by
                    // this instance. UnsubscribeEvents removes the handlers, and each call with
                    // bindEvents true subscribes again.
                    EventBus.Subscribe<AttachmentDownloadCompleted>(
                        OnAttachmentDownloadCompleted,
                        @event => @event.ResponseOfflineId.Equals(_.attachment.ResponseOfflineId) && @event.Id.Equals(_.attachment.Id),
                        SubscriptionLifetime.Permanent,
                        this
                    );

                    EventBus.Subscribe<AttachmentDownloadCanceled>(
                        OnAttachmentDownloadCanceled,
                        @event => @event.ResponseOfflineId.Equals(_.attachment.ResponseOfflineId) && @event.Id.Equals(_.attachment.Id),
                        SubscriptionLifetime.Permanent,
                        this
                    );

                    // Only progress below 100 is forwarded, so the completed-download event alone
                    // reports the final state.
                    EventBus.Subscribe<AttachmentDownloadProgressChanged>(
                        OnAttachmentDownloadProgressChanged,
                        @event => @event.ResponseOfflineId.Equals(_.attachment.ResponseOfflineId)
                                  && @event.Id.Equals(_.attachment.Id)
                                  && @event.Progress < 100,
                        SubscriptionLifetime.Permanent,
                        this
                    );
                }

                // Progress overrides the stored state. A negative value reports the OnlyServer
                // representation, 0 to 99 reports "LOADING", and 100 or more reports the
                // attachment's own state.
                var status = attachment.State.JsRepresentation;

                if (_.progress < 0)
                    status = AttachmentState.OnlyServer.JsRepresentation;
                else if (_.progress < 100)
                    status = "LOADING";

                // Progress is sent as a fraction, so 45 becomes 0.45. The thumbnail path is
                // "wathumbnails/thumb_" plus the local name, the extension, an underscore and a
                // dashless GUID, which makes the path different on every call. Attachments that
                // exist only on the server get an empty path. The last flag is true when the MIME
                // type contains "image/".
                return new ResultAttachmentInfoDTO(
                    attachment.QuestionId,
                    attachment.AnswerId,
                    status,
                    _.progress * 0.01f,
                    new ResultFileInfoDTO(
                        (_.attachment.State != AttachmentState.OnlyServer
                             ? "wathumbnails/" +
                               "thumb_" +
                               $"{_.attachment.LocalFileName}" +
                               $"{Path.GetExtension(_.attachment.Name)}" +
                               $"_{Guid.NewGuid().ToString().Replace("-", string.Empty)}"
                             : string.Empty),
                        attachment.Name,
                        attachment.Size,
                        MimeTypeMap.GetMimeType(Path.GetExtension(_.attachment.Name)).Contains("image/")
                    )
                );
            }).WhenAll();

            // The whole batch goes to the page as one camel-case JSON array, and is logged first.
            var json = JsonConvert.SerializeObject(dataToSerialize, _serializerSettings);

            Logger.Log("Voting", json, "NotifyJsAttachmentChanged");

            NotifyJsAttachmentChanged(json);
        }

        /// <summary>
        /// Removes the three handlers subscribed in NotifyJsAttachmentChanged. CloseWithSave and
        /// CloseWithoutSave call it before leaving.
        /// </summary>
        public virtual void UnsubscribeEvents()
        {
            EventBus.Unsubscribe<AttachmentDownloadCompleted>(OnAttachmentDownloadCompleted);
            EventBus.Unsubscribe<AttachmentDownloadCanceled>(OnAttachmentDownloadCanceled);
            EventBus.Unsubscribe<AttachmentDownloadProgressChanged>(OnAttachmentDownloadProgressChanged);
        }

        /// <summary>
        /// A canceled download no longer counts. For example, with Total 1 and Completed 0, Total
        /// drops to 0 and the counter check resets both counters and hides progress.
        /// </summary>
        private void OnAttachmentDownloadCanceled(AttachmentDownloadCanceled @event)
        {
            TotalDownloads--;
        }

        /// <summary>
        /// Runs only when the attachment still exists in the store. On the UI thread it counts the
        /// completion, sets the state from the event's success flag (BothServerAndClient or
        /// OnlyServer), and pushes that state to the page at 100%. It then copies the state onto
        /// the matching in-memory attachment so the download-all button re-evaluates.
        /// </summary>
        private async Task OnAttachmentDownloadCompleted(AttachmentDownloadCompleted @event) =>
        (await _responsesService.GetAttachment(@event.Id, CancellationToken))
            .IfSome(attachment => this.UIInvokeAsync(async () =>
            {
                CompletedDownloads++;
                attachment.State = @event.Success ? AttachmentState.BothServerAndClient : AttachmentState.OnlyServer;
                await NotifyJsAttachmentChanged(attachment, 100);
                // An empty property name raises a change notification for every bound property.
                OnPropertyChanged(string.Empty);
                ResponseModel.Attachments
                             .Find(a => a.Id == attachment.Id)
                             .IfSome(a =>
                             {
                                 a.State = attachment.State;
                                 OnPropertyChanged(nameof(DownloadAllButtonVisible));
                             });
            }));

        /// <summary>
        /// Forwards intermediate progress to the page on the UI thread; the subscription filter
        /// already excludes 100.
        /// </summary>
        private async Task OnAttachmentDownloadProgressChanged(AttachmentDownloadProgressChanged @event) =>
        (await _responsesService.GetAttachment(@event.Id, CancellationToken))
            .IfSome(attachment => this.UIInvokeAsync(async () => await NotifyJsAttachmentChanged(attachment, @event.Progress)));
        // ReSharper restore InconsistentNaming

        public async Task NotifyJsAttachmentChanged(FormAttachment attachment, int progress)
        {
            // Single-attachment form of the batch method; it does not subscribe to events.
            await NotifyJsAttachmentChanged(
                new (FormAttachment attachment, int progress)[] { (attachment, progress) }
            );
        }

        /// <summary>
        /// Builds the full page list: stored attachments not pending deletion, followed by added
        /// ones, all reported at 100% progress. Event subscriptions are bound for each entry.
        /// </summary>
        public async Task NotifyJsAttachmentChanged()
        {
            var fromDB = await _responsesService.GetAttachments(ResponseModel.Model, CancellationToken);
            var attachments = fromDB.Filter(_ => !DeletedAttachments.Any(attach => attach.Id == _.Id))
                                    .Append(AddedAttachments)
                                    .Map(a => (a, 100));

            await NotifyJsAttachmentChanged(attachments, true);
        }

        /// <summary>
        /// Upload is attempted on every close. The close-without-save path runs only while
        /// _needCloseWithoutSave is true, which is its initial value.
        /// </summary>
        public virtual void Close()
        {
            UploadWhenOnline();
            if (_needCloseWithoutSave)
                this.UIInvoke(CloseWithoutSave);
        }

        public void RequestBarcodeScan(string successCallbackId, string cancelCallbackId)
        {
            UIInvoke(() =>
            {
                _domainDialogService.ShowBarcodeScanDialog().Match(barCode =>
                {
                    // The scanned code is serialized as a JSON string so quotes in it stay valid
                    // in the script. The callback ids are inserted as they are. A cancel reports
                    // failure to the same callbacks.
                    ExecuteScript(
                        $"waSurvey._notifySuccess({JsonConvert.SerializeObject(barCode)}, {successCallbackId}, {cancelCallbackId});"
                    );
                }, () => ExecuteScript(
                          $"waSurvey._notifyFailure('Scan cancelled', {successCallbackId}, {cancelCallbackId});"
                      ));
            });
        }

        /// <summary>
        /// Errors come back as JSON string literals, quotes included: "FORM_SYNCING" for a form
        /// still syncing, and "NO_FORM" when the form is unknown or missing from
        /// FormsViewModel.Forms. Success is a JSON array of resource paths.
        /// </summary>
        protected async Task<Either<string, string>> LoadFormResouces(long formId)
        {
            return await (await _formsService.GetForm(formId)).MatchAsync(async form =>
            {
                if (form.Status == FormStatus.Incomplete)
                {
                    return Left<string, string>("\"FORM_SYNCING\"");
                }

                var existingForm = FormModel.FormsViewModel.Forms.Find(f => f.Model.FormId == formId);
                return await existingForm.MatchAsync(async formVM =>
                {
                    var existingResources = await GetExistingFormResources(formVM);
                    return Right<string, string>(JsonConvert.SerializeObject(existingResources, _serializerSettings));
                }, () => Left<string, string>("\"NO_FORM\""));
            }, () => Left<string, string>("\"NO_FORM\"")
            );
        }

        /// <summary>
        /// Keeps only resources whose file exists in the folder named after form id and version;
        /// for example, form 12 version 3 looks in "12_3".
        /// </summary>
        private async Task<string[]> GetExistingFormResources(IFormViewModel formVM)
        {
            return (await _formsService.GetFormResources(formVM.Model.FormId, CancellationToken))
                .Filter(a => formVM.FileManager.FileExists($"{a.FormId}_{a.FormVersion}", a.LocalPath))
                .Map(a => a.Path)
                .ToArray();
        }

        private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

        /// <summary>
        /// One validated attachment from a background payload: its metadata, decoded bytes and
        /// optional decoded markup.
        /// </summary>
        record DecodedExternalAttachment(
            AttachmentData Attachment,
            byte[] Data,
            Option<byte[]> Markup
        );

        /// <summary>
        /// Interprets the value as milliseconds since the Unix epoch in UTC; for example, 1000
        /// gives 1970-01-01 00:00:01.
        /// </summary>
        private static DateTime ConvertFromUnixTimestamp(double timestamp) => new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(timestamp);

        /// <summary>
        /// Every attachment is decoded and validated before anything is written, so a bad payload
        /// returns an error and saves no response. Exceptions anywhere in the try, including
        /// invalid base64, come back as a Left with the exception message, not quoted.
        /// </summary>
        protected async Task<Either<string, string>> CreateNewResponseInBackground(long formId, string? title, string? results, int status, double date, string? attachments,
                                                                                    string masterOfflineId = null)
        {
            return await (await _formsService.GetForm(formId)).MatchAsync(async form =>
            {
                if (form.Status == FormStatus.Incomplete)
                {
                    return Left<string, string>("\"FORM_SYNCING\"");
                }

                try
                {
                    var decodedAttachmentsResult = DecodeExternalAttachments(attachments);

                    return await decodedAttachmentsResult.Match(async decodedAttachments =>
                    {
                        // A fresh offline id links the response, its answers, its attachment rows
                        // and its stored files.
                        var offlineId = Guid.NewGuid().ToString();

                        // Create and update dates are both set from the caller's timestamp. The
                        // label falls back to the form's generated default when title is null.
                        // OnlineId -1 marks the response as not yet on the server. The raw int
                        // status is cast to ResponseStatus for both status fields.
                        await _responsesService.SaveNewResponse(
                            new FormResponse
                            {
                                Changed = true,
                                CreateDate = ConvertFromUnixTimestamp(date).Ticks,
                                UpdateDate = ConvertFromUnixTimestamp(date).Ticks,
                                Uploaded = false,
                                UploadStatus = UploadStatus.No,
                                Pinned = false,
                                Deleted = false,
                                FormId = formId,
                                Label = title ?? form.GetNewResponseLabel(DateTime.Now.ToString()),
                                OnlineId = -1,
                                OfflineId = offlineId,
                                PageIndex = 0,
                                Status = (ResponseStatus)status,
                                RawStatus = (ResponseStatus)status,
                                MasterOfflineId = masterOfflineId
                            }, CancellationToken
                        );

                        await _answersService.SetResponseAnswers(offlineId, results);

                        var thumbResolver = new ThumbnailResolver();

                        await decodedAttachments
                              .Map(async _ =>
                              {
                                  // The storage name comes from the file name, question and answer
                                  // with an empty version. The same name is used for the file and
                                  // prefixed with "markup_" and "thumb_" for its companions.
                                  var storageId = DTOTransformations.GenerateFormAttachmentSignature(
                                      Path.GetFileName(_.Attachment.Filename),
                                      _.Attachment.QuestionId,
                                      _.Attachment.AnswerId,
                                      string.Empty
                                  );

                                  var attachment = new FormAttachment
                                  {
                                      AnswerId = _.Attachment.AnswerId,
                                      FileName = Path.GetFileName(_.Attachment.Filename),
                                      LastSynced = 0,
                                      LocalFileName = storageId,
                                      MimeType = MimeTypeMap.GetMimeType(Path.GetExtension(_.Attachment.Filename)),
                                      Name = Path.GetFileName(_.Attachment.Filename),
                                      QuestionId = _.Attachment.QuestionId,
                                      ResponseOfflineId = offlineId,
                                      Size = _.Data.Length,
                                      State = GetAttachmentState(_.Attachment.QuestionId, _.Attachment.AnswerId),
                                      Timestamp = 0,
                                  };

                                  // Per attachment: row first, then bytes, then markup (stored or
                                  // deleted), then a thumbnail generated from the stored files.
                                  // Attachments run concurrently.
                                  await _responsesService.SaveNewAttachment(attachment, CancellationToken);
                                  await _fileManager.AddOrUpdateFile(offlineId, storageId, _.Data, string.Empty, CancellationToken);

                                  await StoreExternalAttachmentMarkup(offlineId, storageId, _.Markup);
                                  await GenerateThumbnailForExternalAttachment(offlineId, thumbResolver, attachment);
                              })
                              .WhenAll();

                        Logger.Information($"[Voting] New response created in background => " +
                                           $"offline-id: {offlineId} " +
                                           $"form-id: {formId} " +
                                           $"results: {results}"
                        );

                        // Asks listeners to reload this form's response list, so the new response
                        // appears without a manual refresh.
                        this.EventBus.Publish(new ResponseListReloadRequested(formId));

                        return Right<string, string>(offlineId);
                    }, error => Task.FromResult(Left<string, string>($"\"{error}\"")));
                }
                catch (Exception ex)
                {
                    return Left<string, string>(ex.Message);
                }
            }, () => Left<string, string>("\"NO_FORM\""));
        }

        /// <summary>
        /// A null payload is treated as "[]", giving an empty array. Decoding stops at the first
        /// failing attachment and returns that error; Map changes only a Right value, so the Left
        /// error passes through unchanged.
        /// </summary>
        private Either<string, DecodedExternalAttachment[]> DecodeExternalAttachments(string attachments)
        {
            var decodedAttachments = new List<DecodedExternalAttachment>();
            var parsedAttachments = JsonConvert.DeserializeObject<AttachmentData[]>(attachments ?? "[]");

            foreach (var attachment in parsedAttachments)
            {
                var decodeResult = DecodeExternalAttachment(attachment);
                if (decodeResult.IsLeft)
                {
                    return decodeResult.Map(_ => System.Array.Empty<DecodedExternalAttachment>());
                }

                decodeResult.IfRight(decodedAttachments.Add);
            }

            return decodedAttachments.ToArray();
        }

        /// <summary>
        /// Order matters: no markup means success without validation; markup that cannot be decoded
        /// fails before the size cap is checked; the size cap is checked before the costlier image
        /// decoding in ValidateMarkupContent.
        /// </summary>
        private Either<string, DecodedExternalAttachment> DecodeExternalAttachment(AttachmentData attachment)
        {
            // Throws FormatException on invalid base64; the background callers catch it.
            var data = Convert.FromBase64String(attachment.Data);
            if (attachment.MarkupData == null)
            {
                return new DecodedExternalAttachment(attachment, data, None);
            }

            if (!TryDecodeMarkupContent(attachment.MarkupData, out var markupData))
            {
                return "INVALID_MARKUP_CONTENT";
            }

            // The cap is 104,857,600 bytes (100 MiB) of decoded markup.
            const int maxMarkupBodySize = 100 * 1024 * 1024;
            if (markupData.Length > maxMarkupBodySize)
            {
                return "MARKUP_TOO_LARGE";
            }

            var markupValidationError = ValidateMarkupContent(markupData, data);
            return markupValidationError.Match<Either<string, DecodedExternalAttachment>>(
                error => Left(error),
                () => Right(new DecodedExternalAttachment(attachment, data, markupData))
            );
        }

        /// <summary>
        /// Without markup, any stored markup file under this storage name is deleted, so a
        /// replacement attachment does not keep an earlier overlay.
        /// </summary>
        private async Task StoreExternalAttachmentMarkup(string offlineId, string storageId, Option<byte[]> markupData)
        {
            var markupFilename = $"markup_{storageId}";
            await markupData.Match(data => _fileManager.AddOrUpdateFile(offlineId, markupFilename, data, string.Empty, CancellationToken), () => _fileManager.DeleteFile(offlineId, markupFilename));
        }

        /// <summary>
        /// Accepts either bare base64 or a data URL. Everything after the first ";base64," found
        /// case-insensitively is decoded, otherwise the whole trimmed string. Blank input, invalid
        /// base64 and an empty decoded result all return false, with markupData left empty in the
        /// first two cases.
        /// </summary>
        protected static bool TryDecodeMarkupContent(string markupContent, out byte[] markupData)
        {
            markupData = System.Array.Empty<byte>();

            if (string.IsNullOrWhiteSpace(markupContent))
            {
                return false;
            }

            var base64Separator = ";base64,";
            var base64Index = markupContent.IndexOf(base64Separator, StringComparison.OrdinalIgnoreCase);
            var base64Content = base64Index < 0
                                    ? markupContent.Trim()
                                    : markupContent[(base64Index + base64Separator.Length)..].Trim();

            try
            {
                markupData = Convert.FromBase64String(base64Content);
                return markupData.Length > 0;
            }
            catch (System.FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns None when the markup is valid and an error code otherwise. The first bytes must
        /// equal PngSignature. Both images must then decode, with OpenCL turned off first, and have
        /// the same dimensions; for example, 800x600 against 800x601 gives "MARKUP_SIZE_MISMATCH".
        /// A decode failure gives "INVALID_MARKUP_CONTENT".
        /// </summary>
        protected Option<string> ValidateMarkupContent(byte[] markupData, byte[] imageData)
        {
            if (!markupData.Take(PngSignature.Length).SequenceEqual(PngSignature))
            {
                Logger.Error($"Attachment markup is not a PNG image, markup size => {markupData.Length}");
                return "INVALID_MARKUP_CONTENT";
            }

            try
            {
                OpenCL.IsEnabled = false;
                using var markup = new MagickImage(markupData);
                using var image = new MagickImage(imageData);

                if (markup.Width != image.Width || markup.Height != image.Height)
                {
                    Logger.Error($"Attachment markup size {markup.Width}x{markup.Height} does not match the image size {image.Width}x{image.Height}");
                    return "MARKUP_SIZE_MISMATCH";
                }
            }
            catch (MagickException ex)
            {
                Logger.Error($"Attachment markup cannot be decoded: {ex.Message}");
                return "INVALID_MARKUP_CONTENT";
            }

            return None;
        }

        /// <summary>
        /// The thumbnail and markup names are derived from the storage name. Existence checks are
        /// passed as callbacks, and the generated thumbnail bytes are saved back into the
        /// response's file store.
        /// </summary>
        private async Task GenerateThumbnailForExternalAttachment(string offlineId, ThumbnailResolver thumbResolver, FormAttachment attachment)
        {
            string? thumbFilename = $"thumb_{attachment.LocalFileName}";
            string? markupFilename = $"markup_{attachment.LocalFileName}";

            await thumbResolver.ResolveThumbnail(
                $"{_fileManager.GetStorageRoot()}\\{offlineId}\\{attachment.FileName}",
                attachment.MimeType,
                () => _fileManager.FileExists(offlineId, thumbFilename),
                () => _fileManager.FileExists(offlineId, markupFilename),
                _fileManager.GetFileAsByteArray(offlineId, attachment.LocalFileName, CancellationToken),
                _fileManager.GetFileAsByteArray(offlineId, markupFilename, CancellationToken),
                async thumbData => { await _fileManager.AddOrUpdateFile(offlineId, thumbFilename, thumbData, string.Empty, CancellationToken); },
                attachment.LocalFileName,
                false
            );
        }

        /// <summary>
        /// Same decoding and error shapes as CreateNewResponseInBackground, but applied to an
        /// existing response. A null title, master id or results leaves the stored value unchanged,
        /// while the date and status are always replaced and the upload flags are reset.
        /// </summary>
        protected async Task<Either<string, string>> UpdateResponseInBackground(long formId, string responseOfflineId, string? title, string? results, int status, double date,
                                                                                string? attachments,
                                                                                string? masterOfflineId = null)
        {
            return await (await _formsService.GetForm(formId)).MatchAsync(async form =>
            {
                if (form.Status == FormStatus.Incomplete)
                {
                    return Left<string, string>("\"FORM_SYNCING\"");
                }

                async Task deleteExistingAttachment(FormAttachment existingAttachment)
                {
                    await _responsesService.DeleteAttachment(existingAttachment, CancellationToken);
                }

                // For each decoded attachment, any stored attachment on the same question and
                // answer is deleted first, so the slot holds only the new file. Then the row,
                // bytes, markup and thumbnail are written as in the create path.
                async Task<Either<string, string>> updateResponse(FormResponse response, DecodedExternalAttachment[] decodedAttachments)
                {
                    response.UpdateDate = ConvertFromUnixTimestamp(date).Ticks;
                    response.Label = title ?? response.Label;
                    response.MasterOfflineId = masterOfflineId ?? response.MasterOfflineId;

                    if (results != null)
                    {
                        await _answersService.SetResponseAnswers(response.OfflineId, results);
                    }

                    // Status goes through the responses service, not a direct field assignment.
                    _responsesService.SetResponseStatus(response, (ResponseStatus)status);

                    response.Uploaded = false;
                    response.UploadStatus = UploadStatus.No;
                    response.Changed = true;

                    await _responsesService.UpdateResponse(response, CancellationToken);

                    var thumbResolver = new ThumbnailResolver();
                    var existingAttachments = await _responsesService.GetAttachments(response, CancellationToken);

                    await decodedAttachments
                          .Map(async _ =>
                          {
                              await existingAttachments.Find(att => att.QuestionId == _.Attachment.QuestionId && att.AnswerId == _.Attachment.AnswerId)
                                                       .IfSomeAsync(deleteExistingAttachment);

                              var storageId = DTOTransformations.GenerateFormAttachmentSignature(
                                  Path.GetFileName(_.Attachment.Filename),
                                  _.Attachment.QuestionId,
                                  _.Attachment.AnswerId,
                                  string.Empty
                              );

                              var attachment = new FormAttachment
                              {
                                  AnswerId = _.Attachment.AnswerId,
                                  FileName = Path.GetFileName(_.Attachment.Filename),
                                  LastSynced = 0,
                                  LocalFileName = storageId,
                                  MimeType = MimeTypeMap.GetMimeType(Path.GetExtension(_.Attachment.Filename)),
                                  Name = Path.GetFileName(_.Attachment.Filename),
                                  QuestionId = _.Attachment.QuestionId,
                                  ResponseOfflineId = response.OfflineId,
                                  ResponseOnlineId = response.OnlineId,
                                  Size = _.Data.Length,
                                  State = GetAttachmentState(_.Attachment.QuestionId, _.Attachment.AnswerId),
                                  Timestamp = 0,
                              };

                              await _responsesService.SaveNewAttachment(attachment, CancellationToken);
                              await _fileManager.AddOrUpdateFile(response.OfflineId, storageId, _.Data, string.Empty, CancellationToken);
                              await StoreExternalAttachmentMarkup(response.OfflineId, storageId, _.Markup);
                              await GenerateThumbnailForExternalAttachment(response.OfflineId, thumbResolver, attachment);
                          }).WhenAll();

                    this.EventBus.Publish(new ResponseListReloadRequested(formId));

                    Logger.Information($"[Voting] Response updated in background => " +
                                       $"offline-id: {response.OfflineId} " +
                                       $"form-id: {formId} " +
                                       $"results: {results}");

                    return Right<string, string>(response.OfflineId);
                }

                async Task<Either<string, string>> tryUpdateResponse(FormResponse response)
                {
                    try
                    {
                        return await DecodeExternalAttachments(attachments).Match(
                            async decodedAttachments => await updateResponse(response, decodedAttachments),
                            error => Task.FromResult(Left<string, string>($"\"{error}\""))
                        );
                    }
                    catch (Exception ex)
                    {
                        return Left<string, string>(ex.Message);
                    }
                }

                // The response is looked up through the form view model's responses service; an
                // unknown offline id yields "No response" as a JSON string.
                return await (await ResponseModel.FormViewModel.ResponsesService.GetResponse(responseOfflineId))
                    .MatchAsync(
                        async response => await tryUpdateResponse(response),
                        () => Left<string, string>("\"No response\"")
                    );
            }, () => Left<string, string>("\"NO_FORM\""));
        }

        /// <summary>
        /// New mode always gives NewResponse. Unmatched pairs default to ViewResponse. From a
        /// response state, a linked task picks the task-response state.
        /// </summary>
        public AppState GetNewAppState(VotingMode votingMode)
        {
            // Guarded arms precede their unguarded twins, so a linked task wins. For example, Edit
            // with the current state ViewResponse and a task view model gives EditTaskResponse;
            // without a task it gives EditResponse.
            return (votingMode, _navigationService.CurrentAppState) switch
            {
                (VotingMode.Edit, AppState.NewResponse or AppState.ViewResponse or AppState.EditResponse or AppState.ViewTaskResponse or AppState.EditTaskResponse) when ResponseModel.TaskViewModel != null => AppState.EditTaskResponse,
                (VotingMode.Edit, AppState.NewResponse or AppState.ViewResponse or AppState.EditResponse or AppState.ViewTaskResponse or AppState.EditTaskResponse) => AppState.EditResponse,
                (VotingMode.Edit, AppState.MyTasks) => AppState.EditTaskResponse,
                (VotingMode.Edit, AppState.TaskDefinition) => AppState.EditTaskResponse,
                (VotingMode.Edit, AppState.Task) => AppState.EditTaskResponse,
                (VotingMode.Edit, AppState.Forms) => AppState.EditResponse,
                (VotingMode.Edit, AppState.Form) => AppState.EditResponse,
                (VotingMode.View, AppState.NewResponse or AppState.ViewResponse or AppState.EditResponse or AppState.ViewTaskResponse or AppState.EditTaskResponse) when ResponseModel.TaskViewModel != null => AppState.ViewTaskResponse,
                (VotingMode.View, AppState.NewResponse or AppState.ViewResponse or AppState.EditResponse or AppState.ViewTaskResponse or AppState.EditTaskResponse) => AppState.ViewResponse,
                (VotingMode.View, AppState.MyTasks) => AppState.ViewTaskResponse,
                (VotingMode.View, AppState.TaskDefinition) => AppState.ViewTaskResponse,
                (VotingMode.View, AppState.Task) => AppState.ViewTaskResponse,
                (VotingMode.View, AppState.Forms) => AppState.ViewResponse,
                (VotingMode.View, AppState.Form) => AppState.ViewResponse,
                (VotingMode.New, _) => AppState.NewResponse,
                _ => AppState.ViewResponse
            };
        }

        /// <summary>
        /// Runs concurrently for every pending attachment. Each one is renamed from its temporary
        /// name to the versioned signature before its row is saved, so the row and the stored files
        /// share the final name.
        /// </summary>
        private async Task SaveNewAttachments()
        {
            await AddedAttachments.Map(async _ =>
            {
                var tempFilename = _.LocalFileName;
                _.LocalFileName = DTOTransformations.GenerateFormAttachmentSignature(_.Name, _.QuestionId, _.AnswerId, _.Version);
                await _responsesService.SaveNewAttachment(_, CancellationToken);

                // File copying happens only when the temporary file exists; otherwise only the row
                // is saved. The thumbnail is copied when present, and markup is copied, or deleted
                // from the store when absent, so an earlier overlay does not outlive the
                // replacement.
                await (await _temporaryFileManager.GetFileAsByteArray(tempFilename))
                    .IfSomeAsync(async fileData =>
                    {
                        var cts = new CancellationTokenSource();
                        await _fileManager.AddOrUpdateFile(_.ResponseOfflineId, _.LocalFileName, fileData, string.Empty, cts.Token);
                        await (await _temporaryFileManager.GetFileAsByteArray($"thumb_{tempFilename}"))
                            .IfSomeAsync(async thumbData => { await _fileManager.AddOrUpdateFile(_.ResponseOfflineId, $"thumb_{_.LocalFileName}", thumbData, string.Empty, cts.Token); });

                        var markupData = await _temporaryFileManager.GetFileAsByteArray($"markup_{tempFilename}");
                        await markupData.Match(
                            async markupData => { await _fileManager.AddOrUpdateFile(_.ResponseOfflineId, $"markup_{_.LocalFileName}", markupData, string.Empty, cts.Token); },
                            async () => { await _fileManager.DeleteFile(_.ResponseOfflineId, $"markup_{_.LocalFileName}"); }
                        );
                    });
            }).WhenAll();
        }

        /// <summary>
        /// Attachments with Id 0 were never stored, so they are skipped.
        /// </summary>
        private void RemoveDeletedAttachments() =>
            DeletedAttachments.Iter(async _ =>
            {
                if (_.Id == 0)
                    return;

                // When a pending added attachment shares the local file name, its files are left
                // in place, because the new attachment writes to those names. Otherwise thumbnail,
                // markup and main file are deleted, first from the response store and, when that
                // reports false, from the temporary store.
                AddedAttachments.AsEnumerable().Find(added => added.LocalFileName == _.LocalFileName)
                                .Match(added => { }, async () =>
                                {
                                    var thumbnail = $"thumb_{_.LocalFileName}";
                                    if (!await _fileManager.DeleteFile(ResponseModel.Model.OfflineId, thumbnail))
                                    {
                                        await _temporaryFileManager.DeleteFile(thumbnail);
                                    }

                                    if (!await _fileManager.DeleteFile(ResponseModel.Model.OfflineId, $"markup_{_.LocalFileName}"))
                                    {
                                        await _temporaryFileManager.DeleteFile($"markup_{_.LocalFileName}");
                                    }

                                    if (!await _fileManager.DeleteFile(ResponseModel.Model.OfflineId, _.LocalFileName))
                                    {
                                        await _temporaryFileManager.DeleteFile(_.LocalFileName);
                                    }
                                });

                // The row is deleted in both branches.
                await _responsesService.DeleteAttachment(_, CancellationToken);
            });

        /// <summary>
        /// Enabled only when at least one attachment exists only on the server, fewer downloads
        /// than that are tracked for this response, and the device is online. For example, 3
        /// server-only attachments with 1 tracked download and a connection enables the button.
        /// </summary>
        private async Task UpdateDownloadAllButtonState()
        {
            var attachmentsNotOnDevice = (await _responsesService.GetAttachments(ResponseModel.Model, CancellationToken))
                .Filter(a => a.State == AttachmentState.OnlyServer)
                .Count();
            var downloadProgress = _attachmentDownloader.GetResponseDownloadsProgress(ResponseIdStr);

            DownloadAllButtonEnabled = attachmentsNotOnDevice > 0
                                       && downloadProgress.Total < attachmentsNotOnDevice
                                       && _interopService.GetInternetConnectionState();
        }

        /// <summary>
        /// Without a master voting to return to, navigation goes to the root page.
        /// </summary>
        protected void LeaveVoting(SubVotingReturnReason reason)
        {
            if (!TryReturnToMasterVoting(reason))
            {
                _navigationService.NavigateTo<IRootPage>();
            }
        }

        /// <summary>
        /// Discards pending changes: the changed flag is cleared and the attachments are
        /// force-reloaded from storage, so staged additions and deletions vanish from the model
        /// before the instance is disposed.
        /// </summary>
        protected async Task CloseWithoutSave()
        {
            UnsubscribeEvents();
            LeaveVoting(SubVotingReturnReason.BACK);
            ResponseModel.IsChanged = false;
            await ResponseModel.LoadAttachments(None, force: true);
            ResponseModel.NotifyFormViewModel();
            UnsubscribeEvents();
            Dispose();
            if (ResponseModel.TaskViewModel != null)
                Logger.Verbose($"Task id: {ResponseModel.TaskViewModel.TaskId} Form: {FormModel.Model.FormId} version: {FormModel.Model.Version} => Exit from voting without saving changes on response with id: {ResponseModel.Model.OfflineId}");
            else
                Logger.Verbose($"Form: {FormModel.Model.FormId} version: {FormModel.Model.Version} => Exit from voting without saving changes on response with id: {ResponseModel.Model.OfflineId}");
        }

        /// <summary>
        /// Only marks the state as Closing; navigation happens in Save once the write finishes.
        /// </summary>
        protected void CloseWithSave()
        {
            UnsubscribeEvents();
            VotingState = VotingState.Closing;
        }

        #region voting strings
        /// <summary>
        /// Each access looks the text up again through ResourceHandler.
        /// </summary>
        private static string AttachmentDelettionQuestion => ResourceHandler.GetResource<string>("Voting.AttachmentDeletionQuestion");
        private static string DocumentSizeLimitExceededMessage => ResourceHandler.GetResource<string>("Voting.DocumentSizeLimitExceededMessage");
        private static string OtherFileSizeLimitExceededMessage => ResourceHandler.GetResource<string>("Voting.OtherFileSizeLimitExceededMessage");
        private static string ImageIsTooBigErrorMessage => ResourceHandler.GetResource<string>("Voting.ImageIsTooBigErrorMessage");
        private static string FileLockedErrorMessage => ResourceHandler.GetResource<string>("Voting.FileLockedErrorMessage");
        private static string IllegalAttachmentFileExtensionMessage => ResourceHandler.GetResource<string>("Voting.IllegalAttachmentFileExtensionMessage");
        private static string MaxPathReachedErrorMessage => ResourceHandler.GetResource<string>("Voting.MaxPathReachedErrorMessage");
        #endregion

        /// <summary>
        /// The setter raises VotingEnabled so bindings can follow; AttachFile clears the flag while
        /// a pick is running.
        /// </summary>
        bool _votingEnabled = true;
        public bool VotingEnabled
        {
            get => _votingEnabled;
            set
            {
                _votingEnabled = value;
                OnPropertyChanged(nameof(VotingEnabled));
            }
        }

        private bool _downloadAllEnabled = true;
        public bool DownloadAllButtonEnabled
        {
            get => _downloadAllEnabled;
            set
            {
                _downloadAllEnabled = value;
                OnPropertyChanged(nameof(DownloadAllButtonEnabled));
            }
        }

        /// <summary>
        /// Set while DeleteFile runs, so a nested call returns early.
        /// </summary>
        private bool _attachmentDeletionInProgress = false;

        /// <summary>
        /// Cleared by subclasses to skip the discard path in Close.
        /// </summary>
        protected bool _needCloseWithoutSave = true;

        /// <summary>
        /// When set, the counter reset in CheckAndClearDownloadCounters shows the "all files
        /// downloaded" notification once.
        /// </summary>
        protected bool _downloadAllStarted = false;

        public async void DownloadFile(long questionId, long answerId)
        {
            await DownloadAttachmentInternal(questionId, answerId);
        }

        /// <summary>
        /// Returns false, with nothing counted, when no attachment matches or the device is
        /// offline. Otherwise it shows progress, counts the download, and marks the attachment
        /// LOADING by reporting progress 0. A job that fails to start re-reports progress 100, so
        /// the page returns to the stored state. The start runs on a worker thread.
        /// </summary>
        protected async Task<bool> DownloadAttachmentInternal(long questionId, long answerId)
        {
            var attachment = ResponseModel.Attachments
                                          .ToList()
                                          .Find(a => a.QuestionId == questionId
                                                     && a.AnswerId == answerId);
            if (attachment != null && _interopService.GetInternetConnectionState())
            {
                DownloadProgressVisible = true;
                TotalDownloads++;

                InvalidateAll();
                await NotifyJsAttachmentChanged(attachment, 0);

                return await Task.Run(async () =>
                {
                    try
                    {
                        var downloadJob = await ResponseModel.FormViewModel.ResponsesService.StartSingleAttachmentDownload(
                                              ResponseModel.Model,
                                              attachment,
                                              new CancellationTokenSource()
                                          );

                        if (!downloadJob)
                        {
                            await NotifyJsAttachmentChanged(attachment, 100);
                            return false;
                        }

                        return true;
                    }
                    catch (OperationCanceledException)
                    {
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"An exception occured when downloading attachment {attachment.ResponseOfflineId} {attachment.QuestionId}.{attachment.AnswerId}: {ex.Message}");
                        return false;
                    }
                });
            }

            return false;
        }

        /// <summary>
        /// Holds SaveSemaphore for the whole operation, and the finally block releases it on every
        /// path, including the early return.
        /// </summary>
        public void DeleteFile(long questionId, long answerId, bool shouldConfirm)
        {
            try
            {
                SaveSemaphore.Wait();

                if (_attachmentDeletionInProgress)
                    return;

                Logger.Log("Voting", $"Attachment deletion request: Q:{questionId} A:{answerId}", "DeleteFile");
                _attachmentDeletionInProgress = true;

                // With confirmation, markup removal and the move to deleted run only in the
                // dialog's OK callback.
                if (shouldConfirm)
                {
                    ShowOkCancelDialog(AttachmentDelettionQuestion, ResourceHandler.GetResource<string>("Voting.DeleteFileDialogTitle"), () =>
                    {
                        RemoveMarkup(questionId, answerId);
                        MoveAttachmentToDeleted(questionId, answerId);
                    });
                }
                else
                {
                    // Deleting existing & added attachment at once, not showing a confirmation dialog.
                    RemoveMarkup(questionId, answerId);
                    MoveAttachmentToDeleted(questionId, answerId);
                }

                _attachmentDeletionInProgress = false;
                InvalidateAll();
                Logger.Information(GetDeletedAttachmentsInfo(questionId, answerId));
            }
            finally
            {
                SaveSemaphore.Release();
            }
        }

        /// <summary>
        /// Builds one log line per matching attachment, saved or added, that is not marked
        /// DeletedOnClient. The lines are joined with CRLF.
        /// </summary>
        private string GetDeletedAttachmentsInfo(long questionId, long answerId) => ResponseModel.Attachments
                                                                                                 .Append(AddedAttachments)
                                                                                                 .Filter(a => a.QuestionId == questionId
                                                                                                              && a.AnswerId == answerId
                                                                                                              && a.State != AttachmentState.DeletedOnClient)
                                                                                                 .Map(attachment =>
                                                                                                      $"{"Attachment deleted: "} " +
                                                                                                      $"RID => {ResponseModel.Model.OfflineId}; " +
                                                                                                      $"QID => {questionId}; " +
                                                                                                      $"AID => {answerId} " +
                                                                                                      $"Filename => {attachment.FileName}")
                                                                                                 .Join("\r\n");

        // Deletes the (not yet saved) markup of either an existing or an added attachment matching the given question/answer and state.
        private void RemoveMarkup(long questionId, long answerId)
        {
            ResponseModel.Attachments
                         .Append(AddedAttachments)
                         .Filter(a => a.QuestionId == questionId
                                      && a.AnswerId == answerId
                                      && a.State is AttachmentState.OnlyClient
                                          or AttachmentState.ReplacedOnClient)
                         .Iter(async _ =>
                         {
                             var markupFilename = $"markup_{_.LocalFileName}";
                             // Only files still in the temporary store are removed; markup already
                             // saved for the response is untouched here.
                             if (_temporaryFileManager.FileExists(markupFilename))
                             {
                                 await _temporaryFileManager.DeleteFile(markupFilename);
                             }
                         });
        }

        /// <summary>
        /// Every matching attachment not already deleted, saved or added, is marked DeletedOnClient
        /// and queued in DeletedAttachments, then re-reported to the page at 100% so its new state
        /// shows.
        /// </summary>
        public void MoveAttachmentToDeleted(long questionId, long answerId)
        {
            var attachments = ResponseModel.Attachments.Append(AddedAttachments);
            var addedAttachmentsToRemove = new List<FormAttachment>();

            attachments
                .Filter(a => a.QuestionId == questionId
                             && a.AnswerId == answerId
                             && a.State != AttachmentState.DeletedOnClient)
                .Iter(async _ =>
                {
                    _.State = AttachmentState.DeletedOnClient;
                    DeletedAttachments.Add(_);
                    if (AddedAttachments.Contains(_))
                    {
                        addedAttachmentsToRemove.Add(_);
                    }

                    await NotifyJsAttachmentChanged(_, 100);
                });

            // Added attachments are removed after the walk over the combined sequence, not inside
            // it; they never reached storage, while queuing them in DeletedAttachments still feeds
            // GetAttachmentState.
            addedAttachmentsToRemove.Iter(a => AddedAttachments.Remove(a));
            MarkAsChanged();
        }

        /// <summary>
        /// Cancels the download in the downloader, then on the UI thread re-evaluates progress
        /// visibility, re-enables download-all and reports the attachment at 100% so the page
        /// leaves LOADING.
        /// </summary>
        public async void DownloadFileCancel(long questionId, long answerId)
        {
            Logger.Verbose($"attachment download cancel: {questionId}.{answerId}");

            _attachmentDownloader.Cancel(ResponseModel.Model.OfflineId, questionId, answerId);

            await ResponseModel.Attachments
                .Find(a => a.QuestionId == questionId && a.AnswerId == answerId)
                .IfSomeAsync(
                    async _ => await this.UIInvokeAsync(async () =>
                    {
                        DownloadProgressVisible = TotalDownloads != CompletedDownloads;
                        DownloadAllButtonEnabled = true;
                        InvalidateAll();
                        await NotifyJsAttachmentChanged(_, 100);
                    }));
        }

        public abstract bool DownloadAllButtonVisible { get; }

        /// <summary>
        /// Reloads attachments first so the states are current, then starts a download for each
        /// server-only attachment the downloader is not already fetching.
        /// </summary>
        public async Task StartDownloadAllFiles()
        {
            await ResponseModel.LoadAttachments(None, force: true);

            var attachmentsToDownload = ResponseModel.Attachments
                                                     .Filter(a => a.State == AttachmentState.OnlyServer)
                                                     .Filter(a => !(_attachmentDownloader.IsAttachmentDownloading(a)));

            attachmentsToDownload.Iter(a => DownloadFile(a.QuestionId, a.AnswerId));
        }

        /// <summary>
        /// The semaphore is held for the whole pick and copy, and loading and voting are reset in
        /// finally, even when no file was chosen or the copy failed.
        /// </summary>
        public async void AttachFile(string type, long questionId, long answerId, string optionsStr)
        {
            await SaveSemaphore.WaitAsync();
            try
            {
                IsLoading = true;
                VotingEnabled = false;

                UIInvoke(InvalidateAll);

                // The options JSON from the page drives the dialog filter, the size limits and
                // image resizing.
                var options = JsonConvert.DeserializeObject<AttachmentOptionsDTO>(optionsStr);
                await (await GetFileToAttach(type, options)).IfSomeAsync(
                    async file => { await AddAttachmentFromFile(file, type, questionId, answerId, options); }
                );
            }
            finally
            {
                IsLoading = false;
                VotingEnabled = true;
                SaveSemaphore.Release();
            }
        }

        /// <summary>
        /// Copies the picked file into the temporary store under the signature name, creates an
        /// in-memory attachment row and hands it to AddAttachment. Copy errors show a dialog and
        /// stop, so no row is added.
        /// </summary>
        protected async Task AddAttachmentFromFile(string file, string type, long questionId, long answerId, AttachmentOptionsDTO options)
        {
            var storageId = DTOTransformations.GenerateFormAttachmentSignature(Path.GetFileName(file), questionId, answerId, string.Empty);
            try
            {
                // Resizing applies only to image extensions with a positive ImageFileSize. The
                // image is shrunk to fit a limit-by-limit box; for example, a limit of 1024 turns
                // 4000x3000 into 1024x768. Images already within the limit are copied as they are.
                if (".jpeg;.jpg;.gif;.png;.bmp".Contains(Path.GetExtension(file).ToLower())
                    && options.ImageFileSize.HasValue && options.ImageFileSize.Value > 0
                   )
                {
                    var limit = options.ImageFileSize.Value;
                    OpenCL.IsEnabled = false;
                    using (var image = new MagickImage(file))
                    {
                        var size = new MagickGeometry((uint)limit, (uint)limit);

                        if (image.Width > limit || image.Height > limit)
                        {
                            // The resized copy is written into the temp folder under the original
                            // file name and then added under the storage name.
                            var resizedFilename = $"{_temporaryFileManager.GetTempPath()}\\{Path.GetFileName(file)}";

                            image.Resize(size);
                            image.Write(resizedFilename);
                            await _temporaryFileManager.AddFileFrom(resizedFilename, storageId);
                        }
                        else
                        {
                            await _temporaryFileManager.AddFileFrom(file, storageId);
                        }
                    }
                }
                else
                {
                    await _temporaryFileManager.AddFileFrom(file, storageId);
                }
            }
            catch (OutOfMemoryException)
            {
                // Decoding very large images can exhaust memory; that case gets its own message.
                ShowErrorDialog(ImageIsTooBigErrorMessage);
                return;
            }
            catch (Exception ex)
            {
                Logger.Fatal("An exception occured when using temp file storage: " + ex.Message + " - " + ex.StackTrace);
                ShowErrorDialog(FileLockedErrorMessage);
                return;
            }

            var attachFileInfo = new FileInfo(file);
            // The timestamp is set only for CAMERA captures, in UTC ticks; the state depends on
            // whether this slot was already deleted in this session.
            var attachment = new FormAttachment
            {
                AnswerId = answerId,
                FileName = Path.GetFileName(file),
                LastSynced = 0,
                LocalFileName = storageId,
                MimeType = MimeTypeMap.GetMimeType(Path.GetExtension(file)),
                Name = Path.GetFileName(file),
                QuestionId = questionId,
                ResponseOfflineId = ResponseModel.Model.OfflineId,
                ResponseOnlineId = ResponseModel.Model.OnlineId,
                Size = attachFileInfo.Length,
                State = GetAttachmentState(questionId, answerId),
                Timestamp = type == "CAMERA" ? DateTime.UtcNow.Ticks : 0,
            };

            await AddAttachment(questionId, answerId, file, attachment);
            Logger.Information($"Attachment added:  " +
                               $"RID => {ResponseModel.Model.OfflineId}; " +
                               $"QID => {attachment.QuestionId}; " +
                               $"AID => {attachment.AnswerId} " +
                               $"Filename => {attachment.FileName}");
        }

        /// <summary>
        /// One pending attachment per question and answer. The first pick for a slot moves the
        /// saved attachment, if any and not already queued, to the deleted list; a later pick
        /// replaces the earlier pending one. The new attachment is then added, reported to the
        /// page, and the response is marked changed.
        /// </summary>
        public async Task AddAttachment(long questionId, long answerId, string file, FormAttachment attachment)
        {
            if (!AddedAttachments.Exists(a => a.QuestionId == questionId && a.AnswerId == answerId))
            {
                ResponseModel.Attachments
                             .Find(a => a.QuestionId == questionId && a.AnswerId == answerId)
                             .IfSome(_ =>
                             {
                                 return DeletedAttachments
                                        .AsEnumerable()
                                        .Find(deleted => ReferenceEquals(_, deleted))
                                        .IfNone(() => MoveAttachmentToDeleted(questionId, answerId));
                             });
            }
            else
            {
                AddedAttachments.AsEnumerable()
                                .Find(a => a.QuestionId == questionId && a.AnswerId == answerId)
                                .IfSome(toRemove => { AddedAttachments.Remove(toRemove); });
            }

            AddedAttachments.Add(attachment);

            try
            {
                // Errors while building the thumbnail DTO or notifying the page are logged; the
                // attachment stays in AddedAttachments.
                NotifyJsAttachmentChanged(
                    JsonConvert.SerializeObject(
                        await CreateResultAttachmentDTOArray(
                            questionId,
                            answerId,
                            file,
                            attachment.Name,
                            attachment.LocalFileName,
                            new ThumbnailResolver()
                        ), _serializerSettings
                    )
                );

                MarkAsChanged();
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occured when notifying voting: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens only when the requested answer position matches an image attachment. Editing is
        /// allowed only outside view mode and when the request allows it.
        /// </summary>
        public async void OpenGallery(string jsonParams)
        {
            var request = JsonConvert.DeserializeObject<GalleryRequestDTO>(jsonParams.WithoutHtmlTags);
            request.IsEditable = !IsViewMode && request.IsEditable;
            // The gallery list holds stored image attachments of the question whose file exists
            // and whose slot is not pending deletion, plus pending image additions, ordered by
            // answer id.
            var attachments =
                (await _responsesService.GetAttachments(ResponseModel.Model, CancellationToken))
                .Filter(a =>
                            a.QuestionId == request.Question.Id
                            && IsAttachmentEditable(a.Name)
                            && _fileManager.FileExists(a.ResponseOfflineId, a.LocalFileName)
                ).Filter(_ => !DeletedAttachments.Exists(deleted => deleted.QuestionId == _.QuestionId && deleted.AnswerId == _.AnswerId))
                .Append(
                    AddedAttachments.Filter(a => a.QuestionId == request.Question.Id
                                                 && IsAttachmentEditable(a.Name))
                ).OrderBy(a => a.AnswerId).ToArray();

            attachments.Find(a => a.AnswerId == request.Answers[request.Position].Id).IfSome(a =>
            {
                this.UIInvoke(() =>
                {
                    GalleryModel = new GalleryModel(
                        EventBus,
                        UserContext,
                        this._temporaryFileManager,
                        this._fileManager,
                        request,
                        attachments,
                        this,
                        Logger
                    );
                    EventBus.Publish(new GotoGallery());
                });
            });
        }

        /// <summary>
        /// Builds the filter from the enabled categories narrowed by the whitelist. FileOk then
        /// rejects, and keeps the dialog open for, files over the global maximum, files outside the
        /// filter, documents over DocSize, and non-image files over FileSize. Images are checked
        /// only against the global maximum.
        /// </summary>
        private OpenFileDialog GetFileOpenDialogWithLimitations(AttachmentOptionsDTO options)
        {
            const int maxFileSize = Constants.Voting.MaxAttachmentFileSize;
            var dlg = new OpenFileDialog
            {
                Multiselect = false
            };

            var image = options.ImageEnable ?? false;
            var doc = options.DocEnable ?? false;
            var other = options.OtherEnable ?? false;
            // An empty whitelist keeps every extension of each category.
            var whitelistExtensionsFilter = options.FileExtensionsWhitelist ?? [];
            var docSize = options.DocSize ?? maxFileSize;
            var otherSize = options.FileSize ?? maxFileSize;
            var filters = new List<string>();

            if (image)
            {
                var jpegExtensions = ConvertToFilterExtension("*.jpeg;*.jpg;*.gif;*.png;*.bmp", whitelistExtensionsFilter);
                if (jpegExtensions.Any())
                {
                    filters.Add($"Images ({jpegExtensions.Join(string.Empty)})|{jpegExtensions.Join(string.Empty)}");
                }
            }

            if (doc)
            {
                var docExtensions = ConvertToFilterExtension("*.doc;*.docx;*.xls;*.xlsx;*.xlsm;*.ppt;*.pptx;*.csv;*.txt;*.pdf;*.rtf;*.xml", whitelistExtensionsFilter);
                if (docExtensions.Any())
                {
                    filters.Add($"Documents ({docExtensions.Join(string.Empty)})|{docExtensions.Join(string.Empty)}");
                }
            }

            if (other)
            {
                if (!string.IsNullOrEmpty(options.FileExtensions))
                {
                    // Configured extensions such as "pdf, image/png" are trimmed and normalized
                    // and joined as patterns like "*.pdf;", then passed through the whitelist.
                    var fileExtensions = options.FileExtensions.Split(',').Select(a => a.Trim()).Select(a => "*" + NormalizedFileExtension(a) + ";");
                    var fileExtensionsJoined = string.Join(string.Empty, fileExtensions);
                    var extensions = ConvertToFilterExtension(fileExtensionsJoined, whitelistExtensionsFilter);

                    if (extensions.Any())
                    {
                        filters.Add($"{ResourceHandler.GetResource<string>("Voting.FileOpenDialogOtherFile")}({extensions.Join(string.Empty)})|{extensions.Join(string.Empty)}");
                    }
                }
            }

            var filter = string.Join("|", filters);

            // Only an explicit false uses the category filter; true or null shows "All files"
            // followed by the whitelist patterns.
            if (options.AllType == false)
            {
                dlg.Filter = filter;
            }
            else
            {
                dlg.Filter = "All files (*.*)|" + ConvertToStringFilter(whitelistExtensionsFilter);
            }

            dlg.FileOk += (sender, args) =>
            {
                var dialog = (OpenFileDialog)sender;
                var fileInfo = new FileInfo(dialog.FileName);

                if (fileInfo.Length > maxFileSize)
                {
                    ShowErrorDialog(string.Format(OtherFileSizeLimitExceededMessage, maxFileSize));
                    args.Cancel = true;
                    return;
                }

                if (options.AllType == false)
                {
                    if (!filter.Contains(Path.GetExtension(dialog.FileName).ToLower()))
                    {
                        ShowErrorDialog(IllegalAttachmentFileExtensionMessage);
                        args.Cancel = true;
                        return;
                    }
                }

                if (".doc;.docx;.xls;.xlsx;.xlsm;.ppt;.pptx;.csv;.txt;.pdf;.rtf;.xml".Contains(fileInfo.Extension.ToLower())
                    && fileInfo.Length > docSize)
                {
                    ShowErrorDialog(string.Format(DocumentSizeLimitExceededMessage, docSize));
                    args.Cancel = true;
                }
                else if (!".jpeg;.jpg;.gif;.png;.bmp".Contains(fileInfo.Extension.ToLower())
                         && fileInfo.Length > otherSize)
                {
                    ShowErrorDialog(string.Format(OtherFileSizeLimitExceededMessage, otherSize));
                    args.Cancel = true;
                }
            };

            return dlg;
        }

        /// <summary>
        /// Strips "*." and keeps the entries that are in the whitelist, or all entries when it is
        /// empty. For example, "*.jpg;*.png" with whitelist ["png"] gives "*.png;".
        /// </summary>
        internal static IEnumerable<string> ConvertToFilterExtension(string fileExtensions, string[] whitelistExtensionsFilter) =>
            fileExtensions.Replace("*.", string.Empty)
                          .Split(';')
                          .Filter(ext => whitelistExtensionsFilter.Any() == false || whitelistExtensionsFilter.Any(a => a == ext))
                          .Map(ext => "*." + ext + ";");

        /// <summary>
        /// For ["pdf","txt"] this gives "*.pdf;*.txt;".
        /// </summary>
        internal static string ConvertToStringFilter(string[] whitelistExtensionsFilter) =>
            whitelistExtensionsFilter.Map(ext => "*." + ext + ";").Join(string.Empty);

        /// <summary>
        /// "pdf" becomes ".pdf" and ".pdf" is unchanged. A value containing "/" is treated as a
        /// MIME type and mapped to its extension. Null passes through.
        /// </summary>
        internal static string NormalizedFileExtension(string item)
        {
            return item switch
            {
                null => item,
                var a when a.Contains(@"/") => MimeTypeMap.GetExtension(a),
                var a when !a.StartsWith(@".") => "." + a,
                _ => item
            };
        }

        /// <summary>
        /// ReplacedOnClient when a deleted attachment of this session occupies the same question
        /// and answer, else OnlyClient.
        /// </summary>
        private AttachmentState GetAttachmentState(long questionId, long answerId)
        {
            return DeletedAttachments.AsEnumerable().Find(a =>
                                                  a.QuestionId == questionId
                                                  && a.AnswerId == answerId
                                      )
                                     .Match(_ => AttachmentState.ReplacedOnClient, () => AttachmentState.OnlyClient);
        }

        /// <summary>
        /// CAMERA and GALLERY open their dialogs on the UI thread; any other type yields None, and
        /// nothing is attached.
        /// </summary>
        private async Task<Option<string>> GetFileToAttach(string type, AttachmentOptionsDTO options)
        {
            return type switch
            {
                "CAMERA" => await this.UIInvokeAsync(() => _domainDialogService.ShowCameraDialog()),
                "GALLERY" => await this.UIInvokeAsync(() => GetLocalFile(options)),
                _ => None
            };
        }

        /// <summary>
        /// Only a confirmed dialog returns the chosen path; FileOk has already enforced the limits.
        /// </summary>
        private Option<string> GetLocalFile(AttachmentOptionsDTO options)
        {
            var dlg = GetFileOpenDialogWithLimitations(options);
            return dlg.ShowDialogEx() == true ? dlg.FileName : None;
        }

        /// <summary>
        /// Returns a one-element array for the page. The thumbnail is always regenerated from the
        /// temporary store, because the existence check is fixed to false. The size is -1 when the
        /// temp file is missing.
        /// </summary>
        private async Task<ResultAttachmentInfoDTO[]> CreateResultAttachmentDTOArray(
            long questionId,
            long answerId,
            string filename,
            string originalFilename,
            string storageId,
            ThumbnailResolver thumbResolver
        )
        {
            string? markupFilename = $"markup_{storageId}";
            string? thumbFilename = $"thumb_{storageId}";

            return new[]
            {
                new ResultAttachmentInfoDTO(
                    questionId,
                    answerId,
                    AttachmentState.OnlyClient.JsRepresentation,
                    100,
                    new ResultFileInfoDTO(
                        "wathumbnails/" +
                        $"{await thumbResolver.ResolveThumbnail(
                           GetAbsoluteTempFilePath(filename),
                           MimeTypeMap.GetMimeType(Path.GetExtension(originalFilename).ToLower()),
                           () => false,
                           () => _temporaryFileManager.FileExists(markupFilename),
                           _temporaryFileManager.GetFileAsByteArray(storageId),
                           _temporaryFileManager.GetFileAsByteArray(markupFilename),
                           async data => await _temporaryFileManager.AddFileFrom(thumbFilename, data),
                           storageId,
                           true
                       )}" +
                        $"_{Guid.NewGuid().ToString().Replace("-", string.Empty)}",
                        Path.GetFileName(originalFilename),
                        _temporaryFileManager.GetFileSize(storageId).Match(size => size, () => -1L),
                        IsAttachmentEditable(originalFilename)
                    )
                )
            };
        }

        /// <summary>
        /// Editable means the extension maps to a MIME type containing "image/",
        /// case-insensitively.
        /// </summary>
        private static bool IsAttachmentEditable(string filename) => (MimeTypeMap.GetMimeType(Path.GetExtension(filename))).ToLower().Contains("image/");

        private string GetAbsoluteTempFilePath(string filename) => _temporaryFileManager.GetTempPath() + "\\" + Path.GetFileName(filename);

        #region JS 
        /// <summary>
        /// Page-facing getters and setters; most log their value through the "Voting" category.
        /// </summary>
        public string GetResults()
        {
            return string.IsNullOrEmpty(_answers) ? "[]" : _answers;
        }

        public string GetState()
        {
            var result = VotingState.JsString;
            Logger.Log("Voting", result, "GetState");
            return result;
        }

        /// <summary>
        /// Returns RawStatus as an int.
        /// </summary>
        public int GetStatus()
        {
            Logger.Log("Voting", ResponseModel.Model.Status.ToString(), "GetStatus");
            return (int)ResponseModel.Model.RawStatus;
        }

        /// <summary>
        /// Null is logged but still stored; GetResults then reports "[]".
        /// </summary>
        public void SetResults(string results)
        {
            if (results == null)
            {
                Logger.Log("Voting", "SetResults called with null value", "SetResults");
            }

            _answers = results;
        }

        /// <summary>
        /// Empty or null traces are reported as "[]".
        /// </summary>
        public string GetTraces()
        {
            Logger.Log("Voting", ResponseModel.Model.Traces, "GetTraces");
            return string.IsNullOrEmpty(ResponseModel.Model.Traces) ? "[]" : ResponseModel.Model.Traces;
        }

        public void SetTraces(string traces)
        {
            Logger.Log("Voting", traces, "SetTraces");
            ResponseModel.Model.Traces = traces;
        }

        public int GetPageIndex()
        {
            Logger.Log("Voting", PageIndex.ToString(), "GetPageIndex");
            return PageIndex;
        }

        public bool IsEditing()
        {
            Logger.Log("Voting", IsEditMode.ToString(), "IsEditing");
            return IsEditMode;
        }

        /// <summary>
        /// Switches to edit mode, updates VotingMode and recomputes the navigation app state for
        /// Edit.
        /// </summary>
        public void Edit()
        {
            if (ResponseModel.TaskViewModel != null)
                Logger.Verbose($"Task id: {ResponseModel.TaskViewModel.TaskId} Form: {FormModel.Model.FormId} version: {FormModel.Model.Version} => Switched to edit mode on response with id: {ResponseModel.Model.OfflineId}");
            else
                Logger.Verbose($"Form: {FormModel.Model.FormId} version: {FormModel.Model.Version} => Switched to edit mode on response with id: {ResponseModel.Model.OfflineId}");

            IsEditMode = true;
            VotingMode = VotingMode.Edit;

            _navigationService.CurrentAppState = GetNewAppState(VotingMode.Edit);
        }

        /// <summary>
        /// Ignored in view mode, so the page cannot change a viewed response's status.
        /// </summary>
        public void SetStatus(int status)
        {
            if (VotingMode != VotingMode.View)
            {
                var responseStatus = (ResponseStatus)status;
                Logger.Log("Voting", responseStatus.ToString(), "SetStatus");
                ResponseModel.SetStatus(responseStatus);
            }
        }

        /// <summary>
        /// Stores the current page on the model before flagging the change.
        /// </summary>
        public void MarkAsChanged()
        {
            Logger.Log("Voting", string.Empty, "MarkAsChanged");
            ResponseModel.Model.PageIndex = PageIndex;
            ResponseModel.MarkAsChanged();
        }

        public bool IsChanged()
        {
            Logger.Log("Voting", ResponseModel.IsChanged.ToString(), "IsChanged");
            return ResponseModel.IsChanged;
        }

        public string GetLabel()
        {
            Logger.Log("Voting", ResponseModel.Model.Label, "GetLabel");
            return ResponseModel.Model.Label;
        }

        public void SetLabel(string label)
        {
            Logger.Log("Voting", label, "SetLabel");
            ResponseModel.Model.Label = label;
        }

        public string GetMode()
        {
            var mode = IsEditMode ? "edit" : "view";
            Logger.Log("Voting", mode, "GetMode");
            return mode;
        }

        /// <summary>
        /// Returns an empty string when the page does not define the export-name function.
        /// </summary>
        const string PdfFilenameScript = "typeof window.vpGetRbrExportFileName === 'function' ? await window.vpGetRbrExportFileName() : ''";

        /// <summary>
        /// The script result comes back serialized; "null" and empty results give None, and quotes
        /// are stripped, so "\"report\"" becomes report.
        /// </summary>
        public async Task<Option<string>> GetExportToPdfFilename()
        {
            return (await _webEngine.EvaluateScriptAsync(PdfFilenameScript)).Match<Option<string>>(result =>
            {
                if (result == "null")
                {
                    return None;
                }

                var fileName = result.Replace("\"", string.Empty);
                return fileName.IsNullOrEmpty() ? None : Some(fileName);
            }, () =>
            {
                return None;
            });
        }

        /// <summary>
        /// Reads the page structure, a JSON object keyed by page index, for example {"0":[1,2]} and
        /// page 0 gives [1,2]. A null structure or no script result gives an empty array. A missing
        /// page key throws, and the error is logged and rethrown.
        /// </summary>
        public async Task<long[]> GetQuestionsIds(int pageIndex)
        {
            var structureKey = "vpGetStructure().questionsByVP";
            try
            {
                return (await _webEngine.EvaluateScriptAsync(structureKey)).Match(result =>
                {
                    var structure = JsonConvert.DeserializeObject<IDictionary<string, object[]>>(result);

                    return structure switch
                    {
                        not null => structure[pageIndex.ToString()].Map(Convert.ToInt64).ToArray(),
                        _ => []
                    };
                }, () => []);
            }
            catch (Exception e)
            {
                Logger.Error(e, "WpfWebView.GetQuestionsIds");
                throw;
            }
        }

        /// <summary>
        /// Hands the account's access token to the page.
        /// </summary>
        public string GetAccessToken() => _account.AccessToken;

        #endregion
    }
}
