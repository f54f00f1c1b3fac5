extern alias DalriFen;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using DalriFenProgram = DalriFen::DalriFen.Program;
using DalriFenFps = DalriFen::Welvavel.FpsShared;

namespace Welvavel.Tests;

public class GamesTests
{
    /// <summary>A stand-in's build folder, found above the test's own.</summary>
    static string Stub(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
        throw new DirectoryNotFoundException(relative);
    }

    static string Args(IEnumerable<string> args) => string.Join(" ", args.Select(a => a.Length > 0 && !a.Any(c => c is ' ' or '"') ? a : "\"" + a.Replace("\"", "\\\"") + "\""));

    static JsonElement Json(object o) => JsonDocument.Parse(JsonSerializer.Serialize(o)).RootElement;

    [Fact]
    public void Sensor_helper_reads_the_temperature_and_fps_that_DalriFen_publishes()
    {
        // Named maps live inside one Mono process: the test writes them as DalriFen's --service does.
        var temp = DalriFenProgram.SharedView(@"Global\WelvavelTemp", 16);
        var fps = DalriFenProgram.SharedView(@"Global\WelvavelFps", DalriFenFps.Size);
        Assert.NotEqual(0, (long)temp);
        Assert.NotEqual(0, (long)fps);

        Marshal.WriteInt64(temp, 0, BitConverter.DoubleToInt64Bits(67.5));
        Marshal.WriteInt64(temp, 8, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Equal(67.5, Sensors.CpuTemperature());          // the first source tried
        Assert.Equal("Welvavel", Sensors.CpuSource);
        Marshal.WriteInt64(temp, 8, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 10_000);
        Assert.Null(SensorHelper.Read());                       // the helper stopped writing

        var hist = new int[DalriFenFps.Buckets];
        hist[DalriFenFps.Bucket(144)] = 90;
        DalriFenFps.Write(fps, [new DalriFenFps.Row(4242, 143.6, hist, new short[DalriFenFps.Ring], 90)]);
        var sample = SensorHelper.Fps(4242);
        Assert.Equal(144, sample!.Fps);
        Assert.Equal(90, sample.Hist![FpsShared.Bucket(144)]);
        Assert.True(SensorHelper.FpsCapable);
        DalriFenFps.Write(fps, [], status: 2);                  // ETW couldn't start
        Assert.Null(SensorHelper.Fps(4242));
    }

    [Fact]
    public async Task Outdated_compares_three_parts_of_the_installed_helper_with_the_newest_release()
    {
        var answers = new Queue<string>(["1.0.1", "v1.0.0.7", "0.9", "2.0"]);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var served = 0;
        _ = Task.Run(() =>
        {
            while (server.IsListening)
            {
                HttpListenerContext c;
                try { c = server.GetContext(); } catch { return; }
                var body = System.Text.Encoding.UTF8.GetBytes("{\"version\":\"" + answers.Dequeue() + "\"}");
                Interlocked.Increment(ref served);
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        });
        // Program Files is empty under Mono: DalriFen's install path is then relative to the current folder.
        var cwd = Environment.CurrentDirectory;
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wv-helper-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("WELVAVEL_HELPER_URL", $"http://127.0.0.1:{port}/latest.json");
        try
        {
            Environment.CurrentDirectory = dir;
            Assert.False(SensorHelper.Installed);
            Directory.CreateDirectory(Path.GetDirectoryName(DalriFenProgram.InstalledExe)!);
            File.Copy(typeof(DalriFenProgram).Assembly.Location, DalriFenProgram.InstalledExe);
            Assert.Equal(new Version(1, 0, 0), SensorHelper.InstalledVersion);

            await SensorHelper.CheckLatestAsync(true);
            Assert.True(SensorHelper.Outdated);                 // 1.0.1 > 1.0.0
            await SensorHelper.CheckLatestAsync(false);         // an answer younger than an hour is kept
            Assert.Equal(1, served);
            await SensorHelper.CheckLatestAsync(true);
            Assert.False(SensorHelper.Outdated);                // 1.0.0.7 is release 1.0.0
            await SensorHelper.CheckLatestAsync(true);
            Assert.False(SensorHelper.Outdated);                // 0.9 is older
            File.Delete(DalriFenProgram.InstalledExe);
            await SensorHelper.CheckLatestAsync(true);
            Assert.False(SensorHelper.Outdated);                // 2.0, but nothing installed
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            Environment.SetEnvironmentVariable("WELVAVEL_HELPER_URL", null);
            server.Stop();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Overlay_rows_follow_the_chosen_items_with_dashes_for_missing_readings_and_colours_by_threshold()
    {
        Assert.Equal(WelvavelContextKeys, Overlay.Stats.Select(s => s.Key));
        var items = new[] { "clock", "fps", "unknown", "cpuTemp", "gpuTemp", "ram", "fpsStats", "frametime", "gpu", "fps" };
        Assert.Equal(["cpuTemp", "gpuTemp", "ram", "gpu"], Overlay.SysKeys(items));
        var v = new Overlay.Values
        {
            Fps = 47.6, Min = 31.2, Max = double.MaxValue, Low1 = 24.9,
            Frames = [16.6f, 16.7f, 16.6f, 41.0f, 16.7f],
            Sys = new Dictionary<string, object?> { ["cpuTemp"] = 91.4, ["gpuTemp"] = null, ["ram"] = new { load = 50.0, used = 7.94, total = 15.9 } },
            Now = new DateTime(2026, 5, 1, 9, 5, 0),
        };
        var rows = Overlay.Rows(items, v);
        Assert.Equal(["clock", "fps", "cpuTemp", "gpuTemp", "ram", "fpsStats", "frametime", "gpu"], rows.Select(r => r.Key));
        Assert.Equal(["09:05", "48", "91°", "—", "7.9 / 16 GB", "31 / — / 25", "16.7 ms", "—"], rows.Select(r => r.Text.Replace(',', '.')));
        var c = rows.ToDictionary(r => r.Key, r => r.Color.ToArgb());
        Assert.NotEqual(Color.White.ToArgb(), c["fps"]);        // 30–60: warning
        Assert.NotEqual(c["fps"], c["fpsStats"]);               // 1% low under 30: bad
        Assert.Equal(c["fpsStats"], c["cpuTemp"]);              // 90 °C and above: bad
        Assert.Equal(c["fps"], c["frametime"]);                 // a 41 ms frame among 16.6 ms ones: a stutter
        Assert.Equal(Color.White.ToArgb(), c["gpuTemp"]);
        Assert.Equal(5, rows.Single(r => r.Key == "frametime").Graph!.Length);
    }

    // WelvavelContext.StaticTables.cs sets OverlayAll to these keys, in this order.
    static readonly string[] WelvavelContextKeys = ["fps", "fpsStats", "frametime", "cpu", "cpuTemp", "gpu", "gpuTemp", "ram", "clock"];

    static void Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git", Args(args)) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd();
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    [Fact]
    public async Task Git_panel_reads_a_repository_status_log_and_branches()
    {
        Assert.NotNull(GitPanel.Exe);
        var repo = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wv-git-" + Guid.NewGuid().ToString("N"), "checkout")).FullName;
        try
        {
            Git(repo, "init", "-q", "-b", "main");
            Git(repo, "config", "user.name", "Ada");
            Git(repo, "config", "user.email", "ada@example.test");
            File.WriteAllText(Path.Combine(repo, "a.txt"), "one\n");
            File.WriteAllText(Path.Combine(repo, "b.txt"), "two\n");
            Git(repo, "add", ".");
            Git(repo, "commit", "-q", "-m", "First: ş and ü");
            Git(repo, "branch", "feature");
            File.AppendAllText(Path.Combine(repo, "a.txt"), "more\n");
            Git(repo, "mv", "b.txt", "c d.txt");
            File.WriteAllText(Path.Combine(repo, "new.txt"), "x");

            var status = Json(await GitPanel.StatusAsync(repo));
            Assert.Equal("main", status.GetProperty("branch").GetString());
            var files = status.GetProperty("files").EnumerateArray().ToDictionary(f => f.GetProperty("path").GetString()!);
            Assert.Equal(3, files.Count);
            Assert.Equal("M", files["a.txt"].GetProperty("work").GetString());
            Assert.False(files["a.txt"].GetProperty("staged").GetBoolean());
            Assert.Equal("b.txt", files["c d.txt"].GetProperty("from").GetString());
            Assert.True(files["c d.txt"].GetProperty("staged").GetBoolean());
            Assert.True(files["new.txt"].GetProperty("untracked").GetBoolean());

            var log = Json(await GitPanel.LogAsync(repo)).EnumerateArray().ToList();
            Assert.Equal("First: ş and ü", Assert.Single(log).GetProperty("subject").GetString());
            Assert.Equal("Ada", log[0].GetProperty("author").GetString());

            var branches = Json(await GitPanel.BranchesAsync(repo));
            Assert.Equal("main", branches.GetProperty("current").GetString());
            Assert.Equal(["feature", "main"], branches.GetProperty("local").EnumerateArray().Select(b => b.GetProperty("name").GetString()));

            Assert.Equal("checkout", GitPanel.ProjectName(repo));
            Git(repo, "remote", "add", "origin", "https://example.test/team/app.git");
            Assert.Equal("app", GitPanel.ProjectName(repo));

            var outside = Path.GetDirectoryName(repo)!;
            var e = await Assert.ThrowsAnyAsync<Exception>(() => GitPanel.StatusAsync(outside));
            Assert.Contains("not a git repository", e.Message);
        }
        finally { Directory.Delete(Path.GetDirectoryName(repo)!, true); }
    }

    [Fact]
    public async Task Quit_apps_quit_when_a_listed_program_starts_but_not_for_one_running_when_added()
    {
        var name = "wvq" + Process.GetCurrentProcess().Id % 100000;
        var exe = Path.Combine(Path.GetTempPath(), name);
        File.Copy("/bin/sleep", exe, true);
        Process? first = null, second = null;
        var quit = new TaskCompletionSource<string>();
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        Ui.Init();
        try
        {
            SettingsStore.Update(s => s.QuitApps = []);
            QuitApps.Start(n => quit.TrySetResult(n));
            first = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            // Until its exec is done, Mono lists a process just started under the parent's name (mono-sgen).
            SpinWait.SpinUntil(() => QuitApps.IsRunning(name + ".exe"), 10000);
            // Added while it runs, in QuitAppAdd's order (WelvavelContext.Events.cs).
            SettingsStore.Update(s => s.QuitApps = [new QuitApp { Exe = name + ".exe", Name = "Test Game", Path = @"C:\Games\" + name + ".exe" }]);
            QuitApps.IgnoreRunning();
            QuitApps.Refresh();
            Assert.True(QuitApps.IsRunning(@"C:\Games\" + name.ToUpperInvariant() + ".EXE"));
            Assert.NotSame(quit.Task, await Task.WhenAny(quit.Task, Task.Delay(3000)));     // already running when added

            first.Kill();
            first.WaitForExit();
            await Task.Delay(2500);                                                          // seen closed
            Assert.False(QuitApps.IsRunning(name + ".exe"));
            second = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            Assert.Same(quit.Task, await Task.WhenAny(quit.Task, Task.Delay(8000)));
            Assert.Equal("Test Game", await quit.Task);
        }
        finally
        {
            foreach (var p in new[] { first, second }) try { if (p is { HasExited: false }) p.Kill(); } catch { }
            SettingsStore.Update(s => s.QuitApps = []);
            SynchronizationContext.SetSynchronizationContext(null);
            Ui.Init();
            File.Delete(exe);
        }
    }

    [Fact]
    public async Task The_ffmpeg_stand_in_records_the_X_display_from_gdigrab_arguments()
    {
        var exe = Path.Combine(Stub(Path.Combine("stubs", "Ffmpeg", "bin", "Debug", "net48")), "ffmpeg.exe");
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wv-rec-" + Guid.NewGuid().ToString("N"))).FullName;
        var path = Path.Combine(dir, "rec.mp4");
        try
        {
            // RecArgsGdi's shape without audio (WelvavelContext.ScreenRecording.cs), started as StartFfmpeg starts it.
            var psi = new ProcessStartInfo(exe, Args(new[] { "-hide_banner", "-loglevel", "error", "-f", "gdigrab", "-framerate", "30", "-draw_mouse", "1",
                         "-offset_x", "8", "-offset_y", "16", "-video_size", "320x240", "-i", "desktop", "-map", "0:v",
                         "-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p",
                         "-movflags", "+frag_keyframe+empty_moov+default_base_moof", "-y", path }))
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEndAsync();
            await Task.Delay(2000);
            Assert.False(p.HasExited, await Task.WhenAny(err, Task.Delay(100)) == err ? err.Result : "");
            // 'q' on stdin ends the recording, as RecStop asks it to.
            p.StandardInput.Write("q");
            p.StandardInput.Flush();
            Assert.True(p.WaitForExit(10_000));
            Assert.True(p.ExitCode == 0, await err);

            var probe = new ProcessStartInfo("ffprobe", $"-v error -select_streams v:0 -show_entries stream=codec_name,width,height -of csv=p=0 \"{path}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using var q = Process.Start(probe)!;
            Assert.Equal("h264,320,240", q.StandardOutput.ReadToEnd().Trim());
        }
        finally { Directory.Delete(dir, true); }
    }
    [Fact]
    public async Task The_screen_filter_stops_with_the_graphics_card_error_where_Direct3D_is_missing()
    {
        // A PC without a Direct3D 11 device: each FilterScreen fails to start and ScreenFilter's own
        // failure path stops every screen and keeps the reason.
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        Ui.Init();
        var changed = new TaskCompletionSource<bool>();
        Action onChange = () => { if (ScreenFilter.Error != null) changed.TrySetResult(true); };
        ScreenFilter.Changed += onChange;
        try
        {
            ScreenFilter.Start();
            Assert.True(ScreenFilter.On);
            Assert.Single(ScreenFilter.Snapshot());
            Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(5000)));
            Assert.False(ScreenFilter.On);
            Assert.Empty(ScreenFilter.Snapshot());
            Assert.Contains("0x887A0004", ScreenFilter.Error);         // DXGI_ERROR_UNSUPPORTED
        }
        finally
        {
            ScreenFilter.Changed -= onChange;
            ScreenFilter.Stop("test");
            SynchronizationContext.SetSynchronizationContext(null);
            Ui.Init();
        }
    }
}
