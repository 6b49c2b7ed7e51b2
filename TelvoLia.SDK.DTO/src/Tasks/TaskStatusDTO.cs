/*
 * Immutable task status record: AnswerId may be null, and Closed and IsDefault are separate flags.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record TaskStatusDTO(long Id, string Title, long? AnswerId, bool Closed, bool IsDefault);
