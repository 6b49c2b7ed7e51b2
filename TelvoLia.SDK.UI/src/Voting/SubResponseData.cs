/*
 * Record for a subresponse read from JSON that keeps results and attachments as raw JSON tokens
 * and gives them back as compact JSON strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelvoLia.SDK.UI.Voting;

public record SubResponseData(
    long FormId,
    string OfflineId,
    string MasterRespondentOfflineId,
    string Title,
    JToken? Results,
    long Status,
    long Date,
    JToken? Attachments)
{
    /// <summary>
    /// Deserializes the subresponse JSON; null or empty input gives null.
    /// </summary>
    public static SubResponseData? Parse(string json) =>
        string.IsNullOrEmpty(json)
            ? null
            : JsonConvert.DeserializeObject<SubResponseData>(json);

    public string? ResultsJson => ToJson(Results);

    /// <summary>
    /// Missing or JSON-null attachments give an empty array, "[]", instead of null.
    /// </summary>
    public string AttachmentsJson => ToJson(Attachments) ?? "[]";

    /// <summary>
    /// A literal JSON null counts the same as a missing token.
    /// </summary>
    private static string? ToJson(JToken? token) =>
        token is null || token.Type == JTokenType.Null ? null : token.ToString(Formatting.None);
}
