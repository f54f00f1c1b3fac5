using System.Diagnostics;

namespace Welvavel;

// Oyun modunun "beni kapatan uygulamalar" listesi: listedeki bir program açılınca
// (örneğin hile önleyicili bir oyun) Welvavel kendini kapatır.
static class QuitApps
{
    static Action<string>? onQuit;
    static System.Threading.Timer? timer;
    static readonly object gate = new();
    // Listedeki exe adları (uzantısız, küçük harf) → gösterilen ad.
    static Dictionary<string, string> watched = new();
    // Listeye eklendiğinde zaten açık olanlar: kapanana dek sayılmaz.
    static readonly HashSet<string> ignored = new();
    static bool fired;

    /// <summary>
    /// Starts watching: every two seconds the running processes are compared with the list, and
    /// the first listed app that is running calls quit once with its name, on the UI thread. Apps
    /// already running at start are ignored until they close, so Welvavel can be started next to
    /// them.
    /// </summary>
    public static void Start(Action<string> quit)
    {
        onQuit = quit;
        Refresh();
        IgnoreRunning();
        timer ??= new System.Threading.Timer(_ => Check(), null, 2000, 2000);
    }

    /// <summary>Listeyi ayarlardan yeniden okur.</summary>
    public static void Refresh()
    {
        var map = new Dictionary<string, string>();
        foreach (var app in SettingsStore.Current.QuitApps)
        {
            var key = Key(app.Exe);
            if (key.Length > 0) map[key] = app.Name is { Length: > 0 } n ? n : Path.GetFileNameWithoutExtension(app.Exe);
        }
        lock (gate) watched = map;
    }

    /// <summary>
    /// The programs running right now are not a reason to quit until they close: an app added to
    /// the list while it runs (QuitAppAdd calls this before Refresh) counts from its next start.
    /// </summary>
    public static void IgnoreRunning()
    {
        var running = Running();
        lock (gate) ignored.UnionWith(running);
    }

    /// <summary>Bu exe adıyla (C:\…\oyun.exe ya da oyun.exe) çalışan bir süreç var mı.</summary>
    public static bool IsRunning(string exe) => Key(exe) is { Length: > 0 } k && Running().Contains(k);

    // Process.ProcessName is the file name without ".exe"; a full Windows path is cut at its last separator.
    static string Key(string exe)
    {
        var file = exe.Trim()[(exe.Trim().LastIndexOfAny(['\\', '/']) + 1)..];
        return (file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? file[..^4] : file).ToLowerInvariant();
    }

    static HashSet<string> Running()
    {
        var set = new HashSet<string>();
        foreach (var p in Process.GetProcesses())
        {
            try { set.Add(p.ProcessName.ToLowerInvariant()); }
            catch { }   // bu arada kapanan süreç
            finally { p.Dispose(); }
        }
        return set;
    }

    static void Check()
    {
        string? name = null;
        lock (gate)
        {
            if (fired || watched.Count == 0) return;
        }
        var running = Running();
        lock (gate)
        {
            // An ignored app that has closed counts again at its next start.
            ignored.IntersectWith(running);
            foreach (var (k, n) in watched)
                if (running.Contains(k) && !ignored.Contains(k)) { name = n; break; }
            if (name == null) return;
            fired = true;
        }
        Log.Write("oyun modu", name + " açıldı: Welvavel kapanıyor");
        var quit = onQuit;
        Ui.Post(() => quit?.Invoke(name));
    }
}
