/*
 * Enums for analytics sync events, bulk actions, their source and outcome. None has a converter
 * attribute, so the order of declaration sets each integer value.
 */
namespace TelvoLia.SDK.DTO.Analytics;

public enum SyncEventType {
    Incremental,
    Full,
    Upload_All,
    Upload_Automatic,
    Single_Upload,
}

public enum BulkActionType {
    Pin,
    Unpin,
    Due_Date,
    Status,
    Reassign,
    Assign_To_Me,
    Unassign,
    Upload,
}

public enum BulkActionSource {
    My_tasks,
    Team_tasks,
}

public enum EventStatus {
    Success,
    Failed,
    Cancelled,
}
