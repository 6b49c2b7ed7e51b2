/*
 * Runs a producer-consumer download in which one background task fetches portions into an
 * unbounded channel until the completion predicate accepts one, while a second task stores each
 * queued portion in arrival order. The semaphore taken in the constructor is released only after
 * the store task finds the channel completed and empty. GetResults therefore waits until every
 * fetched portion has been stored, then rethrows the recorded failure or returns the value of the
 * results callback.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public class DownloadProcessor<TPortion, TResult> : Interfaces.Synchronization.IDownloadProcessor<TPortion, TResult>
{
    private readonly Func<Task<TPortion>> _getPortion;
    private readonly Func<Task<TResult>> _getResults;
    private readonly Func<TPortion, Task> _store;
    private readonly Func<TPortion, bool> _isCompleted;
    private readonly SemaphoreSlim _completionSemaphore = new(1, 1);
    private readonly Channel<TPortion> _channel = Channel.CreateUnbounded<TPortion>();
    private Exception _error;

    public DownloadProcessor(Func<Task<TPortion>> getPortion, Func<TPortion, Task> store, Func<TPortion, bool> isCompleted, Func<Task<TResult>> getResults)
    {
        _getPortion = getPortion;
        _store = store;
        _getResults = getResults;
        _isCompleted = isCompleted;
        // Taking the single slot before the workers start makes the later Release in StoreWorker
        // the one that GetResults waits for.
        _completionSemaphore.Wait();

        _ = Task.Run(StoreWorker);
        _ = Task.Run(GetPortionWorker);
    }

    private async Task GetPortionWorker()
    {
        TPortion portion;

        try
        {
            do
            {
                // The portion for which isCompleted returns true is still queued before the loop
                // ends.
                portion = await _getPortion();
                _ = _channel.Writer.WriteAsync(portion);
            }
            while (!_isCompleted(portion));
        }
        catch (Exception ex)
        {
            // A failed fetch ends the fetching; GetResults rethrows it once the stored portions
            // are drained.
            _error = ex;
        }
        // Completing the writer, also after an error, makes WaitToReadAsync in StoreWorker return
        // false once the queued portions are consumed.
        _channel.Writer.Complete();
    }

    private async Task StoreWorker()
    {
        while (true)
        {
            if (await _channel.Reader.WaitToReadAsync())
            {
                TPortion portion = await _channel.Reader.ReadAsync();
                try
                {
                    await _store(portion);
                }
                catch (Exception ex)
                {
                    // A failed store is kept like a failed fetch, and GetResults rethrows it.
                    _error ??= ex;
                }
            }
            else
            {
                // Reached only after the writer completes and the channel drains, also when
                // getPortion or store threw.
                _ = _completionSemaphore.Release();
                break;
            }
        }
    }

    public async Task<TResult> GetResults()
    {
        await _completionSemaphore.WaitAsync();
        if (_error is not null)
        {
            // ExceptionDispatchInfo rethrows the stored exception with its original stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(_error);
        }
        return await _getResults();
    }
}
