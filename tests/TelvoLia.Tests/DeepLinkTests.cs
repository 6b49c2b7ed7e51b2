/*
 * Parses custom-scheme links with DeepLinkParser and checks both the fields it extracts and the
 * AppState sequence that DeepLinkSequenceGenerator builds from them. Parse returns an Either whose
 * Left is an error message. Parsed fails the test with that message, while Error returns it so it
 * can be compared with the parser's own error constants. GenerateSequence returns an optional
 * sequence, which the tests flatten with IfNone, Map or Bind before comparing.
 */
using LanguageExt;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.DTO;
using Xunit;

namespace TelvoLia.Tests;

public class DeepLinkTests
{
    /// <summary>
    /// Match yields the parsed link for Right and throws XunitException carrying the parser's
    /// message for Left, so a failed parse reports its reason.
    /// </summary>
    private static ParsedDeepLink Parsed(string link) =>
        DeepLinkParser.Parse(link).Match(Right: l => l, Left: error => throw new Xunit.Sdk.XunitException(error));

    /// <summary>
    /// A successful parse yields "parsed", so an unexpected success shows up as an unequal error
    /// string.
    /// </summary>
    private static string Error(string link) =>
        DeepLinkParser.Parse(link).Match(Right: _ => "parsed", Left: error => error);

    [Fact]
    public void FormResponseEditLinkParsesAndLeadsThroughTheFormToTheResponse()
    {
        // The link carries a sync segment, form 42 with response 9001 to edit, and a query string.
        var link = Parsed("launch.primary.example://server/app.vendor.example/portal/123/sync/form/42/edit/9001?LQID=1&x=y");

        Assert.Equal(AppState.EditResponse, link.AppState);
        // The host segment after "server" becomes an https server URL.
        Assert.Equal("https://app.vendor.example", link.ServerURL);
        Assert.Equal(123, link.PortalId);
        Assert.True(link.Sync);
        Assert.Equal(Some(42L), link.FormId);
        Assert.Equal(Some(9001L), link.ResponseId);
        // The query string is kept whole, including its leading "?".
        Assert.Equal(Some("?LQID=1&x=y"), link.CustomParameters);

        var sequence = DeepLinkSequenceGenerator.GenerateSequence(link, loginNeeded: false);
        // IfNone([]) turns a missing sequence into an empty array, so that case fails equality
        // instead of throwing.
        Assert.Equal(new[] { AppState.Default, AppState.Forms, AppState.Form, AppState.EditResponse },
            sequence.Map(s => s.Sequence.ToArray()).IfNone([]));
    }

    [Fact]
    public void TeamTaskFormLinkParsesAndStartsWithLoginWhenNeeded()
    {
        // This link has no sync segment and uses admin_view before the task id.
        var link = Parsed("launch.primary.example://server/app.vendor.example/portal/123/tasks/55/admin_view/777/form");

        Assert.Equal(AppState.EditTaskResponse, link.AppState);
        Assert.False(link.Sync);
        Assert.Equal(Some(55L), link.TaskDefinitionId);
        // admin_view maps to the Management view mode.
        Assert.Equal(Some(TaskViewMode.Management), link.TaskViewMode);
        Assert.Equal(Some(777L), link.TaskId);

        var sequence = DeepLinkSequenceGenerator.GenerateSequence(link, loginNeeded: true).Map(s => s.Sequence.ToArray()).IfNone([]);
        // With loginNeeded true, Login comes before Default and the rest of the path down to the
        // task response.
        Assert.Equal(new[] { AppState.Login, AppState.Default, AppState.MyTasks, AppState.TaskDefinition, AppState.Task, AppState.EditTaskResponse }, sequence);
    }

    [Theory]
    [InlineData("launch.secondary.example://server/h/portal/1", AppState.Default)]
    [InlineData("launch.secondary.example://server/h/portal/1/", AppState.Default)]
    [InlineData("launch.primary.example://server/h/portal/1/forms/", AppState.Forms)]
    [InlineData("launch.primary.example://server/h/portal/1/tasks/", AppState.MyTasks)]
    [InlineData("launch.primary.example://server/h/portal/1/forms", AppState.Forms)]
    [InlineData("launch.primary.example://server/h/portal/1/form/42/new", AppState.NewResponse)]
    [InlineData("launch.primary.example://server/h/portal/1/form/42/view/7", AppState.ViewResponse)]
    [InlineData("launch.primary.example://server/h/portal/1/nosync/tasks", AppState.MyTasks)]
    [InlineData("launch.primary.example://server/h/portal/1/tasks/5", AppState.TaskDefinition)]
    [InlineData("launch.primary.example://server/h/portal/1/tasks/5/task_view/9", AppState.Task)]
    [InlineData("launch.primary.example://server/h/portal/1/tasks/5/task_view/9/form", AppState.ViewTaskResponse)]
    public void EveryBranchGivesAStateWithASequenceEndingThere(string deepLink, AppState state)
    {
        // The cases include trailing slashes, a nosync segment and each path depth. LastOrNone
        // yields None for an empty sequence, and Bind yields None when there is no sequence, so
        // either case fails the comparison with Some(state).
        var link = Parsed(deepLink);
        Assert.Equal(state, link.AppState);
        Assert.Equal(Some(state), DeepLinkSequenceGenerator.GenerateSequence(link, false).Bind(s => s.Sequence.LastOrNone()));
    }

    [Fact]
    public void WrongSchemeAndBadIdsGiveTheParserErrors()
    {
        // A non-custom scheme is refused with its own error before the path is read.
        Assert.Equal(DeepLinkParser.InvalidCustomLaunchScheme, Error("https://server/h/portal/1/form/42"));
        // Each non-numeric id gives the error constant for that id's kind.
        Assert.Equal(DeepLinkParser.InvalidPortalId, Error("launch.primary.example://server/h/portal/x1"));
        Assert.Equal(DeepLinkParser.InvalidFormId, Error("launch.primary.example://server/h/portal/1/form/4x2"));
        Assert.Equal(DeepLinkParser.InvalidTaskId, Error("launch.primary.example://server/h/portal/1/tasks/5/task_view/x"));
    }
}
