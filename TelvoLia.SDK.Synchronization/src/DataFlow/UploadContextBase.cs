/*
 * A generic immutable base holding an upload's key, entity, cancellation source and outcome
 * callbacks.
 */
using System;
using System.Threading;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public record UploadContextBase<TEntity>
(
    string Key,
    TEntity Entity,
    CancellationTokenSource CancellationTokenSource,
    Action<TEntity> OnUploadSuccess,
    Action OnUploadFailed,
    Action OnUploadCancelled
) : IUploadContext<TEntity>
{
    public void Cancel()
    {
        // If the source is null, this call does nothing.
        CancellationTokenSource?.Cancel();
    }
}
