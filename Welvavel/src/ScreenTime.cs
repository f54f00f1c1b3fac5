using System.Diagnostics;

namespace Welvavel;

/// <summary>Ekran süresi: her gün için etkin saniyeler, ön plandaki uygulamaya göre. Kayıt
/// "ekran-suresi.json"da gün anahtarıyla (yyyy-MM-dd) tutulur; bellekte birikir, dakikada bir ve
/// Flush ile yazılır. Odak turları da aynı günün kaydına eklenir.</summary>
static class ScreenTime
{
    const string File = "ekran-suresi.json";
    const int KeepDays = 60;

    public sealed class Day
    {
        public Dictionary<string, long> Apps { get; set; } = new();
        public int Tours { get; set; }
        /// <summary>Odak turlarının toplamı, dakika.</summary>
        public int TourMin { get; set; }
    }

    static readonly object gate = new();
    static Dictionary<string, Day>? days;
    static long unsaved;
    // Son görülen ön plan süreci ve adı; her tikte süreç adını yeniden okumamak için.
    static uint lastPid;
    static string lastLabel = "";

    public static bool On => SettingsStore.Current.ScreenTime;

    static Dictionary<string, Day> Days => days ??= Store.Load<Dictionary<string, Day>>(File);

    static string Key(DateTime d) => d.ToString("yyyy-MM-dd");

    /// <summary>Etkin geçen <paramref name="secs"/> saniyeyi ön plandaki uygulamaya yazar.</summary>
    public static void Tick(int secs, bool active)
    {
        if (!On || !active) return;
        string label;
        try { label = Label(Native.ForegroundPid()); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { label = "Windows"; }
        Add(DateTime.Today, label, secs);
    }

    static void Add(DateTime day, string label, int secs)
    {
        lock (gate)
        {
            var d = Days.TryGetValue(Key(day), out var x) ? x : Days[Key(day)] = new Day();
            d.Apps[label] = d.Apps.GetValueOrDefault(label) + secs;
            unsaved += secs;
        }
        if (unsaved >= 60) Flush();
    }

    static string Label(uint pid)
    {
        if (pid == 0) return "Windows";
        if (pid == lastPid) return lastLabel;
        string label;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            var desc = "";
            try { desc = p.MainModule?.FileVersionInfo.FileDescription?.Trim() ?? ""; } catch { }
            label = desc.Length > 0 ? desc : p.ProcessName;
        }
        catch (ArgumentException) { label = "Windows"; }
        lastPid = pid; lastLabel = label;
        return label;
    }

    /// <summary>Biten bir odak turunu (<paramref name="minutes"/> dakika) bugünün kaydına yazar.</summary>
    public static void Tour(int minutes)
    {
        lock (gate)
        {
            var d = Days.TryGetValue(Key(DateTime.Today), out var x) ? x : Days[Key(DateTime.Today)] = new Day();
            d.Tours++;
            d.TourMin += minutes;
            Store.Save(File, Days);
        }
    }

    /// <summary>Biriken süreyi yazar; KeepDays'ten eski günler silinir.</summary>
    public static void Flush()
    {
        lock (gate)
        {
            if (days == null || unsaved == 0 && days.Count <= KeepDays) return;
            var oldest = Key(DateTime.Today.AddDays(-KeepDays));
            foreach (var k in days.Keys.Where(k => string.CompareOrdinal(k, oldest) < 0).ToList()) days.Remove(k);
            Store.Save(File, days);
            unsaved = 0;
        }
    }

    /// <summary>Son <paramref name="n"/> gün (bugün dahil): toplam saniye, en çok kullanılan beş
    /// uygulama, odak turu sayısı ve süresi (dakika), kaydı olan gün sayısı.</summary>
    public static (long total, List<(string label, long sec)> top, int tourCount, int tourSec, int days) Totals(int n)
    {
        lock (gate)
        {
            var from = Key(DateTime.Today.AddDays(1 - n));
            var sel = Days.Where(kv => string.CompareOrdinal(kv.Key, from) >= 0).Select(kv => kv.Value).ToList();
            var apps = sel.SelectMany(d => d.Apps).GroupBy(a => a.Key).Select(g => (label: g.Key, sec: g.Sum(a => a.Value)))
                .OrderByDescending(a => a.sec).ToList();
            return (apps.Sum(a => a.sec), apps.Take(5).ToList(), sel.Sum(d => d.Tours), sel.Sum(d => d.TourMin), sel.Count(d => d.Apps.Count > 0));
        }
    }

    /// <summary>Süre metni: "1 sa 20 dk", "45 dk"; <paramref name="spoken"/> ise konuşma dilinde uzun hali.</summary>
    public static string Dur(long sec, bool spoken = false)
    {
        long h = sec / 3600, m = sec % 3600 / 60;
        if (spoken)
        {
            string tr = h > 0 ? (m > 0 ? $"{h} saat {m} dakika" : $"{h} saat") : $"{Math.Max(1, m)} dakika";
            string en = h > 0 ? (m > 0 ? $"{h} hours {m} minutes" : $"{h} hours") : $"{Math.Max(1, m)} minutes";
            return L.N(tr, en);
        }
        return h > 0 ? L.T($"{h} sa {m} dk", $"{h} h {m} min") : L.T($"{Math.Max(1, m)} dk", $"{Math.Max(1, m)} min");
    }

    /// <summary>Sohbete eklenen özet: bugün ve bu hafta.</summary>
    public static string ForAi()
    {
        var (today, topToday, _, _, _) = Totals(1);
        var (week, topWeek, tours, tourMin, _) = Totals(7);
        string list(List<(string label, long sec)> top) => string.Join(", ", top.Select(x => $"{x.label} {Dur(x.sec)}"));
        return $"Ekran süresi — bugün: {Dur(today)} ({list(topToday)}); bu hafta: {Dur(week)} ({list(topWeek)})"
            + (tours > 0 ? $"; odak turları: {tours} ({tourMin} dk)" : "") + ".";
    }
}
