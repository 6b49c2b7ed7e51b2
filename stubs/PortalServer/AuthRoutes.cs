// Stand-in for the portal server, which cannot be had: sign-in and tokens, the user and portal
// settings, logs, temporary files, shared resources, features, dashboards and served files.
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace PortalServer;

internal static class AuthRoutes
{
    public static void Map(PortalStore store, IEndpointRouteBuilder app, RouteGroupBuilder open, RouteGroupBuilder v2, RouteGroupBuilder v3, RouteGroupBuilder root)
    {
        var portal = store.Db["portal"]!;

        open.MapPost("auth/tokens", async (HttpContext c) =>
        {
            var body = await J.Body(c);
            if (J.S(body["grantType"]) == "refresh_token")
                // Never 401 here: the client would try to refresh again.
                return J.L(body["portalId"]) == store.PortalId && store.Refresh(J.S(body["refreshToken"])) is { } refreshed
                    ? J.Json(refreshed) : J.Error(400, "The refresh token is wrong or used up", "INVALID_GRANT");
            var user = store["users"].FirstOrDefault(u =>
                string.Equals(J.S(u!["login"]), J.S(body["username"]), StringComparison.OrdinalIgnoreCase) && J.S(u["_password"]) == J.S(body["password"]));
            // Wrong credentials answer 422, not 401 (401 would send the client down its refresh path).
            return J.L(body["portalId"]) != store.PortalId || user is null
                ? J.Error(422, "Invalid portal, username or password", "INVALID_CREDENTIALS")
                : J.Json(store.Issue(J.L(user["id"])!.Value));
        });
        v3.MapDelete("auth/tokens", (HttpContext c) =>
        {
            store.Revoke(PortalStore.TokenOf(c)!);
            return Results.NoContent();
        });
        open.MapGet("auth/settings", () => J.Json(J.Out(portal["authSettings"])));
        open.MapGet("auth/portals/{portalId}/settings", (long portalId)
            => portalId == store.PortalId ? J.Json(J.Out(portal["authPortalSettings"])) : J.NotFound("Portal"));
        v3.MapPost("auth/passwords/updater", async (HttpContext c) =>
        {
            var password = J.S((await J.Body(c))["password"]);
            if (string.IsNullOrEmpty(password)) return J.Error(422, "The password must not be empty", "INVALID_PASSWORD");
            c.User()["_password"] = password;
            c.User()["_temporary"] = false;
            return Results.NoContent();
        });
        open.MapPost("auth/passwords/reminder", async (HttpContext c) =>
        {
            var body = await J.Body(c);
            store["passwordReminders"].Add(new JsonObject { ["portalId"] = body["portalId"]?.DeepClone(), ["username"] = J.S(body["username"]), ["at"] = J.Now() });
            return Results.NoContent();
        });

        v3.MapGet("users/me", (HttpContext c) => J.Json(J.Out(c.User())));
        v2.MapPatch("users/me", async (HttpContext c) =>
        {
            if (J.S((await J.Body(c))["language"]) is { Length: > 0 } language) c.User()["lang"] = language;
            return Results.NoContent();
        });
        v2.MapGet("users/me/portal/settings", (HttpContext c) =>
        {
            var settings = J.Out(portal["settings"])!;
            settings["languages"]!["account"] = J.S(c.User()["lang"]);
            // A client that names the sync version it holds is told whether it is behind.
            if (c.Request.Query["syncVersion"].FirstOrDefault() is { Length: > 0 } held)
                settings["sync"]!["required"] = held != J.S(settings["sync"]!["version"]);
            return J.Json(settings);
        });
        v3.MapPost("users/me/device-sync-info", async (HttpContext c) =>
        {
            var body = await J.Body(c);
            var info = new JsonObject
            {
                ["id"] = store.NextId(), ["syncType"] = body["syncType"]?.DeepClone(), ["appVersion"] = body["appVersion"]?.DeepClone(),
                ["syncedAt"] = J.Now(), ["deviceInfo"] = body["deviceInfo"]?.DeepClone(), ["_userId"] = c.User()["id"]!.DeepClone()
            };
            store["syncInfos"].Add(info);
            return J.Json(J.Out(info), 201);
        });

        v3.MapPost("logs", async (HttpContext c) =>
        {
            var part = await ReadFilePart(c);
            if (part is null) return J.Error(400, "A multipart body with a file part is expected");
            store["logs"].Add(new JsonObject
            {
                ["id"] = store.NextId(), ["deviceId"] = c.Request.Query["deviceId"].ToString(), ["name"] = part.Value.Name,
                ["contentType"] = part.Value.ContentType, ["base64"] = Convert.ToBase64String(part.Value.Data), ["at"] = J.Now()
            });
            return J.Json(new JsonObject(), 201);
        });
        v3.MapPost("temporary-files", async (HttpContext c) =>
        {
            var part = await ReadFilePart(c);
            if (part is null) return J.Error(400, "A multipart body with a file part is expected");
            var name = part.Value.Name;
            try { name = Encoding.UTF8.GetString(Convert.FromBase64String(name)); } catch (FormatException) { }
            var blob = new JsonObject
            {
                ["id"] = store.NextId(), ["name"] = name, ["contentType"] = part.Value.ContentType, ["version"] = "1",
                ["base64"] = Convert.ToBase64String(part.Value.Data), ["_temporary"] = true, ["_userId"] = c.User()["id"]!.DeepClone()
            };
            store["blobs"].Add(blob);
            return J.Json(new JsonObject { ["id"] = blob["id"]!.DeepClone(), ["version"] = "1" }, 201);
        });
        v3.MapGet("resources", () => J.Json(J.Out(store.Db["sharedResources"])));

        v3.MapGet("features/{name}", (string name)
            => J.Json(J.Out(store["features"].FirstOrDefault(f => J.S(f!["name"]) == name)) ?? new JsonObject { ["name"] = name, ["enabled"] = false }));
        v3.MapGet("features", (string names) => J.Json(new JsonObject
        {
            ["items"] = new JsonArray(names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(n => J.Out(store["features"].FirstOrDefault(f => J.S(f!["name"]) == n)) ?? new JsonObject { ["name"] = n, ["enabled"] = false }).ToArray())
        }));
        root.MapGet("/dashboards/api/v9/users/me/reports", () =>
            J.Json(new JsonObject { ["items"] = J.Arr(store["dashboards"]), ["total"] = store["dashboards"].Count }));

        // Form resources, shared resources and the logo; the logo needs no token.
        app.MapGet("/files/{**path}", (HttpContext c, string path) =>
        {
            var file = store["files"].FirstOrDefault(f => J.S(f!["path"]) == "/files/" + path);
            if (file is null) return J.NotFound("File");
            if (!J.B(file["public"]) && store.UserOf(PortalStore.TokenOf(c)) is null)
                return J.Error(401, "The access token is missing, wrong or expired", "INVALID_TOKEN");
            var data = J.S(file["text"]) is { } text ? Encoding.UTF8.GetBytes(text) : Convert.FromBase64String(J.S(file["base64"])!);
            return Results.File(data, J.S(file["contentType"]));
        });
    }

    /// <summary>The first part of a multipart body (the client sends multipart/mixed).</summary>
    internal static async Task<(string Name, string ContentType, byte[] Data)?> ReadFilePart(HttpContext c)
    {
        if (!MediaTypeHeaderValue.TryParse(c.Request.ContentType, out var type) || HeaderUtilities.RemoveQuotes(type.Boundary).Value is not { Length: > 0 } boundary)
            return null;
        var section = await new MultipartReader(boundary, c.Request.Body).ReadNextSectionAsync();
        if (section is null) return null;
        ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition);
        var name = HeaderUtilities.RemoveQuotes(disposition?.FileName ?? "").Value ?? "file";
        using var data = new MemoryStream();
        await section.Body.CopyToAsync(data);
        return (name, section.ContentType ?? "application/octet-stream", data.ToArray());
    }
}
