/*
 * Runs entity uploads with at most ten in flight and avoids starting a second upload for an entity
 * already being uploaded. A context first sits in a waiting map under its key. After taking a
 * semaphore slot, it either joins a running upload that the context finder matches to its entity
 * or starts a new one. A running upload stays in its map until its continuation removes it and
 * reports the outcome.
 */
using LanguageExt;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public class Uploader<TContext, TEntity> : IUploader<TContext, TEntity> where TContext : IUploadContext<TEntity>
{
    public Uploader(string name, Func<TContext, TEntity, bool> contextFinder, Func<TContext, Task> uploadFunction, Serilog.ILogger logger)
    {
        Name = name;
        ContextFinder = contextFinder;
        UploadFunction = uploadFunction;
        Logger = logger;
    }

    private const int DefaultTaskConcurrency = 10;

    public string Name { get; }

    public Func<TContext, TEntity, bool> ContextFinder { get; }

    public Func<TContext, Task> UploadFunction { get; }

    protected Serilog.ILogger Logger { get; }

    protected SyncSettings SyncSettings { get; set; }

    /// <summary>
    /// Maps each started context to its continuation, whose bool is the upload outcome.
    /// </summary>
    private readonly ConcurrentDictionary<TContext, Task<bool>> RunningTasks = new();

    /// <summary>
    /// Holds contexts waiting for a semaphore slot; a second context with an equal key is not
    /// stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, TContext> WaitingTasks = new();

    public int Count => RunningTasks.Count + WaitingTasks.Count;

    /// <summary>
    /// A slot is returned at once when a running upload is reused, otherwise in Upload's finally
    /// block.
    /// </summary>
    private readonly SemaphoreSlim Semaphore = new (initialCount: DefaultTaskConcurrency);

    public void CancelAll()
    {
        WaitingTasks.Values.ToArray().Iter(e => e.Cancel());
        WaitingTasks.Clear();
        RunningTasks.Keys.ToArray().Iter(e => e.Cancel());
        RunningTasks.Clear();
    }

    public async Task<bool> Enqueue(TContext context, Action<TEntity, bool> onUploaded)
    {
        WaitingTasks.TryAdd(context.Key, context);
        await Semaphore.WaitAsync(context.CancellationTokenSource.Token);

        // Joining a matching running upload returns its task, so onUploaded is not called for this
        // context.
        return await RunningTasks.Find(running => ContextFinder.Invoke(running.Key, context.Entity))
            .Match(
                running =>
                {
                    WaitingTasks.TryRemove(context.Key, out var _);
                    Semaphore.Release();
                    return running.Value;
                },
                () =>
                {
                    var uploadTask = Upload(context);
                    var task = uploadTask.ContinueWith(t =>
                    {
                        RunningTasks.TryRemove(context, out var _);
                        // Faulted or cancelled uploads count as false, and Result is read only
                        // otherwise, so it cannot throw here.
                        var result = !uploadTask.IsFaulted && !uploadTask.IsCanceled && uploadTask.Result;
                        onUploaded(context.Entity, result);
                        Logger.Information($"{Name} {context} removed from upload queue");
                        return result;
                    });

                    RunningTasks.TryAdd(context, task);
                    WaitingTasks.TryRemove(context.Key, out _);
                    Logger.Information($"{Name} {context} added to upload queue ");
                    return task;
                });
    }

    public bool IsUploading(TEntity entity) => RunningTasks.Any(e => ContextFinder(e.Key, entity)) || WaitingTasks.Any(e => ContextFinder(e.Value, entity));

    /// <summary>
    /// Waiting contexts are searched only when no running upload matches.
    /// </summary>
    public void Cancel(TEntity entity)
    {
        RunningTasks.Find(e => ContextFinder.Invoke(e.Key, entity)).Match(e =>
        {
            e.Key.Cancel();
            RunningTasks.TryRemove(e.Key, out var _);
        }, () =>
        {
            var uploadContext = WaitingTasks.Find(e => ContextFinder.Invoke(e.Value, entity));

            uploadContext.IfSome(pair =>
            {
                var taskContext = pair.Value;
                taskContext.Cancel();
                WaitingTasks.TryRemove(pair.Key, out taskContext);
            });
        });
    }

    /// <summary>
    /// Exceptions are rethrown after the callbacks so Enqueue's continuation sees a faulted or
    /// cancelled task and reports false.
    /// </summary>
    protected async Task<bool> Upload(TContext context)
    {
        try
        {
            await UploadFunction.Invoke(context);
            context.OnUploadSuccess?.Invoke(context.Entity);
            return true;
        }
        catch (TaskCanceledException)
        {
            context.OnUploadCancelled?.Invoke();
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"{Name} An exception occured when uploading {context}");
            context.OnUploadFailed?.Invoke();
            throw;
        }
        finally
        {
            Semaphore.Release();
        }
    }
}
