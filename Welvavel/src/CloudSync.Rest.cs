/*
 * Low-level helpers: Firestore REST calls (document read, batchGet, commit and list) with a bearer
 * token from Account, conversion between plain JSON and Firestore's typed value format, hashing,
 * gzip and chunking, and the clipboard-specific read and merge. Network calls go through
 * SendAsync, and a failed response goes to Check, which logs part of the body and throws
 * CloudException with a user-facing message.
 */
using System.Collections;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Welvavel;

static partial class CloudSync
{
    static JsonNode? ClipTexts(JsonNode? items)
    {
        if (items is not JsonArray a) return null;
        // Items without a kind count as text; only the ClipCloudMax newest text items, by time,
        // are sent to the cloud.
        return new JsonArray([.. a.Where(x => (x?["kind"]?.GetValue<string>() ?? "text") == "text").OrderByDescending(x => Num(x!["time"])).Take(ClipCloudMax).Select(x => x!.DeepClone())]);
    }

    /// <summary>Yerel geçmişin tümü korunur; buluttaki metinler onunla birleşir.</summary>
    static JsonArray ClipMerge(JsonNode? cloud)
    {
        // Each cloud item that has an id replaces the local item with the same id, or else a local
        // text item with the same text, when its time is equal or newer; otherwise it is appended.
        // The result is sorted newest first, keeping the original order on ties.
        var bytes = ClipHistory.ReadPlain();
        var local = bytes == null ? new JsonArray() : JsonNode.Parse(bytes) as JsonArray ?? new JsonArray();
        var items = local.Select(x => x!.DeepClone()).ToList();
        foreach (var x in cloud as JsonArray ?? [])
        {
            if (x?["id"] is not JsonValue) continue;
            var id = IdOf(x);
            var text = x["text"]?.GetValue<string>();
            var i = items.FindIndex(y => y["id"]?.GetValue<string>() == id);
            // Aynı metin başka bilgisayarda başka kimlikle kopyalanmış olabilir.
            if (i < 0) i = items.FindIndex(y => (y["kind"]?.GetValue<string>() ?? "text") == "text" && y["text"]?.GetValue<string>() == text);
            if (i < 0) items.Add(x.DeepClone()); else if (Num(x["time"]) >= Num(items[i]["time"])) items[i] = x.DeepClone();
        }
        return new JsonArray([.. items.Select((x, i) => (x, i)).OrderByDescending(t => Num(t.x["time"])).ThenBy(t => t.i).Select(t => t.x)]);
    }

    static string? LocalPath(string rel)
    {
        // Only notlar/ and pano/ paths are accepted; ".." and ':' are refused, and the resolved
        // full path must still lie under Paths.Data, otherwise the result is null.
        if (!(rel.StartsWith("notlar/") || rel.StartsWith("pano/")) || rel.Contains("..") || rel.Contains(':')) return null;
        var p = Path.GetFullPath(Path.Combine(Paths.Data, rel.Replace('/', Path.DirectorySeparatorChar)));
        var root = Path.GetFullPath(Paths.Data);
        return p.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? p : null;
    }

    /// <summary>
    /// Full document name under the current account's user document.
    /// </summary>
    static string Name(string path) => $"{Project}/users/{SettingsStore.Current.AccountId}/{path}";

    static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, JsonNode? body, CancellationToken ct = default)
    {
        var token = await Account.IdTokenAsync() ?? throw new CloudException(L.T("Hesaba bağlanılamadı; internet gelince yeniden denerim.", "Couldn't reach your account; I'll try again when you're online."));
        var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return await http.SendAsync(req, ct);
    }

    static async Task<(JsonObject? Fields, string? UpdateTime)> ReadManifestAsync(CancellationToken ct = default)
    {
        using var res = await SendAsync(HttpMethod.Get, Api + Name("yedek/_ozet"), null, ct);
        // A 404 means no manifest exists yet; callers treat the null result as an empty manifest.
        if (res.StatusCode == HttpStatusCode.NotFound) return (null, null);
        await Check(res, "özet okunamadı");
        var doc = JsonNode.Parse(await res.Content.ReadAsStringAsync(ct))!;
        // The updateTime is returned so a push can use it as its write precondition.
        return (Plain(doc["fields"]) as JsonObject, doc["updateTime"]?.GetValue<string>());
    }

    static async Task<Dictionary<string, JsonObject>> BatchGetAsync(List<string> names, CancellationToken ct)
    {
        var all = new Dictionary<string, JsonObject>();
        // Names are requested 40 at a time; documents that are not found are simply missing from
        // the result.
        foreach (var part in names.Chunk(40))
        {
            using var res = await SendAsync(HttpMethod.Post, Api + Project + ":batchGet", new JsonObject { ["documents"] = new JsonArray(part.Select(n => (JsonNode)n).ToArray()) }, ct);
            await Check(res, "yedek okunamadı");
            foreach (var item in JsonNode.Parse(await res.Content.ReadAsStringAsync(ct))!.AsArray())
                if (item?["found"] is JsonObject f) all[f["name"]!.GetValue<string>()] = f["fields"]!.AsObject();
        }
        return all;
    }

    static async Task CommitAsync(JsonArray writes)
    {
        if (writes.Count == 0) return;
        using var res = await SendAsync(HttpMethod.Post, Api + Project + ":commit", new JsonObject { ["writes"] = writes });
        // A 409, or a 400 mentioning FAILED_PRECONDITION, is turned into a conflict
        // CloudException, which PushOnceAsync catches to retry.
        if (res.StatusCode == HttpStatusCode.Conflict || (res.StatusCode == HttpStatusCode.BadRequest && (await res.Content.ReadAsStringAsync()).Contains("FAILED_PRECONDITION"))) throw new CloudException("özet aynı anda değişti", true);
        await Check(res, "yazılamadı");
    }

    static async Task<List<string>> ListAsync(string uid, string col)
    {
        var names = new List<string>();
        string? token = null;
        do
        {
            // Pages of 300 with a field mask on n only, following nextPageToken until none is
            // returned.
            var url = $"{Api}{Project}/users/{uid}/{col}?pageSize=300&mask.fieldPaths=n" + (token != null ? "&pageToken=" + Uri.EscapeDataString(token) : "");
            using var res = await SendAsync(HttpMethod.Get, url, null);
            await Check(res, "liste alınamadı");
            var doc = JsonNode.Parse(await res.Content.ReadAsStringAsync())!;
            foreach (var d in doc["documents"]?.AsArray() ?? []) names.Add(d!["name"]!.GetValue<string>());
            token = doc["nextPageToken"]?.GetValue<string>();
        } while (token != null);
        return names;
    }

    static async Task Check(HttpResponseMessage res, string what)
    {
        if (res.IsSuccessStatusCode) return;
        var body = await res.Content.ReadAsStringAsync();
        // At most 300 characters of the response body are logged.
        Log.Write("bulut", $"{what} ({(int)res.StatusCode}): {body[..Math.Min(300, body.Length)]}");
        var message = res.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => L.T("Bulut yedeğine erişilemedi (izin yok).", "Couldn't access the cloud backup (no permission)."),
            (HttpStatusCode)429 => L.T("Bulut şu an çok yoğun; biraz sonra yeniden denerim.", "The cloud is busy right now; I'll try again shortly."),
            _ => L.T($"Bulut yedeği yazılamadı ({(int)res.StatusCode}).", $"Couldn't write the cloud backup ({(int)res.StatusCode})."),
        };
        throw new CloudException(message);
    }

    // --- Yardımcılar ---

    static JsonObject Put(string path, JsonObject fields) => new() { ["update"] = new JsonObject { ["name"] = Name(path), ["fields"] = fields } };

    /// <summary>
    /// Yields commits of at most 400 writes, closing a batch when the next write would pass
    /// 8,000,000 characters of JSON. For example, writes of 3,000,000 characters each go two per
    /// batch; a single larger write still goes alone.
    /// </summary>
    static IEnumerable<JsonArray> Batches(List<JsonObject> writes)
    {
        var batch = new JsonArray();
        long size = 0;
        foreach (var w in writes)
        {
            var s = w.ToJsonString().Length;
            if (batch.Count > 0 && (size + s > 8_000_000 || batch.Count >= 400))
            {
                yield return batch;
                batch = new JsonArray();
                size = 0;
            }
            batch.Add(w);
            size += s;
        }
        if (batch.Count > 0) yield return batch;
    }

    static JsonNode Bytes(byte[] b) => new JsonObject { ["bytesValue"] = Convert.ToBase64String(b) };
    /// <summary>
    /// Objects become mapValue recursively, strings stringValue and numbers integerValue via Num,
    /// so fractions are truncated; booleans, arrays and null become nullValue.
    /// </summary>
    static JsonNode Fs(JsonNode? n) => n switch
    {
        JsonObject o => new JsonObject { ["mapValue"] = new JsonObject { ["fields"] = new JsonObject(o.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)Fs(p.Value)))) } },
        JsonValue v when v.GetValueKind() == JsonValueKind.String => new JsonObject { ["stringValue"] = v.GetValue<string>() },
        JsonValue v when v.GetValueKind() == JsonValueKind.Number => new JsonObject { ["integerValue"] = Num(v).ToString() },
        _ => new JsonObject { ["nullValue"] = null },
    };
    static JsonNode Fs(Dictionary<string, JsonObject> map) => Fs(new JsonObject(map.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value.DeepClone()))));
    static JsonNode Fs(string s) => new JsonObject { ["stringValue"] = s };
    static JsonNode Fs(long n) => new JsonObject { ["integerValue"] = n.ToString() };
    /// <summary>
    /// Reverses Fs; the last branch handles a document's fields object itself, a map from names to
    /// typed values, by converting each value.
    /// </summary>
    static JsonNode? Plain(JsonNode? f) => f is not JsonObject o ? null
        : o["mapValue"] is JsonObject m ? Plain(m["fields"] ?? new JsonObject()) ?? new JsonObject()
        : o["stringValue"] is JsonValue s ? (JsonNode)s.GetValue<string>()
        : o["integerValue"] is JsonValue i ? (JsonNode)long.Parse(i.GetValue<string>())
        : o.ContainsKey("nullValue") ? null
        : (JsonNode)new JsonObject(o.Select(p => KeyValuePair.Create(p.Key, Plain(p.Value))));

    /// <summary>
    /// A signature that ignores the slot's volatile fields; an all-volatile slot always gets the
    /// same empty signature, so its changes never count as real ones in PushOnceAsync.
    /// </summary>
    static string Sig(Slot slot, JsonNode? n)
    {
        if (slot.AllVolatile) return "";
        if (slot.Volatile.Length == 0 || n is not JsonObject o) return Sha(n?.ToJsonString() ?? "null");
        var copy = (JsonObject)o.DeepClone();
        foreach (var k in slot.Volatile) copy.Remove(k);
        return Sha(copy.ToJsonString());
    }

    /// <summary>
    /// The display count stored in the manifest: array length, the length of an items array, or
    /// rooms without a del mark when pages exist.
    /// </summary>
    static long Count(JsonNode? n) => n switch
    {
        JsonArray a => a.Count,
        JsonObject o when o["items"] is JsonArray items => items.Count,
        JsonObject o when o["rooms"] is JsonArray rooms && o["pages"] != null => rooms.Count(x => x?["del"] == null),
        _ => 0,
    };

    /// <summary>
    /// An unknown key maps to itself.
    /// </summary>
    static string CatOf(string key) => AllSlots.FirstOrDefault(s => s.Key == key)?.Cat ?? key;

    /// <summary>
    /// Keeps only object-valued entries and deep-clones them, so callers can edit the result
    /// without touching the parsed manifest.
    /// </summary>
    static Dictionary<string, JsonObject> Map(JsonNode? n) => n is not JsonObject o ? new()
        : o.Where(p => p.Value is JsonObject).ToDictionary(p => p.Key, p => (JsonObject)p.Value!.DeepClone());

    /// <summary>
    /// integerValue arrives as a string, so numeric strings parse too; fractional numbers are
    /// truncated and anything else gives 0.
    /// </summary>
    static long Num(JsonNode? n)
    {
        if (n is not JsonValue v) return 0;
        if (v.TryGetValue<string>(out var s)) return long.TryParse(s, out var r) ? r : 0;
        if (v.GetValueKind() != JsonValueKind.Number) return 0;
        var text = v.ToJsonString();
        return long.TryParse(text, out var i) ? i : double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? (long)d : 0;
    }
    static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    /// <summary>
    /// The first 32 uppercase hex characters of SHA-256, that is 128 bits.
    /// </summary>
    static string Sha(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..32];

    static byte[] Gzip(byte[] data) { using var ms = new MemoryStream(); using (var gz = new GZipStream(ms, CompressionLevel.SmallestSize)) gz.Write(data); return ms.ToArray(); }
    static string Gunzip(byte[] data) { using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress); using var r = new StreamReader(gz, Encoding.UTF8); return r.ReadToEnd(); }
    static List<byte[]> Chunk(byte[] data)
    {
        var parts = new List<byte[]>();
        // For example, 2,000,000 bytes give three parts of 960,000, 960,000 and 80,000 bytes.
        for (var i = 0; i < data.Length; i += PartSize) parts.Add(data[i..Math.Min(data.Length, i + PartSize)]);
        if (parts.Count == 0) parts.Add([]);
        return parts;
    }

    /// <summary>
    /// Uses the MachineGuid registry value when present and falls back to the machine name; either
    /// way the result is the first 12 hex characters of its hash, in lower case.
    /// </summary>
    static string MachineId()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (k?.GetValue("MachineGuid") is string id && id.Length > 0) return Sha(id)[..12].ToLowerInvariant();
        }
        catch { }
        return Sha(Environment.MachineName)[..12].ToLowerInvariant();
    }
}
