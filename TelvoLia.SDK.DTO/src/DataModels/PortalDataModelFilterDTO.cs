/*
 * Carries one portal data-model filter: optional ids and active flag, its item conditions, a logic
 * expression, and a LogicType written to JSON as its enum name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
namespace TelvoLia.SDK.DTO.DataModels;

public record PortalDataModelFilterDTO(
    long? Id, 
    long? GroupId, 
    bool? Active, 
    PortalDataModelFilterItemDTO[] Items, 
    string LogicExpression,
    [property: JsonConverter(typeof(StringEnumConverter))] DataModelFilterLogic LogicType);
