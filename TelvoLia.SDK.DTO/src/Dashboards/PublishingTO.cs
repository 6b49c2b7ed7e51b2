/*
 * Record holding one publishing date, read from JSON through the StringToDateTimeOffset converter
 * on its property.
 */
namespace TelvoLia.SDK.DTO.Dashboards;

using Newtonsoft.Json;

public record PublishingTO(
    [property: JsonConverter(typeof(StringToDateTimeOffset))]
    DateTimeOffset PublishingDate);
