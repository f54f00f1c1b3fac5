/*
 * Sync configuration: endpoint and limits, shared state fields, and the slot table that maps each
 * sync key to a category, a local file and Read and Write delegates. Read produces the JSON that
 * goes to the cloud; Write applies a merged result while keeping machine-local parts. Settings
 * keep their LocalSettings keys, finance keeps the two fields it strips on read, private rooms
 * keep rooms not marked for sync, and notes rewrite attachment paths. Active drops skipped
 * categories and, in the Rooms flavor, keeps only private rooms. BlobRefs collects note
 * attachments for upload and leaves out screen captures.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welvavel;

static partial class CloudSync
{
    internal const string Project = "projects/YOUR_FIREBASE_PROJECT/databases/(default)/documents";
    /// <summary>WELVAVEL_FIRESTORE_URL points the document store at another address (a local stand-in).</summary>
    internal static readonly string Api = Environment.GetEnvironmentVariable("WELVAVEL_FIRESTORE_URL") is { Length: > 0 } u ? u : "https://firestore.googleapis.com/v1/";
    /// <summary>
    /// 960,000 bytes per part, below Firestore's 1 MiB document size limit.
    /// </summary>
    const int PartSize = 960000;
    const int CommitBytes = 6000000;
    /// <summary>
    /// A single attachment may be at most 10 MiB, and all attachments together at most 64 MiB.
    /// </summary>
    const long BlobMax = 10485760L;
    const long BlobBudget = 67108864L;
    const int ClipCloudMax = 10;
    /// <summary>
    /// Push spacing and check interval for Tick, and the hold-back time for volatile-only changes
    /// in PushOnceAsync.
    /// </summary>
    static readonly TimeSpan PushEvery = TimeSpan.FromMinutes(5), CheckEvery = TimeSpan.FromMinutes(15), QuietPush = TimeSpan.FromHours(6);
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(120) };
    /// <summary>
    /// Allows one cloud operation at a time; pushes and checks skip when it is taken, while
    /// DeleteAllAsync waits for it.
    /// </summary>
    static readonly SemaphoreSlim gate = new(1, 1);

    sealed class Slot
    {
        /// <summary>
        /// Key names the cloud documents and state entries, Cat is matched against CloudSkip, and
        /// File supplies the modification time used in a merge.
        /// </summary>
        public required string Key, Cat, File;
        /// <summary>Bilgisayara özel alanlar; gitmez, gelince kendininki kalır.</summary>
        public string[] Volatile = [];
        public bool AllVolatile;
        public required Func<JsonNode?> Read;
        public required Action<JsonNode?> Write;
        /// <summary>Yazılırken eli kolu bağlı alanlara dokun.</summary>
        public Action<JsonNode?, JsonNode?, JsonNode?>? Fix;
    }

    static readonly string Dir = Paths.Of("bulut");
    static SyncState state = new();
    static bool loaded, dirty, busy, asked;
    static long lastPush;
    static string? deviceId;
    /// <summary>
    /// Settings keys that never leave this machine: Read strips them and Write keeps the local
    /// values.
    /// </summary>
    static readonly HashSet<string> LocalSettings = ["monitorId", "monitorName", "geminiKey", "openAiKey", "claudeOk", "claudePath", "modelCache",
        "accountId", "accountEmail", "accountName", "accountProvider", "accountRefresh", "accountVerified", "accountPremium", "accountPremiumSource", "accountPremiumCheckedAt", "accountPremiumUntil", "accountPremiumCancel", "accountPremiumTrial", "accountPremiumSince", "accountSupporter",
        "voiceMic", "recMicId", "audioRecMic", "audioFolder", "voiceGpuFailed", "voiceGpuDriver", "voiceGpuOkDriver",
        "ollamaCpu", "gitRepos", "gitCurrent", "shotsFolder", "clipsFolder", "lastVersion", "notesPending", "notesFrom", "calendars", "mailAccounts", "mailGoogleClientId", "mailGoogleClientSecret", "mailMicrosoftClientId", "gpuShare", "drawFps", "cloudSync", "cloudSkip", "crossClipSeen", "welvavelAudioHealed", "uiZoom", "sensorsTold", "quitAppLast", "autostartWanted", "roomPinned", "roomSize", "roomW", "roomH", "roomOverlay", "roomOverlayGames", "roomOverlayPos", "roomOverlayDim", "roomNotify", "roomOpacity", "detached"];
    /// <summary>
    /// Still sent with settings, but a change limited to these keys does not by itself force a push
    /// within QuietPush; the settings Fix keeps the larger counters and the earliest firstSeen.
    /// </summary>
    static readonly string[] SettingsVolatile = ["dockSeconds", "interactions", "lastInteraction", "lastMissYou", "nextMissYou", "lastMissYouLine", "winNotifySeen", "modelSeen", "tidyLastCheck", "firstSeen"];

    /// <summary>Kullanıcının açıp kapatabildiği eşitleme kategorileri.</summary>
    public static readonly string[] Categories = ["settings", "chats", "notes", "clips", "shortcuts", "todos", "routines", "finance", "reminders", "music", "achievements", "screentime", "privrooms"];

    /// <summary>
    /// The settings Write keeps local-only keys, removes every other key and then copies in the
    /// merged values; the per-device screen time slot is added separately in AllSlots.
    /// </summary>
    static readonly List<Slot> Slots = [
        new() { Key = "ayarlar", Cat = "settings", File = "settings.json", Volatile = SettingsVolatile,
            Read = () => Strip(ReadJson("settings.json") as JsonObject, LocalSettings),
            Write = n => { var o = ReadJson("settings.json") as JsonObject ?? []; foreach (var k in o.Select(p => p.Key).Where(k => !LocalSettings.Contains(k)).ToList()) o.Remove(k); if (n is JsonObject r) foreach (var p in r) if (!LocalSettings.Contains(p.Key)) o[p.Key] = p.Value?.DeepClone(); WriteJson("settings.json", o); },
            // Kullanım sayaçları her bilgisayarda birikir, buluta en son gönderen ezmesin: büyüğü kalır. İlk açılış en eskisi.
            Fix = (m, l, c) => { if (m is not JsonObject o) return; foreach (var k in new[] { "dockSeconds", "interactions", "lastInteraction" }) o[k] = Math.Max(Num(l?[k]), Num(c?[k])); var a = Num(l?["firstSeen"]); var b = Num(c?["firstSeen"]); if (a > 0 || b > 0) o["firstSeen"] = a > 0 && b > 0 ? Math.Min(a, b) : Math.Max(a, b); } },
        JsonSlot("sohbetler", "chats", "sohbetler.json"),
        new() { Key = "notlar", Cat = "notes", File = "notlar.json", Read = () => NoteFiles(ReadJson("notlar.json"), true), Write = n => WriteJson("notlar.json", NoteFiles(n?.DeepClone(), false)) },
        // Pano ve kısayollar diskte şifreli durabiliyor; buluta düz JSON olarak gider.
        new() { Key = "pano", Cat = "clips", File = "pano.dat", Read = () => { var b = ClipHistory.ReadPlain(); return ClipTexts(b != null ? JsonNode.Parse(b) : null); }, Write = n => ClipHistory.WritePlain(Encoding.UTF8.GetBytes(ClipMerge(n).ToJsonString())) },
        new() { Key = "kisayollar", Cat = "shortcuts", File = "kisayollar.dat", Read = () => TextShortcuts.ReadPlain() is { } b ? JsonNode.Parse(b) : null, Write = n => TextShortcuts.WritePlain(Encoding.UTF8.GetBytes((n ?? new JsonArray()).ToJsonString())) },
        new() { Key = "toplantilar", Cat = "notes", File = "toplantilar.json", Read = () => ReadJson("toplantilar.json"), Write = n => WriteJson("toplantilar.json", n ?? new JsonObject()) },
        JsonSlot("yapilacaklar", "todos", "yapilacaklar.json"),
        JsonSlot("rutinler", "routines", "rutinler.json"),
        JsonSlot("basarimlar", "achievements", "basarimlar.json"),
        new() { Key = "finans", Cat = "finance", File = "finans.json",
            Read = () => Strip(ReadJson("finans.json") as JsonObject, ["binanceKey", "binanceSecret"]),
            Write = n => { var cur = ReadJson("finans.json") as JsonObject; var o = n?.DeepClone() as JsonObject ?? []; o.Remove("binanceKey"); o.Remove("binanceSecret"); foreach (var k in new[] { "binanceKey", "binanceSecret" }) if (cur?[k] is { } v) o[k] = v.DeepClone(); WriteJson("finans.json", o); } },
        JsonSlot("hatirlatmalar", "reminders", "reminders.json"),
        JsonSlot("muzik", "music", "muzik-gecmisi.json"),
        new() { Key = "ozel-odalar", Cat = "privrooms", File = Path.Combine("rooms", "ozel.json"), Read = () => PvCloud(ReadJson(Path.Combine("rooms", "ozel.json"))), Write = PvWrite },
    ];

    static readonly string[] PvLists = ["rooms", "pages", "msgs"];

    /// <summary>Buluta giden parça: yalnızca eşitlenen odalar ve onların sayfaları, mesajları.</summary>
    internal static JsonNode? PvCloud(JsonNode? all)
    {
        if (all is not JsonObject o) return null;
        var rooms = o["rooms"] as JsonArray ?? [];
        // Rooms are synced only when their sync flag is true; pages and messages go along when
        // their room field names a synced room.
        var sync = new HashSet<string>(rooms.Where(PvSync).Select(PvId).OfType<string>());
        // With no synced room the slot reads as null, so nothing is uploaded for it.
        if (sync.Count == 0) return null;
        var c = new JsonObject { ["v"] = 1 };
        foreach (var k in PvLists) c[k] = new JsonArray((o[k] as JsonArray ?? []).Where(x => x is JsonObject && PvId(x) is { } id && (k == "rooms" ? sync.Contains(id) : (PvRoomOf(x) is { } r && sync.Contains(r)))).Select(x => x!.DeepClone()).ToArray());
        var pages = (JsonArray)c["pages"]!;
        // Çok büyükse en büyük çizimlerden başlayarak gövde yerine yalnızca işaret gider.
        if (c.ToJsonString().Length > 4_000_000)
            foreach (var p in pages.OfType<JsonObject>().Where(p => p["t"]?.GetValue<string>() == "draw" && p["body"] != null).OrderByDescending(p => p["body"]!.ToJsonString().Length).ToList())
            {
                // The largest drawing bodies are replaced with a marker one by one until the JSON
                // is at most 4,000,000 characters; PvWrite puts the local full body back.
                p["body"] = new JsonObject { ["big"] = true };
                Log.Write("bulut", "özel oda çizimi çok büyük, buluta yalnızca adı gider: " + PvId(p));
                if (c.ToJsonString().Length <= 4_000_000) break;
            }
        return c;
    }

    internal static void PvWrite(JsonNode? merged)
    {
        // Eşitlenmeyen yerel odalar olduğu gibi kalır; buluttan gelenler onların yanına eklenir.
        var o = ReadJson(Path.Combine("rooms", "ozel.json")) as JsonObject ?? [];
        var rooms = o["rooms"] as JsonArray ?? [];
        // The set holds rooms that are not marked for sync, so they are kept locally as they are.
        var localOnly = new HashSet<string>(rooms.Where(x => !PvSync(x)).Select(PvId).OfType<string>());
        var c = new JsonObject { ["v"] = 1 };
        foreach (var k in PvLists)
        {
            var a = new JsonArray();
            var seen = new HashSet<string>();
            // Items of local-only rooms come first, and seen ensures each id appears once per
            // list.
            foreach (var x in o[k] as JsonArray ?? [])
            {
                if (PvId(x) is not { } id || !(k == "rooms" ? localOnly.Contains(id) : (PvRoomOf(x) is { } r && localOnly.Contains(r))) || !seen.Add(id)) continue;
                a.Add(x!.DeepClone());
            }
            // Local items by id (first wins), used to restore full drawing bodies that arrived
            // only as a marker.
            var big = (o[k] as JsonArray ?? []).OfType<JsonObject>().Where(x => PvId(x) != null).GroupBy(x => PvId(x)!).ToDictionary(g => g.Key, g => g.First());
            foreach (var x in merged?[k] as JsonArray ?? [])
            {
                // Merged items are skipped when they belong to a local-only room or their id was
                // already taken.
                if (x is not JsonObject j || PvId(x) is not { } id || (k != "rooms" && PvRoomOf(x) is { } room && localOnly.Contains(room)) || !seen.Add(id)) continue;
                var d = (JsonObject)j.DeepClone();
                // A marker from the cloud is replaced with the local full body when one exists.
                if (d["body"]?["big"] != null && big.TryGetValue(id, out var e) && e["body"] is JsonObject f && f["big"] == null) d["body"] = f.DeepClone();
                a.Add(d);
            }
            c[k] = a;
        }
        RoomStore.WritePv(c.ToJsonString());
    }

#pragma warning disable IDE1006
    /// <summary>
    /// Only a JSON true counts; a missing flag or any other value means the room is not synced.
    /// </summary>
    static bool PvSync(JsonNode? r) => r?["sync"] is JsonValue v && v.GetValueKind() == JsonValueKind.True;
    static string? PvId(JsonNode? x) => x?["id"] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    static string? PvRoomOf(JsonNode? x) => x?["room"] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
#pragma warning restore IDE1006

    static Slot JsonSlot(string key, string cat, string file) =>
        new() { Key = key, Cat = cat, File = file, Read = () => ReadJson(file), Write = n => WriteJson(file, n ?? new JsonArray()) };

    /// <summary>
    /// The screen time slot key includes this device's id, so each machine has its own cloud
    /// document; it is all volatile.
    /// </summary>
    static IEnumerable<Slot> AllSlots => Slots.Append(new Slot { Key = "ekran-suresi-" + DeviceId, Cat = "screentime", File = "ekran-suresi.json", AllVolatile = true, Read = () => ReadJson("ekran-suresi.json"), Write = n => WriteJson("ekran-suresi.json", n ?? new JsonObject()) });
    /// <summary>
    /// In the Rooms flavor only the private rooms category is synced.
    /// </summary>
    static IEnumerable<Slot> Active => AllSlots.Where(s => !SettingsStore.Current.CloudSkip.Contains(s.Cat) && (!Flavor.Rooms || s.Cat == "privrooms"));

    static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".mov", ".webm", ".avi", ".wmv", ".m4v" };

    /// <summary>Ekran kaydı ve anlık çekim; buluta gitmez.</summary>
    static bool IsCapture(string copy, string? original)
    {
        static string Pics(string sub) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), sub);
        static string Vids(string sub) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), sub);
        // Video files always count as captures, whatever their folder.
        if (VideoExt.Contains(Path.GetExtension(copy))) return true;
        // Without an original path, nothing else marks a file as a capture.
        if (string.IsNullOrEmpty(original) || Path.GetDirectoryName(original) is not { Length: > 0 } dir) return false;
        var s = SettingsStore.Current;
        // A trailing separator is added to both sides so that a folder like "Welvavel2" is not taken
        // to be inside "Welvavel".
        var sep = Path.DirectorySeparatorChar;
        return new[] { s.ShotsFolder, s.ClipsFolder, Pics("Welvavel"), Vids("Welvavel"), Pics("Screenshots"), Vids("Captures") }
            .Where(d => !string.IsNullOrWhiteSpace(d)).Any(d => (dir + sep).StartsWith(d.TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase));
    }

    // Notlar bilgisayara göre yolları değişen ekler taşıyor; buluta yalnızca oradaki adları gidiyor.
    static JsonNode? NoteFiles(JsonNode? notes, bool toCloud)
    {
        // Edits the array in place. For example, with toCloud a copy at C:\x\a.png in note n1
        // becomes notlar/n1/a.png; applying Write turns it back into a path under
        // Paths.Data\notlar\n1.
        if (notes is not JsonArray arr) return notes;
        foreach (var n in arr)
        {
            var id = n?["id"]?.GetValue<string>();
            if (id == null || n!["files"] is not JsonArray files) continue;
            foreach (var f in files)
            {
                var copy = f?["copy"]?.GetValue<string>();
                if (string.IsNullOrEmpty(copy)) continue;
                var name = Path.GetFileName(copy.Replace('\\', '/'));
                f!["copy"] = toCloud ? "notlar/" + id + "/" + name : Path.Combine(Paths.Data, "notlar", id, name);
            }
        }
        return arr;
    }

    static IEnumerable<string> BlobRefs(string cat, JsonNode? n)
    {
        // Only the notes category yields references; backslashes are normalized to forward
        // slashes.
        if (n is not JsonArray arr) yield break;
        foreach (var x in arr)
            if (cat == "notes" && x?["files"] is JsonArray files)
                foreach (var f in files)
                {
                    var copy = f?["copy"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(copy) && !IsCapture(copy, f?["original"]?.GetValue<string>())) yield return copy.Replace('\\', '/');
                }
    }

    public static string MyDevice => DeviceId;
    public static async Task ClipPutAsync(JsonObject plain, List<byte[]> parts)
    {
        var writes = new JsonArray();
        // The parts and the pano/son summary go in one commit, with no precondition.
        for (var i = 0; i < parts.Count; i++) writes.Add(Put($"pano/p{i}", new JsonObject { ["data"] = Bytes(parts[i]) }));
        writes.Add(Put("pano/son", new JsonObject(plain.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)Fs(p.Value))))));
        using var res = await SendAsync(HttpMethod.Post, Api + Project + ":commit", new JsonObject { ["writes"] = writes });
        await Check(res, "pano yazılamadı");
    }
    public static async Task<JsonObject?> ClipGetAsync()
    {
        using var res = await SendAsync(HttpMethod.Get, Api + Name("pano/son"), null);
        // A 404 means nothing has been stored yet, so null is returned.
        if (res.StatusCode == HttpStatusCode.NotFound) return null;
        await Check(res, "pano okunamadı");
        return Plain(JsonNode.Parse(await res.Content.ReadAsStringAsync())!["fields"]) as JsonObject;
    }
    public static async Task<byte[]> ClipPartsAsync(int n)
    {
        // Returns an empty array when n is not positive or when any part is missing.
        if (n <= 0) return [];
        var docs = await BatchGetAsync([.. Enumerable.Range(0, n).Select(i => Name($"pano/p{i}"))], CancellationToken.None);
        using var ms = new MemoryStream();
        for (var i = 0; i < n; i++)
        {
            if (!docs.TryGetValue(Name($"pano/p{i}"), out var d)) return [];
            ms.Write(Convert.FromBase64String(d["data"]!["bytesValue"]!.GetValue<string>()));
        }
        return ms.ToArray();
    }
}
