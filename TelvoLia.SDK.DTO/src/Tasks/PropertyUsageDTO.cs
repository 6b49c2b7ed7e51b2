/*
 * Immutable record of four flags saying where a custom property is used, compared by value.
 */
namespace TelvoLia.SDK.DTO.Tasks
{
    public record PropertyUsageDTO(
        bool Filter,
        bool Manager,
        bool MyTasks,
        bool TaskDetail);
}
