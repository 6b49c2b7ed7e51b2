/*
 * Logs at Information level as [tag][caller] - message, with the caller's member name filled in by
 * the compiler.
 */
using Serilog;
using System.Runtime.CompilerServices;

namespace TelvoLia.Common.Extensions;

public static class LoggerExtensions
{
	public static void Log(this ILogger logger
		, string messageTag, string message
		, [CallerMemberName] string callerName = null)
	{
		logger.Information($"[{messageTag}][{callerName}] - {message}");
	}
}
