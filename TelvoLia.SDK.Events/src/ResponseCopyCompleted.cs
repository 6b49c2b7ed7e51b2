/*
 * Memberless record: every instance is equal, so only its type carries meaning.
 */
namespace TelvoLia.SDK.Events;

public record ResponseCopyCompleted();
