/*
 * Dashboard events: a navigation request with no data, and an active-state change flag.
 */
namespace TelvoLia.SDK.Events;

public record NavigateToDashboardsRequested;

public record DashboardsStateChanged(bool IsActive);
