/*
 * Turns three enums into other values through switch expressions in C# extension blocks.
 * VotingState becomes a lowercase string, SyncType becomes a short uppercase log tag, and
 * TasksSortFields becomes the matching ManagedTasksSortFields member. The mappings are independent
 * and share no state. A value with no arm throws, so a member added to a source enum fails at run
 * time until an arm is added here.
 */
using System;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

public static class EnumExtensions
{
    /// <summary>
    /// Unlisted values throw ArgumentException whose message is only the value's name.
    /// </summary>
    extension(VotingState state)
    {
        // Loading maps to "loading"; any unlisted value throws.
        public string JsString
            => state switch
            {
                VotingState.Open => "open",
                VotingState.Loading => "loading",
                VotingState.Closing => "closing",
                VotingState.Closed => "closed",
                _ => throw new ArgumentException(state.ToString())
            };
    }

    /// <summary>
    /// Unlisted values throw ArgumentException, and the message names the value.
    /// </summary>
    extension(SyncType syncType)
    {
        // Incremental is shortened to "INCR"; the others are written in capitals.
        public string LogFormat
            => syncType switch
            {
                SyncType.Full => "FULL",
                SyncType.Incremental => "INCR",
                SyncType.UploadOnly => "UPLOAD",
                _ => throw new ArgumentException($"Unsupported sync type: {syncType}")
            };
    }

    extension(TasksSortFields source)
    {
        // Most names carry over directly, but CustomProperty maps to CUSTOM and TaskDefinitionName
        // to TASK_TYPE. Unlisted values throw NotSupportedException, not ArgumentException as the
        // other two mappings do.
        public ManagedTasksSortFields ManagedSortField
            => source switch
            {
                TasksSortFields.Summary => ManagedTasksSortFields.SUMMARY,
                TasksSortFields.DueDate => ManagedTasksSortFields.DUE_DATE,
                TasksSortFields.Status => ManagedTasksSortFields.STATUS,
                TasksSortFields.CustomProperty => ManagedTasksSortFields.CUSTOM,
                TasksSortFields.AssignDate => ManagedTasksSortFields.ASSIGN_DATE,
                TasksSortFields.Assignee => ManagedTasksSortFields.ASSIGNEE,
                TasksSortFields.TaskDefinitionName => ManagedTasksSortFields.TASK_TYPE,
                _ => throw new NotSupportedException()
            };
    }
}
