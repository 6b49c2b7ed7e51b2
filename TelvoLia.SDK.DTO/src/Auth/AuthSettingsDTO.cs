/*
 * Holds a single authentication type setting as an immutable record that compares by value and
 * deconstructs to that one value.
 */
using System;
using System.Text;

namespace TelvoLia.SDK.DTO.Auth;

public record AuthSettingsDTO
{
    public AuthSettingsDTO(AuthType Type) => this.Type = Type;

    public AuthType Type { get; init; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("AuthSettingsDTO");
        stringBuilder.Append(" { ");
        // PrintMembers returns true here because Type is printed, so the output reads
        // AuthSettingsDTO { Type = ... }.
        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    public void Deconstruct(out AuthType Type)
    {
        Type = this.Type;
    }
}
