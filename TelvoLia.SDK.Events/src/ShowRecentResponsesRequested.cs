/*
 * Event record with no properties, so any two instances compare as equal.
 */
namespace TelvoLia.SDK.Events;

public record ShowRecentResponsesRequested();
