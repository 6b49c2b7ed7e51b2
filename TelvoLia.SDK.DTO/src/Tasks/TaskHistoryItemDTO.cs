/*
 * Records one changed task field: its type, optional custom property, and current and previous
 * values, both (de)serialized through TaskHistoryItemValueDTOConverter; only Current is nullable.
 */
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Tasks;

public record TaskHistoryItemDTO(
    TaskHistoryCustomPropertyDTO? CustomProperty,
    TaskHistoryItemFieldTypes Type,
    [property: JsonConverter(typeof(TaskHistoryItemValueDTOConverter))] TaskHistoryItemValueDTO? Current,
    [property: JsonConverter(typeof(TaskHistoryItemValueDTOConverter))] TaskHistoryItemValueDTO Previous
);
