/*
 * Groups the item changes of one update with the update time and acting user.
 */
using System;

namespace TelvoLia.SDK.DTO.Tasks;

public record TaskHistoryDTO(
    TaskHistoryItemDTO[] Items,
    DateTimeOffset UpdateDate,
    ActorDTO User
);
