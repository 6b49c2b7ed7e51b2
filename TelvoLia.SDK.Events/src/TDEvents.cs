namespace TelvoLia.SDK.Events;

/// <summary>
/// Payload-free signal; each subscriber refreshes its own list on receipt.
/// </summary>
public record TDListRefreshRequested;

public record FormsListRefreshRequested;

public record UpdateNavPaneContentMaxHeightRequested;

/// <summary>
/// To update the NavPane on State change
/// </summary>
public record NavPaneExpandedStateChanged(bool IsExpanded);
