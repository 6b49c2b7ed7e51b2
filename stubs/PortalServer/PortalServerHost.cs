// Stand-in for the portal server, which cannot be had: builds and starts the app, in process for
// tests or from Main for `dotnet run --project stubs/PortalServer -- --urls http://127.0.0.1:5080`.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace PortalServer;

public static class PortalServerHost
{
    public const string SeedFileName = "PortalServer.seed.json";

    /// <summary>Builds and starts the server on <paramref name="url"/> (port 0: any free port).</summary>
    public static WebApplication Start(string url = "http://127.0.0.1:0", string seedFile = null)
    {
        var app = Build(["--urls", url], seedFile);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>The address the started app is bound to, without a trailing slash, e.g. http://127.0.0.1:41234.</summary>
    public static string BaseAddress(WebApplication app)
        => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');

    public static PortalStore Store(WebApplication app) => app.Services.GetRequiredService<PortalStore>();

    /// <summary>Makes every access token issued so far expired (refresh tokens stay valid).</summary>
    public static void ExpireTokens(WebApplication app) => Store(app).ExpireAccessTokens();

    public static WebApplication Build(string[] args, string seedFile = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(new PortalStore(seedFile ?? Path.Combine(AppContext.BaseDirectory, SeedFileName)));
        var app = builder.Build();
        var store = app.Services.GetRequiredService<PortalStore>();

        // One request at a time: the store is plain JSON nodes.
        var gate = new SemaphoreSlim(1, 1);
        app.Use(async (c, next) =>
        {
            await gate.WaitAsync();
            try { await next(c); } finally { gate.Release(); }
        });

        EndpointFilterDelegate auth(EndpointFilterFactoryContext _, EndpointFilterDelegate next) => async ctx =>
        {
            if (store.UserOf(PortalStore.TokenOf(ctx.HttpContext)) is not { } user)
                return J.Error(401, "The access token is missing, wrong or expired", "INVALID_TOKEN");
            ctx.HttpContext.Items["user"] = user;
            return await next(ctx);
        };

        var open = app.MapGroup("/gw/v3");
        var v2 = app.MapGroup("/gw/v2").AddEndpointFilterFactory(auth);
        var v3 = app.MapGroup("/gw/v3").AddEndpointFilterFactory(auth);
        var v6 = app.MapGroup("/gw/v6").AddEndpointFilterFactory(auth);
        var root = app.MapGroup("").AddEndpointFilterFactory(auth);

        AuthRoutes.Map(store, app, open, v2, v3, root);
        app.MapPost("/mp/collect", async (HttpContext c) =>
        {
            // The GA4 Measurement Protocol collect call, kept as sent.
            var body = await J.Body(c);
            body["_query"] = c.Request.QueryString.Value;
            store["analytics"].Add(body);
            return Results.NoContent();
        });
        FormRoutes.Map(store, v3, v6);
        TaskRoutes.Map(store, v3);
        ModelRoutes.Map(store, v3, "models");
        ModelRoutes.Map(store, v3, "contact-manager");
        return app;
    }

    internal static JsonObject User(this HttpContext c) => (JsonObject)c.Items["user"]!;

    public static void Main(string[] args) => Build(args).Run();
}
