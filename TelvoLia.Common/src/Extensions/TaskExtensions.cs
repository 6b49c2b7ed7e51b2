/*
 * Task helpers for blocking on async work, retrying calls by exception type, waiting on task sets
 * after a cancellation check, and racing a task against a timeout. Retry loops count the first
 * call as attempt one, and they rethrow once a rule rejects the exception or retryCount attempts
 * are used.
 */
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace TelvoLia.Common.Extensions;

public static class TaskExtensions
{
	/// <summary>
	/// Starting work on the default scheduler runs it on the thread pool without the caller's
	/// synchronization context, so blocking on it does not wait on a continuation queued to the
	/// blocked thread.
	/// </summary>
	private static readonly TaskFactory _taskFactory = new TaskFactory(CancellationToken.None,
		TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

	public static void RunSync(this Func<Task> func)
	{
		// StartNew with an async delegate yields Task<Task>; Unwrap gives the inner task, and
		// GetResult rethrows its exception directly rather than wrapped in AggregateException.
		_taskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
	}

	public static TResult RunSync<TResult>(this Func<Task<TResult>> funcToRun)
	{
		return _taskFactory.StartNew(funcToRun).Unwrap<TResult>().GetAwaiter().GetResult();
	}

	public static async Task<TResult> RunWithRetry<TResult>(this Func<Task<TResult>> funcToRun, 
		IEnumerable<Type> exceptionsToRetry, ILogger? logger = null, int retryCount = 3, int retryTimeout = 100)
	{
		var attempts = 1;

		while (true)
		{
			try
			{
				return await funcToRun();
			}
			catch (Exception ex) 
			{
				logger?.Error($"[Retry policy] An exception occured during attempt {attempts}: {ex.Message}");

				// Only exact type matches are retried, not derived types. With retryCount 3,
				// failures on attempts 1 and 2 retry and the third rethrows; a retryCount of 0 or
				// less is never reached.
				if (exceptionsToRetry.Any(k => ex.GetType() == k) && attempts != retryCount)
				{
					attempts++;
					await Task.Delay(retryTimeout);
					continue;
				}

				throw;
			};			
		}
	}

	public static async Task<TResult> RunWithRetryExcluding<TResult>(this Func<Task<TResult>> funcToRun, 
		IEnumerable<Type> exceptionsToExclude, ILogger? logger = null, int retryCount = 3, int retryTimeout = 100)
	{
		var attempts = 1;

		while (true)
		{
			try
			{
				return await funcToRun();
			}
			catch (Exception ex)
			{
				logger?.Error($"[Retry policy] An exception occured during attempt {attempts}: {ex.Message}");

				// Inverse rule: every exception is retried except the listed types and their
				// subclasses.
				if (!exceptionsToExclude.Any(k => ex.GetType() == k || ex.GetType().IsSubclassOf(k)) && attempts != retryCount)
				{
					attempts++;
					await Task.Delay(retryTimeout);
					continue;
				}

				throw;
			};
		}
	}

	public static TResult RunWithRetry<TResult>(this Func<TResult> funcToRun, IEnumerable<Type> exceptionsToRetry, 
		ILogger? logger = null, int retryCount = 3, int retryTimeout = 100)
	{
		var attempts = 1;

		while (true)
		{
			try
			{
				return funcToRun();
			}
			catch (Exception ex)
			{
				logger?.Error($"[Retry policy] An exception occured during attempt {attempts}: {ex.Message}");
				if (exceptionsToRetry.Any(k => ex.GetType() == k) && attempts != retryCount)
				{
					attempts++;
					Thread.Sleep(retryTimeout);
					continue;
				}

				throw;
			};
		}
	}

    public static Task WhenAll(this IEnumerable<Task> tasks, CancellationToken cancellationToken = default)
    {
        // The token is checked only once, before waiting; cancelling later does not end the wait.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.WhenAll(tasks);
    }

    public static Task<TResult[]> WhenAll<TResult>(this IEnumerable<Task<TResult>> tasks, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.WhenAll(tasks);
    }

    public static Task<TResult[]> WhenAll<TResult>(this IEnumerable<Task<TResult>> tasks)
    {
        return Task.WhenAll(tasks);
    }

    public static Task<T[]> WhenAll<T>(this ParallelQuery<Task<T>> tasks, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.WhenAll(tasks);
    }

    public static async Task<TResult> RunWithTimeout<TResult>(this Task<TResult> task, int timeout, TResult fallbackResult)
    {
        // WhenAny returns whichever task finishes first, and the second await takes its result or
        // exception. With a timeout of 500 and a task needing two seconds, fallbackResult comes
        // back while the original task keeps running.
        return await await Task.WhenAny(Task.Run(async () =>
        {
            await Task.Delay(timeout);
            return fallbackResult;
        }), task);
    }

}
