/*
 * Immutable record with value equality holding only a response's offline id.
 */
namespace TelvoLia.SDK.Events;

public record ResponseHighlightingRequested(string OfflineId);
