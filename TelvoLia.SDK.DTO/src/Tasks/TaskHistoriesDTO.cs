/*
 * Holds one page of task history entries, with limit, offset and total count.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record TaskHistoriesDTO(
    TaskHistoryDTO[] Items,
    long Limit,
    long Offset,
    long Total
);
