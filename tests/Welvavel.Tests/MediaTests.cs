using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Welvavel.Tests;

/// <summary>
/// Music: the mixer over the audio-session stand-in (WELVAVEL_AUDIO_APPS), the media watcher over the media-session
/// stand-in (WELVAVEL_MEDIA_FILE), the lyrics lookup against a local server (WELVAVEL_LYRICS_URL), Windows notifications.
/// </summary>
public class MediaTests : IDisposable
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wv-media-" + Guid.NewGuid().ToString("N")[..8])).FullName;
    readonly List<Process> procs = [];

    public void Dispose()
    {
        foreach (var p in procs) { try { p.Kill(); p.WaitForExit(2000); } catch { } p.Dispose(); }
        Environment.SetEnvironmentVariable("WELVAVEL_MEDIA_FILE", null);
        Environment.SetEnvironmentVariable("WELVAVEL_AUDIO_APPS", null);
        Environment.SetEnvironmentVariable("WELVAVEL_LYRICS_URL", null);
        try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>A running program of its own name (a copy of sleep), so no other process is taken for it.</summary>
    Process Run(string name)
    {
        var exe = Path.Combine(dir, name);
        if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
        Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        var p = Process.Start(new ProcessStartInfo(exe, "120") { UseShellExecute = false })!;
        procs.Add(p);
        return p;
    }

    [Fact]
    public void Mixer_sets_one_apps_sessions_and_reads_them_back()
    {
        string app = "wvmix" + Guid.NewGuid().ToString("N")[..6], other = "wvoth" + Guid.NewGuid().ToString("N")[..6];
        Run(app); Run(app); Run(other);
        Environment.SetEnvironmentVariable("WELVAVEL_AUDIO_APPS", app + "," + other);

        var found = AudioMixer.Find(app.ToUpperInvariant());
        Assert.NotNull(found);
        Assert.Null(AudioMixer.Find("wv"));                    // iki harf: önekle bir uygulamaya kaymaz
        AudioMixer.Set(found!.Key, volume: 0.35f, mute: true);
        AudioMixer.Set(found.Key, volume: 1.7f);                         // 0–1'e kırpılır, sessizlik yerinde kalır

        var (master, muted, apps) = AudioMixer.Read();
        Assert.Equal((1f, false), (master, muted));
        var row = Assert.Single(apps, a => a.Name == app);              // iki oturumu tek satır
        Assert.Equal((found.Key, 1f, true), (row.Key, row.Volume, row.Muted));
        var rest = Assert.Single(apps, a => a.Name == other);
        Assert.Equal((1f, false), (rest.Volume, rest.Muted));           // öbür uygulamaya dokunulmadı
    }

    string Song(string title, string artist, bool playing, double duration, double position = 0, params (string title, string artist, double dur)[] queue)
    {
        var o = new JsonObject
        {
            ["app"] = "Spotify.exe", ["title"] = title, ["artist"] = artist, ["playing"] = playing, ["duration"] = duration, ["position"] = position,
            ["queue"] = new JsonArray(queue.Select(q => (JsonNode)new JsonObject { ["title"] = q.title, ["artist"] = q.artist, ["duration"] = q.dur }).ToArray()),
        };
        return o.ToJsonString();
    }

    static async Task<T> Within<T>(Task<T> t, int ms = 8000) =>
        await Task.WhenAny(t, Task.Delay(ms)) == t ? await t : throw new TimeoutException("medya olayı gelmedi");

    MediaWatcher Watch(string file, string json)
    {
        File.WriteAllText(file, json);
        Environment.SetEnvironmentVariable("WELVAVEL_MEDIA_FILE", file);
        var w = new MediaWatcher { LevelWanted = false };
        w.Start();
        var until = DateTime.UtcNow.AddSeconds(8);
        while (!w.Current.Available && DateTime.UtcNow < until) Thread.Sleep(50);
        return w;
    }

    [Fact]
    public async Task Song_change_in_the_session_raises_Changed_with_the_new_song()
    {
        var file = Path.Combine(dir, "media.json");
        using var w = Watch(file, Song("Birinci", "Sanatçı", true, 200, 30));
        Assert.Equal(new MediaWatcher.State(true, "Birinci", "Sanatçı", true, "Spotify"), w.Current);
        var heard = new TaskCompletionSource<MediaWatcher.State>();
        w.Changed += st => { if (st.Title != "Birinci") heard.TrySetResult(st); };
        File.WriteAllText(file, Song("İkinci", "Başka", false, 180));
        Assert.Equal(new MediaWatcher.State(true, "İkinci", "Başka", false, "Spotify"), await Within(heard.Task));
        Assert.Equal((0.0, 180.0), (w.CurrentTimeline.Pos, w.CurrentTimeline.Dur));

        var gone = new TaskCompletionSource<MediaWatcher.State>();
        w.Changed += st => { if (!st.Available) gone.TrySetResult(st); };
        File.Delete(file);                                                // oturum kapandı
        Assert.Equal("", (await Within(gone.Task)).Title);
    }

    [Fact]
    public async Task Control_skips_through_the_queue_pauses_and_refuses_past_the_end()
    {
        var file = Path.Combine(dir, "media.json");
        using var w = Watch(file, Song("A", "X", true, 200, 10, ("B", "Y", 150)));
        Assert.True(await w.Control("next"));
        Assert.Equal(("B", "Y", true), (w.Current.Title, w.Current.Artist, w.Current.Playing));
        Assert.Equal(150, w.CurrentTimeline.Dur);
        Assert.True(await w.Control("pause"));
        Assert.False(w.Current.Playing);
        Assert.False(await w.Control("next"));                             // kuyruk bitti: Windows da reddeder
        Assert.Equal("B", w.Current.Title);
        Assert.True(await w.Control("prev"));
        Assert.Equal("A", w.Current.Title);
        Assert.True(await w.Control("seek", 42));
        Assert.Equal(42, w.CurrentTimeline.Pos);
        var saved = JsonNode.Parse(File.ReadAllText(file))!;
        Assert.Equal(("A", false, "B"), ((string)saved["title"]!, (bool)saved["playing"]!, (string)saved["queue"]![0]!["title"]!));
    }

    [Fact]
    public async Task Lyrics_for_the_song_the_watcher_reports_come_from_the_lyrics_server()
    {
        var asked = new List<string>();
        using var http = new HttpListener();
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        http.Prefixes.Add($"http://127.0.0.1:{port}/"); http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
                try
                {
                    var c = await http.GetContextAsync();
                    lock (asked) asked.Add(c.Request.Url!.AbsolutePath + " " + c.Request.QueryString["track_name"] + " | " + c.Request.QueryString["artist_name"]);
                    // düz metinli tam süre, senkronlu ama 30 sn uzun (elenir), senkronlu 5 sn kısa (seçilir)
                    var body = Encoding.UTF8.GetBytes("""
                        [{"duration":200,"plainLyrics":"düz"},
                         {"duration":230,"syncedLyrics":"[00:01.00]yanlış"},
                         {"duration":195,"syncedLyrics":"[00:12.50]ilk satır\n[01:02:25][00:05.00]nakarat","plainLyrics":"x"}]
                        """);
                    c.Response.ContentType = "application/json";
                    c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
                }
                catch { }
        });
        Environment.SetEnvironmentVariable("WELVAVEL_LYRICS_URL", $"http://127.0.0.1:{port}/");

        var file = Path.Combine(dir, "media.json");
        var title = "Şarkı " + Guid.NewGuid().ToString("N")[..6];
        using var w = Watch(file, Song(title + " (Official Video)", "Sanatçı & Konuk", true, 200));
        var found = await Lyrics.FindAsync(w.Current.Title, w.Current.Artist, w.CurrentTimeline.Dur);
        http.Stop();

        Assert.Equal([$"/api/search {title} | Sanatçı"], asked);           // başlık temizlenir, ilk sanatçı
        Assert.NotNull(found);
        Assert.Equal([(5.0, "nakarat"), (12.5, "ilk satır"), (62.25, "nakarat")], found!.Synced!.Select(x => (x.T, x.Text)));
        Assert.Equal(Lyrics.KeyOf(w.Current.Title, w.Current.Artist), found.Key);
    }

    [Fact]
    public void Caption_window_shows_the_last_two_lines_of_words_and_clears_after_silence()
    {
        string? error = null;
        var ui = new Thread(() =>
        {
            try
            {
                using var w = new CaptionWindow();
                var words = new CapStream();
                var said = Enumerable.Range(1, 40).Select(i => "kelime" + i).ToList();
                words.Add(said.Select((x, i) => (x, i > 0)));
                var area = new System.Drawing.Rectangle(0, 0, 800, 600);
                var until = DateTime.UtcNow.AddSeconds(10);
                while (words.Pending > 0 && DateTime.UtcNow < until) { w.Tick(words, null, Environment.TickCount64, new WelvavelSettings(), area, 1f); Thread.Sleep(16); }
                Assert.True(w.Visible);
                Assert.Equal(2, words.Lines.Count);                                  // en çok iki satır, sonuncular
                Assert.EndsWith("kelime40", words.Lines[1]);
                Assert.Equal(said.Skip(40 - words.Words.Count), words.Words.Select(x => x.Item1));   // düşen satırların kelimeleri gider
                Assert.True(w.Bottom <= area.Bottom && w.Width <= area.Width);
                w.Tick(words, null, Environment.TickCount64 - 7000, new WelvavelSettings(), area, 1f);   // konuşma durdu
                Assert.False(w.Visible);
                Assert.Empty(words.Words);
            }
            catch (Exception e) { error = e.ToString(); }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start(); ui.Join();
        Assert.Null(error);
    }

    [Fact]
    public void Windows_notifications_are_unavailable_when_access_is_off()
    {
        using var n = new WinNotifyWatcher();
        var got = 0;
        n.Arrived += _ => got++;
        n.Start();
        Thread.Sleep(300);
        Assert.False(WinNotifyWatcher.Available);
        Assert.Equal(0, got);
        Assert.Null(WinNotifyWatcher.SystemName("Microsoft.Teams"));
    }
}
