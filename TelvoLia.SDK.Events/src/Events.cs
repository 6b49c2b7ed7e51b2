/*
 * Declares immutable positional records carrying form, sync, upload, callout and task-reassignment
 * data; records compare by value, so two instances with equal fields are equal.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

public record FormLoadCompleted(long FormId, string Version);
public record FormStateChanged(long FormId);
/// <summary>
/// Same fields as FormLoadCompleted, but record equality also checks the runtime type, so the two
/// never compare equal.
/// </summary>
public record FormLoadCompletedInternal(long FormId, string Version);
public record SyncStateChanged(SyncState State);
public record SyncRequested(SyncType Type, SyncTriggeredBy TriggeredBy);
/// <summary>
/// Has no fields, so all its instances compare equal.
/// </summary>
public record UploadAllRequested;
public record SyncCancellationRequested;
public record UploadAllCompleted(SyncState State);
public record SyncCalloutStateChanged(bool IsOpen);
public record SyncCalloutStateChangeRequested(bool IsOpen);
public record UploadAllCalloutStateChangeRequested(bool IsOpen);
public record ReassignContactsLoadCompleted(object? CurrentItem);
public record TaskReassigned(long TaskId);
