namespace TelvoLia.SDK.Interfaces.UI.Forms;

/// <summary>
/// View model for one form response, combining the response model with its optional task and task
/// update to drive visibility and commands.
/// </summary>
public interface IResponseViewModel : IViewModelBase, IUploadable
{
    TelvoLia.SDK.UI.Voting.VotingTaskDTO TaskDTO { get; set; }

    /// <summary>
    /// Flag indicates if response can be changed or if it is protected from change because it is already
    /// submitted to approval stage.
    /// </summary>
    /// <returns>true if response can be changed, false otherwise.</returns>
    bool EditAllowed { get; set; }
    /// <summary>
    /// None when nothing has to run after the response is closed; otherwise the action receives
    /// this response.
    /// </summary>
    Option<Action<IResponseViewModel>> OnResponseClosedAction { get; set; }

    IEnumerable<FormAttachment> Attachments { get; }
    bool CanBeDeleted { get; }
    bool CanBeEdited { get; }
    bool CanBePinned { get; }
    bool CanBeUnpinned { get; }
    bool CanBeUploaded { get; }
    bool CancelUploadCommandVisibility { get; }
    bool CopyCommandVisibility { get; }
    bool DeleteCommandVisibility { get; }
    bool EditCommandVisibility { get; }
    bool ExpandedGroup { get; }
    IFormViewModel FormViewModel { get; set; }
    bool IsChanged { get; set; }
    bool IsCompleted { get; }
    bool IsInProgress { get; }
    bool IsHighlighted { get; }
    string Label { get; }
    string LastChanged { get; }
    FormResponse Model { get; set; }
    bool PinCommandVisibility { get; }
    bool Pinned { get; }
    /// <summary>
    /// Get response status that is
    /// picked based on - response itself and - fallback to task if exists, and if
    /// we know about it's status ie. we have TaskviewModel but we have no TaskUpdate.
    /// </summary>
    DTO.ResponseStatus Status { get; }
    /// <summary>
    /// None when no task update is known; Status then falls back to the task view model.
    /// </summary>
    LanguageExt.Option<DTO.Tasks.TaskUpdateDTO> TaskUpdateDTO { get; set; }
    ITaskViewModel TaskViewModel { get; set; }
    bool UnpinCommandVisibility { get; }
    /// <summary>
    /// Time response has been updated as extracted from task update.
    /// Usually when user has viewed the response.
    /// Server also updates this when response is created.
    /// If response is updated, UpdateDate is not a reliable indicator if has not been
    /// changed but with the only responses this is not checked for noe.
    /// </summary>
    long UpdateDate { get; }
    bool UploadCommandVisibility { get; }
    bool ViewCommandVisibility { get; }
    IDictionary<string, string> FoundProperties { get; }
    string LocalizedStatus { get; }
    bool IsFilteredOut { get; }

    /// <summary>
    /// Rebuilds FoundProperties, so it has to run again after the response content changes before
    /// searching relies on it.
    /// </summary>
    void InitSearchablePropertiesDictionary();

    /// <summary>
    /// Process response not to breach more versions. Should be called on own threat.
    /// </summary>
    /// <param name="responseOfflineId">original offline id when response was created/updated</param>
    /// <param name="uploadSuccessful">if upload was successful</param>
    Task DoPostuploadActions(string responseOfflineId, bool uploadSuccessful);
    /// <summary>
    /// Load attachment that is previously downloaded
    /// </summary>
    Task LoadAttachments(Option<List<FormAttachment>> attachments, bool force = true);
    /// <summary>
    /// Sets IsChanged without waiting for a property edit, so that callers can force the changed
    /// state.
    /// </summary>
    void MarkAsChanged();
    void NotifyFormViewModel();
    void SetStatus(DTO.ResponseStatus status);
    void UnsubscribeEvents();

    System.Windows.Input.ICommand ViewCommand { get; }
    System.Windows.Input.ICommand EditCommand { get; }
    System.Windows.Input.ICommand UploadCommand { get; }
    System.Windows.Input.ICommand CancelUploadResponseCommand { get; }
    System.Windows.Input.ICommand CopyCommand { get; }
    System.Windows.Input.ICommand TogglePinCommand { get; }
    System.Windows.Input.ICommand DeleteCommand { get; }
}
