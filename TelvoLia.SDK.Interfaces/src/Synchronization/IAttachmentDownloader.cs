/*
 * Queues form attachment downloads, each described by a sync context. Callers can cancel one
 * attachment, every download of a response, or all downloads. Per-response progress comes back as
 * an IDownloadProgress.
 */
using TelvoLia.SDK.DTO.Entities.Forms;

namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface IAttachmentDownloader
    {
        public IEventBus EventBus { get; }

        void Cancel(string responseId, long questionId, long answerId);

        void CancelAll();

        IEnumerable<FormAttachment> CancelAllForResponse(string responseId);

        Task<bool> Enqueue(IFormAttachmentSyncContext context);

        IEnumerable<Task<bool>> GetAllRunningAndQueuedTasks();

        IDownloadProgress GetResponseDownloadsProgress(string responseId);

        bool IsAttachmentDownloading(FormAttachment attachment);
    }
}
