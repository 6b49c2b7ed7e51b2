/*
 * Mutable launch settings in which each property stays Option None until a value is assigned.
 */
using LanguageExt;

namespace TelvoLia.SDK.DTO;

public class LaunchOptions
{
    public Option<string> ServerName { get; set; }
    public Option<long> PortalId { get; set; }

    public Option<bool> IsSSO { get; set; }
    public Option<string> User { get; set; }
}
