/*
 * Record with no members, so any two instances of it compare equal.
 */
namespace TelvoLia.SDK.Events;

public record TDMetadataLoaded;
