using System.Globalization;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO;

/// <summary>
/// Reads a portal date (an ISO string with its offset) into DateTimeOffset or DateTimeOffset? and
/// writes it back without fractions; an empty value reads as null.
/// </summary>
public class StringToDateTimeOffset : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(DateTimeOffset) || objectType == typeof(DateTimeOffset?);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) => reader.Value switch
    {
        DateTimeOffset value => value,
        DateTime value => new DateTimeOffset(value),
        string text when !string.IsNullOrWhiteSpace(text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture),
        _ when objectType == typeof(DateTimeOffset?) => null,
        _ => default(DateTimeOffset)
    };

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is DateTimeOffset date)
            writer.WriteValue(date.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture));
        else
            writer.WriteNull();
    }
}
