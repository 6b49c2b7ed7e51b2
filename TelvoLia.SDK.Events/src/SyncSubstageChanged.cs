/*
 * Event record holding one string Substage; nothing here checks its value.
 */
namespace TelvoLia.SDK.Events;

public record SyncSubstageChanged(string Substage);
