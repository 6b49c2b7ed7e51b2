using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.SDK.DTO;

/// <summary>
/// Reads a task history value: an actor object (id and name) gives the Actor value, an object
/// holding stringValue, dateValue or actorValue gives that kind, and a plain value gives the String
/// value with its raw text (a due date keeps its offset, as the history view cuts it off itself).
/// </summary>
public class TaskHistoryItemValueDTOConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => typeof(TaskHistoryItemValueDTO).IsAssignableFrom(objectType);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        return token switch
        {
            { Type: JTokenType.Null } => null,
            JObject o when o.Property("actorValue", StringComparison.OrdinalIgnoreCase) is { } p => new TaskHistoryItemActorValueDTO(p.Value.ToObject<ActorDTO>(serializer)!),
            JObject o when o.Property("dateValue", StringComparison.OrdinalIgnoreCase) is { } p => new TaskHistoryItemDateValueDTO(p.Value.ToObject<DateTimeOffset>(serializer)),
            JObject o when o.Property("stringValue", StringComparison.OrdinalIgnoreCase) is { } p => new TaskHistoryItemStringValueDTO(RawText(p.Value)),
            JObject o => new TaskHistoryItemActorValueDTO(o.ToObject<ActorDTO>(serializer)!),
            _ => new TaskHistoryItemStringValueDTO(RawText(token))
        };
    }

    private static string RawText(JToken token) => token.Type switch
    {
        JTokenType.Null => null,
        JTokenType.Date when token is JValue { Value: DateTimeOffset d } => d.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
        JTokenType.Date => ((DateTime)token).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
        _ => token.ToString()
    };

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        switch (value)
        {
            case TaskHistoryItemStringValueDTO s: writer.WriteValue(s.StringValue); break;
            case TaskHistoryItemDateValueDTO d: serializer.Serialize(writer, new { dateValue = d.DateValue }); break;
            case TaskHistoryItemActorValueDTO a: serializer.Serialize(writer, a.ActorValue); break;
            default: writer.WriteNull(); break;
        }
    }
}
