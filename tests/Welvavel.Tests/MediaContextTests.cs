using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welvavel.Tests;

/// <summary>
/// Music on the shared program: a song change in the media-session stand-in (WELVAVEL_MEDIA_FILE) reaching the
/// context's lyrics lookup (a local server at WELVAVEL_LYRICS_URL) and the page's `lyrics` event; the music page's
/// `media {action}`, `mixer` and `mixSet` through Handle.
/// </summary>
[Collection("program")]
public sealed class MediaContextTests : IDisposable
{
    readonly DockApp fx;
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wv-mctx-" + Guid.NewGuid().ToString("N")[..8])).FullName;
    readonly HttpListener http = new();
    readonly List<Process> procs = [];

    public MediaContextTests(DockApp fx)
    {
        this.fx = fx;
        // Every song the program hears is looked up: the lyrics server answers each title with one synced line of its own.
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        http.Prefixes.Add($"http://127.0.0.1:{port}/"); http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
                try
                {
                    var c = await http.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes(new JsonArray(new JsonObject { ["duration"] = 200, ["syncedLyrics"] = "[00:03.00]" + c.Request.QueryString["track_name"] + " söz" }).ToJsonString());
                    c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
                }
                catch { }
        });
        Environment.SetEnvironmentVariable("WELVAVEL_LYRICS_URL", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("WELVAVEL_MEDIA_FILE", Path.Combine(dir, "media.json"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WELVAVEL_MEDIA_FILE", null);
        Environment.SetEnvironmentVariable("WELVAVEL_AUDIO_APPS", null);
        Environment.SetEnvironmentVariable("WELVAVEL_LYRICS_URL", null);
        foreach (var p in procs) { try { p.Kill(); p.WaitForExit(2000); } catch { } p.Dispose(); }
        http.Stop(); http.Close();
        try { Directory.Delete(dir, true); } catch { }
    }

    static JsonElement Ok(JsonElement reply) { Assert.True(Json.Bool(reply, "ok"), Json.Str(reply, "error")); return Json.Obj(reply, "data"); }
    static string FirstLine(JsonElement lyrics) => Json.Obj(lyrics, "synced") is { ValueKind: JsonValueKind.Array } s && s.GetArrayLength() > 0 ? Json.Str(s[0], "text") : "";

    void Play(string title, params string[] queue) => File.WriteAllText(Path.Combine(dir, "media.json"), new JsonObject
    {
        ["app"] = "Spotify.exe", ["title"] = title, ["artist"] = "Biri", ["playing"] = true, ["duration"] = 200, ["position"] = 0,
        ["queue"] = new JsonArray(queue.Select(q => (JsonNode)new JsonObject { ["title"] = q, ["artist"] = "Biri", ["duration"] = 200 }).ToArray()),
    }.ToJsonString());

    [Fact]
    public void A_new_song_in_the_media_session_brings_its_lyrics_to_the_page()
    {
        var title = "Gece " + Guid.NewGuid().ToString("N")[..6];
        fx.Send("lyrics");                                   // the page is ready before the song changes
        Play(title);
        Assert.NotNull(fx.Pushed("lyrics", d => Json.Str(d, "key") == Lyrics.KeyOf(title, "Biri") && FirstLine(d) == title + " söz", 30));
        Assert.Equal(title + " söz", FirstLine(Ok(fx.Send("lyrics"))));
    }

    [Fact]
    public void The_page_skips_to_the_next_song_in_the_media_session()
    {
        string first = "Bir " + Guid.NewGuid().ToString("N")[..6], next = "İki " + Guid.NewGuid().ToString("N")[..6];
        Play(first, next);
        var until = DateTime.UtcNow.AddSeconds(10);
        while (fx.App.Media.Current.Title != first && DateTime.UtcNow < until) Thread.Sleep(100);
        Ok(fx.Send("media", new { action = "next" }));
        Assert.NotNull(fx.Pushed("media", d => Json.Str(d, "title") == next, 15));
        Assert.Equal(next, (string)JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "media.json")))!["title"]!);
    }

    [Fact]
    public void The_page_mixer_lists_an_app_and_sets_its_volume_and_mute()
    {
        var name = "wvmix" + Guid.NewGuid().ToString("N")[..6];
        var exe = Path.Combine(dir, name);
        File.Copy("/bin/sleep", exe);
        Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        procs.Add(Process.Start(new ProcessStartInfo(exe, "120") { UseShellExecute = false })!);
        Environment.SetEnvironmentVariable("WELVAVEL_AUDIO_APPS", name);

        var row = Ok(fx.Send("mixer", new { icons = false })).GetProperty("apps").EnumerateArray().Single(a => Json.Str(a, "name") == name);
        var set = Ok(fx.Send("mixSet", new { key = Json.Str(row, "key"), volume = 0.3, muted = true })).GetProperty("apps").EnumerateArray().Single(a => Json.Str(a, "name") == name);
        Assert.Equal((0.3, true), (Json.Dbl(set, "volume"), Json.Bool(set, "muted")));
    }
}
