/*
 * Immutable positional record pairing a response offline id and attachment id with an integer
 * progress value.
 */
namespace TelvoLia.SDK.Events;

public record AttachmentDownloadProgressChanged(string ResponseOfflineId, long Id, int Progress);
