/*
 * Sign-in handling for the main flavor and persistence of the sync state: SyncState lives in
 * durum.json, and one gzipped base copy per slot lives under taban, which the three-way merge uses
 * as the last agreed version. Load reads the state once per process, Save replaces the file
 * through a temporary file, and Reset clears versions and base copies when the account changes.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Welvavel;

static partial class CloudSync
{
    public static bool RemotePending { get; private set; }
    public static string? LastError { get; private set; }
    public static event Action? Changed;

    /// <summary>Buluta giriş yapıldı: daha önce bu bilgisayarda eşitlenmişse bir şey yapma; bulutta yedek yoksa ilk yedeği al, varsa kullanıcıya sor.</summary>
    public static async Task<object?> OnSignedInAsync()
    {
        if (!Enabled) return null;
        Load();
        if (state.Uid != SettingsStore.Current.AccountId) Reset(SettingsStore.Current.AccountId);
        if (state.V.Count > 0) return null; // önceden eşitlenmiş
        var (remote, _) = await ReadManifestAsync();
        var slots = Map(remote?["slots"]);
        if (slots.Count == 0) { await PushAsync(true); return null; } // yedek yok: bu bilgisayarı ilk yedek al
        RemotePending = true; Changed?.Invoke(); // yedek var, ama önce kullanıcı ne istiyor bilemem: sormadan üstüne yazmıyorum
        if (asked) return null; // oturumda bir kez sormak yetiyor
        asked = true;
        // The newest entry by time supplies the time and device shown to the user; per-device
        // screen time slots are left out of the category counts.
        var newest = slots.Values.OrderByDescending(e => Num(e["t"])).First();
        return new
        {
            Time = Num(newest["t"]),
            Device = Str(newest["d"]),
            Categories = slots.Where(kv => !kv.Key.StartsWith("ekran-suresi-")).ToDictionary(kv => CatOf(kv.Key), kv => Num(kv.Value["c"])),
        };
    }

    // --- Birleştirme ---

    static void Load()
    {
        // Loaded once per process; later changes to the file on disk are not read again.
        if (loaded) return;
        loaded = true;
        Directory.CreateDirectory(Path.Combine(Dir, "taban"));
        // An unreadable state file is logged and replaced by a fresh state, which makes every slot
        // look unsynced.
        try { if (File.Exists(Path.Combine(Dir, "durum.json"))) state = JsonSerializer.Deserialize<SyncState>(File.ReadAllText(Path.Combine(Dir, "durum.json")), Json.Options) ?? new(); }
        catch (Exception ex) { Log.Write("bulut", "durum okunamadı: " + ex.Message); state = new(); }
    }
    static void Save()
    {
        // Writing to a temporary file and moving it over the old one means the state file is never
        // left half written.
        try { var p = Path.Combine(Dir, "durum.json"); File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(state, Json.Options)); File.Move(p + ".tmp", p, true); }
        catch (Exception ex) { Log.Write("bulut", "durum yazılamadı: " + ex.Message); }
    }
    static void Reset(string uid) { state = new SyncState { Uid = uid }; try { foreach (var f in Directory.GetFiles(Path.Combine(Dir, "taban"))) File.Delete(f); } catch { } Save(); }

    static string BasePath(string key) => Path.Combine(Dir, "taban", key + ".json.gz");
    static void SaveBase(string key, JsonNode? n) { try { File.WriteAllBytes(BasePath(key), Gzip(Encoding.UTF8.GetBytes(n?.ToJsonString() ?? "null"))); } catch (Exception ex) { Log.Write("bulut", "taban yazılamadı: " + ex.Message); } }
    /// <summary>
    /// Any read or parse failure gives null, which a merge treats like a missing base.
    /// </summary>
    static JsonNode? LoadBase(string key) { try { return File.Exists(BasePath(key)) ? JsonNode.Parse(Gunzip(File.ReadAllBytes(BasePath(key)))) : null; } catch { return null; } }

    static JsonNode? SafeRead(Slot s)
    {
        // A read failure is logged and rethrown as IOException, so the push or merge aborts
        // instead of treating the slot as empty.
        try { return s.Read(); }
        catch (Exception ex) { Log.Write("bulut", s.Key + " okunamadı: " + ex.Message); throw new IOException(ex.Message); }
    }

    /// <summary>
    /// The file's modification time in Unix milliseconds, or 0 when the file is missing.
    /// </summary>
    static long LocalTime(Slot s) { var p = Paths.Of(s.File); return File.Exists(p) ? new DateTimeOffset(File.GetLastWriteTimeUtc(p)).ToUnixTimeMilliseconds() : 0; }
    static JsonNode? ReadJson(string file) { var p = Paths.Of(file); return File.Exists(p) ? JsonNode.Parse(File.ReadAllText(p)) : null; }
    /// <summary>
    /// Null is written as an empty array; settings.json is copied to a backup before it is
    /// replaced.
    /// </summary>
    static void WriteJson(string file, JsonNode? n) { var p = Paths.Of(file); var t = p + ".tmp"; File.WriteAllText(t, (n ?? new JsonArray()).ToJsonString()); if (file == "settings.json" && File.Exists(p)) File.Copy(p, Paths.Of("settings.bak.json"), true); File.Move(p + ".tmp", p, true); }
    static JsonNode? Strip(JsonObject? o, HashSet<string> keys) { if (o != null) foreach (var k in keys) o.Remove(k); return o; }

    sealed class CloudException(string message, bool conflict = false) : Exception(message)
    {
        public bool Conflict { get; } = conflict;
    }

    sealed class SyncState
    {
        /// <summary>
        /// Times are in Unix milliseconds; V, H, S and Pushed hold, per slot key, the version, the
        /// content hash, the signature and the last push time.
        /// </summary>
        public long LastSync { get; set; }
        public long LastCheck { get; set; }
        public long Restarted { get; set; }
        public string Uid { get; set; } = "";
        public Dictionary<string, long> V { get; set; } = [];
        public Dictionary<string, string> H { get; set; } = [];
        public Dictionary<string, string> S { get; set; } = [];
        public Dictionary<string, long> Pushed { get; set; } = [];
    }
}
