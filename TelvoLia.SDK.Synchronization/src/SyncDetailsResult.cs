/*
 * Snapshot of a run's last stage and upload counts, stored as JSON.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Synchronization
{
    public record SyncDetailsResult(SyncStagesInternal LastExecutedStage, int ItemsToUpload, int ItemsUploaded);
}
