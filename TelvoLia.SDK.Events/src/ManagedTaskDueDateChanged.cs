/*
 * Value-compared event record holding one long TaskId and nothing else.
 */
namespace TelvoLia.SDK.Events;

public record ManagedTaskDueDateChanged(long TaskId);
