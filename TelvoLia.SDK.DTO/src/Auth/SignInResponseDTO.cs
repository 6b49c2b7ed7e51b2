/*
 * Holds a sign-in result as an immutable record compared by value: a token and its type,
 * ExpiresIn, a refresh token, a Temporary flag and a user id.
 */
using System.Text;

namespace TelvoLia.SDK.DTO.Auth;

public record SignInResponseDTO
{
    /// <summary>
    /// ExpiresIn, Temporary and UserId are nullable, so a missing value stays null instead of
    /// becoming 0 or false, and callers must check HasValue before using them.
    /// </summary>
    public SignInResponseDTO(long? ExpiresIn, string RefreshToken, bool? Temporary, string Token, string TokenType, long? UserId)
    {
        this.ExpiresIn = ExpiresIn;
        this.RefreshToken = RefreshToken;
        this.Temporary = Temporary;
        this.Token = Token;
        this.TokenType = TokenType;
        this.UserId = UserId;
    }

    public long? ExpiresIn { get; init; }
    public string RefreshToken { get; init; }
    public bool? Temporary { get; init; }
    public string Token { get; init; }
    public string TokenType { get; init; }
    public long? UserId { get; init; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("SignInResponseDTO");
        stringBuilder.Append(" { ");
        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// The outputs follow the constructor's order, from ExpiresIn first to UserId last.
    /// </summary>
    public void Deconstruct(out long? ExpiresIn, out string RefreshToken, out bool? Temporary, out string Token, out string TokenType, out long? UserId)
    {
        ExpiresIn = this.ExpiresIn;
        RefreshToken = this.RefreshToken;
        Temporary = this.Temporary;
        Token = this.Token;
        TokenType = this.TokenType;
        UserId = this.UserId;
    }
}
