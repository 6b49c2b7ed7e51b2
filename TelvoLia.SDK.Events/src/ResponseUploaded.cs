/*
 * Positional record linking a response's string offline id to a numeric online id.
 */
namespace TelvoLia.SDK.Events;

public record ResponseUploaded(string OfflineId, long OnlineId);
