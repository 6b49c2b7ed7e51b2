/*
 * Positional record holding only a response's string offline id, with value equality.
 */
namespace TelvoLia.SDK.Events;

public record ResponseUploadStarted(string OfflineId);
