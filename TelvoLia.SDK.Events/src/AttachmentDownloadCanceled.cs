/*
 * Positional record pairing a response's string offline id with a numeric id; compared by value.
 */
namespace TelvoLia.SDK.Events;

public record AttachmentDownloadCanceled(string ResponseOfflineId, long Id);
