/*
 * Positional record holding only a numeric task id, with value equality.
 */
namespace TelvoLia.SDK.Events;

public record TaskUploadStarted(long TaskId);
