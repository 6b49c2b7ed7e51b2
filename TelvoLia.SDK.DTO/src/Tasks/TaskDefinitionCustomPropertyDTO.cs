/*
 * Immutable record combining an id and title with a nested FormItemDTO and PropertyUsageDTO.
 */
namespace TelvoLia.SDK.DTO.Tasks
{
    public record TaskDefinitionCustomPropertyDTO(
        long            Id,
        FormItemDTO     MappedFormItem,
        string          Title,
        PropertyUsageDTO Usage);
}
