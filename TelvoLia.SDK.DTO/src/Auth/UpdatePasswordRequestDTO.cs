/*
 * Record holding a password, which Destructurama's LogMasked attribute shows as REMOVED when the
 * record is destructured into logs.
 */
using Destructurama.Attributed;

namespace TelvoLia.SDK.DTO.Auth;

public record UpdatePasswordRequestDTO([property: LogMasked(Text = "REMOVED")] string Password);
