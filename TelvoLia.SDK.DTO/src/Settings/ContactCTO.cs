using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.DTO.Settings;

///<summary>
///Create or update Contact settings.
///</summary>
[DTOType(DTOCategory.Command, GeneratorMode.Feature)]
public record ContactCTO(
    /// <summary>
    /// Language short code (en, ru) stored as a user (contact) parameter.
    /// </summary>
    string Language
);
