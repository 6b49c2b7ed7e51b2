/*
 * Immutable record with value equality holding only a form id.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

public record ResponseListReloadRequested(long FormId);
