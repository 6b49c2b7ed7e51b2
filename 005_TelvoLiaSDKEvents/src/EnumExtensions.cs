using System;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

/// <summary>
/// Maps SDK enums to the strings and values other layers expect.
/// </summary>
public static class EnumExtensions
{
    /// <summary>
    /// C# extension members give VotingState a property instead of a helper call.
    /// </summary>
    extension(VotingState state)
    {
        // NON_VOTING maps to "loading", not its own name; any unlisted value throws.
        public string JsString
            => state switch
            {
                VotingState.OPEN => "open",
                VotingState.NON_VOTING => "loading",
                VotingState.CLOSING => "closing",
                VotingState.CLOSED => "closed",
                _ => throw new ArgumentException(state.ToString())
            };
    }

    /// <summary>
    /// Any new SyncType throws here until given a log label.
    /// </summary>
    extension(SyncType syncType)
    {
        // INCREMENTAL is shortened to "INCR"; other labels match the member names.
        public string LogFormat
            => syncType switch
            {
                SyncType.FULL => "FULL",
                SyncType.INCREMENTAL => "INCR",
                SyncType.UPLOAD => "UPLOAD",
                _ => throw new ArgumentException($"Unsupported sync type: {syncType}")
            };
    }

    /// <summary>
    /// Each listed sort field maps one to one onto its managed counterpart.
    /// </summary>
    extension(TasksSortFields source)
    {
        // Throws NotSupportedException for any field not mapped here.
        public ManagedTasksSortFields ManagedSortField
            => source switch
            {
                TasksSortFields.MOTION => ManagedTasksSortFields.MOTION,
                TasksSortFields.LAST_SAVED => ManagedTasksSortFields.LAST_SAVED,
                TasksSortFields.STARTED => ManagedTasksSortFields.STARTED,
                TasksSortFields.FORMS_COUNT => ManagedTasksSortFields.FORMS_COUNT,
                TasksSortFields.ALPHABET => ManagedTasksSortFields.ALPHABET,
                TasksSortFields.DATE => ManagedTasksSortFields.DATE,
                TasksSortFields.ACTIVITY => ManagedTasksSortFields.ACTIVITY,
                _ => throw new NotSupportedException()
            };
    }
}
