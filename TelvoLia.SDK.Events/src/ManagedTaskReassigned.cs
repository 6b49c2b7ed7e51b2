/*
 * Event record with a single long TaskId, so equal ids give equal events.
 */
namespace TelvoLia.SDK.Events;

public record ManagedTaskReassigned(long TaskId);
