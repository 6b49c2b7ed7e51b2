// Stand-in for the portal server, which cannot be had: data models and contact managers (the same
// calls under models/ and contact-manager/), their columns, rows, deleted rows and filtered rows.
using System.Globalization;
using System.Text.Json.Nodes;

namespace PortalServer;

internal static class ModelRoutes
{
    private static readonly string[] Operations =
        ["", "EQUALS", "DOES_NOT_EQUAL", "CONTAINS", "DOES_NOT_CONTAIN", "IS_CONTAINED", "IS_NOT_CONTAINED", "LESS_THAN", "LESS_OR_EQUAL_THAN",
         "GREATER_THAN", "GREATER_OR_EQUAL_THAN", "IN", "NOT_IN", "HAS_VALUE", "DOES_NOT_HAVE_VALUE", "INCOMPATIBLE"];

    public static long Snapshot(JsonNode model)
        => model["rows"]!.AsArray().Concat(model["deleted"]!.AsArray()).Select(r => J.L(r!["modified"]) ?? 0).DefaultIfEmpty(0).Max();

    public static void Map(PortalStore store, RouteGroupBuilder v3, string prefix)
    {
        var contactManager = prefix == "contact-manager";
        IEnumerable<JsonNode> models() => store["models"].Where(m => J.B(m!["_contactManager"]) == contactManager)!;
        JsonNode? model(long id, bool view) => models().FirstOrDefault(m => J.L(m[view ? "viewId" : "modelId"]) == id && (view || m["viewId"] is null));

        v3.MapPost(prefix + "/modified", async (HttpContext c) =>
        {
            // The client names what it holds with its snapshots; an empty list asks for everything.
            var held = (await J.Body(c))["items"] as JsonArray ?? [];
            var asked = held.Count == 0
                ? models().Select(m => (m, (JsonNode?)null, 0L))
                : held.Select(h => (models().FirstOrDefault(m => J.L(m["modelId"]) == J.L(h!["modelId"]) && (J.L(m["viewId"]) ?? 0) == (J.L(h["viewId"]) ?? 0)),
                    h!["filters"], J.L(h["snapshot"]) ?? 0)).Where(x => x.Item1 != null);
            return J.Json(new JsonObject
            {
                ["items"] = new JsonArray(asked.Select(x => (JsonNode)new JsonObject
                {
                    ["modelId"] = J.L(x.Item1!["modelId"]), ["viewId"] = J.L(x.Item1["viewId"]), ["modelVersion"] = J.S(x.Item1["modelVersion"]),
                    ["viewVersion"] = J.S(x.Item1["viewVersion"]), ["label"] = J.S(x.Item1["label"]), ["amount"] = x.Item1["rows"]!.AsArray().Count,
                    ["contactDataModelFilters"] = x.Item2?.DeepClone() ?? new JsonObject { ["contactFieldsFilteredBy"] = new JsonObject(), ["portalDataModelFilters"] = new JsonArray() },
                    ["modifiedAmount"] = x.Item1["rows"]!.AsArray().Concat(x.Item1["deleted"]!.AsArray()).Count(r => J.L(r!["modified"]) > x.Item3),
                    ["nameFormula"] = J.S(x.Item1["nameFormula"]), ["snapshot"] = Snapshot(x.Item1)
                }).ToArray())
            });
        });
        foreach (var (path, view) in new[] { (prefix + "/{id:long}", false), (prefix + "/views/{id:long}", true) })
        {
            v3.MapGet(path + "/columns", (long id)
                => model(id, view) is { } m ? J.Json(new JsonObject { ["items"] = J.Out(m["columns"]) }) : J.NotFound("Model"));
            v3.MapGet(path + "/values/deleted", (long id, long? snapshot)
                => model(id, view) is { } m
                    ? J.Json(new JsonObject { ["items"] = new JsonArray(m["deleted"]!.AsArray().Where(r => J.L(r!["modified"]) > (snapshot ?? 0)).Select(r => (JsonNode)J.L(r!["id"])).ToArray()) })
                    : J.NotFound("Model"));
            v3.MapGet(path + "/values", (long id, long? snapshot, long? sinceId, long? limit)
                => model(id, view) is { } m ? Rows(m, r => J.L(r["modified"]) > (snapshot ?? 0) && J.L(r["id"]) > (sinceId ?? 0), 0, limit ?? 1000) : J.NotFound("Model"));
            if (contactManager) continue;
            v3.MapGet(path + "/filtered", (long id)
                => model(id, view) is { } m
                    ? J.Json(new JsonObject { ["items"] = new JsonArray(m["rows"]!.AsArray().Select(r => (JsonNode)J.L(r!["id"])).ToArray()) })
                    : J.NotFound("Model"));
            v3.MapPost(path + "/filtered/values", async (long id, HttpContext c) =>
            {
                var body = await J.Body(c);
                if (model(id, view) is not { } m) return J.NotFound("Model");
                var filters = (body["filters"]?["portalDataModelFilters"] as JsonArray ?? []).Where(f => f?["active"] is null || J.B(f["active"])).ToList();
                long snapshot = J.L(body["snapshot"]) ?? 0, since = J.L(body["sinceRespondentId"]) ?? 0;
                return Rows(m, r => J.L(r["modified"]) > snapshot && J.L(r["id"]) > since && filters.All(f => Passes(r, f!)), J.L(body["offset"]) ?? 0, J.L(body["limit"]) ?? 1000);
            });
        }
    }

    private static IResult Rows(JsonNode model, Func<JsonNode, bool> keep, long offset, long limit) => J.Json(new JsonObject
    {
        ["items"] = J.Page(model["rows"]!.AsArray().Where(r => keep(r!)).OrderBy(r => J.L(r!["id"])), offset, limit),
        ["limit"] = limit, ["offset"] = offset
    });

    private static bool Passes(JsonNode row, JsonNode filter)
    {
        var items = (filter["items"] as JsonArray ?? []).Select(i =>
        {
            var op = J.L(i!["operation"]) is { } n && n > 0 && n < Operations.Length ? Operations[n] : J.S(i["operation"]) ?? "";
            return Test(J.FieldValue(row, J.L(i["dmColumnId"])), op, J.S(i["cmValues"]));
        }).ToList();
        var logic = J.S(filter["logicType"]);
        return logic is "1" or "OR" ? items.Count == 0 || items.Any(x => x) : items.All(x => x);
    }

    private static bool Test(string? v, string op, string? operand)
    {
        var eq = string.Equals(v, operand, StringComparison.OrdinalIgnoreCase);
        var contains = v != null && operand != null && v.Contains(operand, StringComparison.OrdinalIgnoreCase);
        var contained = v != null && operand != null && operand.Contains(v, StringComparison.OrdinalIgnoreCase);
        var inList = (operand ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Contains(v, StringComparer.OrdinalIgnoreCase);
        var cmp = double.TryParse(v, CultureInfo.InvariantCulture, out var a) && double.TryParse(operand, CultureInfo.InvariantCulture, out var b)
            ? a.CompareTo(b) : string.Compare(v, operand, StringComparison.OrdinalIgnoreCase);
        return op switch
        {
            "EQUALS" => eq, "DOES_NOT_EQUAL" => !eq, "CONTAINS" => contains, "DOES_NOT_CONTAIN" => !contains,
            "IS_CONTAINED" => contained, "IS_NOT_CONTAINED" => !contained, "IN" => inList, "NOT_IN" => !inList,
            "LESS_THAN" => v != null && cmp < 0, "LESS_OR_EQUAL_THAN" => v != null && cmp <= 0,
            "GREATER_THAN" => v != null && cmp > 0, "GREATER_OR_EQUAL_THAN" => v != null && cmp >= 0,
            "HAS_VALUE" => !string.IsNullOrEmpty(v), "DOES_NOT_HAVE_VALUE" => string.IsNullOrEmpty(v),
            _ => true
        };
    }
}
