/*
 * Carries an authentication failure as a code plus an optional message, compared by value and
 * deconstructible into both parts.
 */
using System.Text;

namespace TelvoLia.SDK.DTO.Auth;

public record AuthError
{
    /// <summary>
    /// With no arguments the code is None and the message is null; the code type is fully qualified
    /// because inside this record the bare name AuthError means the record itself.
    /// </summary>
    public AuthError(TelvoLia.SDK.DTO.AuthError Error = TelvoLia.SDK.DTO.AuthError.None, string ErrorMessage = null)
    {
        this.Error = Error;
        this.ErrorMessage = ErrorMessage;
    }

    public TelvoLia.SDK.DTO.AuthError Error { get; init; }
    public string ErrorMessage { get; init; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("AuthError");
        stringBuilder.Append(" { ");
        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    public void Deconstruct(out TelvoLia.SDK.DTO.AuthError Error, out string ErrorMessage)
    {
        Error = this.Error;
        ErrorMessage = this.ErrorMessage;
    }
}
