// Replacement for Google Cloud Firestore's REST API v1 (the server can't be had here): the calls Welvavel
// makes, doing the real work on documents kept in memory. Security as the app's rules need it: a request
// must carry an ID token from SignIn.cs, and may touch only users/{its uid} and what lies under it.
using System.Text.Json.Nodes;

namespace Welvavel.Stubs;

public sealed partial class CloudServer
{
    sealed class Doc
    {
        public JsonObject Fields = [];
        public string Created = "";
        public string Updated = "";
    }

    /// <summary>Tam ada göre belgeler: projects/…/documents/users/uid/…</summary>
    readonly SortedDictionary<string, Doc> docs = new(StringComparer.Ordinal);
    long lastTicks;

    /// <summary>Her yazış bir öncekinden sonraki bir zamanı alır; ön koşullar buna dayanır.</summary>
    string Stamp()
    {
        lastTicks = Math.Max(DateTime.UtcNow.Ticks, lastTicks + 10);
        return new DateTime(lastTicks, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'");
    }

    Reply Firestore(string method, string path, ILookup<string, string> query, string body, string? auth)
    {
        var at = path.IndexOf("/documents", StringComparison.Ordinal);
        if (at < 0) return Error(404, "NOT_FOUND", "no documents root");
        var root = path.Substring(0, at + "/documents".Length);
        var rest = path.Substring(root.Length);
        if (Verify(auth) is not { } uid) return Error(401, "UNAUTHENTICATED", "Request had invalid authentication credentials.");
        bool Allowed(string name) => name.StartsWith(root + "/users/" + uid + "/", StringComparison.Ordinal) || name == root + "/users/" + uid;
        var req = body.Length > 0 ? JsonNode.Parse(body) as JsonObject : null;

        if (rest == ":batchGet" && method == "POST")
        {
            var names = (req?["documents"] as JsonArray ?? []).Select(n => n!.GetValue<string>()).ToList();
            if (!names.All(Allowed)) return Denied();
            var read = Stamp();
            return new(200, new JsonArray([.. names.Select(n => (JsonNode)(docs.TryGetValue(n, out var d)
                ? new JsonObject { ["found"] = Json(n, d, null), ["readTime"] = read }
                : new JsonObject { ["missing"] = n, ["readTime"] = read }))]));
        }
        if (rest == ":commit" && method == "POST") return Commit(req?["writes"] as JsonArray ?? [], Allowed);
        if (!rest.StartsWith("/")) return Error(404, "NOT_FOUND", "unknown call " + rest);

        var name = root + rest;
        var depth = rest.Trim('/').Split('/').Length;
        if (!Allowed(name)) return Denied();
        if (depth % 2 == 1)
        {
            if (method != "GET") return Error(400, "INVALID_ARGUMENT", "collections are only listed");
            return List(name, query);
        }
        switch (method)
        {
            case "GET":
                return docs.TryGetValue(name, out var d) ? new(200, Json(name, d, null)) : Error(404, "NOT_FOUND", "Document \"" + name + "\" not found.");
            case "PATCH":
                {
                    var mask = query["updateMask.fieldPaths"].ToList();
                    var time = Stamp();
                    Write(name, req?["fields"] as JsonObject ?? [], query.Contains("updateMask.fieldPaths") ? mask : null, time);
                    return new(200, Json(name, docs[name], null));
                }
        }
        return Error(400, "INVALID_ARGUMENT", "unsupported method " + method);
    }

    static Reply Denied() => Error(403, "PERMISSION_DENIED", "Missing or insufficient permissions.");

    Reply Commit(JsonArray writes, Func<string, bool> allowed)
    {
        // Önce her yazının yetkisi ve ön koşulu bakılır: biri tutmazsa hiçbiri uygulanmaz.
        foreach (var w in writes.OfType<JsonObject>())
        {
            var name = w["update"]?["name"]?.GetValue<string>() ?? w["delete"]?.GetValue<string>();
            if (name is null) return Error(400, "INVALID_ARGUMENT", "a write needs update or delete");
            if (!allowed(name)) return Denied();
            if (Precondition(name, w["currentDocument"] as JsonObject) is { } failed) return failed;
        }
        var time = Stamp();
        var results = new JsonArray();
        foreach (var w in writes.OfType<JsonObject>())
        {
            if (w["delete"] is { } del) docs.Remove(del.GetValue<string>());
            else
            {
                var mask = (w["updateMask"]?["fieldPaths"] as JsonArray)?.Select(p => p!.GetValue<string>()).ToList();
                Write(w["update"]!["name"]!.GetValue<string>(), w["update"]!["fields"] as JsonObject ?? [], mask, time);
            }
            results.Add(new JsonObject { ["updateTime"] = time });
        }
        return new(200, new JsonObject { ["writeResults"] = results, ["commitTime"] = time });
    }

    Reply? Precondition(string name, JsonObject? cd)
    {
        if (cd is null) return null;
        var have = docs.TryGetValue(name, out var d);
        if (cd["exists"] is { } e && e.GetValue<bool>() != have)
            return have ? Error(409, "ALREADY_EXISTS", "Document already exists: " + name) : Error(404, "NOT_FOUND", "No document to update: " + name);
        if (cd["updateTime"] is { } t && (!have || d!.Updated != t.GetValue<string>()))
            return Error(400, "FAILED_PRECONDITION", "The update time of the document does not match: " + name);
        return null;
    }

    /// <summary>Maskesiz yazış belgenin alanlarını bütünüyle değiştirir; maskeliyse yalnızca o alanlar.</summary>
    void Write(string name, JsonObject fields, List<string>? mask, string time)
    {
        if (!docs.TryGetValue(name, out var d)) docs[name] = d = new Doc { Created = time };
        if (mask is null) d.Fields = (JsonObject)fields.DeepClone();
        else
            foreach (var k in mask)
                if (fields[k] is { } v) d.Fields[k] = v.DeepClone();
                else d.Fields.Remove(k);
        d.Updated = time;
    }

    Reply List(string collection, ILookup<string, string> query)
    {
        var size = int.TryParse(query["pageSize"].FirstOrDefault(), out var n) && n > 0 ? Math.Min(n, 300) : 300;
        var from = int.TryParse(query["pageToken"].FirstOrDefault(), out var t) ? t : 0;
        var mask = query.Contains("mask.fieldPaths") ? query["mask.fieldPaths"].ToList() : null;
        var kids = docs.Where(kv => kv.Key.StartsWith(collection + "/", StringComparison.Ordinal) && kv.Key.IndexOf('/', collection.Length + 1) < 0).ToList();
        var page = kids.Skip(from).Take(size).ToList();
        var res = new JsonObject { ["documents"] = new JsonArray([.. page.Select(kv => (JsonNode)Json(kv.Key, kv.Value, mask))]) };
        if (from + page.Count < kids.Count) res["nextPageToken"] = (from + page.Count).ToString();
        return new(200, res);
    }

    static JsonObject Json(string name, Doc d, List<string>? mask) => new()
    {
        ["name"] = name,
        ["fields"] = mask is null ? d.Fields.DeepClone() : new JsonObject(d.Fields.Where(p => mask.Contains(p.Key)).Select(p => new KeyValuePair<string, JsonNode?>(p.Key, p.Value?.DeepClone()))),
        ["createTime"] = d.Created,
        ["updateTime"] = d.Updated,
    };
}
