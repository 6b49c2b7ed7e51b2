/*
 * Event record holding one int Progress; nothing here checks its range.
 */
namespace TelvoLia.SDK.Events;

public record SyncProgressChanged(int Progress);
