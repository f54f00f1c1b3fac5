/*
 * Applies one full-screen colour effect across the chosen monitors, with every FilterScreen
 * reading one shared parameter array. Refresh turns the selected kind and its saved options into
 * that array, then pokes the screens. Start tears down any open screens, rebuilds the parameters,
 * opens screens with Sync and starts a one-second timer. The timer's Watch restarts everything
 * after display changes or Rebuild and pauses the filter while a game is in front. The screens
 * list is always accessed under its lock, and Fail, Rebuild and the display-change handler run
 * their work through Ui.Post.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Welvavel;

// Ekranın tamamına renk efekti (kara-beyaz, sepya, VHS, gece görüşü ...)
// uygulayan filtre. Seçili her monitörde bir FilterScreen çalışır; hepsi
// aynı parametre dizisini okur.
static class ScreenFilter {
    /// <summary>Bir efekt seçeneği: anahtar, varsayılan değer ve seçim sayısı
    /// (0 ise 0..1 arası sürekli bir değer).</summary>
    public sealed record Opt(string Key, double Def, int Choices = 0);

    /// <summary>
    /// The array order matters because Refresh stores a kind's index in slot 0 of the parameters. A
    /// kind fits at most eight options, since the array has nine slots, and crt uses all eight.
    /// </summary>
    public static readonly (string Kind, Opt[] Opts)[] Defs = [
        ("crt",      [new("mask", 2, 4), new("lines", 0, 4), new("scan", 0.6), new("curve", 0.35),
                      new("glow", 0.4), new("bleed", 0.3), new("vignette", 0.45), new("noise", 0.15)]),
        ("bw",       [new("contrast", 0.50), new("tone", 0, 3), new("grain", 0.15)]),
        ("sepia",    [new("amount", 0.85), new("fade", 0.35), new("vignette", 0.50), new("grain", 0.20)]),
        ("grain",    [new("amount", 0.45), new("size", 0.30), new("mono", 0, 2), new("age", 0.25), new("vignette", 0.30)]),
        ("vhs",      [new("tracking", 0.35), new("shift", 0.50), new("noise", 0.30)]),
        ("handheld", [new("palette", 0, 4), new("pixel", 0.15), new("grid", 0.50)]),
        ("pixel",    [new("size", 0.20), new("colors", 0.40), new("dither", 1, 2)]),
        ("night",    [new("gain", 0.50), new("noise", 0.40), new("scope", 0, 2)]),
        ("invert",   [new("mode", 0, 2)]),
        ("comic",    [new("lines", 0.60), new("colors", 0.50), new("dots", 0.35)]),
    ];

    /// <summary>Zaman (yeniden kurulum süreci için bile aynı taban).</summary>
    internal static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    public static bool IsKind(string k) => k != null && Defs.Any(d => d.Kind == k);

    public static bool On { get; private set; }
    public static string Error { get; private set; }
    public static event Action Changed;

    public static volatile bool Paused;
    public static IntPtr WelvavelWindow;
    internal static volatile bool Animated, Mips;

    // açık ekranlar ve hepsinin okuduğu parametreler
    static readonly List<FilterScreen> screens = [];
    /// <summary>
    /// Refresh builds a new array each time and swaps it in whole, so a reader holding one array
    /// sees one complete set. Slots a kind does not use stay 0.
    /// </summary>
    static float[] pars = new float[9];
    internal static float[] Params => Volatile.Read(ref pars);

    /// <summary>
    /// A missing or unknown saved kind falls back to crt.
    /// </summary>
    public static string Kind => IsKind(SettingsStore.Current.ScreenFilterKind) ? SettingsStore.Current.ScreenFilterKind : "crt";

    /// <summary>Bloktaki her seçenek + (varsa) kayıtlı değer.</summary>
    public static Dictionary<string, double> Options(string kind) {
        // First throws for an unknown kind, so callers should pass a valid one such as Kind.
        var b = Defs.First(d => d.Kind == kind).Opts;
        SettingsStore.Current.ScreenFilterOpts.TryGetValue(kind, out var saved);
        // Saved values are used as stored, without going through Clamp. Saved keys that are not in
        // Defs are dropped.
        return b.ToDictionary(o => o.Key, o => saved != null && saved.TryGetValue(o.Key, out var k) ? k : o.Def);
    }

    /// <summary>Seçeneğin geçerli değeri, bilinmiyorsa null.</summary>
    public static double? Clamp(string kind, string key, double v) {
        // For an unknown kind, FirstOrDefault returns the default tuple, whose Opts is null, so
        // the ?. yields null. For example, Clamp("crt","mask",2.7) rounds to 3 and stays within
        // 0..3, while Clamp("sepia","fade",1.4) gives 1.
        var o = Defs.FirstOrDefault(d => d.Kind == kind).Opts?.FirstOrDefault(x => x.Key == key);
        if (o == null || !double.IsFinite(v)) return null;
        return o.Choices > 0 ? Math.Clamp(Math.Round(v), 0, o.Choices - 1) : Math.Clamp(v, 0, 1);
    }

    /// <summary>Ayarlar elimizde olunca bütün ekranlar ona düzenlenir.</summary>
    public static void Refresh() {
        var kind = Kind;
        int k = Array.FindIndex(Defs, d => d.Kind == kind);
        var o = Options(kind);
        var p = new float[9];
        p[0] = k;
        int j = 1;
        // Options are copied in Defs order. For "bw" (index 1) the result is [1, contrast, tone,
        // grain, 0, 0, 0, 0, 0].
        foreach (var opt in Defs[k].Opts) p[j++] = (float)o[opt.Key];
        Animated = kind switch { "crt" => o.GetValueOrDefault("noise") > 0.005, "bw" or "sepia" => o.GetValueOrDefault("grain") > 0.005, "grain" or "vhs" or "night" => true, _ => false };
        Mips = kind is "crt" or "handheld" or "pixel";
        // The array is published before Poke so that poked screens read the new values.
        Volatile.Write(ref pars, p);
        foreach (var s in Snapshot()) s.Poke();
    }

    /// <summary>
    /// Callers get a copy, so they can loop over it outside the lock.
    /// </summary>
    internal static FilterScreen[] Snapshot() { lock (screens) return [.. screens]; }

    public static void Start() {
        Error = null;
        // Once the list is empty, Sync below opens a fresh screen for every included monitor.
        StopScreens();
        Refresh();
        On = true;
        Paused = false;
        Sync();
        HdrVideoSource.BorderlessAsync();
        // The timer and the display hook are created once and reused by later Start calls.
        if (watch == null) {
            watch = new System.Windows.Forms.Timer { Interval = 1000 };
            watch.Tick += (_, _) => Watch();
        }
        watch.Start();
        if (!displayHooked) {
            displayHooked = true;
            // Each event sets the deadline 1.5 s ahead, so a burst of changes causes one restart
            // after the last one. Because Watch ticks once per second, the restart lands about 1.5
            // to 2.5 s later.
            SystemEvents.DisplaySettingsChanged += (_, _) => Ui.Post(() => { if (On) restartAt = Time.NowMs + 1500; });
        }
        Log.Write("filtre", $"açık: {Kind} ({Snapshot().Length} ekran)");
        Changed?.Invoke();
    }

    /// <summary>Monitörler, DISPLAYn numarasına göre sıralı; filtre dışı
    /// bırakılanlarda Included false.</summary>
    public static List<(Monitors.Info Info, int No, bool Included)> Screens() {
        var off = SettingsStore.Current.ScreenFilterOff;
        return Monitors.List()
            .Select(m => (m, No: System.Text.RegularExpressions.Regex.Match(m.Device, @"DISPLAY(\d+)$") is { Success: true } dg ? int.Parse(dg.Groups[1].Value) : m.Index,
                Included: !off.Contains(m.Id, StringComparer.OrdinalIgnoreCase)))
            .OrderBy(x => x.No).ToList();
    }

    // İstenen monitörlere ekran açar, artık istenmeyenleri kapatır.
    public static void Sync() {
        if (!On) return;
        // Each monitor maps to a native handle through its centre point. Distinct keeps two
        // entries that resolve to the same handle down to one screen.
        var want = Screens().Where(x => x.Included).Select(x => Native.MonitorAt(Center(x.Info.Bounds))).Distinct().ToList();
        FilterScreen[] drop;
        lock (screens) {
            drop = screens.Where(s => !want.Contains(s.Monitor)).ToArray();
            screens.RemoveAll(s => drop.Contains(s));
            foreach (var m in want.Where(m => !screens.Any(s => s.Monitor == m))) screens.Add(new FilterScreen(m, WelvavelWindow));
        }
        // Dropped screens are stopped after the lock is released.
        foreach (var s in drop) s.Stop();
    }
    static System.Drawing.Point Center(System.Drawing.Rectangle r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    public static void Stop(string why) {
        // Repeated calls do nothing once the filter is off.
        if (!On) return;
        On = false;
        Paused = false;
        watch?.Stop();
        StopScreens();
        Log.Write("filtre", $"kapandı ({why})");
        Changed?.Invoke();
    }

    static void StopScreens() {
        FilterScreen[] s;
        // The list is emptied under the lock, and the screens are stopped outside it.
        lock (screens) { s = [.. screens]; screens.Clear(); }
        foreach (var f in s) f.Stop();
    }

    internal static void Fail(FilterScreen s, string why) {
        // Tek ekran bozulunca hepsi kapanır; ekran artık listede değilse
        // (zaten durdurulmuşsa) hata yok sayılır.
        Ui.Post(() => {
            // The return leaves the posted lambda, which ignores failures from screens that were
            // already removed.
            lock (screens) if (!screens.Contains(s)) return;
            Log.Write("filtre", $"kesildi: {why}");
            Stop("hata");
            // Stop has already raised Changed without an error, so Error is set afterwards and
            // Changed is raised again for listeners.
            Error = why;
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Like the display hook, this only sets a deadline that Watch acts on, here 0.8 s ahead.
    /// </summary>
    internal static void Rebuild() { Ui.Post(() => { if (On) restartAt = Time.NowMs + 800; }); }

    // --- oyun / değişen ekranlar ------------------------------------------
    static System.Windows.Forms.Timer watch;
    static bool displayHooked;
    static long restartAt;

    static void Watch() {
        if (!On) return;
        if (restartAt != 0 && Time.NowMs >= restartAt) {
            restartAt = 0;
            Log.Write("filtre", "ekranlar değişti, yeniden kuruluyor");
            // Start clears Error, rebuilds every screen and restarts the timer.
            Start();
            return;
        }
        bool now = SettingsStore.Current.ScreenFilterGamePause && (Native.D3DFullscreen || GameDetect.ForegroundIsGame());
        // The screens are poked and the change is logged only when the paused state actually
        // flips.
        if (now == Paused) return;
        Paused = now;
        foreach (var s in Snapshot()) s.Poke();
        Log.Write("filtre", now ? "oyun öndeyken duraklatıldı" : "devam ediyor");
        Changed?.Invoke();
    }
}
