/*
 * Immutable record tying a permission Id to an AssignViewId and a TaskFilterId.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record TaskPermissionDTOV3(
    long Id,
    long AssignViewId,
    long TaskFilterId
);
