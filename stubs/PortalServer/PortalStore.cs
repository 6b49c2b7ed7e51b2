// Stand-in for the portal server, which cannot be had: the in-memory store, seeded from
// PortalServer.seed.json, with the tokens it issues and the JSON helpers the routes share.
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PortalServer;

public sealed class PortalStore
{
    private readonly Dictionary<string, (long UserId, DateTimeOffset Expires)> _tokens = new();
    private readonly Dictionary<string, long> _refreshTokens = new();
    private long _nextId = 100000;

    public PortalStore(string seedFile)
    {
        Db = JsonNode.Parse(File.ReadAllText(seedFile))!.AsObject();
    }

    /// <summary>All data, in the wire shapes; keys starting with '_' are kept back from replies.</summary>
    public JsonObject Db { get; }

    /// <summary>Lifetime of the access tokens issued from now on.</summary>
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);

    public long PortalId => J.L(Db["portal"]!["id"]) ?? 0;

    public JsonArray this[string collection] => Db[collection]!.AsArray();

    public long NextId() => Interlocked.Increment(ref _nextId);

    public JsonObject Issue(long userId)
    {
        lock (_tokens)
        {
            var token = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            _tokens[token] = (userId, DateTimeOffset.UtcNow + TokenLifetime);
            _refreshTokens[refresh] = userId;
            var user = J.Find(this["users"], userId);
            return new JsonObject
            {
                ["token"] = token, ["refreshToken"] = refresh, ["expiresIn"] = (long)TokenLifetime.TotalSeconds,
                ["tokenType"] = "bearer", ["temporary"] = user?["_temporary"]?.GetValue<bool>() ?? false, ["userId"] = userId
            };
        }
    }

    /// <summary>Trades a refresh token for new tokens; the old refresh token is used up.</summary>
    public JsonObject? Refresh(string? refreshToken)
    {
        lock (_tokens)
        {
            if (refreshToken is null || !_refreshTokens.Remove(refreshToken, out var userId)) return null;
            return Issue(userId);
        }
    }

    public void Revoke(string token)
    {
        lock (_tokens) _tokens.Remove(token);
    }

    /// <summary>Makes every access token issued so far expired; refresh tokens stay valid.</summary>
    public void ExpireAccessTokens()
    {
        lock (_tokens)
            foreach (var key in _tokens.Keys.ToList())
                _tokens[key] = (_tokens[key].UserId, DateTimeOffset.MinValue);
    }

    /// <summary>The user a valid, unexpired token belongs to.</summary>
    public JsonObject? UserOf(string? token)
    {
        lock (_tokens)
            return token != null && _tokens.TryGetValue(token, out var t) && t.Expires > DateTimeOffset.UtcNow
                ? J.Find(this["users"], t.UserId)?.AsObject()
                : null;
    }

    public static string? TokenOf(HttpContext c)
    {
        string? auth = c.Request.Headers.Authorization;
        if (!string.IsNullOrWhiteSpace(auth))
            return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : auth.Trim();
        string? legacy = c.Request.Query["oauth_token"];
        return string.IsNullOrEmpty(legacy) ? null : legacy;
    }

    /// <summary>A row of a contact manager (contacts are its rows), as {id,name}.</summary>
    public JsonObject? Contact(long? contactId)
    {
        foreach (var model in this["models"].Where(m => m?["_contactManager"] != null))
            if (J.Find(model!["rows"]!.AsArray(), contactId) is { } row)
                return new JsonObject { ["id"] = contactId, ["name"] = J.FieldValue(row, J.L(model["_nameColumn"])) };
        return null;
    }
}

/// <summary>Small helpers over System.Text.Json nodes.</summary>
public static class J
{
    public const string DateFormat = "yyyy-MM-dd'T'HH:mm:ssK";

    public static long? L(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch
    {
        JsonValueKind.Number => long.Parse(v.ToJsonString(), CultureInfo.InvariantCulture),
        JsonValueKind.String => long.TryParse(v.GetValue<string>(), out var x) ? x : null,
        _ => null
    } : null;

    public static string? S(JsonNode? n) => n is JsonValue v
        ? v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.GetValueKind() == JsonValueKind.Null ? null : v.ToJsonString()
        : n?.ToJsonString();

    public static bool B(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    /// <summary>Same value, compared by its JSON text ("null" for null).</summary>
    public static string Key(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String
        ? "\"" + v.GetValue<string>() + "\"" : n?.ToJsonString() ?? "null";

    public static JsonNode? Find(JsonArray items, long? id, string key = "id")
        => id is null ? null : items.FirstOrDefault(x => L(x?[key]) == id);

    public static string? FieldValue(JsonNode row, long? columnId)
        => S(row["fields"]?.AsArray().FirstOrDefault(f => L(f?["columnId"]) == columnId)?["value"]);

    public static string Now() => Fmt(DateTimeOffset.UtcNow);

    public static string Fmt(DateTimeOffset d) => d.Offset == TimeSpan.Zero
        ? d.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
        : d.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    public static DateTimeOffset? Date(JsonNode? n)
        => S(n) is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>A date the client sent, in the server's form (no fractions), or null.</summary>
    public static JsonNode? NormDate(JsonNode? n) => Date(n) is { } d ? Fmt(d) : null;

    /// <summary>A deep copy without the keys that start with '_'.</summary>
    public static JsonNode? Out(JsonNode? n)
    {
        var copy = n?.DeepClone();
        Strip(copy);
        return copy;
    }

    private static void Strip(JsonNode? n)
    {
        if (n is JsonObject o)
        {
            foreach (var k in o.Select(p => p.Key).Where(k => k.StartsWith('_')).ToList()) o.Remove(k);
            foreach (var p in o) Strip(p.Value);
        }
        else if (n is JsonArray a)
            foreach (var x in a) Strip(x);
    }

    public static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.Select(Out).ToArray());

    public static JsonArray Page(IEnumerable<JsonNode?> items, long offset, long limit)
        => Arr(items.Skip((int)Math.Min(offset, int.MaxValue)).Take((int)Math.Min(limit, int.MaxValue)));

    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult Json(JsonNode? n, int status = 200)
        => Results.Content(n?.ToJsonString(Plain) ?? "{}", "application/json", Encoding.UTF8, status);

    /// <summary>The error body the client reads into ServerResponseDTO.</summary>
    public static IResult Error(int status, string message, string applicationStatus = null)
        => Json(new JsonObject
        {
            ["statusCode"] = status,
            ["status"] = status switch { 400 => "BAD_REQUEST", 401 => "UNAUTHORIZED", 403 => "FORBIDDEN", 404 => "NOT_FOUND", 422 => "UNPROCESSABLE_ENTITY", _ => "ERROR" },
            ["message"] = message,
            ["error"] = new JsonObject { ["messages"] = new JsonArray(message) },
            ["applicationStatus"] = applicationStatus ?? "",
            ["applicationStatusCode"] = status
        }, status);

    public static IResult NotFound(string what) => Error(404, what + " not found", "NOT_FOUND");

    public static long Q(HttpContext c, string key, long fallback)
        => long.TryParse(c.Request.Query[key], out var v) ? v : fallback;

    public static async Task<JsonObject> Body(HttpContext c)
    {
        try { return await JsonNode.ParseAsync(c.Request.Body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }
}
