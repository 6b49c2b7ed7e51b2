/*
 * Positional record that pairs a numeric Id with a Name string and compares by value.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record TaskAssigneeDTO(
    long Id,
    string Name
);
