/*
 * Marker interfaces for dashboard pages; neither adds members to IPage.
 */
namespace TelvoLia.SDK.Interfaces.UI.Dashboards;

public interface IDashboardPage : IPage
{
}

public interface IDashboardsPage : IPage
{
}
