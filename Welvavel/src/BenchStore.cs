/*
 * Keeps a newest-first history of benchmark runs in one JSON file through Store, capped at 200
 * entries. Each method that changes the history loads the whole list with All, changes it in
 * memory and writes the whole list back. Delete and SetLabel return the list they worked on, so
 * the caller can redraw without reading the file again.
 */
using System.Text.Json;

namespace Welvavel;

/// <summary>
/// Performans koşulari %1/%0.1 anlamli sayilara (low) ve tepe degerlere indirilip
/// burada saklanir.
/// </summary>
internal static class BenchStore
{
    const string Name = "performans.json";
    /// <summary>
    /// Upper bound on stored runs. Add inserts at index 0 and then cuts everything from this index
    /// onward, so the oldest runs are the ones dropped.
    /// </summary>
    const int Max = 200;

    public sealed class Run
    {
        public string Id { get; set; } = "";
        public string Game { get; set; } = "";
        /// <summary>Kullanicinin koşuya verdigi isim.</summary>
        public string? Label { get; set; }
        public long Time { get; set; }
        public double Seconds { get; set; }
        public long Frames { get; set; }
        public double Avg { get; set; }
        public double? Low1 { get; set; }
        public double? Low01 { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Cpu { get; set; }
        public double? CpuMax { get; set; }
        public double? Gpu { get; set; }
        public double? GpuMax { get; set; }
        public double? CpuTemp { get; set; }
        public double? CpuTempMax { get; set; }
        public double? GpuTemp { get; set; }
        public double? GpuTempMax { get; set; }
        public int W { get; set; }
        public int H { get; set; }
        public string Exe { get; set; } = "";
        public string? CpuName { get; set; }
        public string? GpuName { get; set; }
        /// <summary>Koşu boyunca alinan metrik ornekleri.</summary>
        public float[] Timeline { get; set; } = Array.Empty<float>();
    }

    /// <summary>
    /// Every method below starts from this load and persists through Store.Save with the same file
    /// name.
    /// </summary>
    public static List<Run> All() => Store.Load<List<Run>>(Name);

    public static void Add(Run r)
    {
        var list = All();
        list.Insert(0, r);
        // Example: 200 stored runs plus the new one make 201, and RemoveRange(200, 1) drops the
        // last, oldest entry.
        if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
        Store.Save(Name, list);
    }

    /// <summary>Verilen id'li koşuyu silip kalan listeyi döner (arayüz hemen çizebilsin diye).</summary>
    public static List<Run> Delete(string id)
    {
        var list = All();
        // All runs with a matching id are removed. The file is rewritten only when at least one
        // run matched; otherwise the loaded list is returned unchanged.
        if (list.RemoveAll(r => r.Id == id) > 0) Store.Save(Name, list);
        return list;
    }

    /// <summary>Bir koşuya kullanıcı ismi verir / boş bırakılırsa kaldırır. Boş karakter ayıklanır, 60 ile sınırlanır.</summary>
    public static List<Run> SetLabel(string id, string? label)
    {
        var list = All();
        var r = list.FirstOrDefault(x => x.Id == id);
        // An unknown id writes nothing and returns the list as loaded.
        if (r is not null)
        {
            var t = label?.Trim();
            // Null or whitespace-only input stores null. A 75-character trimmed label keeps its
            // first 60 characters, and a 20-character one is kept whole.
            r.Label = string.IsNullOrWhiteSpace(t) ? null : t[..Math.Min(60, t.Length)];
            Store.Save(Name, list);
        }
        return list;
    }
}
