/*
 * Record holding three tab-name strings; two instances are equal only when all three match.
 */
namespace TelvoLia.SDK.Events
{
    public record TabsCustomNameUpdated(
        string TasksTabName,
        string FormsTabName,
        string DashboardsTabName);
}
