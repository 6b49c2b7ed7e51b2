/*
 * Routes the updater library's log output into a Serilog logger at Information level, passing each
 * message as a template together with its arguments.
 */
using NetSparkle;
using Serilog;

namespace TelvoLia.SDK.UI.Updater;

public class AppUpdaterLogger : LogWriter
{
    public AppUpdaterLogger(ILogger logger)
    {
        _logger = logger;
    }

    public override void PrintMessage(string message, params object[] arguments)
    {
        _logger.Information(message, arguments);
    }

    private readonly ILogger _logger;
}
