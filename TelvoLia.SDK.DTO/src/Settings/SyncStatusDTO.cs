/*
 * Record pairing a version string with a nullable Required flag that can be left unset.
 */
using System;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Settings;

public record SyncStatusDTO(
  bool? Required,
  string Version
);
