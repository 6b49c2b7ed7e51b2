using System.Linq;
using LanguageExt;
using TelvoLia.SDK.DTO;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DeepLinks;

public record DeepLinkSequence(ParsedDeepLink DeepLink, Arr<AppState> Sequence);

public static class DeepLinkSequenceGenerator
{
    static readonly AppState[][] _templates = 
    [
        [AppState.ServerSelect, AppState.AppConfiguration, AppState.LoginProgress, AppState.SyncData, AppState.PortalSelect, AppState.RootMenu ],                               // Login, Sync
        [AppState.ServerSelect, AppState.AppConfiguration, AppState.LoginProgress, AppState.SyncData, AppState.PortalSelect, AppState.RootMenu, AppState.Actions ],           // Login, Sync, Task
        [AppState.ServerSelect, AppState.AppConfiguration, AppState.PortalSelect, AppState.ConnectionLost, AppState.RootMenu ],                                               // Sync
        [AppState.ServerSelect, AppState.AppConfiguration, AppState.PortalSelect, AppState.ConnectionLost, AppState.RootMenu, AppState.Actions, AppState.TaskResponses ],     // Sync, Task
        [AppState.ServerSelect, AppState.AppConfiguration, AppState.LoginProgress, AppState.PortalSelect, AppState.RootMenu ],                                                 // Login
        [AppState.ServerSelect, AppState.AppConfiguration, AppState.LoginProgress, AppState.PortalSelect, AppState.RootMenu, AppState.Actions ],                             // Login, Task
        [AppState.ServerSelect, AppState.AppConfiguration, AppState.PortalSelect, AppState.ConnectionLost, AppState.RootMenu, AppState.Actions ]                               // Task
    ];

    public static Option<DeepLinkSequence> GenerateSequence(ParsedDeepLink deepLink, bool loginNeeded) =>
        _templates.Find(template => template.Any(state => state == deepLink.AppState))
                  .Match(
                      template => new DeepLinkSequence(deepLink,
                        new Arr<AppState>(template.Filter(state => loginNeeded || state != AppState.LoginProgress)  // Remove LoginProgress when not needed
                                                   .TakeWhile(state => state != deepLink.AppState)                  // Stop at target state
                                                   .Append(deepLink.AppState))),                                    // Add target state
                      static () => None
                  );
}
