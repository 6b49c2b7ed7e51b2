/*
 * Immutable records act as event messages, each naming one application occurrence, such as update
 * progress, state transitions, connectivity, sorting or deep links, and carrying its data.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

public record AppUpdateAction(AppUpdateEvents Action);

public record MainWindowActivated;

/// <summary>
/// Nothing here checks that Percent matches Downloaded and Total, or keeps it within a range.
/// </summary>
public record AppUpdateDownloadProgressChanged(long Downloaded, long Total, int Percent);

/// <summary>
/// With no members, any two instances compare equal.
/// </summary>
public record AppUpdateDownloadCanceled;

public record AppUpdateDownloadCompleted;

public record AppUpdateInstallAndRelaunch;

public record AppInitialNavigationCompleted();

/// <summary>
/// Holding both states lets a handler react to one specific transition.
/// </summary>
public record AppStateChanged(AppState NewState, AppState PreviousState);

public record AppLogPortionResetRequested();

public record InternetConnectionStateChanged(bool Available);

public record SortingChanged(TasksSortDirection Direction, TasksSortFields Field);

public record SelectedTaskDefinitionChanged(long TaskDefinitionId);

public record DeepLinkValidationFailed(string Error);

public record LogoutNeeded();

public record DeepLinkExecutionNeeded();
