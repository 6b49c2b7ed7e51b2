/*
 * Immutable event record carrying one boolean, ScrolledToEnd, compared by value.
 */
namespace TelvoLia.SDK.Events;

public record FormsViewScrollStateChanged(bool ScrolledToEnd);
