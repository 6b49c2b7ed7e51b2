/*
 * Holds task definitions plus a Total that is stored separately from the array's length.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record TaskDefinitionsDTO(
    TaskDefinitionDTO[] TaskDefinitions,
    long Total
);
