/*
 * Immutable record carrying a single user name, compared by value.
 */
namespace TelvoLia.SDK.DTO.Dashboards;

public record UserTO(string Name);
