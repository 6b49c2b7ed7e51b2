/*
 * Immutable positional record holding a single task definition id, compared by value.
 */
namespace TelvoLia.SDK.Events;

public record TDTasksLoaded(long TaskDefinitionId);
