/*
 * Record giving a team task RBR URL string its own type over Val<string>.
 */
namespace TelvoLia.SDK.DTO
{
    public record TeamTaskRBRUrl(string Value) : Val<string>(Value);
}
