using System.Drawing;

namespace Welvavel;

// Oyun göstergesinin satırları: hangi değer, hangi etiketle, hangi renkte. Pencere (OverlayWindow)
// yalnızca bunları çizer.
static class Overlay
{
    /// <summary>A stat the overlay can show; Sys names the SysMon reading it needs, if any.</summary>
    public sealed record Stat(string Key, string Tr, string En, string? Sys = null);

    /// <summary>Every stat, in the order the settings list them.</summary>
    public static readonly Stat[] Stats =
    [
        new("fps", "FPS", "FPS"),
        new("fpsStats", "Min / Maks / %1", "Min / Max / 1%"),
        new("frametime", "Kare süresi", "Frame time"),
        new("cpu", "CPU", "CPU", "cpu"),
        new("cpuTemp", "CPU °C", "CPU °C", "cpuTemp"),
        new("gpu", "GPU", "GPU", "gpu"),
        new("gpuTemp", "GPU °C", "GPU °C", "gpuTemp"),
        new("ram", "RAM", "RAM", "ram"),
        new("clock", "Saat", "Clock"),
    ];

    /// <summary>What one tick hands over: the game's FPS and its session figures, the last frame
    /// times (ms, oldest first) and the SysMon readings.</summary>
    public sealed class Values
    {
        public double? Fps, Min, Max, Low1;
        public float[]? Frames;
        public IReadOnlyDictionary<string, object?> Sys = new Dictionary<string, object?>();
        public DateTime Now = DateTime.Now;
    }

    /// <summary>One drawn line: label, text, colour and, for the frame times, the graph.</summary>
    public sealed record Row(string Key, string Label, string Text, Color Color, float[]? Graph = null);

    static readonly Color Good = Color.FromArgb(120, 230, 120), Warn = Color.FromArgb(255, 210, 90), Bad = Color.FromArgb(255, 100, 90), Plain = Color.White;

    /// <summary>SysMon keys the chosen items need, so a tick reads nothing it won't show.</summary>
    public static string[] SysKeys(IEnumerable<string> items) =>
        items.Select(k => Stats.FirstOrDefault(s => s.Key == k)?.Sys).OfType<string>().Distinct().ToArray();

    /// <summary>
    /// The rows for the chosen items, in their order; unknown keys are skipped and a value that
    /// is missing shows a dash, so the overlay keeps its shape while a reading comes and goes.
    /// </summary>
    public static List<Row> Rows(IEnumerable<string> items, Values v)
    {
        var rows = new List<Row>();
        foreach (var key in items.Distinct())
        {
            if (Stats.FirstOrDefault(s => s.Key == key) is not { } stat) continue;
            string label = L.T(stat.Tr, stat.En);
            rows.Add(key switch
            {
                "fps" => new Row(key, label, v.Fps is > 0 ? Math.Round(v.Fps.Value).ToString() : "—", FpsColor(v.Fps)),
                "fpsStats" => new Row(key, label, $"{Whole(v.Min)} / {Whole(v.Max)} / {Whole(v.Low1)}", FpsColor(v.Low1)),
                "frametime" => FrameRow(key, label, v.Frames),
                "cpu" or "gpu" => Num(v.Sys, key) is { } p ? new Row(key, label, Math.Round(p) + "%", p > 95 ? Warn : Plain) : new Row(key, label, "—", Plain),
                "cpuTemp" or "gpuTemp" => Num(v.Sys, key) is { } t ? new Row(key, label, Math.Round(t) + "°", t >= 90 ? Bad : t >= 80 ? Warn : Plain) : new Row(key, label, "—", Plain),
                "ram" => RamRow(key, label, v.Sys.GetValueOrDefault("ram")),
                _ => new Row(key, label, v.Now.ToString("HH:mm"), Plain),
            });
        }
        return rows;
    }

    // 60 ve üstü yeşil, 30–60 sarı, altı kırmızı; değer yoksa beyaz.
    static Color FpsColor(double? fps) => fps is not > 0 ? Plain : fps >= 60 ? Good : fps >= 30 ? Warn : Bad;

    static string Whole(double? v) => v is > 0 and < double.MaxValue ? Math.Round(v.Value).ToString() : "—";

    static double? Num(IReadOnlyDictionary<string, object?> sys, string key) => sys.GetValueOrDefault(key) is double d ? d : null;

    /// <summary>
    /// The newest frame time and the spread of the last ones: a frame more than twice the median
    /// is a stutter, and shows the row in the warning colour.
    /// </summary>
    static Row FrameRow(string key, string label, float[]? frames)
    {
        if (frames is not { Length: > 0 }) return new Row(key, label, "—", Plain);
        var sorted = frames.OrderBy(f => f).ToArray();
        float median = sorted[sorted.Length / 2];
        bool stutter = frames.Skip(Math.Max(0, frames.Length - 60)).Any(f => f > median * 2 && f > 8);
        return new Row(key, label, frames[^1].ToString("0.0") + " ms", stutter ? Warn : Plain, frames);
    }

    /// <summary>SysMon's ram reading is {load, used, total} in GiB.</summary>
    static Row RamRow(string key, string label, object? ram)
    {
        double? Prop(string name) => ram?.GetType().GetProperty(name)?.GetValue(ram) as double?;
        if (Prop("used") is not { } used || Prop("total") is not { } total) return new Row(key, label, "—", Plain);
        return new Row(key, label, $"{used:0.0} / {total:0} GB", Prop("load") >= 90 ? Warn : Plain);
    }
}
