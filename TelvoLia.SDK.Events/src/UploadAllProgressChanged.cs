/*
 * Positional record holding one integer progress value, with no task or response id.
 */
namespace TelvoLia.SDK.Events;

public record UploadAllProgressChanged(int Progress);
