/*
 * Positional record wrapping one SyncStages value from the DTO namespace; compared by value.
 */
namespace TelvoLia.SDK.Events;

public record SyncStageChanged(TelvoLia.SDK.DTO.SyncStages Stage);
