using System.Text;

namespace Welvavel;

/// Milestones that take time. Progress persists; unlocking is announced through
/// Log and the Unlocked event.
internal static class Achievements
{
    private const string File = "basarimlar.json";
    private static readonly object Gate = new();

    // the full catalogue: id, counter key, target count
    public static readonly (string Id, string Key, int N)[] Defs =
    [
        ("hello", "chat", 1), ("chatty", "chat", 100), ("voice", "voice", 1),
        ("focus1", "focus", 1), ("focus10", "focus", 10),
        ("todo10", "todo", 10), ("note", "memo", 1), ("routine", "routine", 1),
        ("clip50", "clip", 50), ("finance", "fin", 1),
        ("costume", "costume", 1), ("dance", "dance", 10),
        ("explorer", "panels", 6),
        ("week", "days", 7), ("month", "days", 30),
        ("early", "early", 1), ("night", "night", 1),
        ("tickle", "tickle", 1), ("shy", "shy", 1),
    ];

    // distinct-value sets (panels / days): the same panel twice is no more than once.
    static readonly HashSet<string> SetKeys = ["days", "panels"];
    // counters that are hit from the UI
    public static readonly HashSet<string> UiKeys = ["panels", "tickle", "dance", "shy"];

    private static readonly Dictionary<string, string> Desc = new()
    {
        ["hello"] = "İlk merhaba: ilk mesaj",
        ["chatty"] = "Geveze: 100 mesaj",
        ["voice"] = "Sesini duydum: ilk sesli komut",
        ["focus1"] = "İlk odak: bir odak turu",
        ["focus10"] = "Derin odak: 10 odak turu",
        ["todo10"] = "İş bitirici: 10 iş tamamla",
        ["note"] = "Not defteri: ilk not",
        ["routine"] = "Otomatik pilot: bir rutin çalıştır",
        ["clip50"] = "Kopyala yapıştır: 50 şey kopyala",
        ["finance"] = "Hesabını bilen: ilk gelir/gider kaydı",
        ["costume"] = "Gardırop: Welvavel'e kostüm giydir",
        ["dance"] = "Dans pisti: müzikle 10 dakika dans",
        ["explorer"] = "Kaşif: dock'ta 6 farklı araç aç",
        ["week"] = "Bir haftalık dost: 7 farklı gün",
        ["month"] = "Sadık dost: 30 farklı gün",
        ["early"] = "Erkenci: sabah 7'den önce konuş",
        ["night"] = "Gece kuşu: gece 2-5 arası konuş",
        ["tickle"] = "Gıdı gıdı: Welvavel'e art arda dokun",
        ["shy"] = "Utangaç: imleci Welvavel'in üstünde kıpırdatmadan tutup onu üst üste üç kez utandır",
    };

    // secret until earned: ForAi doesn't name their target - a surprise isn't a
    // surprise once it's been said.
    static readonly HashSet<string> Secret = ["early", "night", "tickle", "shy"];

    // the achievements are a handful of plain counters plus which ids are open
    private sealed class AchvData
    {
        public Dictionary<string, long> N { get; set; } = new();
        public Dictionary<string, long> Unlocked { get; set; } = new();
        // distinct-value sets ("hangi günlerde açtım"): oturum içi HashSet<string>
        // hangi gün/panel olduğunu düşürüyordu, sayılar aynı kalıyordu
        public Dictionary<string, List<string>> Sets { get; set; } = new();
        /// <summary>
        /// Persisted with the rest, so seeding survives restarts.
        /// </summary>
        public bool Seeded { get; set; }
    }

    static AchvData data;
    /// <summary>
    /// Loaded lazily on first access; every caller reaches it under Gate.
    /// </summary>
    private static AchvData D => data ??= Store.Load<AchvData>(File);

    public static event Action<string> Unlocked; // achievement id

    /// <summary>
    /// Set keys count distinct stored values; every other key reads its plain running total, 0 when
    /// absent.
    /// </summary>
    private static long Count(string key)
        => SetKeys.Contains(key) ? (D.Sets.TryGetValue(key, out var l) ? l.Count : 0) : D.N.GetValueOrDefault(key);

    public static void Hit(string key, string value = null, int add = 1)
    {
        List<string> fresh;
        lock (Gate)
        {
            if (SetKeys.Contains(key))
            {
                // Set counters ignore null or blank values; without one, "days" and "panels" never
                // move.
                if (string.IsNullOrWhiteSpace(value)) return;
                if (!D.Sets.TryGetValue(key, out var have)) D.Sets[key] = have = [];
                // A repeated value returns before Check and Save, so revisiting a day or panel
                // neither counts nor writes the file.
                if (have.Contains(value)) return;
                have.Add(value);
                // the biggest caps are 30 days / 6 panels: 60 is headroom enough
                if (have.Count > 60) have.RemoveAt(0);
            }
            else D.N[key] = D.N.GetValueOrDefault(key) + add;
            // Check runs on every hit, including duplicate-free set adds, and returns only ids not
            // already unlocked, so each id is announced once.
            fresh = Check();
            Store.Save(File, D);
        }
        // Log and the event run outside the lock, so handlers may call back into Hit or Has
        // without blocking.
        foreach (var id in fresh)
        {
            Log.Write("başarım", id);
            Unlocked?.Invoke(id);
        }
    }

    // call under lock
    private static List<string> Check()
    {
        var fresh = new List<string>();
        foreach (var (id, key, n) in Defs)
            if (!D.Unlocked.ContainsKey(id) && Count(key) >= n)
            {
                // The unlock moment is kept in Unix seconds; ForAi turns it back into a local
                // date.
                D.Unlocked[id] = Time.Now;
                fresh.Add(id);
            }
        return fresh;
    }

    // the achievements dock panel's view: progress is capped at the target,
    // unlockedAt stays 0 while locked
    public static object Snapshot()
    {
        // Progress is capped at the target, so 45 of 30 days shows 30/30.
        lock (Gate) return Defs.Select(d => new
        {
            id = d.Id, n = d.N,
            progress = Math.Min(Count(d.Key), d.N),
            unlockedAt = D.Unlocked.GetValueOrDefault(d.Id),
        }).ToList();
    }

    public static bool Has(string id) { lock (Gate) return D.Unlocked.ContainsKey(id); }
    public static string[] UnlockedIds() { lock (Gate) return D.Unlocked.Keys.ToArray(); }

    public static string ForAi()
    {
        lock (Gate)
        {
            var open = Defs.Where(d => D.Unlocked.ContainsKey(d.Id)).ToList();
            var sb = new StringBuilder();
            sb.AppendLine($"Başarımlar (dock → Başarımlar): {open.Count}/{Defs.Length} açık. Her başarım bir kostüm de açar.");
            if (open.Count > 0)
                sb.AppendLine("Açılanlar: " + string.Join("; ", open.Select(
                    d => $"{Desc[d.Id]} ({DateTimeOffset.FromUnixTimeSeconds(D.Unlocked[d.Id]).LocalDateTime:yyyy-MM-dd})")));
            var shut = Defs.Where(d => !D.Unlocked.ContainsKey(d.Id)).ToList();
            // Secret milestones appear only as an unnamed entry until unlocked, so neither their
            // goal nor their progress is shown.
            if (shut.Count > 0)
                sb.AppendLine("Kilitli: " + string.Join("; ", shut.Select(
                    d => Secret.Contains(d.Id) ? "gizli bir başarım (ipucu verme)" : $"{Desc[d.Id]} ({Math.Min(Count(d.Key), d.N)}/{d.N})")));
            return sb.ToString().TrimEnd();
        }
    }

    // history was written long before the catalogue: fill gaps, never subtract,
    // and only once
    public static void Seed(Func<Dictionary<string, long>> counts)
    {
        lock (Gate)
        {
            // Seeding runs at most once; Seeded is persisted, so a later call with bigger counts
            // is ignored.
            if (D.Seeded) return;
            try
            {
                // Counts only ever rise: a seeded 40 chats over a stored 55 keeps 55. A throwing
                // source still marks the data seeded.
                foreach (var (key, n) in counts())
                    if (n > D.N.GetValueOrDefault(key)) D.N[key] = n;
            }
            catch (Exception e) { Log.Write("başarım", "doldurulamadı: " + e.Message); }
            D.Seeded = true;
            // Unlock ids are recorded but discarded, so neither Log nor Unlocked fires for
            // milestones the seeded history already meets.
            Check(); // an old history shouldn't flood a fresh install
            Store.Save(File, D);
        }
    }

    // one distinct entry per calendar day
    public static void Today() => Hit("days", DateTime.Today.ToString("yyyy-MM-dd"));

    public static void Chat()
    {
        // Night covers 02:00 to 04:59, early 05:00 to 06:59; a chat at 01:59 or 07:00 counts
        // toward neither.
        var h = DateTime.Now.Hour;
        if (h is >= 2 and < 5) Hit("night");
        if (h is >= 5 and < 7) Hit("early");
        Hit("chat");
    }
}
