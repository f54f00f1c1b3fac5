// Stand-in for Windows.Media.Control (the system media sessions, GSMTC): this machine has no media session
// service. One session is read from the JSON file that WELVAVEL_MEDIA_FILE names (app, title, artist, playing,
// duration and position in seconds; optional queue/played lists of {title, artist, duration}, shuffle, repeat);
// the file is re-read when it changes, and the session's commands (play, pause, next, previous, seek, shuffle,
// repeat) write their result into it. The position is as of the file's last write. No file: no session.
using System.Text.Json.Nodes;
using Windows.Foundation;

namespace Windows.Media
{
    public enum MediaPlaybackAutoRepeatMode { None = 0, Track = 1, List = 2 }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed = 0, Opened = 1, Changing = 2, Stopped = 3, Playing = 4, Paused = 5 }

    public sealed class CurrentSessionChangedEventArgs { }
    public sealed class MediaPropertiesChangedEventArgs { }
    public sealed class PlaybackInfoChangedEventArgs { }
    public sealed class TimelinePropertiesChangedEventArgs { }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        internal GlobalSystemMediaTransportControlsSessionMediaProperties(string title, string artist) { Title = title; Artist = artist; }
        public string Title { get; }
        public string Artist { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        internal GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus status, bool shuffle, MediaPlaybackAutoRepeatMode repeat)
        { PlaybackStatus = status; IsShuffleActive = shuffle; AutoRepeatMode = repeat; }
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; }
        public bool? IsShuffleActive { get; }
        public MediaPlaybackAutoRepeatMode? AutoRepeatMode { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        internal GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan end, TimeSpan position, DateTimeOffset updated)
        { EndTime = end; Position = position; LastUpdatedTime = updated; }
        public TimeSpan StartTime => TimeSpan.Zero;
        public TimeSpan EndTime { get; }
        public TimeSpan Position { get; }
        public DateTimeOffset LastUpdatedTime { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        GlobalSystemMediaTransportControlsSessionManager() { }

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            var m = new GlobalSystemMediaTransportControlsSessionManager();
            lock (MediaFile.Managers) MediaFile.Managers.Add(new WeakReference<GlobalSystemMediaTransportControlsSessionManager>(m));
            MediaFile.Poll();
            return Async.Done(m);
        }

        public GlobalSystemMediaTransportControlsSession? GetCurrentSession() => MediaFile.Session;

        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, CurrentSessionChangedEventArgs>? CurrentSessionChanged;
        internal void RaiseCurrent() => CurrentSessionChanged?.Invoke(this, new CurrentSessionChangedEventArgs());
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        internal readonly string File;
        internal MediaFile.Song Now;
        internal GlobalSystemMediaTransportControlsSession(string file, MediaFile.Song now) { File = file; Now = now; }

        public string SourceAppUserModelId => Now.App;

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() =>
            Async.Done(new GlobalSystemMediaTransportControlsSessionMediaProperties(Now.Title, Now.Artist));
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() =>
            new(Now.Playing ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused, Now.Shuffle, Now.Repeat);
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() =>
            new(TimeSpan.FromSeconds(Now.Duration), TimeSpan.FromSeconds(Now.Position), Now.Written);

        public IAsyncOperation<bool> TryPlayAsync() => Change(o => o["playing"] = true);
        public IAsyncOperation<bool> TryPauseAsync() => Change(o => o["playing"] = false);
        public IAsyncOperation<bool> TryTogglePlayPauseAsync() => Change(o => o["playing"] = !Now.Playing);
        public IAsyncOperation<bool> TryChangeShuffleActiveAsync(bool active) => Change(o => o["shuffle"] = active);
        public IAsyncOperation<bool> TryChangeAutoRepeatModeAsync(MediaPlaybackAutoRepeatMode mode) => Change(o => o["repeat"] = mode.ToString().ToLowerInvariant());
        public IAsyncOperation<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition) =>
            Change(o => o["position"] = Math.Min(Math.Max(0, requestedPlaybackPosition / 1e7), Now.Duration > 0 ? Now.Duration : double.MaxValue));

        // Sıradaki şarkı kuyruktan gelir; kuyruk boşsa Windows'taki gibi komut reddedilir (false)
        public IAsyncOperation<bool> TrySkipNextAsync() => Change(o =>
        {
            if (o["queue"] is not JsonArray { Count: > 0 } queue) return false;
            var next = queue[0]!.AsObject(); queue.RemoveAt(0);
            Played(o).Add(Current(o));
            Load(o, next);
            return true;
        });

        // Önceki şarkı çalınmışlardan gelir; yoksa şarkı başa sarılır
        public IAsyncOperation<bool> TrySkipPreviousAsync() => Change(o =>
        {
            if (o["played"] is JsonArray { Count: > 0 } played)
            {
                var prev = played[played.Count - 1]!.AsObject(); played.RemoveAt(played.Count - 1);
                if (o["queue"] is not JsonArray queue) o["queue"] = queue = new JsonArray();
                queue.Insert(0, Current(o));
                Load(o, prev);
            }
            else o["position"] = 0;
            return true;
        });

        static JsonArray Played(JsonObject o) => o["played"] as JsonArray ?? (JsonArray)(o["played"] = new JsonArray());
        static JsonObject Current(JsonObject o) => new() { ["title"] = o["title"]?.DeepClone(), ["artist"] = o["artist"]?.DeepClone(), ["duration"] = o["duration"]?.DeepClone() };
        static void Load(JsonObject o, JsonObject song)
        {
            o["title"] = song["title"]?.DeepClone(); o["artist"] = song["artist"]?.DeepClone(); o["duration"] = song["duration"]?.DeepClone();
            o["position"] = 0;
        }

        IAsyncOperation<bool> Change(Action<JsonObject> edit) => Change(o => { edit(o); return true; });
        IAsyncOperation<bool> Change(Func<JsonObject, bool> edit) => Async.Run(() => MediaFile.Write(this, edit));

        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>? PlaybackInfoChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs>? TimelinePropertiesChanged;

        internal void Raise(MediaFile.Song before)
        {
            if (before.Title != Now.Title || before.Artist != Now.Artist) MediaPropertiesChanged?.Invoke(this, new MediaPropertiesChangedEventArgs());
            if (before.Playing != Now.Playing || before.Shuffle != Now.Shuffle || before.Repeat != Now.Repeat) PlaybackInfoChanged?.Invoke(this, new PlaybackInfoChangedEventArgs());
            if (before.Duration != Now.Duration || before.Position != Now.Position || before.Written != Now.Written) TimelinePropertiesChanged?.Invoke(this, new TimelinePropertiesChangedEventArgs());
        }
    }

    /// <summary>The session's file: read every 250 ms, compared with what was last read.</summary>
    static class MediaFile
    {
        internal sealed class Song(string app, string title, string artist, bool playing, double duration, double position, bool shuffle, MediaPlaybackAutoRepeatMode repeat, DateTimeOffset written)
        {
            public readonly string App = app, Title = title, Artist = artist;
            public readonly bool Playing = playing, Shuffle = shuffle;
            public readonly double Duration = duration, Position = position;
            public readonly MediaPlaybackAutoRepeatMode Repeat = repeat;
            public readonly DateTimeOffset Written = written;
        }

        internal static readonly List<WeakReference<GlobalSystemMediaTransportControlsSessionManager>> Managers = [];
        internal static GlobalSystemMediaTransportControlsSession? Session;
        static readonly object gate = new();
        static string lastText = "";
        static Timer? timer;

        internal static void Poll()
        {
            lock (gate) timer ??= new Timer(_ => Read(), null, 250, 250);
            Read();
        }

        static void Read()
        {
            var path = Environment.GetEnvironmentVariable("WELVAVEL_MEDIA_FILE");
            GlobalSystemMediaTransportControlsSession? changed = null, sessionWas;
            Song? before = null;
            bool current;
            lock (gate)
            {
                sessionWas = Session;
                string text = "";
                try { if (path is { Length: > 0 } && File.Exists(path)) text = File.ReadAllText(path); } catch (IOException) { return; }
                if (text == lastText && Session?.File == path) return;
                Song? song = null;
                if (text.Length > 0)
                {
                    // Yarım yazılmış dosya: bir sonraki okumayı bekle
                    try { song = Parse(JsonNode.Parse(text)!.AsObject(), File.GetLastWriteTimeUtc(path!)); }
                    catch (Exception) { return; }
                }
                lastText = text;
                if (song == null) Session = null;
                else if (Session != null && Session.File == path) { before = Session.Now; Session.Now = song; changed = Session; }
                else Session = new GlobalSystemMediaTransportControlsSession(path!, song);
                current = Session != sessionWas;
            }
            if (current)
            {
                var live = new List<GlobalSystemMediaTransportControlsSessionManager>();
                lock (Managers)
                {
                    Managers.RemoveAll(w => !w.TryGetTarget(out _));
                    foreach (var w in Managers) if (w.TryGetTarget(out var m)) live.Add(m);
                }
                foreach (var m in live) m.RaiseCurrent();
            }
            if (changed != null && before != null) changed.Raise(before);
        }

        static Song Parse(JsonObject o, DateTime written) => new(
            Str(o, "app"), Str(o, "title"), Str(o, "artist"),
            o["playing"]?.GetValue<bool>() ?? false,
            Num(o, "duration"), Num(o, "position"),
            o["shuffle"]?.GetValue<bool>() ?? false,
            Enum.TryParse<MediaPlaybackAutoRepeatMode>(Str(o, "repeat"), true, out var r) ? r : MediaPlaybackAutoRepeatMode.None,
            new DateTimeOffset(written, TimeSpan.Zero));

        static string Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
        static double Num(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue(out double d) ? d : 0;

        /// <summary>Applies a command to the file; the position is carried forward to now first, as a player would.</summary>
        internal static bool Write(GlobalSystemMediaTransportControlsSession s, Func<JsonObject, bool> edit)
        {
            lock (gate)
            {
                var o = JsonNode.Parse(File.ReadAllText(s.File))!.AsObject();
                var now = Parse(o, File.GetLastWriteTimeUtc(s.File));
                if (now.Playing)
                {
                    var pos = now.Position + (DateTimeOffset.UtcNow - now.Written).TotalSeconds;
                    o["position"] = Math.Round(now.Duration > 0 ? Math.Min(pos, now.Duration) : pos, 3);
                }
                if (!edit(o)) return false;
                File.WriteAllText(s.File, o.ToJsonString());
            }
            Read();
            return true;
        }
    }
}
