/*
 * Positional record pairing a numeric task id with an integer progress value.
 */
namespace TelvoLia.SDK.Events;

public record TaskUploadProgressChanged(long TaskId, int Progress);
