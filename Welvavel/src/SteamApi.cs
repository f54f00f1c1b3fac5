/*
 * Connects the app to the Steam client: it tracks ownership of the Premium DLC, pushes unlocked
 * achievements, notices pending Steam updates and relaunches the app through Steam. Native work
 * sits in RunSync, which loads steam_api64.dll, checks the DLC and writes a small JSON cache. The
 * background thread from Start instead runs this executable with --steam-sync and rereads that
 * cache after a zero exit code. The owned flag, its known flag and the next sync time are shared
 * under Gate. SyncSoon pulls the next sync forward and wakes the thread.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Welvavel;

static class SteamApi
{
    public const uint AppId = 5473640u;
    /// <summary>
    /// True only when the assembly metadata "Channel" is exactly "steam". Start, PremiumOwned,
    /// DetachFromSteam and RelaunchForUpdate all check this flag first.
    /// </summary>
    public static readonly bool Build = Meta("Channel") == "steam";
    /// <summary>
    /// Is 0 when the "SteamDlc" metadata is missing or not a number. Buy then refuses to open the
    /// store, and RunSync skips the ownership check.
    /// </summary>
    public static readonly uint DlcId = uint.TryParse(Meta("SteamDlc"), out uint dlc) ? dlc : 0;
    /// <summary>
    /// Cached ownership older than this (14 days, 1,209,600 seconds) is ignored by ReadCache.
    /// </summary>
    static readonly TimeSpan Grace = TimeSpan.FromDays(14);
    /// <summary>
    /// Guards owned, ownedKnown and nextSync, which the Steam thread and callers on other threads
    /// both touch.
    /// </summary>
    static readonly object Gate = new();
    static Thread? thread;
    /// <summary>
    /// Set by SyncSoon so that Loop's timed wait ends early.
    /// </summary>
    static readonly AutoResetEvent wake = new(false);
    /// <summary>
    /// Both values are Environment.TickCount64 deadlines in milliseconds, not wall-clock times.
    /// </summary>
    static long nextSync, waitingUntil;
    /// <summary>
    /// ownedKnown turns true after the first fresh cache read. It lets ReadCache tell a real change
    /// from the first load.
    /// </summary>
    static bool owned, ownedKnown;
    static nint lib;
    /// <summary>
    /// Each export below stays null when the loaded library lacks it, so every caller checks for
    /// null before use.
    /// </summary>
    static InitFlatFn? InitFlat;
    static BoolFn? InitOld, IsSteamRunning;
    static VoidFn? RunCallbacks, SteamShutdown;
    static SelfFn? StoreStats, RequestCurrentStats;
    static SelfNameFn? SetAchievement;
    static SelfNameOutFn? GetAchievement;
    static SelfAppFn? IsDlcInstalled, IsSubscribedApp;

    /// <summary>
    /// The cache goes under Paths.Data when WELVAVEL_DATA_DIR is set and non-empty, else under
    /// Paths.Local.
    /// </summary>
    static string CacheFile => Path.Combine(Environment.GetEnvironmentVariable("WELVAVEL_DATA_DIR") is { Length: > 0 } ? Paths.Data : Paths.Local, "steam.json");

    /// <summary>
    /// Reports false in non-Steam builds, whatever the cache says.
    /// </summary>
    public static bool PremiumOwned
    {
        get
        {
            if (!Build) return false;
            lock (Gate) return owned;
        }
    }
    /// <summary>
    /// True for 30 minutes after Buy, or until a successful sync finds the DLC owned.
    /// </summary>
    public static bool Waiting => waitingUntil > Environment.TickCount64;
    public static event Action? Changed;
    public static bool UpdatePending { get; private set; }

    /// <summary>
    /// Returns "" when no AssemblyMetadataAttribute has the key.
    /// </summary>
    static string Meta(string key) => typeof(SteamApi).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false).Cast<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value ?? "";

    /// <summary>
    /// Does nothing on a second call, because thread is already set. The cached ownership is read
    /// first so PremiumOwned is right before any sync; the first sync is due 15 s after start.
    /// </summary>
    public static void Start()
    {
        if (!Build || thread != null) return;
        ReadCache();
        Achievements.Unlocked += _ => SyncSoon(5000);
        nextSync = Environment.TickCount64 + 15000L;
        thread = new Thread(Loop) { IsBackground = true, Name = "Steam" };
        thread.Start();
    }

    /// <summary>
    /// Only acts when Steam launched the process (SteamClientLaunch is "1"). It starts a second
    /// copy of this executable through explorer.exe and returns true if that start succeeded; this
    /// method does not exit.
    /// </summary>
    public static bool DetachFromSteam()
    {
        if (!Build || Environment.GetEnvironmentVariable("SteamClientLaunch") != "1") return false;
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Environment.ProcessPath + "\"") { UseShellExecute = false }); return true; }
        catch { return false; }
    }

    public static bool LaunchViaSteam()
    {
        try { Process.Start(new ProcessStartInfo($"steam://rungameid/{AppId}") { UseShellExecute = true }); return true; }
        catch { return false; }
    }

    /// <summary>
    /// First waits for a logged-in Steam client, polling every 2 s. The limit is rechecked each
    /// pass: 120 s while a "steam" process exists, else 20 s. After the launch request it polls
    /// each second, up to 60 s, for the app's single-instance mutex as proof that the new instance
    /// is up.
    /// </summary>
    public static bool StartViaSteam()
    {
        long start = Environment.TickCount64;
        while (!SteamLoggedIn())
        {
            int limit = Process.GetProcessesByName("steam").Length != 0 ? 120000 : 20000;
            if (Environment.TickCount64 - start > limit) return false;
            Thread.Sleep(2000);
        }
        if (!LaunchViaSteam()) return false;
        long launched = Environment.TickCount64;
        while (Environment.TickCount64 - launched < 60000L)
        {
            if (Mutex.TryOpenExisting("Local\\Welvavel.Single", out Mutex? running)) { running.Dispose(); return true; }
            Thread.Sleep(1000);
        }
        return false;
    }

    /// <summary>
    /// Needs a nonzero ActiveUser and a nonzero pid under Steam's ActiveProcess key. GetProcessById
    /// throws for a pid with no process, and the catch turns that into false.
    /// </summary>
    static bool SteamLoggedIn()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
            return key?.GetValue("ActiveUser") is int user && user != 0
                && key.GetValue("pid") is int pid && pid != 0
                && !Process.GetProcessById(pid).HasExited;
        }
        catch { return false; }
    }

    /// <summary>
    /// The Steam app manifest is looked for two folders above the app folder. An update counts as
    /// pending when TargetBuildID is set, is not "0" and differs from buildid. It also counts when
    /// the executable on disk has a product version (text before '+') other than the running one,
    /// e.g. running 1.4.0 with 1.5.0 on disk.
    /// </summary>
    static void CheckUpdate()
    {
        try
        {
            string manifest = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", $"appmanifest_{AppId}.acf"));
            if (!File.Exists(manifest)) return;
            string text = File.ReadAllText(manifest);
            string Field(string name) => Regex.Match(text, "\"" + name + "\"\\s+\"(\\d+)\"", RegexOptions.IgnoreCase).Groups[1].Value;
            string build = Field("buildid");
            string target = Field("TargetBuildID");
            string running = System.Windows.Forms.Application.ProductVersion.Split('+')[0];
            string installed = FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).ProductVersion?.Split('+')[0] ?? running;
            bool replaced = installed.Length > 0 && installed != running;
            bool pending = (target.Length > 0 && target != "0" && target != build) || replaced;
            // Only a change of state goes on, so the log line is written once per switch to
            // pending.
            if (pending == UpdatePending) return;
            UpdatePending = pending;
            if (pending)
                Log.Write("steam", replaced
                    ? $"yeni sürüm kuruldu ({running} → {installed}); bilgisayar boşta kalınca Welvavel yeniden açılır"
                    : $"güncelleme bekliyor (derleme {build} → {target}); bilgisayar boşta kalınca Welvavel Steam üzerinden yeniden açılır");
        }
        catch { }
    }

    /// <summary>
    /// Starts this executable with --steam-relaunch and the current process id, then calls exit. If
    /// the start fails, the app keeps running and false is returned.
    /// </summary>
    public static bool RelaunchForUpdate(Action exit)
    {
        if (!Build || !UpdatePending) return false;
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--steam-relaunch {Environment.ProcessId}") { UseShellExecute = false }); }
        catch (Exception e) { Log.Write("steam", "yeniden açma başlatılamadı: " + e.Message); return false; }
        Log.Write("steam", "bilgisayar boşta: güncelleme için Welvavel Steam üzerinden yeniden açılıyor");
        exit();
        return true;
    }

    /// <summary>
    /// Waits up to 60 s for the old process to end, then asks Steam to launch the game. Steam is
    /// asked even when the id does not parse or the process is already gone.
    /// </summary>
    public static void RelaunchAfter(string pid)
    {
        try { if (int.TryParse(pid, out int id)) Process.GetProcessById(id).WaitForExit(60000); }
        catch { }
        LaunchViaSteam();
    }

    /// <summary>
    /// Marks the app as waiting for 30 minutes (1,800,000 ms), so Loop syncs every 15 s until
    /// ownership shows up. A sync is also brought to within 15 s.
    /// </summary>
    public static void Buy()
    {
        if (DlcId == 0) throw new InvalidOperationException(L.T("Satış çok yakında açılıyor.", "Sales open very soon."));
        Process.Start(new ProcessStartInfo($"steam://store/{DlcId}") { UseShellExecute = true });
        waitingUntil = Environment.TickCount64 + 1800000L;
        Log.Write("steam", "Premium mağaza sayfası açıldı");
        SyncSoon(15000);
        Ui.Post(delegate { Changed?.Invoke(); });
    }

    /// <summary>
    /// Math.Min only ever moves the next sync earlier. A pending sooner sync is never pushed back
    /// by a later request.
    /// </summary>
    static void SyncSoon(int ms)
    {
        lock (Gate) nextSync = Math.Min(nextSync, Environment.TickCount64 + ms);
        wake.Set();
    }

    /// <summary>
    /// CheckUpdate runs on every pass. After a sync, the next one is due in 15 s while waiting, 6 h
    /// after success, or 5 min after failure. The wait is clamped to 1–60 s, so update checks still
    /// happen at least about once a minute.
    /// </summary>
    static void Loop()
    {
        while (true)
        {
            try
            {
                CheckUpdate();
                long due;
                lock (Gate) due = nextSync;
                if (Environment.TickCount64 >= due)
                {
                    bool ok = Sync();
                    if (ok && owned && Waiting) waitingUntil = 0;
                    lock (Gate) nextSync = Environment.TickCount64 + (Waiting ? 15000L : ok ? 21600000L : 300000L);
                }
            }
            catch (Exception e) { Log.Write("steam", "hata: " + e.Message); }
            long wait;
            lock (Gate) wait = Math.Clamp(nextSync - Environment.TickCount64, 1000L, 60000L);
            wake.WaitOne((int)wait);
        }
    }

    /// <summary>
    /// The sync runs in a child process, so the native Steam library is never loaded into this one.
    /// The child is tied to ChildJob and killed after 60 s without exit; only exit code 0 counts as
    /// success and triggers a cache reread.
    /// </summary>
    static bool Sync()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--steam-sync") { UseShellExecute = false, CreateNoWindow = true });
            if (p == null) return false;
            ChildJob.Add(p);
            if (!p.WaitForExit(60000))
            {
                try { p.Kill(); } catch { }
                Log.Write("steam", "eşitleme yanıt vermedi");
                return false;
            }
            if (p.ExitCode != 0) return false;
            ReadCache();
            return true;
        }
        catch (Exception e) { Log.Write("steam", "eşitleme başlatılamadı: " + e.Message); return false; }
    }

    /// <summary>
    /// A missing, unreadable or stale cache leaves the current state untouched. Changed is raised
    /// on the UI thread only when an already known ownership value flips, not on the first load.
    /// </summary>
    static void ReadCache()
    {
        try
        {
            if (!File.Exists(CacheFile) || JsonSerializer.Deserialize<Cache>(File.ReadAllText(CacheFile)) is not { } cache) return;
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - cache.CheckedAt >= Grace.TotalSeconds) return;
            bool changed;
            lock (Gate)
            {
                changed = ownedKnown && owned != cache.Owned;
                owned = cache.Owned;
                ownedKnown = true;
            }
            if (!changed) return;
            Log.Write("steam", "Premium DLC: " + (cache.Owned ? "sahipli" : "yok"));
            Ui.Post(delegate { Changed?.Invoke(); });
        }
        catch (Exception e) { Log.Write("steam", "son sahiplik okunamadı: " + e.Message); }
    }

    /// <summary>
    /// Exit codes: 3 when the library fails to load or initialise, 2 when Steam reports it is not
    /// running, 0 otherwise. The app id goes into the environment before the library is loaded.
    /// </summary>
    public static int RunSync()
    {
        Environment.SetEnvironmentVariable("SteamAppId", AppId.ToString());
        Environment.SetEnvironmentVariable("SteamGameId", AppId.ToString());
        if (!Load()) return 3;
        if (IsSteamRunning != null && !IsSteamRunning()) return 2;
        if (!Init(out string why)) { Log.Write("steam", "bağlanılamadı " + why); return 3; }
        try
        {
            // The interface versions are tried newest first, e.g. SteamAPI_SteamUserStats_v014,
            // then v013, down to v011.
            nint stats = Iface("SteamUserStats", 14, 13, 12, 11);
            nint apps = Iface("SteamApps", 10, 9, 8);
            if (DlcId != 0 && apps != 0 && IsDlcInstalled != null)
            {
                // The DLC counts as owned if it is installed or the account is subscribed to it.
                bool has = IsDlcInstalled(apps, DlcId) || (IsSubscribedApp?.Invoke(apps, DlcId) ?? false);
                try { File.WriteAllText(CacheFile, JsonSerializer.Serialize(new Cache { Owned = has, CheckedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() })); }
                catch { }
            }
            if (stats != 0) FlushAchievements(stats);
            return 0;
        }
        finally
        {
            // Shutdown runs even when the ownership check or the achievement flush throws.
            try { SteamShutdown?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// Uses SteamAPI_InitFlat when it is exported and SteamAPI_Init when it is not. For InitFlat,
    /// the 1 KB buffer's first byte is zeroed so that an unfilled message reads as "". On failure,
    /// why becomes "&lt;code&gt;: &lt;message&gt;".
    /// </summary>
    static bool Init(out string why)
    {
        why = "";
        if (InitFlat != null)
        {
            nint buffer = Marshal.AllocHGlobal(1024);
            try
            {
                Marshal.WriteByte(buffer, 0, 0);
                int rc = InitFlat(buffer);
                if (rc != 0) why = $"{rc}: {Marshal.PtrToStringUTF8(buffer)}";
                return rc == 0;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        if (InitOld != null) return InitOld();
        why = "steam_api64.dll'de başlatma işlevi yok";
        return false;
    }

    /// <summary>
    /// Only achievements that are both unlocked locally and listed in Achievements.Defs are sent,
    /// e.g. "first_win" becomes "ACH_FIRST_WIN". Callbacks are pumped for up to 5 s, until the
    /// first id can be read, so stats have time to arrive. Ids already marked done, or unreadable,
    /// are skipped. If any was set, stats are stored and callbacks pumped for 1.5 s more.
    /// </summary>
    static void FlushAchievements(nint stats)
    {
        if (SetAchievement == null || GetAchievement == null) return;
        RequestCurrentStats?.Invoke(stats);
        string[] ids = Achievements.UnlockedIds().Where(id => Achievements.Defs.Any(d => d.Item1 == id)).ToArray();
        if (ids.Length == 0) return;
        string probe = "ACH_" + ids[0].ToUpperInvariant();
        long start = Environment.TickCount64;
        while (!GetAchievement(stats, probe, out _) && Environment.TickCount64 - start < 5000L)
        {
            RunCallbacks?.Invoke();
            Thread.Sleep(100);
        }
        bool any = false;
        foreach (string id in ids)
        {
            string name = "ACH_" + id.ToUpperInvariant();
            if (GetAchievement(stats, name, out bool done) && !done && SetAchievement(stats, name))
            {
                any = true;
                Log.Write("steam", "başarım: " + name);
            }
        }
        if (!any) return;
        StoreStats?.Invoke(stats);
        long stored = Environment.TickCount64;
        while (Environment.TickCount64 - stored < 1500L)
        {
            RunCallbacks?.Invoke();
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Only the library load itself can fail here. Missing exports leave their delegates null.
    /// </summary>
    static bool Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "steam_api64.dll");
        if (!NativeLibrary.TryLoad(path, out lib)) { Log.Write("steam", "steam_api64.dll yüklenemedi: " + path); return false; }
        InitFlat = Fn<InitFlatFn>("SteamAPI_InitFlat");
        InitOld = Fn<BoolFn>("SteamAPI_Init");
        IsSteamRunning = Fn<BoolFn>("SteamAPI_IsSteamRunning");
        RunCallbacks = Fn<VoidFn>("SteamAPI_RunCallbacks");
        SteamShutdown = Fn<VoidFn>("SteamAPI_Shutdown");
        StoreStats = Fn<SelfFn>("SteamAPI_ISteamUserStats_StoreStats");
        RequestCurrentStats = Fn<SelfFn>("SteamAPI_ISteamUserStats_RequestCurrentStats");
        SetAchievement = Fn<SelfNameFn>("SteamAPI_ISteamUserStats_SetAchievement");
        GetAchievement = Fn<SelfNameOutFn>("SteamAPI_ISteamUserStats_GetAchievement");
        IsDlcInstalled = Fn<SelfAppFn>("SteamAPI_ISteamApps_BIsDlcInstalled");
        IsSubscribedApp = Fn<SelfAppFn>("SteamAPI_ISteamApps_BIsSubscribedApp");
        return true;
    }

    static T? Fn<T>(string name) where T : Delegate
        => NativeLibrary.TryGetExport(lib, name, out nint address) ? Marshal.GetDelegateForFunctionPointer<T>(address) : null;

    /// <summary>
    /// The D3 format pads the version to three digits. A version whose getter is missing or returns
    /// a null pointer falls through to the next one, and 0 is returned if none works.
    /// </summary>
    static nint Iface(string name, params int[] versions)
    {
        foreach (int version in versions)
        {
            if (Fn<PtrFn>($"SteamAPI_{name}_v{version:D3}") is { } get)
            {
                nint iface = get();
                if (iface != 0) return iface;
            }
        }
        Log.Write("steam", name + " arayüzü bulunamadı");
        return 0;
    }

    /// <summary>
    /// The JSON cache written by RunSync. CheckedAt is in Unix seconds.
    /// </summary>
    sealed class Cache
    {
        public bool Owned { get; set; }
        public long CheckedAt { get; set; }
    }

    /// <summary>
    /// The native exports use the C calling convention and return a one-byte bool, hence I1 on
    /// every bool.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool BoolFn();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int InitFlatFn(nint errMsg);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate nint PtrFn();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool SelfAppFn(nint self, uint app);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool SelfFn(nint self);

    /// <summary>
    /// Achievement names are passed as UTF-8 C strings.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool SelfNameFn(nint self, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool SelfNameOutFn(nint self, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.I1)] out bool value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void VoidFn();
}
