/*
 * Immutable record holding a server URL, username and portal id.
 */
namespace TelvoLia.SDK.DTO;

public record CurrentUserInfo(string ServerUrl, string Username, long PortalId);
