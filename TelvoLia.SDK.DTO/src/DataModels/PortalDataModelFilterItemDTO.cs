/*
 * Describes one condition of a portal data-model filter, pairing column ids with values and an
 * Operation that JSON carries as its enum name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TelvoLia.SDK.DTO.DataModels;

public record PortalDataModelFilterItemDTO(
    long? CmColumnId,
    string? CmValues,
    long? DmColumnId,
    long? Id,
    [property: JsonConverter(typeof(StringEnumConverter))] DataModelFilterOperations Operation);
