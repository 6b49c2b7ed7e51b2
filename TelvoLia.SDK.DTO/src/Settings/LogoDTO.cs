/*
 * Immutable record carrying a logo's URL string alongside its version string.
 */
using System;

namespace TelvoLia.SDK.DTO.Settings;

public record LogoDTO(
  string Url,
  string Version
);
