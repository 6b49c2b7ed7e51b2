/*
 * Holds one page of existing string values, with limit and offset but no total.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record TaskPropertyExistingValuesDTO(
    string[] Values,
    long Limit,
    long Offset
);
