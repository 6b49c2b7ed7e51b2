/*
 * Immutable record carrying only a Ttl value, as a long, for an offline file update.
 */
namespace TelvoLia.SDK.DTO.Voting;

public record OfflineFileUpdateParameters(long Ttl);
