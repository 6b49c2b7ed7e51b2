/*
 * Holds one portal-level flag, AvailableOffline, as an immutable record compared by value.
 */
using System.Text;

namespace TelvoLia.SDK.DTO.Auth;

public record PortalAuthSettingsDTO
{
    public PortalAuthSettingsDTO(bool AvailableOffline) => this.AvailableOffline = AvailableOffline;

    public bool AvailableOffline { get; init; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("PortalAuthSettingsDTO");
        stringBuilder.Append(" { ");
        // The trailing space is added only when PrintMembers wrote something; with
        // AvailableOffline false the result is PortalAuthSettingsDTO { AvailableOffline = False }.
        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    public void Deconstruct(out bool AvailableOffline)
    {
        AvailableOffline = this.AvailableOffline;
    }
}
