using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class AppStateExtensions
    {
        extension(AppState state)
        {
            /// <summary>
            /// The states in which a form is open in the voting page.
            /// </summary>
            public bool IsVotingState => state is AppState.NewResponse or AppState.ViewResponse or AppState.EditResponse
                                                or AppState.ViewTaskResponse or AppState.EditTaskResponse;
        }
    }
}
