/*
 * A batch of events for one client id. The lower-case names serialize exactly as written.
 */
namespace TelvoLia.SDK.DTO.Analytics;

public record GA4Events(string client_id, GA4Event[] events);
