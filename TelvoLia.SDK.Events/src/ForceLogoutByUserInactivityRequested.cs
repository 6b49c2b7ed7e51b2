/*
 * Memberless record whose instances all compare equal, so the type alone signals the request.
 */
namespace TelvoLia.SDK.Events
{
    public record ForceLogoutByUserInactivityRequested();
}
