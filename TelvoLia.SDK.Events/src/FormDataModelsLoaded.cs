/*
 * Immutable positional record holding a form id and a version string, compared by value.
 */
namespace TelvoLia.SDK.Events;

public record FormDataModelsLoaded(long FormId, string Version);
