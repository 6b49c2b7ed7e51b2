/*
 * An enum of three platforms. ANDROID is zero and therefore the default.
 */
namespace TelvoLia.SDK.DTO.Settings
{
    public enum Platform
    {
        ANDROID,
        IOS,
        WINDOWS,
    }
}
