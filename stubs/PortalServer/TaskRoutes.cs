// Stand-in for the portal server, which cannot be had: task definitions, tasks (listed, created,
// changed, with their history), task management lists and the contacts tasks are assigned to.
using System.Text.Json.Nodes;

namespace PortalServer;

internal static class TaskRoutes
{
    public static void Map(PortalStore store, RouteGroupBuilder v3)
    {
        var defs = store["taskDefinitions"];
        var tasks = store["tasks"];
        JsonNode? def(long? id) => J.Find(defs, id);

        v3.MapGet("task-definitions", (HttpContext c) =>
        {
            var withForm = c.Request.Query["include"].Contains("taskDefinitions.form");
            var page = defs.Skip((int)J.Q(c, "offset", 0)).Take((int)J.Q(c, "limit", 100));
            return J.Json(new JsonObject { ["taskDefinitions"] = new JsonArray(page.Select(d => DefOut(store, d!, withForm)).ToArray()), ["total"] = defs.Count });
        });
        v3.MapGet("task-definitions/{id:long}", (long id) => def(id) is { } d ? J.Json(DefOut(store, d, true)) : J.NotFound("Task definition"));
        v3.MapGet("task-definitions/{id:long}/permits", (long id)
            => def(id) is { } d ? J.Json(new JsonObject { ["items"] = J.Out(d["_permits"]) }) : J.NotFound("Task definition"));
        v3.MapGet("task-definitions/{id:long}/tasks", (long id, bool? excludeClosed, HttpContext c) =>
        {
            if (def(id) is null) return J.NotFound("Task definition");
            var specs = (c.Request.Query["sort"].FirstOrDefault() ?? "UPDATED_DATE:desc").Split(',')
                .Select(s => s.Split(':')).Select(p => (p[0].ToUpperInvariant(), (long?)null, p.Length > 1 && p[1].Equals("desc", StringComparison.OrdinalIgnoreCase), false));
            var list = Sorted(store, tasks.Where(t => J.L(t!["taskDefinitionId"]) == id && (excludeClosed != true || t["closed"] is null)), specs);
            return TasksPage(store, list, J.Q(c, "offset", 0), J.Q(c, "limit", 100));
        });
        v3.MapPost("task-definitions/{id:long}/tasks", async (long id, HttpContext c) =>
        {
            var body = await J.Body(c);
            if (def(id) is not { } d) return J.NotFound("Task definition");
            var statuses = d["statuses"]!.AsArray();
            var creator = store.Contact(J.L(c.User()["contactId"]));
            var task = new JsonObject
            {
                ["id"] = store.NextId(), ["taskDefinitionId"] = id,
                ["summary"] = J.S(body["summary"]) ?? J.S(d["defaultTaskSummary"]) ?? "", ["description"] = J.S(body["description"]) ?? J.S(d["defaultTaskDescription"]) ?? "",
                ["created"] = J.NormDate(body["createdAt"]) ?? J.Now(), ["createdBy"] = J.S(creator?["name"]), ["creator"] = creator,
                ["customValues"] = new JsonArray(), ["statusId"] = J.L((statuses.FirstOrDefault(s => J.B(s!["isDefault"])) ?? statuses[0])!["id"]),
                ["updated"] = J.Now(), ["version"] = "1", ["_offlineId"] = J.S(body["offlineTaskId"]), ["_history"] = new JsonArray()
            };
            if (J.B(d["requireDueDate"]) && J.Date(body["dueDate"]) is null) return J.Error(422, "A due date is required", "DUE_DATE_REQUIRED");
            var change = new JsonObject { ["statusId"] = J.L(body["statusId"]), ["dueDate"] = J.NormDate(body["dueDate"]), ["response"] = body["response"]?.DeepClone() };
            if (J.L(body["assigneeId"]) is > 0 and var assignee) change["assigneeId"] = assignee;
            if (Change(store, task, change, c.User(), false) is { } error) return error;
            task["version"] = "1";
            tasks.Add(task);
            return J.Json(TaskOut(store, task), 201);
        });

        v3.MapGet("tasks/{id:long}", (long id) => J.Find(tasks, id) is { } t ? J.Json(TaskOut(store, t)) : J.NotFound("Task"));
        Delegate update = async (long id, HttpContext c) =>
        {
            var body = await J.Body(c);
            if (J.Find(tasks, id) is not JsonObject t) return J.NotFound("Task");
            return Change(store, t, body, c.User(), true) ?? Results.NoContent();
        };
        v3.MapPut("tasks/{id:long}", update);
        v3.MapPatch("tasks/{id:long}", update);
        v3.MapGet("tasks", (string offlineIds, HttpContext c) =>
        {
            var ids = offlineIds.Split(',', StringSplitOptions.TrimEntries);
            return TasksPage(store, tasks.Where(t => ids.Contains(J.S(t!["_offlineId"]))).ToList(), 0, int.MaxValue);
        });
        v3.MapGet("tasks/{id:long}/history", (long id, HttpContext c) =>
        {
            if (J.Find(tasks, id) is not { } t) return J.NotFound("Task");
            var history = t["_history"]!.AsArray();
            long limit = J.Q(c, "limit", 50), offset = J.Q(c, "offset", 0);
            return J.Json(new JsonObject { ["items"] = J.Page(history, offset, limit), ["limit"] = limit, ["offset"] = offset, ["total"] = history.Count });
        });
        v3.MapGet("task-properties/{id:long}/values", (long id, string? query, HttpContext c) =>
        {
            var values = tasks.SelectMany(t => t!["customValues"]?.AsArray() ?? []).Where(v => J.L(v!["id"]) == id).Select(v => J.S(v!["value"]))
                .Where(v => v != null && (string.IsNullOrEmpty(query) || v.Contains(query, StringComparison.OrdinalIgnoreCase))).Distinct().Order();
            long limit = J.Q(c, "limit", 50), offset = J.Q(c, "offset", 0);
            return J.Json(new JsonObject { ["values"] = J.Page(values.Select(v => (JsonNode)v!), offset, limit), ["limit"] = limit, ["offset"] = offset });
        });

        v3.MapPost("task-definitions/meta", async (HttpContext c) =>
        {
            var body = await J.Body(c);
            var ids = (body["taskDefinitionIds"] as JsonArray ?? []).Select(J.L).ToList();
            var items = defs.Where(d => ids.Count == 0 || ids.Contains(J.L(d!["id"]))).Select(d => (JsonNode)new JsonObject
            {
                ["taskDefinitionId"] = J.L(d!["id"]), ["managed"] = J.B(d["_managed"]),
                ["count"] = J.B(body["withCounters"]) ? tasks.Count(t => J.L(t!["taskDefinitionId"]) == J.L(d["id"]) && t["closed"] is null) : 0
            });
            return J.Json(new JsonObject { ["items"] = new JsonArray(items.ToArray()) });
        });
        v3.MapPost("tasks/filter/assignee", async (HttpContext c) =>
        {
            var body = await J.Body(c);
            var ids = (body["taskDefinitions"] as JsonArray ?? []).Select(J.L).ToList();
            var search = J.S(body["search"]) ?? "";
            var contacts = defs.Where(d => ids.Count == 0 || ids.Contains(J.L(d!["id"])))
                .Select(d => J.L(d!["contactManager"]?["modelId"])).Distinct()
                .SelectMany(m => J.Find(store["models"], m, "modelId")?["rows"]?.AsArray() ?? [])
                .Select(r => store.Contact(J.L(r!["id"]))!).Where(x => J.S(x["name"])?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)
                .DistinctBy(x => J.L(x["id"])).ToList();
            var page = contacts.Skip((int)(J.L(body["offset"]) ?? 0)).Take((int)(J.L(body["limit"]) ?? 50));
            return J.Json(new JsonObject
            {
                ["items"] = new JsonArray(page.Select(x => (JsonNode)new JsonObject { ["contactId"] = J.L(x["id"]), ["name"] = J.S(x["name"]) }).ToArray()),
                ["total"] = contacts.Count
            });
        });
        v3.MapGet("task-definitions/{id:long}/contact-filters", (long id)
            => def(id) is { } d ? J.Json(new JsonObject { ["items"] = J.Out(d["_contactFilters"]) }) : J.NotFound("Task definition"));
        v3.MapPost("contact-filters/{id:long}/values", async (long id, HttpContext c) =>
        {
            var body = await J.Body(c);
            var d = defs.FirstOrDefault(d => J.Find(d!["_contactFilters"]!.AsArray(), id) != null);
            if (d is null) return J.NotFound("Contact filter");
            var columnId = J.L(J.Find(d["_contactFilters"]!.AsArray(), id)!["columnId"]);
            var values = Contacts(store, d, body, tasks).Select(r => J.FieldValue(r, columnId)).Where(v => v != null).Distinct().Order()
                .Select(v => (JsonNode)new JsonObject { ["fields"] = new JsonArray(new JsonObject { ["columnId"] = columnId, ["value"] = v, ["formattedValue"] = v }) });
            long limit = J.L(body["limit"]) ?? 50, offset = J.L(body["offset"]) ?? 0;
            return J.Json(new JsonObject { ["items"] = J.Page(values, offset, limit), ["limit"] = limit, ["offset"] = offset });
        });
        v3.MapPost("task-definitions/{id:long}/contacts", async (long id, HttpContext c) =>
        {
            var body = await J.Body(c);
            if (def(id) is not { } d) return J.NotFound("Task definition");
            long limit = J.L(body["limit"]) ?? 50, offset = J.L(body["offset"]) ?? 0;
            return J.Json(new JsonObject { ["items"] = J.Page(Contacts(store, d, body, tasks), offset, limit), ["limit"] = limit, ["offset"] = offset });
        });
        v3.MapPost("tasks/list", async (HttpContext c) =>
        {
            var body = await J.Body(c);
            var f = body["filter"] as JsonObject ?? [];
            var search = J.S(f["search"]);
            var found = tasks.Where(t =>
                InSet(f["taskDefinitions"], t!["taskDefinitionId"]) && InSet(f["tasks"], t["id"]) && InSet(f["statuses"], t["statusId"])
                && InSet(f["assignee"], t["assigneeId"]) && InRange(f["dueDate"], t["dueDate"]) && InRange(f["assignDate"], t["assignDate"])
                && (string.IsNullOrEmpty(search) || $"{J.S(t["summary"])}\n{J.S(t["description"])}".Contains(search, StringComparison.OrdinalIgnoreCase))
                && (f["properties"] as JsonArray ?? []).All(p => InSet(p!["values"], CustomValue(t, J.L(p["property"])) is { } v ? JsonValue.Create(v) : null)));
            var specs = (body["sort"] as JsonArray ?? []).Select(s => (J.S(s!["column"]) ?? "", J.L(s["property"]),
                J.S(s["order"])?.ToUpperInvariant() == "DESC", J.S(s["nullsPosition"])?.ToUpperInvariant() == "FIRST"));
            return TasksPage(store, Sorted(store, found, specs), J.L(body["offset"]) ?? 0, J.L(body["limit"]) ?? 50);
        });
    }

    private static IResult TasksPage(PortalStore store, List<JsonNode?> list, long offset, long limit) => J.Json(new JsonObject
    {
        ["tasks"] = new JsonArray(list.Skip((int)Math.Min(offset, int.MaxValue)).Take((int)Math.Min(limit, int.MaxValue)).Select(t => TaskOut(store, t!)).ToArray()),
        ["limit"] = limit, ["offset"] = offset, ["total"] = list.Count
    });

    private static JsonNode DefOut(PortalStore store, JsonNode d, bool withForm)
    {
        var o = J.Out(d)!.AsObject();
        if (o["contactManager"] is JsonObject cm && J.Find(store["models"], J.L(cm["modelId"]), "modelId") is { } model)
        {
            cm["amount"] = model["rows"]!.AsArray().Count;
            cm["snapshot"] = ModelRoutes.Snapshot(model);
        }
        if (withForm && J.Find(store["forms"], J.L(d["_formId"])) is { } form) o["form"] = J.Out(form);
        return o;
    }

    private static JsonNode TaskOut(PortalStore store, JsonNode t)
    {
        var o = J.Out(t)!.AsObject();
        var rp = J.Find(store["taskDefinitions"], J.L(t["taskDefinitionId"]))?["responsiblePartiesPermissions"];
        o["taskPermissions"] ??= new JsonObject
        {
            ["changeDueDate"] = J.B(rp?["editDueDate"]), ["changeStatus"] = t["closed"] is null || J.B(rp?["modifyClosedTask"]),
            ["reassign"] = J.B(rp?["assign"]), ["reassignToMe"] = J.B(rp?["assign"]), ["unassign"] = J.B(rp?["unassign"])
        };
        return o;
    }

    private static string? CustomValue(JsonNode t, long? property)
        => J.S(t["customValues"]?.AsArray().FirstOrDefault(v => J.L(v!["id"]) == property)?["value"]);

    /// <summary>Applies the changes named in body (PUT, PATCH, create) and records them in the task's history.</summary>
    private static IResult? Change(PortalStore store, JsonObject t, JsonObject body, JsonObject user, bool record)
    {
        var d = J.Find(store["taskDefinitions"], J.L(t["taskDefinitionId"]))!;
        var statusId = J.L(body["statusId"]) is > 0 and var s && s != J.L(t["statusId"]) ? (long?)s : null;
        var status = J.Find(d["statuses"]!.AsArray(), statusId);
        if (statusId != null && status is null) return J.Error(422, $"Unknown status {statusId}", "UNKNOWN_STATUS");
        var assignee = body.ContainsKey("assigneeId") && J.L(body["assigneeId"]) is { } aid ? store.Contact(aid) : null;
        if (J.L(body["assigneeId"]) != null && assignee is null) return J.Error(422, $"Unknown contact {body["assigneeId"]}", "UNKNOWN_CONTACT");
        var custom = body["customValues"] as JsonArray ?? [];
        if (custom.FirstOrDefault(v => J.Find(d["customProperties"]!.AsArray(), J.L(v?["id"])) is null) is { } bad)
            return J.Error(422, $"Unknown task property {bad["id"]}", "UNKNOWN_PROPERTY");

        var items = new JsonArray();
        JsonNode? str(string? v) => v is null ? null : new JsonObject { ["stringValue"] = v };
        void note(string type, JsonNode? previous, JsonNode? current, JsonNode? property = null)
            => items.Add(new JsonObject { ["customProperty"] = property, ["type"] = type, ["current"] = current, ["previous"] = previous });
        foreach (var (key, type) in new[] { ("summary", "SUMMARY"), ("description", "DESCRIPTION") })
            if (J.S(body[key]) is { } v && v != J.S(t[key]))
            {
                note(type, str(J.S(t[key])), str(v));
                t[key] = v;
            }
        if (status != null)
        {
            note("STATUS", str(J.S(J.Find(d["statuses"]!.AsArray(), J.L(t["statusId"]))?["title"])), str(J.S(status["title"])));
            t["statusId"] = statusId;
            if (J.B(status["closed"])) t["closed"] = J.Now(); else t.Remove("closed");
        }
        if (body.ContainsKey("dueDate") && J.S(J.NormDate(body["dueDate"])) is var due && due != J.S(t["dueDate"]))
        {
            note("DUEDATE", t["dueDate"] is { } old ? new JsonObject { ["dateValue"] = old.DeepClone() } : null, due is null ? null : new JsonObject { ["dateValue"] = due });
            if (due is null) t.Remove("dueDate"); else t["dueDate"] = due;
        }
        if (body.ContainsKey("assigneeId") && J.L(body["assigneeId"]) != J.L(t["assigneeId"]))
        {
            note("CONTACT", t["assignee"] is { } old ? new JsonObject { ["actorValue"] = old.DeepClone() } : null,
                assignee is null ? null : new JsonObject { ["actorValue"] = assignee.DeepClone() });
            if (assignee is null) { t.Remove("assigneeId"); t.Remove("assignee"); t.Remove("assignDate"); }
            else { t["assigneeId"] = J.L(assignee["id"]); t["assignee"] = assignee; t["assignDate"] = J.Now(); }
        }
        var values = t["customValues"] as JsonArray ?? (JsonArray)(t["customValues"] = new JsonArray());
        foreach (var v in custom)
        {
            var id = J.L(v!["id"]);
            var old = values.FirstOrDefault(x => J.L(x!["id"]) == id);
            if (J.S(old?["value"]) == J.S(v["value"])) continue;
            var property = J.Find(d["customProperties"]!.AsArray(), id)!;
            note("CUSTOM", str(J.S(old?["value"])), str(J.S(v["value"])), new JsonObject { ["id"] = id, ["title"] = J.S(property["title"]) });
            if (old != null) values.Remove(old);
            values.Add(new JsonObject { ["id"] = id, ["value"] = J.S(v["value"]) });
        }
        if (body.ContainsKey("viewDate")) t["viewDate"] = J.NormDate(body["viewDate"]);
        if (body["response"] is JsonObject response) t["response"] = response.DeepClone();
        if (items.Count == 0) return null;
        t["updated"] = J.Now();
        t["version"] = ((J.L(t["version"]) ?? 0) + 1).ToString();
        if (record)
        {
            var actor = store.Contact(J.L(user["contactId"])) ?? new JsonObject { ["id"] = J.L(user["contactId"]), ["name"] = J.S(user["login"]) };
            t["_history"]!.AsArray().Insert(0, new JsonObject { ["updateDate"] = J.Now(), ["user"] = actor, ["items"] = items });
        }
        return null;
    }

    private static List<JsonNode?> Sorted(PortalStore store, IEnumerable<JsonNode?> items, IEnumerable<(string Column, long? Property, bool Desc, bool NullsFirst)> specs)
    {
        IComparable? key(JsonNode t, string column, long? property) => column switch
        {
            "SUMMARY" => J.S(t["summary"])?.ToLowerInvariant(),
            "DUE_DATE" => J.Date(t["dueDate"])?.UtcTicks,
            "ASSIGN_DATE" => J.Date(t["assignDate"])?.UtcTicks,
            "UPDATED_DATE" => J.Date(t["updated"])?.UtcTicks,
            "CREATED_DATE" => J.Date(t["created"])?.UtcTicks,
            "ASSIGNEE" => J.S(t["assignee"]?["name"]),
            "STATUS" => J.S(J.Find(J.Find(store["taskDefinitions"], J.L(t["taskDefinitionId"]))!["statuses"]!.AsArray(), J.L(t["statusId"]))?["title"]),
            "TASK_TYPE" => J.S(J.Find(store["taskDefinitions"], J.L(t["taskDefinitionId"]))?["title"]),
            "CUSTOM" => CustomValue(t, property),
            _ => null
        };
        var list = items.ToList();
        var sorts = specs.ToList();
        list.Sort((a, b) =>
        {
            foreach (var s in sorts)
            {
                var (x, y) = (key(a!, s.Column, s.Property), key(b!, s.Column, s.Property));
                var r = x is null || y is null
                    ? (x is null ? 1 : 0) - (y is null ? 1 : 0)
                    : Comparer<IComparable>.Default.Compare(x, y) * (s.Desc ? -1 : 1);
                if (x is null ^ y is null && s.NullsFirst) r = -r;
                if (r != 0) return r;
            }
            return Comparer<long?>.Default.Compare(J.L(a!["id"]), J.L(b!["id"]));
        });
        return list;
    }

    /// <summary>Whether a value passes an {include, exclude} filter (null passes when include holds null).</summary>
    private static bool InSet(JsonNode? set, JsonNode? value)
    {
        if (set is null) return true;
        var key = J.Key(value);
        var include = set["include"] as JsonArray;
        return (include is null || include.Count == 0 || include.Any(x => J.Key(x) == key))
               && !(set["exclude"] as JsonArray ?? []).Any(x => J.Key(x) == key);
    }

    private static bool InRange(JsonNode? range, JsonNode? value)
    {
        var (from, to) = (J.Date(range?["from"]), J.Date(range?["to"]));
        if (from is null && to is null) return true;
        return J.Date(value) is { } d && (from is null || d >= from) && (to is null || d <= to);
    }

    /// <summary>The rows of a task definition's contact manager that match {filters, query, taskIds}.</summary>
    private static IEnumerable<JsonNode?> Contacts(PortalStore store, JsonNode d, JsonObject body, JsonArray tasks)
    {
        var rows = J.Find(store["models"], J.L(d["contactManager"]?["modelId"]), "modelId")?["rows"]?.AsArray() ?? [];
        var query = J.S(body["query"]);
        var filters = body["filters"] as JsonArray ?? [];
        var taskIds = (body["taskIds"] as JsonArray ?? []).Select(J.L).ToList();
        var assignees = tasks.Where(t => taskIds.Contains(J.L(t!["id"]))).Select(t => J.L(t!["assigneeId"])).ToList();
        return rows.Where(r =>
            (taskIds.Count == 0 || assignees.Contains(J.L(r!["id"])))
            && filters.All(f => string.Equals(J.FieldValue(r!, J.L(f!["columnId"])), J.S(f["value"]), StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(query) || r!["fields"]!.AsArray().Any(x => J.S(x!["value"])?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)));
    }
}
