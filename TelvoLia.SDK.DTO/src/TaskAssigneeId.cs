/*
 * Record giving a task assignee's long identifier its own type over Val<long>.
 */
namespace TelvoLia.SDK.DTO
{
    public record TaskAssigneeId(long Value) : Val<long>(Value);
}
