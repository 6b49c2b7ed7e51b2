/*
 * Holds five independent boolean flags in one immutable record that compares by value.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record TaskPermissionsDTO(
    bool ChangeDueDate,
    bool ChangeStatus,
    bool Reassign,
    bool ReassignToMe,
    bool Unassign
);
