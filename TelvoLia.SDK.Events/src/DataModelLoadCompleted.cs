/*
 * Positional record pairing a model id with a view id, both longs; compared by value.
 */
namespace TelvoLia.SDK.Events;

public record DataModelLoadCompleted(long ModelId, long ViewId);
