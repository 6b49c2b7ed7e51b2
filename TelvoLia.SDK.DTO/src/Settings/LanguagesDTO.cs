/*
 * Record with an account string, a default language and supported languages; Newtonsoft maps
 * DefaultLanguage to the JSON key "default".
 */
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Settings;

public record LanguagesDTO(
  string Account,
  [property: JsonProperty(PropertyName = "default")] string DefaultLanguage,
  string[] SupportedLanguages
);
