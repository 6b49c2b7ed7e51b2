/*
 * Holds the values read from one deep link. Every instance has the server URL, portal id, sync
 * flag and target app state; form, response, custom-parameter and task details are optional. Each
 * constructor chains back to the primary one and sets only its own options, so the rest keep their
 * None defaults.
 */
using LanguageExt;
using TelvoLia.SDK.DTO;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DeepLinks;

/// <summary>
/// Every other constructor chains here, so these four parameters are always set from their
/// arguments.
/// </summary>
public class ParsedDeepLink(string serverURL, long portalId, bool sync, AppState appState)
{
    public ParsedDeepLink(string serverURL, long portalId, bool sync, AppState appState, Option<long> formId) : this(serverURL, portalId, sync, appState)
    {
        FormId = formId;
        // The enum value is wrapped as a present option, so ResponseAction becomes
        // Some(ResponseActions.None), not the empty option. Form links built with this overload
        // therefore always carry an action.
        ResponseAction = ResponseActions.None;
    }

    public ParsedDeepLink(string serverURL, long portalId, bool sync, AppState appState, Option<long> formId, Option<ResponseActions> responseAction, Option<long> responseId) : this(serverURL, portalId, sync, appState, formId)
    {
        // This body runs after the chained constructor's body, so it overwrites the
        // Some(ResponseActions.None) set there. Passing None here leaves ResponseAction empty.
        ResponseAction = responseAction;
        ResponseId = responseId;
    }

    public ParsedDeepLink(string serverURL, long portalId, bool sync, AppState appState, Option<long> formId, Option<ResponseActions> responseAction, Option<string> customParameters) : this(serverURL, portalId, sync, appState, formId)
    {
        // This follows the same chain as the overload above, but it takes custom parameters
        // instead of a response id, so ResponseId stays None.
        CustomParameters = customParameters;
        ResponseAction   = responseAction;
    }

    public ParsedDeepLink(string serverURL, long portalId, bool sync, AppState appState, Option<long> formId, Option<ResponseActions> responseAction, Option<string> customParameters, Option<long> responseId) : this(serverURL, portalId, sync, appState, formId)
    {
        CustomParameters = customParameters;
        ResponseAction   = responseAction;
        ResponseId       = responseId;
    }

    public ParsedDeepLink(string serverURL, long portalId, bool sync, AppState appState, long taskDefinitionId, TaskViewMode taskViewMode) : this(serverURL, portalId, sync, appState) =>
        (TaskDefinitionId, TaskViewMode) = (taskDefinitionId, taskViewMode);

    public ParsedDeepLink(string serverURL, long portalId, bool sync, AppState appState, long taskDefinitionId, TaskViewMode taskViewMode, long taskId) : this(serverURL, portalId, sync, appState, taskDefinitionId, taskViewMode) =>
        TaskId = taskId;

    public ParsedDeepLink(string serverURL, long portalId, bool sync, AppState appState, long taskDefinitionId, TaskViewMode taskViewMode, long taskId, Option<string> customParameters) : this(serverURL, portalId, sync, appState, taskDefinitionId, taskViewMode, taskId) =>
        CustomParameters = customParameters;

    public string                 ServerURL          { get; } = serverURL;
    public long                   PortalId           { get; } = portalId;
    public bool                   Sync               { get; } = sync;
    public AppState               AppState           { get; } = appState;
    /// <summary>
    /// These initializers run in the primary constructor, and the bodies of the chaining
    /// constructors then assign over these defaults.
    /// </summary>
    public Option<long>           FormId             { get; } = None;
    public Option<ResponseActions> ResponseAction    { get; } = None;
    public Option<long>           ResponseId         { get; } = None;
    public Option<string>         CustomParameters   { get; } = None;
    public Option<long>           TaskDefinitionId   { get; } = None;
    public Option<TaskViewMode>   TaskViewMode       { get; } = None;
    public Option<long>           TaskId             { get; } = None;
}
