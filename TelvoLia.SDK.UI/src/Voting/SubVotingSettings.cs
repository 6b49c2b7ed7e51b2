/*
 * Reads sub-voting settings from JSON and re-serializes the sub-form config. A null, empty or
 * null-valued input falls back to defaults: page 0, editable, empty query and no config.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelvoLia.SDK.UI.Voting;

public record SubVotingSettings(
    int PageIndex,
    bool ReadOnly,
    string Query,
    JToken SubFormConfig)
{
    public static SubVotingSettings Parse(string json)
    {
        SubVotingSettings settings = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<SubVotingSettings>(json);
        settings ??= new SubVotingSettings(0, false, string.Empty, null);

        return settings;
    }

    public string SubFormConfigJson {
        get {
            // An absent config and an explicit JSON null both give null here, not the text "null".
            if (SubFormConfig is null or {
                    Type: JTokenType.Null
                }) return null;
            
            string settings = SubFormConfig.ToString(Formatting.None);
            return settings;
        }
    }
}
