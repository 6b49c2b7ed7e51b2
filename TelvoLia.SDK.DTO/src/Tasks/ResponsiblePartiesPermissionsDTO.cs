/*
 * Immutable record of permission flags for responsible parties, plus an optional AssignedViewId,
 * compared by value.
 */
namespace TelvoLia.SDK.DTO.Tasks
{
    public record ResponsiblePartiesPermissionsDTO(
        bool  Assign,
        long? AssignedViewId,
        bool  CreateTask,
        bool  EditDueDate,
        bool  ModifyClosedTask,
        bool  Unassign);
}
