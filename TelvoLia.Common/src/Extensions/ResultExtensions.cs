/*
 * Awaits the success handler on a successful Result, or runs the synchronous failure handler with
 * the exception and completes at once.
 */
using LanguageExt.Common;
using System;
using System.Threading.Tasks;

namespace TelvoLia.Common.Extensions;

public static class ResultExtensions
{
    public static async Task MatchAsync<T>(this Result<T> target, Func<T, Task> Succ, Action<Exception> Fail)
    {
        await target.Match(async val => await Succ(val), ex =>
        {
            Fail(ex);
            return Task.CompletedTask;
        });
    }
}
