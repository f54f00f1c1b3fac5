using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Welvavel.Tests;

// The games chains through WelvavelContext: ffmpeg downloaded from WELVAVEL_FFMPEG_URL (a zip of the
// ffmpeg.exe stand-in, its checksum beside it), a screen recording, an instant-replay save and an overlay
// tick. Kept out of the build (see the test csproj) until WelvavelContext compiles; the context's own
// members are private, so they are reached by name.
public class GamesContextTests
{
    static string Stub(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
        throw new DirectoryNotFoundException(relative);
    }

    static async Task<object?> Call(object ctx, string name, params object[] args)
    {
        var r = ctx.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(ctx, args);
        if (r is Task t) { await t; return t.GetType().GetProperty("Result")?.GetValue(t); }
        return r;
    }

    static string FfmpegExe => Path.Combine(Paths.Tools, "ffmpeg", "bin", "ffmpeg.exe");

    /// <summary>
    /// Serves a gyan.dev-shaped zip (one top folder, bin\ffmpeg.exe) holding the stand-in, and its
    /// SHA-256 as "&lt;hex&gt;  name", until disposed.
    /// </summary>
    sealed class ZipServer : IDisposable
    {
        readonly HttpListener server = new();
        public readonly string Url;
        public ZipServer()
        {
            var zip = new MemoryStream();
            using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
                z.CreateEntryFromFile(Path.Combine(Stub(Path.Combine("stubs", "Ffmpeg", "bin", "Debug", "net48")), "ffmpeg.exe"), "ffmpeg-8.0-essentials_build/bin/ffmpeg.exe");
            var bytes = zip.ToArray();
            var sha = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/ffmpeg-release-essentials.zip";
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            _ = Task.Run(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext c;
                    try { c = server.GetContext(); } catch { return; }
                    var body = c.Request.Url!.AbsolutePath.EndsWith(".sha256") ? System.Text.Encoding.ASCII.GetBytes(sha + "  ffmpeg-release-essentials.zip\n") : bytes;
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
        }
        public void Dispose() => server.Stop();
    }

    [Fact]
    public async Task A_screen_recording_downloads_ffmpeg_and_records_the_X_display()
    {
        using var zips = new ZipServer();
        Environment.SetEnvironmentVariable("WELVAVEL_FFMPEG_URL", zips.Url);
        var clips = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wv-clips-" + Guid.NewGuid().ToString("N"))).FullName;
        SettingsStore.Update(s => { s.ClipsFolder = clips; s.RecSystemAudio = false; s.RecMic = false; s.RecHeight = 0; s.RecFps = 30; });
        if (File.Exists(FfmpegExe)) Directory.Delete(Path.Combine(Paths.Tools, "ffmpeg"), true);
        var ctx = new WelvavelContext(false, false);
        try
        {
            await Call(ctx, "RecordStartAsync");
            Assert.True(File.Exists(FfmpegExe));                        // downloaded, checksum checked, unpacked
            await Task.Delay(2500);
            await Call(ctx, "RecordStopAsync");
            var file = Assert.Single(Directory.GetFiles(clips, "*.mp4"));
            Assert.True(new FileInfo(file).Length > 1000);
        }
        finally
        {
            ctx.Dispose();
            Environment.SetEnvironmentVariable("WELVAVEL_FFMPEG_URL", null);
            Directory.Delete(clips, true);
        }
    }

    [Fact]
    public async Task Instant_replay_keeps_segments_and_saves_them_as_one_clip()
    {
        using var zips = new ZipServer();
        Environment.SetEnvironmentVariable("WELVAVEL_FFMPEG_URL", zips.Url);
        var clips = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wv-clips-" + Guid.NewGuid().ToString("N"))).FullName;
        // Saving a clip is Premium: the integrator gives this context Premium through the existing test
        // hooks (Premium.TrustLocalAuth and the cloud stand-in's SetPlan, as AccountTests do).
        SettingsStore.Update(s => { s.ClipsFolder = clips; s.ReplayOn = true; s.ReplaySeconds = 15; s.RecSystemAudio = false; s.RecMic = false; s.RecFps = 30; });
        var ctx = new WelvavelContext(false, false);
        try
        {
            if (!File.Exists(FfmpegExe)) await Call(ctx, "FfmpegAsync", (Action<string>)(_ => { }));
            await Call(ctx, "ReplayBeginAsync");
            await Task.Delay(7000);                                     // a few 2 s segments
            var saved = JsonDocument.Parse(JsonSerializer.Serialize(await Call(ctx, "ReplaySaveAsync"))).RootElement;
            var path = saved.GetProperty("path").GetString()!;
            Assert.StartsWith(clips, path);
            Assert.True(new FileInfo(path).Length > 10_000);
        }
        finally
        {
            await Call(ctx, "ReplayStop");
            ctx.Dispose();
            Environment.SetEnvironmentVariable("WELVAVEL_FFMPEG_URL", null);
            Directory.Delete(clips, true);
        }
    }

    [Fact]
    public async Task An_overlay_tick_shows_the_chosen_stats_in_the_overlay_window()
    {
        SettingsStore.Update(s => { s.GameOverlay = true; s.OverlayOnlyGames = false; s.OverlayItems = ["fps", "cpu", "clock"]; });
        var ctx = new WelvavelContext(false, false);
        try
        {
            await Call(ctx, "OverlayPreview");
            var win = (OverlayWindow)ctx.GetType().GetField("overlayWin", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(ctx)!;
            Assert.True(win.Visible);
            Assert.True(win.TopMost);
            SettingsStore.Update(s => s.GameOverlay = false);
            await Call(ctx, "OverlaySetup");
            Assert.False(win.Visible);                                  // hidden, kept for the next time
        }
        finally { ctx.Dispose(); }
    }
}
