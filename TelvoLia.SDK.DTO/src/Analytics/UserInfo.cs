/*
 * Immutable record pairing a user id and a portal id, both strings.
 */
namespace TelvoLia.SDK.DTO.Analytics;

public record UserInfo(string UserId, string PortalId);
