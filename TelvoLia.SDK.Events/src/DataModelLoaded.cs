/*
 * Immutable positional record holding a model id and a view id, compared by value.
 */
namespace TelvoLia.SDK.Events;

public record DataModelLoaded(long ModelId, long ViewId);
