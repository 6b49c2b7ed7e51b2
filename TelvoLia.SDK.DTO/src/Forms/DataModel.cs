/*
 * Positional records carry a form payload. FormDTO groups model references, shared resources,
 * settings and an availability window, FormsDTO wraps an array of forms, and SettingsDTO reuses
 * the window type for Visible.
 */
using System;

namespace TelvoLia.SDK.DTO.Forms
{
    public record DataModelMetaDTO(
       string Label,
       long ModelId,
       long? ViewId
   );

    public record SettingsDTO(
         bool? AllowCopyResponses,
         bool? AllowDeleteResponses,
         bool? AllowEditResponses,
         long? ResponsesCount,
         long? ResponsesLimit,
         bool? SingleVoting,
         FormAvailableDTO Visible
     );

    /// <summary>
    /// The property: target puts each converter attribute on the generated property, where
    /// Newtonsoft.Json reads it, not on the constructor parameter.
    /// </summary>
    public record FormAvailableDTO(
        [property: Newtonsoft.Json.JsonConverter(typeof(StringToDateTimeOffset))]
        DateTimeOffset From,
        [property: Newtonsoft.Json.JsonConverter(typeof(StringToDateTimeOffset))]
        DateTimeOffset To
    );

    public record FormDTO(
         long? Id,
         DataModelMetaDTO[] Models,
         SDK.DTO.SharedResources.ResourceDTO[] Resources,
         SettingsDTO Settings,
         FormAvailableDTO Available,
         string Title,
         string Version
     );

    public record FormsDTO(
        FormDTO[] Items
    );
}
