/*
 * Carries the state of one attachment download: the attachment and its response, a cancellation
 * source, a storage key, an optional file name, URL and markup URL, a completion flag and the
 * ResreshFilesMetadata flag.
 */
using LanguageExt;
using TelvoLia.SDK.DTO.Entities.Forms;

namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface IFormAttachmentSyncContext
    {
        FormAttachment Attachment { get; set; }

        CancellationTokenSource CancellationTokenSource { get; set; }

        bool Completed { get; set; }

        string? Filename { get; set; }

        Option<string> MarkupUrl { get; set; }

        FormResponse Response { get; set; }

        bool ResreshFilesMetadata { get; set; }

        string StorageKey { get; set; }

        string? Url { get; set; }
    }
}
