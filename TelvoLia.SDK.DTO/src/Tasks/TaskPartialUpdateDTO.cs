/*
 * Bundles assignee and status ids, two DateTimeOffset values and a ClientResponseDTO in one
 * record.
 */
using System;

using TelvoLia.SDK.DTO.Forms;

namespace TelvoLia.SDK.DTO.Tasks;

public record TaskPartialUpdateDTO(
    long AssigneeId,
    DateTimeOffset DueDate,
    ClientResponseDTO Response,
    long StatusId,
    DateTimeOffset ViewDate
);
