using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelvoLia.SDK.DTO;

/// <summary>
/// Reads either a single value or an array of values into a List&lt;T&gt;; writes a one-item list as
/// the item itself.
/// </summary>
public class SingleOrArrayConverter<T> : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(List<T>);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        return token.Type switch
        {
            JTokenType.Null => null,
            JTokenType.Array => token.ToObject<List<T>>(serializer),
            _ => new List<T> { token.ToObject<T>(serializer)! }
        };
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        var list = (List<T>?)value;
        if (list is { Count: 1 })
            serializer.Serialize(writer, list[0]);
        else
            serializer.Serialize(writer, list?.ToArray());
    }
}
