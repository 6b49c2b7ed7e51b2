/*
 * Checks how SubVotingSettings.Parse and SubResponseData.Parse turn JSON text into typed fields,
 * including the defaults used for null or empty input and for missing properties.
 */
using TelvoLia.SDK.UI.Voting;
using Xunit;

namespace TelvoLia.Tests;

/// <summary>The form page's sub-form payloads as the voting reads them.</summary>
public class UiRootTests
{
    [Fact]
    public void SubFormSettingsFallBackToDefaultsAndKeepTheConfigAsCompactJson()
    {
        var defaults = SubVotingSettings.Parse(null);
        Assert.Equal((0, false, string.Empty, (string)null), (defaults.PageIndex, defaults.ReadOnly, defaults.Query, defaults.SubFormConfigJson));

        var settings = SubVotingSettings.Parse("{\"pageIndex\":2,\"readOnly\":true,\"query\":\"a=1\",\"subFormConfig\":{\"x\": [1, 2]}}");
        // The config {"x": [1, 2]} comes back as {"x":[1,2]}, so whitespace inside subFormConfig
        // is not kept.
        Assert.Equal((2, true, "a=1", "{\"x\":[1,2]}"), (settings.PageIndex, settings.ReadOnly, settings.Query, settings.SubFormConfigJson));
        Assert.Null(SubVotingSettings.Parse("{\"subFormConfig\":null}").SubFormConfigJson);
    }

    [Fact]
    public void SubResponseWithoutAttachmentsGivesAnEmptyListWhileNullResultsStayNull()
    {
        var subResponse = SubResponseData.Parse("{\"formId\":7,\"masterRespondentOfflineId\":\"m\",\"results\":null,\"status\":2,\"date\":0}");

        // The input has no attachments property, yet AttachmentsJson reads "[]", while a results
        // value of JSON null stays a C# null.
        Assert.Equal((7L, "m", (string)null, "[]"), (subResponse.FormId, subResponse.MasterRespondentOfflineId, subResponse.ResultsJson, subResponse.AttachmentsJson));
        // An empty string yields null rather than an object with default fields.
        Assert.Null(SubResponseData.Parse(string.Empty));
    }
}
