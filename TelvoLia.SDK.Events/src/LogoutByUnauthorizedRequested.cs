/*
 * Parameterless record carrying no data; every instance is interchangeable with every other.
 */
namespace TelvoLia.SDK.Events
{
    public record LogoutByUnauthorizedRequested();
}
