/*
 * Adds a logger extension that attaches a DynamicEnricher for a value read at log time; with a
 * null getter the logger is returned unchanged.
 */
using Serilog;

namespace TelvoLia.SDK.Core;

public static class SerilogExtensions
{
    public static ILogger ForFuncContext(this ILogger logger, string propertyName, Func<object> valueGetter)
    {
        if (valueGetter is null)
        {
            return logger;
        }

        return logger.ForContext(new DynamicEnricher(propertyName, valueGetter));
    }
}
