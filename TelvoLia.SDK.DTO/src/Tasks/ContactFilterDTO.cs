/*
 * Immutable positional record pairing an Id and a ColumnId with a Title string.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record ContactFilterDTO(long Id, long ColumnId, string Title);
