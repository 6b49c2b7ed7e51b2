/*
 * Positional record of task fields; only AssigneeId and StatusId are non-nullable, and all others
 * may be null.
 */
using TelvoLia.SDK.DTO.Forms;
namespace TelvoLia.SDK.DTO.Tasks;

public record TaskCreateDTO(
    long AssigneeId,  
    DateTimeOffset? CreatedAt, 
    string? Description, 
    DateTimeOffset? DueDate, 
    string? OfflineTaskId,
    ClientResponseDTO? Response,
    long StatusId, 
    string? Summary);
