/*
 * Positional record holding only a numeric task id, like TaskUploadStarted but a distinct type.
 */
namespace TelvoLia.SDK.Events;

public record TaskUploaded(long TaskId);
