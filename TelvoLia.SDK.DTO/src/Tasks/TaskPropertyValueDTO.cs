/*
 * Positional record that pairs a numeric Id with a string Value and compares by value.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record TaskPropertyValueDTO(
    long Id,
    string Value
);
