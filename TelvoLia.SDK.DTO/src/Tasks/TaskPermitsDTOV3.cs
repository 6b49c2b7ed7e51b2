/*
 * Wraps an array of TaskPermitDTOV3 records; equality compares the array reference, not its
 * contents.
 */
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.SDK.DTO.Tasks;

public record TaskPermitsDTOV3(TaskPermitDTOV3[] Items);
