/*
 * Joins a Name and a Scope with an array of TaskPermissionDTOV3 items; record equality compares
 * the array by reference.
 */
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.SDK.DTO.Tasks;

public record TaskPermitDTOV3(
    TaskDefinitionPermissions Name,
    TaskDefinitionPermissionScope Scope,
    TaskPermissionDTOV3[] Items
);
