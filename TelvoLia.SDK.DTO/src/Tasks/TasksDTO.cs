/*
 * Records for a task array with Limit, Offset and Total, a request listing task definition ids,
 * and per-definition Count and Managed metadata.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record TasksDTO(
    TaskDTO[] Tasks, 
    long Limit,
    long Offset,
    long Total);

public record TaskDefinitionIdsDTO(
    long[] TaskDefinitionIds,
    bool WithCounters);

public record TaskDefinitionMetaDTO(
    long TaskDefinitionId, 
    long Count,
    bool Managed);

public record TaskDefinitionsMetaDTO(
    TaskDefinitionMetaDTO[] Items);
