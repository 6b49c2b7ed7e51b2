/*
 * Logs an AggregateException at Fatal level by flattening nested aggregates and writing one entry
 * per inner exception, each with that exception and its message.
 */
using System;
using Newtonsoft.Json;
using Serilog;

namespace TelvoLia.SDK.Synchronization
{
    internal static class LoggerExtensions
    {
        public static void Fatal(this ILogger logger, AggregateException agrEx)
        {
            foreach (var ex in agrEx.Flatten().InnerExceptions)
            {
                logger.Fatal(ex, $"An exception occured: {ex.Message}");
            }
        }

        /// <summary>
        /// Same as the overload above, but each message also names the operation given in
        /// messageLabel.
        /// </summary>
        public static void Fatal(this ILogger logger, AggregateException agrEx, string messageLabel)
        {
            foreach (var ex in agrEx.Flatten().InnerExceptions)
            {
                logger.Fatal(ex, $"An exception occured when executing {messageLabel}: {ex.Message}");
            }
        }
    }
}
