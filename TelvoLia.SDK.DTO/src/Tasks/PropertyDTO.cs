/*
 * Pairs a numeric id with a string value for one task property.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record PropertyDTO(
    long Id,
    string Value
);
