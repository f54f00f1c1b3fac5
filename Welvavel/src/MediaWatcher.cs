using Windows.Media;
using Windows.Media.Control;

namespace Welvavel;

/// <summary>
/// Windows'un medya oturumu (GSMTC): şu an çalan şarkı, zaman çizelgesi ve oynatma komutları.
/// Şarkı değişince Changed, konum/süre değişince TimelineChanged gelir (arka plan iş parçacığından).
/// </summary>
internal sealed class MediaWatcher : IDisposable
{
    /// <summary>What plays now; App is the player's friendly name ("Spotify", "Chrome", …), empty when nothing does.</summary>
    internal sealed record State(bool Available, string Title, string Artist, bool Playing, string App);
    /// <summary>Position and length in seconds; At is when the position was true (Unix ms).</summary>
    internal sealed record Timeline(double Pos, double Dur, long At);

    public event Action<State>? Changed;
    public event Action<Timeline>? TimelineChanged;
    /// <summary>The player's output level (0–1), about 30 times a second while LevelWanted and something plays.</summary>
    public event Action<double>? Level;

    public State Current { get; private set; } = new(false, "", "", false, "");
    public Timeline CurrentTimeline { get; private set; } = new(0, 0, 0);
    public bool LevelWanted { get; set; } = true;

    GlobalSystemMediaTransportControlsSessionManager? manager;
    GlobalSystemMediaTransportControlsSession? session;
    readonly SemaphoreSlim readGate = new(1, 1);
    readonly object hookGate = new();
    System.Threading.Timer? levelTimer;
    double lastLevel;
    bool started, disposed;

    public void Start()
    {
        if (started) return;
        started = true;
        _ = Task.Run(async () =>
        {
            try
            {
                manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
                manager.CurrentSessionChanged += (_, _) => _ = HookAsync();
                await HookAsync();
                levelTimer = new System.Threading.Timer(_ => LevelTick(), null, 33, 33);
            }
            catch (Exception e) { Log.Write("medya", "medya oturumları açılamadı: " + e.Message); }
        });
    }

    /// <summary>
    /// play, pause, toggle, next, prev, shuffle (switches), repeat (off → list → track → off), seek (arg: seconds).
    /// false: no session, or the player refused.
    /// </summary>
    public async Task<bool> Control(string action, double arg = 0)
    {
        var s = session;
        if (s == null) return false;
        try
        {
            var info = s.GetPlaybackInfo();
            bool ok = action switch
            {
                "play" => await s.TryPlayAsync(),
                "pause" => await s.TryPauseAsync(),
                "toggle" => await s.TryTogglePlayPauseAsync(),
                "next" => await s.TrySkipNextAsync(),
                "prev" => await s.TrySkipPreviousAsync(),
                "shuffle" => await s.TryChangeShuffleActiveAsync(!(info.IsShuffleActive ?? false)),
                "repeat" => await s.TryChangeAutoRepeatModeAsync(info.AutoRepeatMode switch
                {
                    MediaPlaybackAutoRepeatMode.List => MediaPlaybackAutoRepeatMode.Track,
                    MediaPlaybackAutoRepeatMode.Track => MediaPlaybackAutoRepeatMode.None,
                    _ => MediaPlaybackAutoRepeatMode.List,
                }),
                "seek" => await s.TryChangePlaybackPositionAsync(TimeSpan.FromSeconds(Math.Max(0, arg)).Ticks),
                _ => false,
            };
            // Oynatıcı olayı geciktirebilir: durum hemen yeniden okunur, çağıran yeni hâli görsün
            await ReadAsync();
            return ok;
        }
        catch (Exception e) { Log.Write("medya", action + ": " + e.Message); return false; }
    }

    async Task HookAsync()
    {
        Hook(manager?.GetCurrentSession());
        await ReadAsync();
    }

    /// <summary>Follows the session's events; the session-change event and the first read can come at once, so under a lock.</summary>
    void Hook(GlobalSystemMediaTransportControlsSession? next)
    {
        lock (hookGate)
        {
            var old = session;
            if (ReferenceEquals(next, old)) return;
            if (old != null)
            {
                old.MediaPropertiesChanged -= OnSessionChanged;
                old.PlaybackInfoChanged -= OnSessionChanged;
                old.TimelinePropertiesChanged -= OnSessionChanged;
            }
            session = next;
            if (next != null)
            {
                next.MediaPropertiesChanged += OnSessionChanged;
                next.PlaybackInfoChanged += OnSessionChanged;
                next.TimelinePropertiesChanged += OnSessionChanged;
            }
        }
    }

    void OnSessionChanged<T>(GlobalSystemMediaTransportControlsSession s, T e) => _ = ReadAsync();

    /// <summary>Reads the session; raises Changed / TimelineChanged for what differs from the last read.</summary>
    async Task ReadAsync()
    {
        if (disposed) return;
        await readGate.WaitAsync();
        try
        {
            var s = session;
            State st; Timeline tl;
            if (s == null) { st = new(false, "", "", false, ""); tl = new(0, 0, 0); }
            else
            {
                var props = await s.TryGetMediaPropertiesAsync();
                var info = s.GetPlaybackInfo();
                var t = s.GetTimelineProperties();
                st = new(true, props?.Title ?? "", props?.Artist ?? "",
                    info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing, AppName(s.SourceAppUserModelId));
                tl = new(Math.Round((t.Position - t.StartTime).TotalSeconds, 3), Math.Round((t.EndTime - t.StartTime).TotalSeconds, 3),
                    t.LastUpdatedTime.Year > 1601 ? t.LastUpdatedTime.ToUnixTimeMilliseconds() : 0);
            }
            bool songChanged = st != Current, timeChanged = tl != CurrentTimeline;
            Current = st; CurrentTimeline = tl;
            if (disposed) return;
            if (songChanged) Changed?.Invoke(st);
            if (timeChanged) TimelineChanged?.Invoke(tl);
        }
        catch (Exception e) { Log.Write("medya", "oturum okunamadı: " + e.Message); }
        finally { readGate.Release(); }
    }

    /// <summary>
    /// "Spotify.exe", "SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify", "chrome" → the name people know the player by.
    /// </summary>
    internal static string AppName(string aumid)
    {
        var id = aumid.ToLowerInvariant();
        if (id.Contains("spotify")) return "Spotify";
        if (id.Contains("applemusic")) return "Apple Music";
        if (id.Contains("itunes")) return "iTunes";
        if (id.Contains("deezer")) return "Deezer";
        if (id.Contains("tidal")) return "TIDAL";
        if (id.Contains("amazon") && id.Contains("music")) return "Amazon Music";
        if (id.Contains("music.youtube") || id.Contains("youtube music") || id.Contains("youtubemusic")) return "YouTube Music";
        if (id.Contains("chrome")) return "Chrome";
        if (id.Contains("msedge")) return "Edge";
        if (id.Contains("firefox")) return "Firefox";
        // Paketli uygulamada '!' sonrası uygulamanın adı; masaüstünde .exe'siz dosya adı
        var name = aumid.Contains('!') ? aumid[(aumid.LastIndexOf('!') + 1)..] : aumid;
        name = Path.GetFileName(name);
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    /// <summary>The speaker's level while something plays (the music is what it mostly carries).</summary>
    void LevelTick()
    {
        if (disposed) return;
        double v = 0;
        if (LevelWanted && Current.Playing)
            try { v = Math.Round(AudioMixer.Peak(), 3); } catch { }
        // Aynı değer tekrar gönderilmez (sessizlikte arayüz boşuna uyanmasın)
        if (v == lastLevel) return;
        lastLevel = v;
        Level?.Invoke(v);
    }

    public void Dispose()
    {
        disposed = true;
        levelTimer?.Dispose();
        Hook(null);
    }
}
