/*
 * Runs two features of the app: microphone recording to WAV or MP3, and per-game FPS benchmarks,
 * plus helpers for save folders and screen capture. A recording is opened on a worker thread and
 * polled by an 80 ms UI timer; it ends through ArecFinishAsync, which may convert the captured WAV
 * to MP3. A benchmark is either started at once or armed until a game comes to the front. After
 * that, BenchTick accumulates frame-histogram deltas, per-second timeline points and system
 * readings into a BenchRec. BenchStop turns that record into a stored run. State changes are
 * pushed to the dock as "arec" and "bench" messages.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvavel;

internal sealed partial class WelvavelContext
{
    /// <summary>
    /// Mutable accumulator for one benchmark run. It is created by BenchBegin, filled by BenchTick
    /// and turned into a BenchStore.Run by BenchStop.
    /// </summary>
    private sealed class BenchRec
    {
        public int Pid;
        public string Game = "", Exe = "";
        /// <summary>
        /// Time.NowMs when recording began; it becomes the run's Time.
        /// </summary>
        public long Started;
        /// <summary>
        /// Seconds counted only while the game was in front, each tick adding at most 2 seconds.
        /// </summary>
        public double Active;
        public long Frames;
        public List<float> Timeline = new();
        /// <summary>
        /// Frame counts per FpsShared bucket, summed from the deltas between successive cumulative
        /// samples.
        /// </summary>
        public long[] Hist = new long[FpsShared.Buckets];
        /// <summary>
        /// The previous cumulative histogram sample. Null means the next sample only sets a new
        /// baseline.
        /// </summary>
        public int[]? Last;
        public bool HasHist, SeenFps;
        /// <summary>
        /// Time and frames in the second being built; they are flushed into Timeline once SecTime
        /// reaches 1.
        /// </summary>
        public double SecTime, SecFrames;
        public List<double> SecFps = new();
        /// <summary>
        /// Max starts at 0, so a Max above 0 later shows that at least one FPS value was kept.
        /// </summary>
        public double Min = double.MaxValue, Max;
        /// <summary>
        /// Value of Active when the game last came in front; -1 while it is in the background.
        /// </summary>
        public double FrontSince = -1;
        /// <summary>
        /// Per-metric running sum, sample count and peak, used for the average and maximum in the
        /// run.
        /// </summary>
        public Dictionary<string, (double Sum, int N, double Peak)> Sys = new();
        public Size? Size;
    }

    /// <summary>Ses kaydını başlatır; kaydedici ayrı bir iş parçacığında açılır.</summary>
    private async Task<object?> ArecStartAsync()
    {
        // A recording already running or an MP3 conversion in progress blocks a new start; the
        // current state is returned instead.
        if (arec != null || arecEncoding) return ArecState();
        var s = SettingsStore.Current;
        var type = s.AudioRecType == "mp3" ? "mp3" : "wav";
        Directory.CreateDirectory(AudioDir);
        var output = Path.Combine(AudioDir, L.T("Ses kaydı ", "Audio recording ") + Stamp + "." + type);
        // For MP3 the recorder writes a temporary WAV whose name carries the process id and tick
        // count. ArecFinishAsync later encodes it to the output path.
        var path = type == "mp3" ? Path.Combine(Path.GetTempPath(), $"welvavel-ses-{Environment.ProcessId}-{Environment.TickCount64}.wav") : output;
        var micId = s.AudioRecMic;
        var r = await Task.Run(() => AudioRecorder.Start(micId, path, type == "mp3"));
        // The state is checked again after the await, because another start could have finished
        // meanwhile. The extra recorder is disposed.
        if (arec != null || arecEncoding) { r.Dispose(); return ArecState(); }
        arec = r; arecType = type; arecOut = output;
        // The Ended event is marshalled to the UI thread. It only finishes the recording if that
        // recorder is still the current one, so a late event from an old recorder does nothing.
        r.Ended += why => Ui.Post(() => { if (arec == r) _ = ArecFinishAsync(why); });
        arecTick = new System.Windows.Forms.Timer { Interval = 80 };
        arecTick.Tick += (_, _) =>
        {
            var c = arec;
            // Every 80 ms the dock gets the peak level taken since the last tick, the elapsed
            // milliseconds and the pause flag.
            if (c != null) Dock.Push("arecLevel", new { peak = c.TakePeak(), elapsed = (long)c.Elapsed.TotalMilliseconds, paused = c.Paused });
        };
        arecTick.Start();
        var st = ArecState();
        Dock.Push("arec", st);
        return st;
    }

    /// <summary>Kaydı duraklatır ya da sürdürür.</summary>
    private object? ArecPause(bool on)
    {
        // The pause is only set and logged when the requested state differs. Repeated calls just
        // push the state again.
        if (arec != null && arec.Paused != on) { arec.Paused = on; Log.Write("ses kaydı", on ? "duraklatıldı" : "sürüyor"); }
        var st = ArecState();
        Dock.Push("arec", st);
        return st;
    }

    /// <summary>Kaydı bitirir. MP3 seçiliyse yakalanan WAV çevrilir; çevrilemezse dosya WAV olarak tutulur.</summary>
    private async Task<object?> ArecFinishAsync(string why)
    {
        var r = arec;
        if (r == null) return ArecState();
        // arec is cleared before any await, so a second finish call returns early instead of
        // closing the recorder twice.
        arec = null;
        arecTick?.Stop();
        arecTick?.Dispose();
        arecTick = null;
        await Task.Run(r.Dispose);
        // Despite its name, seconds holds milliseconds; the log divides it by 1000.
        var seconds = (long)r.Elapsed.TotalMilliseconds;
        string? file = r.Path, error = null, note = why;
        // A missing file or one shorter than 50 ms counts as empty. It is deleted and reported as
        // an error.
        if (!File.Exists(r.Path) || seconds < 50)
        {
            try { File.Delete(r.Path); } catch { }
            file = null;
            error = L.T("Kayıt boş kaldı; mikrofondan ses gelmedi.", "The recording is empty; no sound came from the microphone.");
        }
        else if (arecType == "mp3")
        {
            // arecEncoding is true during the conversion, which makes ArecStartAsync refuse a new
            // recording; finally always resets it.
            arecEncoding = true;
            Dock.Push("arec", ArecState());
            try
            {
                file = await AudioRecorder.ToMp3Async(r.Path, arecOut, r.Rate, r.Channels);
                try { File.Delete(r.Path); } catch { }
            }
            catch (Exception ex)
            {
                Log.Write("ses kaydı", "MP3'e çevrilemedi: " + ex.Message);
                // If encoding fails, the WAV is moved next to the intended MP3 name so the audio
                // is kept.
                file = KeepWav(r.Path);
                note = L.T("MP3'e çevrilemedi; kayıt WAV olarak kaydedildi.", "It couldn't be converted to MP3; the recording was saved as WAV.");
            }
            finally { arecEncoding = false; }
        }
        Log.Write("ses kaydı", file != null ? $"bitti: {Path.GetFileName(file)} ({seconds / 1000} sn)" : "kayıt boş kaldı");
        // The final state sets all three flags to false, so the dock leaves both recording and
        // encoding mode.
        var done = new { encoding = false, recording = false, paused = false, file, name = file != null ? Path.GetFileName(file) : null, elapsed = seconds, note, error };
        Dock.Push("arec", done);
        return done;
    }

    /// <summary>Geçici WAV'ı kayıt klasörüne, var olan dosyaların üstüne yazmadan taşır; taşınamazsa geçici yolu verir.</summary>
    private string KeepWav(string temp)
    {
        // Tries the output name with a .wav extension, then numbered names. For example "X.mp3"
        // gives "X.wav", then "X (2).wav", then "X (3).wav", until a free name is found.
        var dest = Path.ChangeExtension(arecOut, ".wav");
        for (var n = 2; File.Exists(dest); n++)
            dest = Path.Combine(Path.GetDirectoryName(arecOut)!, $"{Path.GetFileNameWithoutExtension(arecOut)} ({n}).wav");
        try
        {
            File.Move(temp, dest);
            return dest;
        }
        catch (Exception ex) { Log.Write("ses kaydı", "WAV taşınamadı: " + ex.Message); return temp; }
    }

    /// <summary>Welvavel kapanırken kayıt sürüyorsa bitirip dosyayı tutar.</summary>
    private void ArecShutdown()
    {
        var r = arec;
        if (r == null) return;
        arec = null;
        arecTick?.Stop();
        // The recorder is disposed synchronously here because the app is closing. A pending MP3 is
        // not encoded; its WAV is just moved into the recordings folder.
        r.Dispose();
        if (arecType == "mp3" && File.Exists(r.Path)) KeepWav(r.Path);
        Log.Write("ses kaydı", "Welvavel kapanırken kayıt bitirildi");
    }

    /// <summary>WAV (RIFF) ya da MP3 dosyasının süresini milisaniye olarak çıkarır; okuyamazsa 0 verir.</summary>
    private static long AudioMs(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            var head = new byte[8192];
            var n = f.Read(head, 0, head.Length);
            if (path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            {
                // Requires the RIFF and WAVE markers, checked by their first letters at offsets 0
                // and 8.
                if (n < 12 || head[0] != 'R' || head[8] != 'W') return 0;
                long rate = 0;
                var i = 12;
                while (i + 8 <= n)
                {
                    var tag = Encoding.ASCII.GetString(head, i, 4);
                    var size = BitConverter.ToUInt32(head, i + 4);
                    // In the fmt chunk, offset 16 from the chunk start holds the byte rate. The
                    // variable rate therefore holds bytes per second.
                    if (tag == "fmt " && i + 20 <= n) rate = BitConverter.ToUInt32(head, i + 16);
                    if (tag == "data")
                    {
                        // A data size of 0, or one running past the end of the file, is replaced
                        // by everything after the chunk header.
                        var bytes = size == 0 || i + 8 + size > f.Length ? f.Length - i - 8 : size;
                        // Duration is bytes × 1000 / byte rate. For example, 1,764,000 bytes at
                        // 176,400 bytes per second (44.1 kHz, 16-bit stereo) gives 10,000 ms.
                        return rate > 0 ? bytes * 1000 / rate : 0;
                    }
                    // Chunks are padded to an even size. The cap keeps the int cast from
                    // overflowing; a huge size moves i past n and ends the loop.
                    i += 8 + (int)Math.Min(size + (size & 1), (uint)int.MaxValue - 16);
                }
                return 0;
            }
            long data = 0;
            if (n >= 10 && head[0] == 'I' && head[1] == 'D' && head[2] == '3')
            {
                // The ID3v2 size is syncsafe, 7 bits per byte, plus the 10-byte header. For
                // example, size bytes 00 00 02 01 give 2×128+1 = 257, so audio starts at 267.
                data = 10 + ((head[6] & 0x7F) << 21 | (head[7] & 0x7F) << 14 | (head[8] & 0x7F) << 7 | (head[9] & 0x7F));
                f.Position = data;
                n = f.Read(head, 0, head.Length);
            }
            // Layer III bitrates in kbps by header index: the first table is for MPEG-1, the
            // second for MPEG-2 and 2.5.
            int[] bitrate = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
            int[] other = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];
            for (var k = 0; k + 4 <= n; k++)
            {
                // Looks for an MPEG frame sync: 0xFF followed by a byte whose top three bits are
                // set.
                if (head[k] != 0xFF || (head[k + 1] & 0xE0) != 0xE0) continue;
                var layer = (head[k + 1] >> 3) & 3;
                var index = (head[k + 2] >> 4) & 15;
                // The bits tested here mark Layer III. The variable named layer holds the version
                // bits, where 1 is reserved. Bitrate indexes 0 (free) and 15 (invalid) are
                // skipped.
                if ((head[k + 1] >> 1 & 3) != 1 || layer == 1 || index == 0 || index == 15) continue;
                // Assumes a constant bitrate, so duration in ms is bytes × 8 / kbps. For example,
                // 1,600,000 bytes at 128 kbps gives 100,000 ms.
                return (f.Length - data - k) * 8 / (layer == 3 ? bitrate : other)[index];
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// True while recording, or while armed and the 15-minute wait has not expired.
    /// </summary>
    private bool BenchActive => bench != null || benchArmedUntil > Time.NowMs;

    /// <summary>
    /// The FPS problem is only reported when no run is recording.
    /// </summary>
    private object BenchState() => new
    {
        state = bench != null ? "rec" : benchArmedUntil > Time.NowMs ? "armed" : "off",
        game = bench?.Game,
        seconds = bench != null ? Math.Round(bench.Active) : 0,
        limit = SettingsStore.Current.BenchSeconds,
        problem = bench == null ? BenchFpsProblem() : null,
        hotkey = Dock.HotkeyNow("bench"),
    };

    /// <summary>FPS okunamıyorsa nedeni ("pending" ya da "permit"); okunabiliyorsa null.</summary>
    private static string? BenchFpsProblem()
    {
        // Any one working FPS source is enough. Otherwise "pending" or "permit" is chosen by
        // FpsHelper.Pending.
        if (Sensors.RtssRunning || SensorHelper.FpsCapable || FpsHelper.InGroup()) return null;
        return FpsHelper.Pending() ? "pending" : "permit";
    }

    private static string BenchProblemText(string p) => p == "pending"
        ? L.T("FPS izni verildi ama Windows'tan çıkış yapıp yeniden girmen gerekiyor; ondan sonra kaydederim.", "FPS permission is granted, but you need to sign out of Windows and back in; after that I can record.")
        : L.T("FPS'i okuyabilmem için bir kerelik izin gerekiyor: Oyunlar → Performans'ta \"İzin ver\"e bas.", "I need a one-time permission to read FPS: press \"Allow\" in Games → Performance.");

    /// <summary>Sayacın olayını bir kez bağlar.</summary>
    private void BenchHook()
    {
        // The guard keeps the Tick handler from being attached twice, which would run BenchTick
        // twice per tick.
        if (benchHooked) return;
        benchHooked = true;
        benchClock.Tick += (_, _) => BenchTick();
    }

    private void BenchPush(string ev, object? extra = null) => Ui.Post(() => Dock.Push("bench", new { ev, bench = BenchState(), extra }));

    /// <summary>Kısayol: kayıt sürüyorsa bitirir, bekliyorsa iptal eder; öndeki pencere bir uygulamaysa hemen başlar, değilse oyun öne gelene kadar bekler.</summary>
    public void BenchHotkey()
    {
        // The hotkey acts as a toggle: it stops a running recording first, then cancels an armed
        // wait, and only otherwise starts or arms.
        if (bench != null) { BenchStop("kısayol"); return; }
        if (benchArmedUntil > Time.NowMs) { BenchDisarm(); return; }
        var fg = (int)Native.ForegroundPid();
        // With no foreground process, or when Welvavel itself or Explorer (the desktop) is in front,
        // there is nothing to measure yet, so it waits for a game instead.
        if (fg == 0 || fg == Environment.ProcessId || GameDetect.ImagePath((uint)fg).EndsWith(@"\explorer.exe", StringComparison.OrdinalIgnoreCase)) { BenchArm(); return; }
        BenchBegin(fg, "kısayol");
    }

    private void BenchArm()
    {
        var bad = BenchFpsProblem();
        // Arming is refused when FPS cannot be read, so the user is not left waiting for a
        // recording that would fail.
        if (bad != null) { BenchPush("error", new { error = BenchProblemText(bad) }); return; }
        // The armed window lasts 15 minutes. BenchTick disarms once it runs out.
        benchArmedUntil = Time.NowMs + 15 * 60_000;
        BenchHook();
        benchClock.Start();
        Log.Write("performans", "kayıt bekliyor: oyun öne gelince başlayacak");
        BenchPush("armed");
    }

    private void BenchDisarm()
    {
        benchArmedUntil = 0;
        // The clock keeps running if a recording is active, since BenchTick also drives that
        // recording.
        if (bench == null) benchClock.Stop();
        BenchPush("off");
    }

    private void BenchBegin(int pid, string how)
    {
        var bad = BenchFpsProblem();
        if (bad != null)
        {
            // Any armed wait is cleared and the clock stopped, so a failed automatic start does
            // not retry on every tick.
            benchArmedUntil = 0;
            benchClock.Stop();
            BenchPush("error", new { error = BenchProblemText(bad) });
            return;
        }
        var path = GameDetect.ImagePath((uint)pid);
        // The name comes first from the game library, then from the file version info, then from
        // the bare executable name.
        var name = GameLibrary.CurrentGameName((uint)pid) ?? BenchProduct(path) ?? Path.GetFileNameWithoutExtension(path);
        // The client size is read at start, while the game is in front, and saved with the run.
        bench = new BenchRec { Pid = pid, Game = name, Exe = Path.GetFileName(path), Started = Time.NowMs, Size = Native.ForegroundClientSize() };
        benchArmedUntil = 0;
        BenchHook();
        // The stopwatch restarts and benchLast is zeroed so the first tick's dt is measured from
        // this moment.
        benchWatch.Restart();
        benchLast = 0;
        benchClock.Start();
        FpsHelper.Ensure(!SensorHelper.FpsCapable);
        Log.Write("performans", $"kayıt başladı: {name} ({how})");
        BenchPush("start");
    }

    /// <summary>Öndeki pencere oyun mu: tam ekran Direct3D ya da tanınan bir oyun.</summary>
    private static bool BenchGameFront() => Native.D3DFullscreen || GameDetect.ForegroundIsGame();

    /// <summary>Kayıtta görünecek ad: ürün adı; boşsa, Windows'un kendi adıysa ya da çok uzunsa dosya açıklaması. Hiçbiri uymazsa null.</summary>
    private static string? BenchProduct(string path)
    {
        try
        {
            if (path.Length == 0) return null;
            var v = FileVersionInfo.GetVersionInfo(path);
            var name = (v.ProductName ?? "").Trim();
            // The product name is replaced by the file description when it is empty, when it
            // contains the Windows product marker, or when it is longer than 60 characters.
            if (name.Length == 0 || name.Contains("Microsoft® Windows®") || name.Length > 60) name = (v.FileDescription ?? "").Trim();
            return name.Length is > 0 and <= 60 ? name : null;
        }
        catch { return null; }
    }

    private void BenchTick()
    {
        var clock = benchWatch.Elapsed.TotalSeconds;
        // dt is clamped to 0–2 seconds, so a stalled timer adds at most 2 seconds to Active.
        var dt = Math.Clamp(clock - benchLast, 0, 2);
        benchLast = clock;
        // While armed, each tick either disarms once the time is up or starts a run when another
        // app's window is in front and looks like a game.
        if (bench == null) { if (benchArmedUntil <= Time.NowMs) BenchDisarm(); else { var fg = (int)Native.ForegroundPid(); if (fg != 0 && fg != Environment.ProcessId && BenchGameFront()) BenchBegin(fg, "oyun öne geldi"); } return; }
        var b = bench;
        FpsHelper.Ensure(!SensorHelper.FpsCapable);
        if (!GameDetect.Alive((uint)b.Pid)) { BenchStop("oyun kapandı"); return; }
        var g = (int)Native.ForegroundPid();
        // While the game is not in front, no time is counted. Last is dropped so the frames drawn
        // meanwhile are not counted when it returns.
        if (g != b.Pid) { b.Last = null; b.FrontSince = -1; return; }

        if (b.FrontSince < 0) b.FrontSince = b.Active;
        var fps = SensorHelper.Fps(b.Pid) ?? FpsHelper.Sample(b.Pid);
        // The FPS value comes from the sample when it is above 0; otherwise RTSS is asked for this
        // process.
        var dxgiFps = fps is { Fps: > 0 } ? fps.Fps : Sensors.RtssFps((uint)b.Pid);
        var hist = fps?.Hist;
        if (hist != null)
        {
            // The first histogram after coming to the front only sets Last. Time and frames are
            // counted from the second sample on.
            if (b.Last != null)
            {
                var reset = hist.Sum(x => (long)x) < b.Last.Sum(x => (long)x); // sayaç baştan başladı
                long dFrames = 0;
                for (var i = 0; i < hist.Length; i++)
                {
                    // The sample is cumulative. For example, a bucket going from 40 to 55 adds 15.
                    // After a counter reset, the whole new count is taken.
                    var d = reset ? hist[i] : Math.Max(0, hist[i] - b.Last[i]);
                    b.Hist[i] += d;
                    dFrames += d;
                }
                b.Frames += dFrames;
                b.SecFrames += dFrames;
                b.Active += dt;
                b.SecTime += dt;
                b.HasHist = true;
            }
            b.Last = hist;
        }
        else { b.Active += dt; b.SecTime += dt; }

        if (dxgiFps is double f and > 0)
        {
            b.SeenFps = true;
            b.SecFps.Add(f);
            // Min and Max ignore values read during the first second after the game came to the
            // front.
            if (b.Active - b.FrontSince >= 1) { b.Min = Math.Min(b.Min, f); b.Max = Math.Max(b.Max, f); }
        }

        if (b.SecTime >= 1)
        {
            // A timeline point is frames ÷ time when the histogram produced frames, for example
            // 150 frames in 1.02 s gives about 147. Otherwise it is the mean of that second's FPS
            // samples.
            b.Timeline.Add(b.HasHist && b.SecFrames > 0 ? (float)(b.SecFrames / b.SecTime) : (float)(b.SecFps.DefaultIfEmpty(0).Average()));
            b.SecTime = 0;
            b.SecFrames = 0;
            b.SecFps.Clear();
            // CPU temperature is not requested while anti-cheat software is detected.
            foreach (var (k, v) in SysMon.Read(GameDetect.AntiCheatRunning ? ["cpu", "gpu", "gpuTemp"] : ["cpu", "gpu", "cpuTemp", "gpuTemp"]))
                if (v is double x) { var t = b.Sys.GetValueOrDefault(k); b.Sys[k] = (t.Sum + x, t.N + 1, Math.Max(t.Peak, x)); }
            BenchPush("tick");
        }

        // If no FPS value has appeared after 6 counted seconds, the run is dropped as a failure
        // rather than saved.
        if (!b.SeenFps && b.Active >= 6) { BenchFail(L.T("Bu pencerede kare sayılamadı; kaydı oyunun içindeyken başlat.", "I couldn't count frames in this window; start the recording while you're in the game.")); return; }
        var limit = SettingsStore.Current.BenchSeconds;
        // A BenchSeconds limit of 0 means no limit; the 7200-second cap still applies.
        if (limit > 0 && b.Active >= limit) BenchStop("süre doldu");
        else if (b.Active >= 7200) BenchStop("2 saat doldu");
    }

    private void BenchFail(string error)
    {
        bench = null;
        benchArmedUntil = 0;
        benchClock.Stop();
        OverlaySetup();
        Log.Write("performans", "kayıt olmadı: " + error);
        BenchPush("error", new { error });
    }

    private void BenchStop(string why)
    {
        if (bench is not { } b) return;
        string? error = null;
        // Runs shorter than 3 counted seconds, or without any FPS value, are not saved.
        if (b.Active < 3 || !b.SeenFps) error = L.T("Kayıt çok kısa sürdü; en az birkaç saniye oyun öndeyken kaydet.", "The recording was too short; record for at least a few seconds with the game in front.");
        if (error != null) { BenchFail(error); return; }
        bench = null;
        benchClock.Stop();
        OverlaySetup();
        // A trailing partial second of at least 0.5 s still becomes a timeline point.
        if (b.SecTime >= 0.5) b.Timeline.Add(b.HasHist && b.SecFrames > 0 ? (float)(b.SecFrames / b.SecTime) : (float)(b.SecFps.DefaultIfEmpty(0).Average()));
        var (cpu, gpu) = SysInfo.Names();
        // Each metric is rounded to one decimal, or left null when it was never read.
        double? Avg(string k) => b.Sys.TryGetValue(k, out var s) && s.N > 0 ? Math.Round(s.Sum / s.N, 1) : null;
        double? Top(string k) => b.Sys.TryGetValue(k, out var s) && s.N > 0 ? Math.Round(s.Peak, 1) : null;
        var run = new BenchStore.Run
        {
            Id = Guid.NewGuid().ToString("N")[..10],
            Game = b.Game, Exe = b.Exe, Time = b.Started,
            Seconds = Math.Round(b.Active, 1), Frames = b.Frames,
            Avg = Math.Round(b.HasHist && b.Frames > 0 ? b.Frames / b.Active : b.Timeline.DefaultIfEmpty(0).Average(), 1),
            Low1 = b.HasHist ? BenchLow(b.Hist, 0.01, 200) : null,
            Low01 = b.HasHist ? BenchLow(b.Hist, 0.001, 2000) : null,
            Min = b.Max > 0 ? Math.Round(b.Min, 1) : null,
            Max = b.Max > 0 ? Math.Round(b.Max, 1) : null,
            Cpu = Avg("cpu"), CpuMax = Top("cpu"),
            Gpu = Avg("gpu"), GpuMax = Top("gpu"),
            CpuTemp = Avg("cpuTemp"), CpuTempMax = Top("cpuTemp"),
            GpuTemp = Avg("gpuTemp"), GpuTempMax = Top("gpuTemp"),
            W = b.Size?.Width ?? 0, H = b.Size?.Height ?? 0,
            Timeline = BenchShrink(b.Timeline, 300),
            CpuName = cpu, GpuName = gpu,
        };
        BenchStore.Add(run);
        Log.Write("performans", $"kayıt bitti ({why}): {run.Game}, {run.Seconds:0} sn, ortalama {run.Avg:0.0} FPS, %1 düşük {run.Low1?.ToString("0.0") ?? "—"}");
        BenchPush("done", run);
    }

    /// <summary>Kova histogramında birikimli kare sayısının toplamın verilen payına ulaştığı kovanın FPS'i (%1 ve %0,1 düşük için); minFrames'ten az kare varsa null.</summary>
    private static double? BenchLow(long[] h, double frac, long minFrames)
    {
        // Example: with 10,000 frames and frac 0.01 the threshold is 100. The result is the FPS of
        // the first bucket at which the running sum reaches 100.
        var total = h.Sum();
        if (total < minFrames) return null;
        long cum = 0;
        for (var i = 0; i < h.Length; i++) if ((cum += h[i]) >= total * frac) return Math.Round(FpsShared.BucketFps(i), 1);
        return null;
    }

    /// <summary>Zaman çizelgesini dilim ortalamalarıyla en çok max noktaya indirir; değerler bir ondalığa yuvarlanır.</summary>
    private static float[] BenchShrink(List<float> t, int max)
    {
        // Short timelines are only rounded.
        if (t.Count <= max) return t.Select(x => (float)Math.Round(x, 1)).ToArray();
        var step = (double)t.Count / max;
        // Each output point averages one slice of about step inputs. For example, 450 points into
        // 300 gives step 1.5, so slices take 1, 2, 1, 2… values; Max(1, …) keeps every slice
        // non-empty.
        return Enumerable.Range(0, max).Select(i => (float)Math.Round(t.Skip((int)(i * step)).Take(Math.Max(1, (int)((i + 1) * step) - (int)(i * step))).Average(), 1)).ToArray();
    }

    /// <summary>Sohbetten gelen performans kaydı başlat/durdur isteğini tanır; tanımazsa null.</summary>
    private LocalReply? TryBench(string raw)
    {
        // Strips a leading "welvavel" or "hey welvavel" and trailing punctuation. Turkish dotted İ is
        // changed to i so the word patterns match regardless of case.
        var text = Regex.Replace(raw.Trim(), @"^(hey\s+)?welvavel[,\s]+", "", RegexOptions.IgnoreCase).Trim().TrimEnd('.', '!', '?').Replace('İ', 'i');
        // Empty text, text over 80 characters, or text without a benchmark word is left for other
        // handlers.
        if (text.Length == 0 || text.Length > 80 || !BenchWords.IsMatch(text)) return null;
        // When both stop and start words match, stop wins.
        var stop = BenchStopWords.IsMatch(text);
        if (!stop && !BenchStartWords.IsMatch(text)) return null;
        // The command runs through Ui.Send, and its reply is returned to the chat.
        return Ui.Send(() => BenchCommand(stop));
    }

    private LocalReply? BenchCommand(bool stop)
    {
        if (stop)
        {
            if (bench != null)
            {
                BenchStop("sohbet");
                return new LocalReply(L.T("Performans kaydını durdurdum; sonuç Oyunlar → Performans'ta.", "I stopped the performance recording; the result is in Games → Performance."), [], "games", "perf", null, null, null);
            }
            if (benchArmedUntil > Time.NowMs)
            {
                BenchDisarm();
                return new LocalReply(L.T("Bekleyen performans kaydını iptal ettim.", "I canceled the waiting performance recording."), [], null, null, null, null, null);
            }
            return new LocalReply(L.T("Şu an süren bir performans kaydı yok.", "There's no performance recording running right now."), [], null, null, null, null, null);
        }
        if (bench != null) return new LocalReply(L.T("Zaten kaydediyorum:", "I'm already recording:") + " " + bench.Game, [], null, null, null, null, null);
        var bad = BenchFpsProblem();
        if (bad != null) return new LocalReply(BenchProblemText(bad), [], "games", "perf", null, null, null);
        var fg = (int)Native.ForegroundPid();
        if (fg != 0 && fg != Environment.ProcessId && BenchGameFront())
        {
            BenchBegin(fg, "sohbet");
            // BenchBegin can return without creating a run; in that case no reply is given.
            if (bench == null) return null;
            return new LocalReply("📈 " + L.T("Performans kaydını başlattım:", "Performance recording started:") + " " + bench.Game, [], null, null, null, null, null);
        }
        // With no game in front, the benchmark is armed, and the reply names the stop hotkey if
        // one is set.
        BenchArm();
        var hotkey = Dock.HotkeyNow("bench");
        var reply = L.T("Oyuna geç; oyun öne gelince kaydı başlatırım.", "Switch to your game; I'll start recording when it comes to the front.");
        if (hotkey != null) reply += " " + L.T("Durdurma kısayolu:", "Shortcut to stop:") + " " + Hotkeys.Label(hotkey);
        return new LocalReply(reply, [], "games", "perf", null, null, null);
    }

    private static string DefaultShots => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Welvavel");
    private static string DefaultClips => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Welvavel");
    /// <summary>
    /// A configured folder is used only when it exists; otherwise the default under Pictures is
    /// used.
    /// </summary>
    private static string ShotsDir => SettingsStore.Current.ShotsFolder is { Length: > 0 } folder && Directory.Exists(folder) ? folder : DefaultShots;
    internal static string ShotsFolder => ShotsDir;
    private static string ClipsDir => SettingsStore.Current.ClipsFolder is { Length: > 0 } folder && Directory.Exists(folder) ? folder : DefaultClips;
    /// <summary>
    /// Uses dots instead of colons for the time because colons are not allowed in Windows file
    /// names.
    /// </summary>
    private static string Stamp => DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");

    /// <summary>Ekranın görüntüsü; Welvavel penceresi yakalamanın dışında tutulur. Önce HDR yolu denenir, olmazsa GDI ile alınır.</summary>
    internal async Task<Bitmap?> GrabScreenAsync(Screen screen)
    {
        // 0x11 is the Windows display-affinity value that leaves a window out of screen captures.
        const uint ExcludeFromCapture = 0x11;
        Native.GetWindowDisplayAffinity(Dock.Handle, out var affinity);
        Native.SetWindowDisplayAffinity(Dock.Handle, ExcludeFromCapture);
        try
        {
            // The wait only happens when the exclusion is new and the window is visible. Two DWM
            // flushes, capped at 90 ms, let the compositor redraw without the window.
            if (affinity != ExcludeFromCapture && Native.IsWindowVisible(Dock.Handle))
                await Task.WhenAny(Task.Run(() => { Native.DwmFlush(); Native.DwmFlush(); }), Task.Delay(90));
            // The HDR grab is tried first. GDI CopyFromScreen is only used when it returns null.
            var hdr = await GrabHdrAsync(screen);
            if (hdr != null) return hdr;
            var bitmap = new Bitmap(screen.Bounds.Width, screen.Bounds.Height, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bitmap);
            g.CopyFromScreen(screen.Bounds.Location, Point.Empty, screen.Bounds.Size);
            return bitmap;
        }
        finally { ApplyCaptureAffinity(); }
    }

    private static async Task<Bitmap?> GrabHdrAsync(Screen screen)
    {
        var b = screen.Bounds;
        // The monitor is chosen by the screen's center point.
        var hdr = await Task.Run(() => HdrVideoSource.Grab(Native.MonitorAt(new Point(b.X + b.Width / 2, b.Y + b.Height / 2))));
        // An HDR image is only accepted when its size equals the screen bounds. A mismatched one
        // is disposed so the caller falls back to GDI.
        if (hdr == null || (hdr.Width == b.Width && hdr.Height == b.Height)) return hdr;
        Log.Write("yakala", $"HDR görüntüsünün boyutu ekranla tutmadı ({hdr.Width}×{hdr.Height} / {b.Width}×{b.Height}), GDI ile alınıyor");
        hdr.Dispose();
        return null;
    }
}
