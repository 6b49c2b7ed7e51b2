/*
 * Memberless record: every instance is equal, so only its type carries meaning.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

public record StartSelectedFormRequested();
