/*
 * Record holding an optional cleanup rule and an optional time-to-live in days; either may be
 * null.
 */
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Settings;

public record GarbageCollectorDTO(
  CleanupRules? CleanUpRule,
  long? TtlInDays
);
