/*
 * Record giving a task's long identifier its own type over Val<long>.
 */
namespace TelvoLia.SDK.DTO
{
    public record TaskId(long Value) : Val<long>(Value);
}
