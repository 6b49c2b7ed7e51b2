/*
 * Manages form responses and their attachments. It lists them overall or per form, saves, updates,
 * deletes, pins and sets status, and uploads, copies and downloads results and attachments. Single
 * responses are looked up by offline id, attachments by numeric id. Long transfers report back
 * through caller-supplied callbacks. Several of these methods take a CancellationTokenSource
 * rather than a token.
 */
namespace TelvoLia.SDK.Interfaces.Services.Forms;

using LanguageExt;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;

public interface IResponsesService
{
    Task<IEnumerable<FormResponse>> GetAllResponses(CancellationToken cancellationToken);

    Task<IEnumerable<FormResponse>> GetResponses(long formId, CancellationToken cancellationToken);

    Task<IEnumerable<FormAttachment>> GetAllAttachments(CancellationToken cancellationToken);

    Task<IEnumerable<FormAttachment>> GetAllAttachments(long formId, CancellationToken cancellationToken);

    Task<IEnumerable<FormAttachment>> GetAttachments(FormResponse response, CancellationToken cancellationToken);

    Task<Option<FormAttachment>> GetAttachment(long attachmentId, CancellationToken cancellationToken);

    /// <summary>
    /// Identifies the response by its offline id string rather than by the FormResponse object.
    /// </summary>
    Task<bool> MarkResponseAsUploaded(string offlineId, CancellationToken cancellationToken);

    Task<long> SaveNewAttachment(FormAttachment attachment, CancellationToken cancellationToken);

    Task<bool> DeleteAttachment(FormAttachment attachment, CancellationToken cancellationToken);

    /// <summary>
    /// Reports progress as an int and ends through one of three callbacks for failure, cancellation
    /// or success. Only the success callback receives the FormResponse.
    /// </summary>
    Task<bool> UploadResponse(FormResponse response,
        System.Action<int> uploadProgressChanged,
        System.Action uploadFailed,
        System.Action uploadCancelled,
        System.Action<DTO.Entities.Forms.FormResponse> uploadSuccess);

    /// <summary>
    /// Synchronous call that targets an upload started by UploadResponse for the same response.
    /// </summary>
    void CancelResponseUpload(FormResponse response);

    /// <summary>
    /// Failure and completion are reported through callbacks that return Task, failure with a
    /// string. attachmentFilter is a Predicate tested against each FormAttachment.
    /// </summary>
    Task<bool> CopyResponse(FormResponse response,
        System.Func<string, Task> onCopyFailed,
        System.Func<FormResponse, Task> onCopyCompleted,
        System.Predicate<FormAttachment> attachmentFilter,
        System.Threading.CancellationTokenSource cts);

    Task PinResponse(FormResponse response, CancellationToken cancellationToken);

    Task UnPinResponse(FormResponse response, CancellationToken cancellationToken);

    Task<Option<FormResponse>> GetResponse(string offlineId, CancellationToken cancellationToken = default);

    Task<Option<FormResponse>> GetResponseWithAllMetadata(long formId, string offlineId, CancellationToken cancellationToken = default);

    /// <summary>
    /// silentMode defaults to false and comes after the cancellation token.
    /// </summary>
    Task DeleteResponse(FormResponse response, CancellationToken cancellationToken, bool silentMode = false);

    Task<bool> GetResponseResultsAndAttachments(FormResponse response, CancellationTokenSource cts);

    Task DownloadAndSaveAttachmentsMetadata(FormResponse response, CancellationTokenSource cts);

    Task<bool> StartSingleAttachmentDownload(FormResponse response, FormAttachment attachment, CancellationTokenSource cts);

    void MarkResponseAsChanged(FormResponse response);

    void SetResponseStatus(FormResponse response, ResponseStatus status);

    Task<string> GetResponseResults(FormResponse response, CancellationTokenSource cts);

    Task<long> SaveNewResponse(FormResponse response, CancellationToken cancellationToken);

    Task<bool> UpdateResponse(FormResponse response, CancellationToken cancellationToken);
}
