/*
 * Language record in which IsDefault and IsRTL are false unless given.
 */
namespace TelvoLia.SDK.DTO;

public record Language(
    string LangId,
    string Name,
    string EnglishName,
    bool IsDefault = false,
    bool IsRTL = false)
{
    /// <summary>
    /// Shows only Name, not the record's generated member listing.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
