/*
 * Serializes any object to JSON with camel-cased property names, so FirstName is written as
 * firstName; one static settings instance is shared.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TelvoLia.Common.Extensions;

public static class JsonExtensions
{
    private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    public static string ToJson(this object obj)
    {
        return JsonConvert.SerializeObject(obj, _settings);
    }
}
