/*
 * Carries the state of one form attachment's synchronization as settable properties with no logic:
 * the response and attachment, URLs, storage key, file name and a cancellation source.
 */
using System.Threading;
using LanguageExt;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public class FormAttachmentSyncContext : IFormAttachmentSyncContext
{
    public FormResponse Response { get; set; } = null!;
    public FormAttachment Attachment { get; set; } = null!;
    public bool Completed { get; set; }
    public string Url { get; set; } = null!;
    public Option<string> MarkupUrl { get; set; }
    public string StorageKey { get; set; } = null!;
    public string Filename { get; set; } = null!;
    public CancellationTokenSource CancellationTokenSource { get; set; } = null!;
    public bool ResreshFilesMetadata { get; set; }
}
