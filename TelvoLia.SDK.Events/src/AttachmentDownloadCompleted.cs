/*
 * Immutable positional record pairing a response offline id and attachment id with a success flag.
 */
namespace TelvoLia.SDK.Events;

public record AttachmentDownloadCompleted(string ResponseOfflineId, long Id, bool Success);
