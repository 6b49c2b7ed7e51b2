/*
 * Positional record carrying one HashId string; instances with the same string compare equal.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events
{
    public record DashboardBrowserInitialized(string HashId) { }
}
