/*
 * Immutable record carrying edit and view URLs together with the respondent's Id and name.
 */
namespace TelvoLia.SDK.DTO.Forms
{
    public record ResponseUrlDTO(string EditUrl, long RespondentId, string RespondentName, string ViewUrl);
}
