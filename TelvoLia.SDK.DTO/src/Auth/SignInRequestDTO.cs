/*
 * Carries sign-in input for a portal as an immutable record compared by value: the portal id, a
 * username and password, a refresh token and a grant type.
 */
using System.Text;

namespace TelvoLia.SDK.DTO.Auth;

public record SignInRequestDTO
{
    /// <summary>
    /// GrantType defaults to "password" when omitted; every other field must be passed, though any
    /// of the strings may be null.
    /// </summary>
    public SignInRequestDTO(long PortalId, string Username, string Password, string RefreshToken, string GrantType = "password")
    {
        this.PortalId = PortalId;
        this.Username = Username;
        this.Password = Password;
        this.RefreshToken = RefreshToken;
        this.GrantType = GrantType;
    }

    public long PortalId { get; init; }
    public string Username { get; init; }
    /// <summary>
    /// The Destructurama LogMasked attribute makes structured logging that destructures this record
    /// emit REMOVED in place of the password.
    /// </summary>
    [global::Destructurama.Attributed.LogMasked(Text = "REMOVED")]
    public string Password { get; init; }
    public string RefreshToken { get; init; }
    public string GrantType { get; init; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("SignInRequestDTO");
        stringBuilder.Append(" { ");
        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// The outputs follow the constructor's parameter order, so var (portal, user, pass, refresh,
    /// grant) = request fills them in that order.
    /// </summary>
    public void Deconstruct(out long PortalId, out string Username, out string Password, out string RefreshToken, out string GrantType)
    {
        PortalId = this.PortalId;
        Username = this.Username;
        Password = this.Password;
        RefreshToken = this.RefreshToken;
        GrantType = this.GrantType;
    }
}
