/*
 * Immutable positional record holding a form id and a version string, compared by value.
 */
namespace TelvoLia.SDK.Events;

public record FormResourcesLoaded(long FormId, string Version);
