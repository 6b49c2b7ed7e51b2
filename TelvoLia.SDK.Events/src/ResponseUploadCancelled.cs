/*
 * Positional record holding only the string offline id of a response.
 */
namespace TelvoLia.SDK.Events;

public record ResponseUploadCancelled(string OfflineId);
