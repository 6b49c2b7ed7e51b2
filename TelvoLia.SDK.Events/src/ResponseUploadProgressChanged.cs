/*
 * Positional record pairing a response's string offline id with an integer progress value.
 */
namespace TelvoLia.SDK.Events;

public record ResponseUploadProgressChanged(string OfflineId, int Progress);
