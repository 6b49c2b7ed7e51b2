using System.Linq;
using LanguageExt;
using TelvoLia.SDK.DTO;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DeepLinks;

public record DeepLinkSequence(ParsedDeepLink DeepLink, Arr<AppState> Sequence);

public static class DeepLinkSequenceGenerator
{
    // Each template leads from sign-in through the home screen to the deepest state a link can name;
    // a link's sequence is its template cut after the link's own state.
    static readonly AppState[][] _templates = 
    [
        [AppState.Login, AppState.Default, AppState.Forms, AppState.Form, AppState.NewResponse ],                                        // Form, new response
        [AppState.Login, AppState.Default, AppState.Forms, AppState.Form, AppState.ViewResponse ],                                       // Form, view response
        [AppState.Login, AppState.Default, AppState.Forms, AppState.Form, AppState.EditResponse ],                                       // Form, edit response
        [AppState.Login, AppState.Default, AppState.MyTasks, AppState.TaskDefinition, AppState.Task, AppState.ViewTaskResponse ],        // Task, task form
        [AppState.Login, AppState.Default, AppState.MyTasks, AppState.TaskDefinition, AppState.Task, AppState.EditTaskResponse ]         // Task, managed task form
    ];

    public static Option<DeepLinkSequence> GenerateSequence(ParsedDeepLink deepLink, bool loginNeeded) =>
        _templates.Find(template => template.Any(state => state == deepLink.AppState))
                  .Map(
                      template => new DeepLinkSequence(deepLink,
                        new Arr<AppState>(template.Filter(state => loginNeeded || state != AppState.Login)  // Remove Login when not needed
                                                   .TakeWhile(state => state != deepLink.AppState)                  // Stop at target state
                                                   .Append(deepLink.AppState))));                                   // Add target state
}
