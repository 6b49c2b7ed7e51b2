/*
 * Immutable record describing a stored file by path, Ttl and two timestamps; Newtonsoft writes
 * Context as the enum member's name rather than its number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TelvoLia.SDK.DTO.Voting;

public record OfflineFile(
    string Path,
    long Ttl,
    double CreatedAt,
    double LastAccessedAt,
    [property: JsonConverter(typeof(StringEnumConverter))]
    FileStorageContext Context);
