/*
 * Immutable record with value equality holding an offline id and a form id.
 */
namespace TelvoLia.SDK.Events;

public record ResponseChanged(string OfflineId, long FormId);
