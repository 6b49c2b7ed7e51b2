/*
 * AssigneeId is nullable here, so the record can carry no assignee id at all.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record UnassignTaskDTO(long? AssigneeId);
