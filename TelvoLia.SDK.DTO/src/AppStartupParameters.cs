/*
 * Startup settings record; DeepLink, unlike the positional members, stays settable after
 * construction.
 */
using LanguageExt;
using Serilog.Events;

namespace TelvoLia.SDK.DTO;

public record AppStartupParameters(LogEventLevel LogEventLevel, bool AdditionalSSOLogging, bool LogRequestBody,
                                   Option<LaunchOptions> LaunchOptions, bool DebugMode)
{
    public Option<string> DeepLink { get; set; }
}
