/*
 * Immutable record pairing a numeric id and a URL with an array of label translations.
 */
using TelvoLia.SDK.DTO.Settings;

namespace TelvoLia.SDK.DTO.Settings;

public record CustomLinkDTO(
    long Id,
    LabelTranslationDTO[] Label,
    string Url
);
