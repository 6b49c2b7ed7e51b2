/*
 * Immutable record pairing a link's display label with its URL string.
 */
namespace TelvoLia.SDK.DTO
{
    public record CustomLinkInfo(string Label, string Url);
}
