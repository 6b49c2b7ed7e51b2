/*
 * Awaits a task, logs any exception it throws and rethrows it; the context argument is unused.
 */
using System;
using System.Threading.Tasks;
using Serilog;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.DTO.Forms;

namespace TelvoLia.SDK.Synchronization
{
    public static class SyncContextExtensions
    {
        public static async Task<T> TryToCallAsync<T>(this ISyncContext _, ILogger logger, Task<T> task)
        {
            try
            {
                // await rethrows the task's own exception unwrapped, so the first catch runs only
                // when that exception is itself an AggregateException.
                return await task;
            }
            catch (AggregateException agrEx)
            {
                logger.Fatal(agrEx);
                throw;
            }
            catch (Exception ex)
            {
                logger.Error($"An exception occured: {ex.Message} at {ex.StackTrace}");
                throw;
            }
        }

    }
}
