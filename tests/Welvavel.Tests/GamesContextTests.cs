extern alias DalriFen;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using DalriFenProgram = DalriFen::DalriFen.Program;

namespace Welvavel.Tests;

/// <summary>
/// The games chains on the shared program: a screen recording after ffmpeg is downloaded from
/// WELVAVEL_FFMPEG_URL (a zip of the ffmpeg.exe stand-in, its checksum beside it), an instant-replay
/// clip saved from the ring of segments, the overlay shown by the page's setting and the
/// temperature alert from DalriFen's published reading.
/// </summary>
[Collection("program")]
public class GamesContextTests(DockApp fx)
{
    static JsonElement Ok(JsonElement reply) { Assert.True(Json.Bool(reply, "ok"), Json.Str(reply, "error")); return Json.Obj(reply, "data"); }

    static string Stub(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
        throw new DirectoryNotFoundException(relative);
    }

    static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wv-clips-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>ffprobe's answer for the first video stream and the container ("h264,320,240\n2.5").</summary>
    static string[] Probe(string path)
    {
        var psi = new ProcessStartInfo("ffprobe", $"-v error -select_streams v:0 -show_entries stream=codec_name:format=duration -of csv=p=0 \"{path}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var lines = p.StandardOutput.ReadToEnd().Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim().TrimEnd(',')).ToArray();
        p.WaitForExit();
        return lines;
    }

    /// <summary>
    /// Serves a gyan.dev-shaped zip (one top folder, bin/ffmpeg.exe) holding the stand-in, and its
    /// SHA-256 as "&lt;hex&gt;  name", as WELVAVEL_FFMPEG_URL. Paths.Tools is not moved by
    /// WELVAVEL_DATA_DIR: an ffmpeg already there is put aside and back, the downloaded one removed.
    /// </summary>
    sealed class FfmpegDownload : IDisposable
    {
        readonly HttpListener server = new();
        readonly string dir = Path.Combine(Paths.Tools, "ffmpeg");
        readonly string aside = Path.Combine(Paths.Tools, "ffmpeg-aside-" + Guid.NewGuid().ToString("N"));
        public FfmpegDownload()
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
            if (Directory.Exists(dir)) Directory.Move(dir, aside);
            Environment.SetEnvironmentVariable("WELVAVEL_FFMPEG_URL", $"http://127.0.0.1:{port}/ffmpeg-release-essentials.zip");
        }

        public bool Installed => File.Exists(Path.Combine(dir, "bin", "ffmpeg.exe"));

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WELVAVEL_FFMPEG_URL", null);
            server.Stop();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (Directory.Exists(aside)) Directory.Move(aside, dir);
        }
    }

    [Fact]
    public void A_screen_recording_downloads_ffmpeg_and_leaves_a_playable_file()
    {
        var clips = TempDir();
        var was = SettingsStore.Current.ClipsFolder;
        SettingsStore.Update(s => s.ClipsFolder = clips);
        fx.Premium(true);
        using var ffmpeg = new FfmpegDownload();
        try
        {
            Ok(fx.Send("recSet", new { sysAudio = false, mic = false, fps = 30, height = 0, format = "mp4", codec = "h264" }));
            Assert.True(Json.Bool(Ok(fx.Send("recStart")), "recording"));
            Assert.True(ffmpeg.Installed);                              // downloaded, checksum checked, unpacked
            Assert.NotNull(fx.Pushed("capture"));                       // the download's progress on the page
            Thread.Sleep(2500);
            Ok(fx.Send("recStop"));
            // ffmpeg's exit may finish the recording before recStop does: its "rec" event carries the file either way.
            var done = fx.Pushed("rec", d => !Json.Bool(d, "recording")) ?? throw new TimeoutException("rec");
            var path = Json.Str(Json.Obj(done, "data"), "path");
            Assert.Equal(clips, Path.GetDirectoryName(path));
            var probe = Probe(path);
            Assert.Equal("h264", probe[0]);
            Assert.True(double.Parse(probe[1], System.Globalization.CultureInfo.InvariantCulture) >= 1, string.Join(" ", probe));

            // Two starts at once make one recording: recStop ends it and no ffmpeg is left writing into the folder.
            fx.Send("recStart", twice: true);
            Thread.Sleep(2500);
            Assert.True(Json.Bool(Ok(fx.Send("recState")), "recording"));
            Ok(fx.Send("recStop"));
            int Writers() => Directory.GetDirectories("/proc").Count(d => { try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(clips); } catch { return false; } });
            for (var i = 0; i < 50 && Writers() > 0; i++) Thread.Sleep(100);
            Assert.Equal(0, Writers());
        }
        finally
        {
            if (Json.Bool(Json.Obj(fx.Send("recState"), "data"), "recording")) fx.Send("recStop");
            fx.Premium(false);
            SettingsStore.Update(s => s.ClipsFolder = was);
            Directory.Delete(clips, true);
        }
    }

    [Fact]
    public void Instant_replay_keeps_a_ring_of_segments_and_the_hotkey_saves_them_as_one_clip()
    {
        var clips = TempDir();
        var before = SettingsStore.Current.Copy();
        fx.Premium(true);
        using var ffmpeg = new FfmpegDownload();
        try
        {
            // Outside games too, so the replay timer starts the ring without a game in front (downloading ffmpeg first).
            SettingsStore.Update(s => { s.ClipsFolder = clips; s.ReplayOn = true; s.ReplayAlways = true; s.ReplaySeconds = 15; s.RecSystemAudio = false; s.RecMic = false; s.RecFps = 30; s.RecHeight = 0; s.RecCodec = "h264"; s.RecFormat = "mp4"; });
            fx.Send("replayState");
            Assert.NotNull(fx.Pushed("replay", d => Json.Bool(d, "running"), 60));
            Thread.Sleep(5000);                                         // a few 2 s segments
            fx.WindowMessage(Native.WM_HOTKEY, Hotkeys.All.First(d => d.Key == "replay").Id);
            var saved = fx.Pushed("replaySaved", seconds: 60) ?? throw new TimeoutException("replaySaved");
            var data = Json.Obj(saved, "data");
            var path = Json.Str(data, "path");
            Assert.True(path.Length > 0, Json.Str(data, "err"));
            Assert.Equal(clips, Path.GetDirectoryName(path));
            var probe = Probe(path);
            Assert.Equal("h264", probe[0]);
            Assert.True(double.Parse(probe[1], System.Globalization.CultureInfo.InvariantCulture) >= 2, string.Join(" ", probe));   // two segments or more
        }
        finally
        {
            SettingsStore.Update(s => { s.ClipsFolder = before.ClipsFolder; s.ReplayOn = before.ReplayOn; s.ReplayAlways = before.ReplayAlways; s.ReplaySeconds = before.ReplaySeconds; s.RecFps = before.RecFps; s.RecHeight = before.RecHeight; });
            fx.Premium(false);
            // The next tick stops the ring (ffmpeg quits, its segment folder goes) before ffmpeg is removed.
            var until = DateTime.UtcNow.AddSeconds(15);
            while (Json.Bool(Json.Obj(fx.Send("replayState"), "data"), "running") && DateTime.UtcNow < until) Thread.Sleep(500);
            Directory.Delete(clips, true);
        }
    }

    static readonly FieldInfo OverlayWin = typeof(WelvavelContext).GetField("overlayWin", BindingFlags.Instance | BindingFlags.NonPublic)!;
    static readonly FieldInfo OverlayRows = typeof(OverlayWindow).GetField("rows", BindingFlags.Instance | BindingFlags.NonPublic)!;

    [Fact]
    public void The_overlay_setting_from_the_page_shows_the_chosen_rows_on_top()
    {
        var items = SettingsStore.Current.OverlayItems;
        SettingsStore.Update(s => s.OverlayItems = ["fps", "cpuTemp", "clock"]);
        try
        {
            Ok(fx.Send("settings", new { gameOverlay = true, overlayOnlyGames = false }));
            Assert.True(SettingsStore.Current.GameOverlay);
            // The overlay clock ticks every 250 ms.
            List<Overlay.Row>? rows = null;
            var until = DateTime.UtcNow.AddSeconds(5);
            while (rows == null && DateTime.UtcNow < until)
            {
                rows = fx.OnUi(() => OverlayWin.GetValue(fx.App) is OverlayWindow { Visible: true, TopMost: true } w ? (List<Overlay.Row>)OverlayRows.GetValue(w)! : null);
                Thread.Sleep(100);
            }
            Assert.NotNull(rows);
            Assert.Equal(["fps", "cpuTemp", "clock"], rows!.Select(r => r.Key));
            Assert.Equal("—", rows[0].Text);                            // no game in front: no FPS
            Assert.Matches(@"^\d\d:\d\d$", rows[2].Text);

            Ok(fx.Send("settings", new { gameOverlay = false }));
            Assert.False(fx.OnUi(() => ((OverlayWindow)OverlayWin.GetValue(fx.App)!).Visible));   // hidden, kept for the next time
        }
        finally
        {
            fx.Send("settings", new { gameOverlay = false, overlayOnlyGames = true });
            SettingsStore.Update(s => s.OverlayItems = items);
        }
    }

    [Fact]
    public void A_hot_cpu_that_DalriFen_reports_raises_the_temperature_alert()
    {
        Assert.True(SettingsStore.Current.TempAlert);
        // Named maps live inside one Mono process: the test writes the map as DalriFen's --service does, every second.
        var temp = DalriFenProgram.SharedView(@"Global\WelvavelTemp", 16);
        using var stop = new CancellationTokenSource();
        var writer = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                Marshal.WriteInt64(temp, 0, BitConverter.DoubleToInt64Bits(SettingsStore.Current.TempAlertCpu + 2.0));
                Marshal.WriteInt64(temp, 8, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                await Task.Delay(1000);
            }
        });
        try
        {
            fx.Send("settings");
            // Two readings over the limit in a row, 5 s apart.
            var hot = fx.Pushed("tempAlert", d => Json.Str(d, "type") == "hot", 30) ?? throw new TimeoutException("tempAlert");
            Assert.Equal(SettingsStore.Current.TempAlertCpu + 2.0, Json.Obj(Json.Obj(hot, "data"), "cpu").GetDouble());
        }
        finally
        {
            stop.Cancel();
            writer.Wait();
        }
        // The helper stops writing, the reading goes stale: three readings without it cool the alert down.
        Assert.NotNull(fx.Pushed("tempAlert", d => Json.Str(d, "type") == "cool", 30));
    }
}
