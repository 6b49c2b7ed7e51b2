/*
 * Reads and writes enums and nullable enums as names, and also accepts numbers when reading.
 */
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO;

/// <summary>
/// Writes an enum as its UPPER-CASE name and reads it back whatever the case.
/// </summary>
public class CapsStringEnumConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => (Nullable.GetUnderlyingType(objectType) ?? objectType).IsEnum;

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;
        // A number is taken as the underlying value. Text loses its underscores before a
        // case-insensitive parse, so "IN_PROGRESS" matches a member InProgress.
        return reader.TokenType switch
        {
            JsonToken.Null => null,
            JsonToken.Integer => Enum.ToObject(enumType, Convert.ToInt64(reader.Value)),
            _ => Enum.Parse(enumType, reader.Value!.ToString()!.Replace("_", ""), ignoreCase: true)
        };
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // No underscores are added when writing, so InProgress is written as "INPROGRESS".
        if (value == null)
            writer.WriteNull();
        else
            writer.WriteValue(value.ToString()!.ToUpperInvariant());
    }
}
