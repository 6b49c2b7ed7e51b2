/*
 * Runs a sync for a given context and optional subtype and returns SyncInfo. Two hooks are called,
 * one named for before the log upload and one for when the sync finishes.
 */
namespace TelvoLia.SDK.Interfaces.Services;

using LanguageExt;
using System;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.Synchronization;

public interface ISyncService
{
    ISyncContext Context { get; }

    bool IsSyncInProgress { get; }

    Task PerformFormsCleanup();

    Task<SyncInfo> Run(ISyncContext context, Option<SyncSubType> syncSubType, Func<Task> onBeforeLogUploadStarting, Func<Task> onSyncFinished);
}
