using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.DTO.Settings;

/// <summary>
/// Data of a translated 'label' resource.
/// </summary>
[DTOType(DTOCategory.Regular, GeneratorMode.Feature)]
public record LabelTranslationDTO(
    /// <summary>
    /// Language of the translation.
    /// </summary>
    string Language,
    /// <summary>
    /// Text transalted as 'Value'.
    /// </summary>
    string Value);
