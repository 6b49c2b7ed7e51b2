/*
 * Immutable request record with a username and a long portal id that may be null.
 */
namespace TelvoLia.SDK.DTO.Auth;

public record RemindPasswordRequestDTO(long? PortalId, string Username);
