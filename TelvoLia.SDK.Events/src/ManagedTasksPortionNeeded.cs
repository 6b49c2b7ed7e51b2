/*
 * Event record with one boolean, LoadAll, compared by value like the others.
 */
namespace TelvoLia.SDK.Events;

public record ManagedTasksPortionNeeded(bool LoadAll);
