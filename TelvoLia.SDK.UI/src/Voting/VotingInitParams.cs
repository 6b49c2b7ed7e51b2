using System;
using LanguageExt;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.UI.Voting
{
    /// <summary>
    /// Parameters for initializing the voting control.
    /// </summary>
    /// <param name="VotingMode">The voting mode to open</param>
    /// <param name="Answers">The answers to load</param>
    /// <param name="Query">The query to load</param>
    /// <param name="EditAllowed">Whether edit is allowed</param>
    /// <param name="TaskDTO">The task blob to load, if applicable</param>
    /// <param name="ResetPageIndex">Whether to reset the current page index to the first page or restore the last viewed page from configuration</param>
    /// <param name="OnWebViewInitialized">Optional action to invoke once the WebView is fully initialized to a specific layout (Widescreen/HomePageLayout) during NAV_READY</param>
    /// <param name="IsExportMode">Whether the voting is opened for export</param>
    /// <param name="InitialPageIndex">Optional page number to jump to after the form is loaded.</param>
    /// <param name="SubVoting">Parameters for sub-voting operations (approve, disapprove, cancel)</param>
    public record VotingInitParams(TelvoLia.SDK.DTO.VotingMode VotingMode, string Answers, string Query, bool EditAllowed, VotingTaskDTO? TaskDTO = null, bool ResetPageIndex = false, Option<Action> OnWebViewInitialized = default, bool IsExportMode = false, Option<int> InitialPageIndex = default, SubVotingParameters? SubVoting = null);
}
