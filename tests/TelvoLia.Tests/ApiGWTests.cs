using System.Net;
using Microsoft.AspNetCore.Builder;
using PortalServer;
using TelvoLia.Common;
using TelvoLia.SDK.ApiGW;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Analytics;
using TelvoLia.SDK.DTO.Auth;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Tasks;
using Xunit;

namespace TelvoLia.Tests;

/// <summary>ApiGW joined as 010's AppStartup joins it, against stubs/PortalServer in process.</summary>
[Collection("TELVOLIA_GA4_URL")]
public sealed class ApiGWTests : IDisposable
{
    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;
    private readonly WebApplication _server = PortalServerHost.Start();
    private readonly Account _account;
    private readonly ApiGW _apiGW;
    private int _refreshes, _logouts;

    public ApiGWTests()
    {
        _account = new Account { ServerUrl = PortalServerHost.BaseAddress(_server), PortalId = 1001, Username = "anna.tester" };
        Option<Account> account = _account;
        _apiGW = new ApiGW("3", _account.ServerUrl, new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip },
            new HttpClientFactory(() => "test-device", () => 1200000), false, () => 1200000,
            () => account.Match(ar => ar.AccessToken ?? string.Empty, () => string.Empty),
            Refresh, () => _logouts++);
    }

    // What UserService.TryRefreshToken does: trade the refresh token and keep the new pair.
    private async Task<string> Refresh()
    {
        _refreshes++;
        var result = await _apiGW.RefreshTokenAsync(Log, _account.PortalId, _account.RefreshToken, default);
        (_account.AccessToken, _account.RefreshToken) = (result.Token, result.RefreshToken);
        return result.Token;
    }

    private async Task<SignInResponseDTO> SignIn(string password = "Secret#123")
    {
        var result = await _apiGW.SignInAsync(Log, 1001, "anna.tester", password, string.Empty, default);
        (_account.AccessToken, _account.RefreshToken) = (result.Token, result.RefreshToken);
        return result;
    }

    private System.Text.Json.Nodes.JsonArray Held(string collection) => PortalServerHost.Store(_server)[collection];

    public void Dispose()
    {
        _apiGW.Dispose();
        _server.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    [Fact]
    public async Task SignInGetsTokenAndWrongPasswordGetsServers422()
    {
        var result = await SignIn();
        Assert.False(string.IsNullOrEmpty(result.Token));
        Assert.Equal("anna.tester", (await _apiGW.GetUserInfoAsync(Log, default)).Login);

        var error = await Assert.ThrowsAsync<ApiGWServerException>(() => SignIn("wrong"));
        Assert.Equal(422, error.ServerResponse.StatusCode);
    }

    [Fact]
    public async Task FormsFormResponsesAndTasksComeBackAsServerHoldsThem()
    {
        await SignIn();

        var forms = await _apiGW.GetFormsAsync(Log, false, default);
        Assert.Equal(Held("forms").Select(f => (long?)J.L(f!["id"])), forms.Items.Select(f => f.Id));
        Assert.Equal(J.S(Held("forms")[0]!["title"]), (await _apiGW.GetFormAsync(Log, 101, default)).Title);

        var responses = await _apiGW.GetFormResponsesAsync(Log, 101, 50, 0, default);
        var held = Held("responses").Where(r => J.L(r!["_formId"]) == 101).ToList();
        Assert.Equal(held.Select(r => J.L(r!["id"])!.Value), responses.Items.Select(r => r.Id));
        Assert.Equal(DateTimeOffset.Parse(J.S(held[0]!["updated"])!), responses.Items[0].Updated);

        // Most recently updated first, as the client asks.
        var tasks = await _apiGW.GetTasksAsync(Log, 201, false, 100, 0, default);
        Assert.Equal(new long[] { 4002, 4001, 4003 }, tasks.Tasks.Select(t => t.Id));
        Assert.Equal(new long[] { 2, 1, 3 }, tasks.Tasks.Select(t => t.StatusId));
    }

    [Fact]
    public async Task CreatedResponseAndPatchedTaskAreSeenOnNextGet()
    {
        await SignIn();
        var offlineId = Guid.NewGuid().ToString();
        var created = await _apiGW.UploadFormResultsAsync(Log, 102, new ClientResponseDTO([], null, offlineId,
            [new ResultDTO("21", "Rating", "5")], ResponseStatus.COMPLETED, "2025-03-01T10:00:00Z", "2025-03-01T10:05:00Z"), default);

        var response = await _apiGW.GetFormResponseAsync(Log, created.Id, default);
        Assert.Equal((offlineId, ResponseStatus.COMPLETED, "5"), (response.OfflineId, response.Status, response.Label));
        Assert.Contains(created.Id, (await _apiGW.GetFormResponsesAsync(Log, 102, 50, 0, default)).Items.Select(r => r.Id));

        await _apiGW.PartialUpdateTaskAsync(Log, 4001, new TaskDTO { Id = 4001, TaskDefinitionId = 201, StatusId = 2 }, default);
        var task = await _apiGW.GetTaskAsync(Log, 4001, default);
        Assert.Equal((2L, 7001L), (task.StatusId, task.AssigneeId!.Value));
    }

    [Fact]
    public async Task ExpiredTokenRefreshesOnceAndCallSucceeds()
    {
        await SignIn();
        var expired = _account.AccessToken;
        PortalServerHost.ExpireTokens(_server);

        Assert.Equal(2, (await _apiGW.GetFormsAsync(Log, false, default)).Items.Length);
        Assert.Equal(1, _refreshes);
        Assert.NotEqual(expired, _account.AccessToken);
        Assert.Equal(0, _logouts);
    }

    [Fact]
    public async Task ExpiredTokenWithUsedUpRefreshTokenAsksForLogout()
    {
        await SignIn();
        _account.RefreshToken = "used-up";
        PortalServerHost.ExpireTokens(_server);

        var error = await Assert.ThrowsAsync<ApiGWServerException>(() => _apiGW.GetFormsAsync(Log, false, default));
        Assert.Equal(400, error.ServerResponse.StatusCode);
        Assert.True(_logouts > 0);
    }

    [Fact]
    public async Task GA4EventGoesToAddressSetByEnvironment()
    {
        // Left pointed at this machine for the rest of the run: CoreTests' analytics loop may still send.
        Environment.SetEnvironmentVariable("TELVOLIA_GA4_URL", _account.ServerUrl);
        await _apiGW.SendGA4Event(new GA4Event("login", new Dictionary<string, string> { ["method"] = "password" }), Log, default);

        var sent = Assert.Single(Held("analytics"))!;
        Assert.Equal("test-device", J.S(sent["client_id"]));
        Assert.Equal("login", J.S(sent["events"]![0]!["name"]));
    }
}
