/*
 * Positional record carrying one long TaskId, immutable once constructed.
 */
namespace TelvoLia.SDK.Events;

public record ManagedTaskUnassigned(long TaskId);
