/*
 * Lets a Serilog configuration add a SplittedLogSink through WriteTo, with
 * Constants.CommonLogFileName as the common file and a 10 MiB limit per file.
 */
using Serilog.Configuration;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.Core;

public static class SplittedLogSinkExtension
{
    public static global::Serilog.LoggerConfiguration SplittedLogSink(this LoggerSinkConfiguration loggerConfiguration,
        IEventBus eventBus, GetUserLogDirectory getUserLogDirectory, string format)
    {
        return loggerConfiguration.Sink(new SplittedLogSink(eventBus, getUserLogDirectory, format,
            Constants.CommonLogFileName, 10485760L));
    }
}
