// Stand-in for the portal server, which cannot be had: forms, their responses, the responses'
// results and files.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PortalServer;

internal static class FormRoutes
{
    public static void Map(PortalStore store, RouteGroupBuilder v3, RouteGroupBuilder v6)
    {
        var forms = store["forms"];
        var responses = store["responses"];
        JsonNode? response(long id) => J.Find(responses, id);

        v3.MapGet("forms", (bool? onlyOffline) => J.Json(new JsonObject
        {
            ["items"] = J.Arr(forms.Where(f => onlyOffline != true || J.B(f!["_offline"])))
        }));
        v3.MapPost("forms/modified", async (HttpContext c) =>
        {
            // The client names the forms it holds with their versions; an empty list asks for all.
            var held = ((await J.Body(c))["forms"] as JsonArray ?? []).ToDictionary(f => J.L(f!["id"]) ?? 0, f => J.S(f!["version"]));
            return J.Json(new JsonObject
            {
                ["deletedItems"] = new JsonArray(held.Keys.Where(id => J.Find(forms, id) is null).Select(id => (JsonNode)id).ToArray()),
                ["modified"] = new JsonObject
                {
                    ["items"] = J.Arr(forms.Where(f => !held.TryGetValue(J.L(f!["id"]) ?? 0, out var version) || version != J.S(f["version"])))
                }
            });
        });
        v3.MapGet("forms/{id:long}", (long id) => J.Find(forms, id) is { } form ? J.Json(J.Out(form)) : J.NotFound("Form"));

        v6.MapGet("forms/{id:long}/responses", (long id, HttpContext c) =>
        {
            if (J.Find(forms, id) is null) return J.NotFound("Form");
            var ofForm = responses.Where(r => J.L(r!["_formId"]) == id).OrderBy(r => J.L(r!["id"])).ToList();
            long limit = J.Q(c, "limit", 50), offset = J.Q(c, "offset", 0);
            return J.Json(new JsonObject { ["items"] = J.Page(ofForm, offset, limit), ["limit"] = limit, ["offset"] = offset, ["total"] = ofForm.Count });
        });
        v6.MapPost("forms/{id:long}/responses", async (long id, HttpContext c) =>
        {
            var body = await J.Body(c);
            if (J.Find(forms, id) is not { } form) return J.NotFound("Form");
            // The same offline id sent again updates the response it created before.
            var existing = responses.FirstOrDefault(r => J.L(r!["_formId"]) == id && J.S(body["offlineId"]) is { } o && J.S(r["offlineId"]) == o);
            var r = existing?.AsObject() ?? new JsonObject { ["id"] = store.NextId(), ["_formId"] = id, ["trace"] = new JsonArray() };
            if (Apply(store, r, body) is { } error) return error;
            if (existing is null) responses.Add(r);
            Recount(form, responses);
            return J.Json(new JsonObject { ["id"] = r["id"]!.DeepClone() }, 201);
        });
        v6.MapGet("responses/{id:long}", (long id) => response(id) is { } r ? J.Json(J.Out(r)) : J.NotFound("Response"));
        v6.MapPut("responses/{id:long}", async (long id, HttpContext c) =>
        {
            var body = await J.Body(c);
            if (response(id) is not JsonObject r) return J.NotFound("Response");
            if (J.Find(forms, J.L(r["_formId"])) is { } form && J.B(form["settings"]?["allowEditResponses"]) == false)
                return J.Error(403, "Responses of this form cannot be edited", "FORBIDDEN");
            return Apply(store, r, body) ?? Results.NoContent();
        });
        v3.MapDelete("responses/{id:long}", (long id) =>
        {
            if (response(id) is not { } r) return J.NotFound("Response");
            var form = J.Find(forms, J.L(r["_formId"]));
            if (form != null && !J.B(form["settings"]?["allowDeleteResponses"]))
                return J.Error(403, "Responses of this form cannot be deleted", "FORBIDDEN");
            responses.Remove(r);
            if (form != null) Recount(form, responses);
            return Results.NoContent();
        });
        v3.MapGet("responses", (string offlineResponseId)
            => responses.FirstOrDefault(r => J.S(r!["offlineId"]) == offlineResponseId) is { } r
                ? J.Json(new JsonObject { ["id"] = r["id"]!.DeepClone() }) : J.NotFound("Response"));
        v3.MapGet("responses/{id:long}/url", (long id, HttpContext c) =>
        {
            if (response(id) is not { } r) return J.NotFound("Response");
            var page = $"{c.Request.Scheme}://{c.Request.Host}/forms/{J.L(r["_formId"])}/responses/{id}";
            return J.Json(new JsonObject { ["editUrl"] = page + "/edit", ["respondentId"] = id, ["respondentName"] = J.S(r["label"]), ["viewUrl"] = page + "/view" });
        });
        v3.MapGet("responses/{id:long}/results", (long id, HttpContext c) =>
        {
            if (response(id) is not { } r) return J.NotFound("Response");
            var results = r["_results"]!.AsArray();
            long limit = J.Q(c, "limit", int.MaxValue), offset = J.Q(c, "offset", 0);
            return J.Json(new JsonObject { ["items"] = J.Page(results, offset, limit), ["limit"] = limit, ["offset"] = offset, ["total"] = results.Count });
        });
        v3.MapGet("responses/{id:long}/files", (long id) =>
        {
            if (response(id) is not { } r) return J.NotFound("Response");
            var items = r["_files"]!.AsArray().Select(f =>
            {
                var item = new JsonObject { ["answerId"] = J.L(f!["answerId"]), ["questionId"] = J.L(f["questionId"]) };
                item["file"] = FileDto(store, id, f, "_blob");
                if (f["_markup"] != null) item["markup"] = FileDto(store, id, f, "_markup");
                return (JsonNode)item;
            });
            return J.Json(new JsonObject { ["id"] = id, ["items"] = new JsonArray(items.ToArray()) });
        });
        v3.MapGet("responses/{id:long}/file", (long id, long questionId, long? answerId, bool? markup) =>
        {
            var f = response(id)?["_files"]!.AsArray().FirstOrDefault(f => J.L(f!["questionId"]) == questionId && (J.L(f["answerId"]) ?? 0) == (answerId ?? 0));
            if (f is null || J.Find(store["blobs"], J.L(f[markup == true ? "_markup" : "_blob"])) is not { } blob) return J.NotFound("File");
            return Results.File(Convert.FromBase64String(J.S(blob["base64"])!), J.S(blob["contentType"]), J.S(blob["name"]));
        });
    }

    /// <summary>Takes a ClientResponseDTO into the stored response; an error result when it cannot.</summary>
    private static IResult? Apply(PortalStore store, JsonObject r, JsonObject body)
    {
        var attachments = body["attachments"] as JsonArray;
        foreach (var a in attachments ?? [])
            foreach (var key in new[] { "fileId", "markupId" })
                if (J.L(a?[key]) is { } fileId && J.Find(store["blobs"], fileId) is null)
                    return J.Error(422, $"Unknown temporary file {fileId}", "UNKNOWN_FILE");
        var results = (body["results"] as JsonArray ?? []).DeepClone().AsArray();
        r["offlineId"] = J.S(body["offlineId"]) ?? J.S(r["offlineId"]) ?? Guid.NewGuid().ToString();
        r["status"] = J.L(body["status"]) switch { 1 => "IN_PROGRESS", 300 => "AUTO_CREATED", 2 => "COMPLETED", _ => J.S(body["status"]) ?? "COMPLETED" };
        r["created"] = J.NormDate(body["created"]) ?? r["created"]?.DeepClone() ?? J.Now();
        r["updated"] = J.NormDate(body["updated"]) ?? J.Now();
        r["label"] = results.Select(x => J.S(x?["value"])).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? $"Response {r["id"]}";
        r["attachmentsUrl"] = $"/v3/responses/{r["id"]}/files";
        r["url"] = $"/v3/responses/{r["id"]}/results";
        if (J.S(body["masterRespondentOfflineId"]) is { } master) r["masterRespondentOfflineId"] = master;
        r["_results"] = results;
        r["_device"] = body["device"]?.DeepClone();
        if (attachments != null || r["_files"] is null) r["_files"] = new JsonArray((attachments ?? []).Select(a => (JsonNode)new JsonObject
        {
            ["questionId"] = J.L(a!["questionId"]), ["answerId"] = J.L(a["answerId"]) ?? 0, ["_blob"] = J.L(a["fileId"]), ["_markup"] = J.L(a["markupId"])
        }).ToArray());
        return null;
    }

    private static JsonObject? FileDto(PortalStore store, long responseId, JsonNode f, string key)
    {
        if (J.Find(store["blobs"], J.L(f[key])) is not { } blob) return null;
        var data = Convert.FromBase64String(J.S(blob["base64"])!);
        return new JsonObject
        {
            ["answerId"] = J.L(f["answerId"]), ["questionId"] = J.L(f["questionId"]), ["checksum"] = Convert.ToHexStringLower(MD5.HashData(data)),
            ["downloadUrl"] = $"/v3/responses/{responseId}/file?questionId={J.L(f["questionId"])}&answerId={J.L(f["answerId"]) ?? 0}" + (key == "_markup" ? "&markup=true" : ""),
            ["name"] = J.S(blob["name"]), ["size"] = data.Length, ["version"] = J.S(blob["version"])
        };
    }

    private static void Recount(JsonNode form, JsonArray responses)
        => form["settings"]!["responsesCount"] = responses.Count(r => J.L(r!["_formId"]) == J.L(form["id"]));
}
