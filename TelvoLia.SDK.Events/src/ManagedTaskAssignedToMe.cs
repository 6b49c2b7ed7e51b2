/*
 * Immutable event record carrying only a long TaskId, compared by value.
 */
namespace TelvoLia.SDK.Events;

public record ManagedTaskAssignedToMe(long TaskId);
