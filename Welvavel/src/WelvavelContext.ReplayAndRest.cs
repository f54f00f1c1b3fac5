/*
 * Keeps a rolling buffer of the screen and audio by running ffmpeg in segment mode, and joins the
 * newest segments into a clip when a hotkey or a chat command asks for one. A one-second timer
 * drives ReplayTickAsync, which decides whether recording should run and then starts, stops or
 * restarts it through ReplayBeginAsync and ReplayStop. The shared fields replay, replayDir,
 * replaySaving and replayBusy keep the timer, a save in progress and settings changes from
 * interfering with one another. A second part, CheckRest, counts uninterrupted screen use per
 * activity and raises a break reminder, worded by RestLine from the user's personality setting and
 * from what was measured.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Welvavel;

/// <summary>Tüm arka plan işleri bu bağlamın etrafında dönüyor (dock + tepsi simgesi +
/// bildirimler paneli). Ana sınıfın partial parçaları aynı sınıfa yazıyor.</summary>
internal sealed partial class WelvavelContext : ApplicationContext
{
    // ---------------- Geçmiş kayıt: "klibi kaydet" ----------------
    // Oyun açıkken ffmpeg segment modunda sessizce çalışır ve son birkaç saniyeyi parçalar halinde tutar.
    // "Klibi kaydet" komutu bu parçaları kopyalayarak (-c copy) tek dosyada birleştirir.

    /// <summary>Parça klasörleri burada; çökmeden kalan eski parçalar açılışta silinir.</summary>
    private static string ReplayRoot => Path.Combine(Paths.Local, "gecmis-kayit");

    /// <summary>Geçmiş kayıt açık (ayar) ve Premium: klip kaydetmek Premium'da, boşuna kayıt yapılmaz.</summary>
    private static bool ReplayOn => SettingsStore.Current.ReplayOn && Premium.Active;

    /// <summary>Bir oyun önde ya da dock bir oyun yüzünden gizli.</summary>
    private bool ReplayGame => Dock.GameFront || Dock.GameHidden;

    /// <summary>Saniyede bir ReplayTickAsync: kaydı oyuna göre başlatır ya da durdurur.</summary>
    private void ReplayInit()
    {
        // Segments left behind by an earlier run are deleted once, at startup. Any failure here is
        // ignored, so a locked folder does not stop the timer from being set up.
        try { if (Directory.Exists(ReplayRoot)) Directory.Delete(ReplayRoot, recursive: true); } catch { }
        replayTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        replayTimer.Tick += async (_, _) => await ReplayTickAsync();
        replayTimer.Start();
    }

    private async Task ReplayTickAsync()
    {
        // The WinForms timer keeps firing while an earlier tick is still awaiting, so replayBusy
        // makes an overlapping tick return at once instead of starting a second ffmpeg.
        if (replayBusy || Exiting) return;
        // wanted stays false after a start failure until ReplaySettingsChanged clears
        // replayFailed, and it is also false while recorder holds a value.
        bool wanted = ReplayOn && !replayFailed && recorder is null;
        // This stamp is refreshed on every tick that sees a game. In normal mode, recording keeps
        // running for 45 s after the last stamp, so a quick alt-tab does not restart ffmpeg. For
        // example, if the game closes at T, recording stops on the first tick where the time is
        // T+45 s or later.
        if (wanted && ReplayGame) replayLastWanted = Time.NowMs;
        // ReplayAlways açıkken de 10+ dk fiziksel boşta kalınınca durur; biri geri gelince yeniden açılır.
        bool active = wanted && (SettingsStore.Current.ReplayAlways
            ? (ReplayGame || Native.IdleTime < TimeSpan.FromMinutes(10))
            : Time.NowMs - replayLastWanted < 45_000);
        // Capture affinity is re-applied whenever ReplayGame no longer matches replayHid, even on
        // ticks that start or stop nothing.
        if (replay is not null && ReplayGame != replayHid) ApplyCaptureAffinity();
        replayBusy = true;
        try
        {
            // ReplayStop sets replay to null, so the start branch below can bring ffmpeg back on
            // this same tick if recording is still wanted.
            if (replay is { HasExited: true })
            {
                Log.Write("geçmiş kayıt", "ffmpeg kendiliğinden kapandı");
                ReplayStop();
            }
            // Stopping and both kinds of restart are skipped while replaySaving is set, because
            // ReplayStop deletes the segment folder that the save is reading.
            if (active && replay is null) await ReplayBeginAsync();
            else if (!active && replay is not null && !replaySaving) ReplayStop();
            else if (replay is not null && !replaySaving && replaySecs != (SettingsStore.Current.ReplaySeconds is 15 or 30 or 60 or 120 or 300 or 600 ? SettingsStore.Current.ReplaySeconds : 30))
            {   // ayar değişti: bufferın süresi başlangıçta sabitleniyor, yeniden başlat
                ReplayStop();
                await ReplayBeginAsync();
            }
            else if (replay is not null && !replaySaving && ReplayScreenMoved())
            {   // kayıt yalnız bir monitörü yakalıyor; kullanıcı başka ekrana geçtiyse orada yeniden başlasın
                Log.Write("geçmiş kayıt", "başka ekrana geçildi, kayıt o ekranda yeniden başlıyor");
                ReplayStop();
                await ReplayBeginAsync();
            }
        }
        catch (Exception ex)
        {   // başlatılamayan ffmpeg her saniye yeniden denenip log'u doldurmasın
            // Because replayFailed is set, the next ticks do not retry. Only ReplaySettingsChanged
            // clears it.
            Log.Write("geçmiş kayıt", "başlatılamadı: " + ex.Message);
            replayFailed = true;
            ReplayStop();
        }
        finally { replayBusy = false; }
    }

    /// <summary>Kullanıcı kaydın başladığı monitörü terk mi etti? Welvavel'in kendi pencereleri
    /// sayılmıyor; başka ekranda oyun öndeyse hemen, değilse 20 sn sonra kabul ediliyor.</summary>
    private bool ReplayScreenMoved()
    {
        // While one of this app's own windows is in front, the result is false and replayAway is
        // left as it is, so an away period that has already started keeps counting.
        if (Native.ForegroundPid() == (uint)Environment.ProcessId) return false;
        // The same point is used here as in ReplayBeginAsync (the centre of the foreground window,
        // or the cursor as a fallback), so both compare monitors in the same way.
        var p = Native.ForegroundCenter() ?? Cursor.Position;
        var m = Native.MonitorAt(p);
        // A monitor lookup that returns 0 counts as staying on the recorded monitor, and it resets
        // the away timer.
        if (m == 0 || m == replayMon) { replayAway = 0; return false; }
        if (Dock.GameFront) return true;
        // When a game is hidden, the user is treated as staying, which keeps recording on the
        // game's monitor.
        if (Dock.GameHidden) { replayAway = 0; return false; }
        // The first tick spent away stamps the time, and any return resets it. If the user leaves
        // at T, this returns true on the first tick at T+20 s or later.
        if (replayAway == 0) replayAway = Time.NowMs;
        return Time.NowMs - replayAway >= 20_000;
    }

    /// <summary>
    /// Clearing replayFailed lets the next tick try to start again after the user changes a
    /// setting. If replay was turned off during a save, the tick stops recording after the save,
    /// because ReplayOn is then false.
    /// </summary>
    private void ReplaySettingsChanged()
    {
        replayFailed = false;
        if (!SettingsStore.Current.ReplayOn)
        {
            if (replay is not null && !replaySaving) ReplayStop();
        }
        else if (!File.Exists(FfmpegExe))
            _ = Task.Run(async () =>
            {   // ffmpeg yoksa arka planda indir
                // The empty lambda is passed as FfmpegAsync's callback argument, and any error
                // only goes to the log.
                try { await FfmpegAsync(_ => { }); }
                catch (Exception ex) { Log.Write("geçmiş kayıt", "ffmpeg indirilemedi: " + ex.Message); }
            });
        Dock.RegisterHotkeys();
        VoicePause(pauseGameRaw);
    }

    private async Task ReplayBeginAsync()
    {
        // Without ffmpeg, a download is started without waiting and the method returns. replay
        // stays null, so a later tick calls it again.
        if (!File.Exists(FfmpegExe)) { _ = FfmpegAsync(_ => { }); return; }
        var exe = FfmpegExe;
        await HwEncodersAsync(exe);   // donanım kodlayıcılar kayıttan önce yoklanıyor
        await HdrVideoSource.BorderlessAsync();
        var p         = Native.ForegroundCenter() ?? Cursor.Position;   // etkin pencerenin olduğu ekran
        var monitor   = System.Windows.Forms.Screen.FromPoint(p);
        var bounds    = monitor.Bounds;
        // Allowed durations are 15, 30, 60, 120, 300 and 600 seconds; anything else records 30.
        var secs      = SettingsStore.Current.ReplaySeconds is 15 or 30 or 60 or 120 or 300 or 600 ? SettingsStore.Current.ReplaySeconds : 30;
        // Each run gets its own folder, named by the local time as HHmmss, under ReplayRoot.
        var dir = Path.Combine(ReplayRoot, DateTime.Now.ToString("HHmmss"));
        Directory.CreateDirectory(dir);

        var s = SettingsStore.Current;
        var audio = new List<RecAudioSource>();
        // An audio source is added only when its setting is on and it opens. The list then lives
        // as long as the ffmpeg process, and ReplayStop releases it.
        if (s.RecSystemAudio && RecAudioSource.OpenApps() is { } sys) audio.Add(sys);
        if (s.RecMic && RecAudioSource.Open(false, RecMicDevice) is { } mic) audio.Add(mic);
        var mon = Native.MonitorAt(p);
        var hdr = OpenHdr(bounds, mon);
        // RecArgs builds a single-file command. The next two lines remove its output part (from
        // the last "-y" to the end) and the -movflags and -tag:v options, each with its one value,
        // so that segment-muxer options can be appended.
        var args = RecArgs(bounds, mon, Path.Combine(dir, "x.mp4"), audio, out var desc, hdr);
        args.RemoveRange(args.LastIndexOf("-y"), args.Count - args.LastIndexOf("-y"));   // "-y out" kısmını at
        foreach (var f in new[] { "-movflags", "-tag:v" }) { var i = args.IndexOf(f); if (i >= 0) args.RemoveRange(i, 2); }
        // An AV1 encoder writes Matroska segments; every other encoder writes MPEG-TS segments.
        var av1 = args[args.IndexOf("-c:v") + 1].Contains("av1");
        var ext = av1 ? "mkv" : "ts";
        // Segments are 2 s long and reused in a ring of wrap files. For 30 s this gives 30/2+7 =
        // 22 files (p000 to p021), about 44 s on disk, which is more than the 16 that a save
        // takes.
        var wrap = secs / 2 + 7;
        // -reset_timestamps 1 starts each segment at zero, which lets the concat demuxer join them
        // later.
        args.AddRange(["-f", "segment", "-segment_time", "2", "-segment_wrap", wrap.ToString(),
            "-reset_timestamps", "1", "-segment_format", av1 ? "matroska" : "mpegts", "-y",
            Path.Combine(dir, "p%03d." + ext)]);

        var proc = StartFfmpeg(exe, args);
        // stderr is read from the start so ffmpeg never blocks on a full pipe. The text is used
        // either in the error below or in the log.
        var err = proc.StandardError.ReadToEndAsync();
        // Hemen çöken ffmpeg yakalanmazsa replay sessizce ölü kalırdı.
        await Task.WhenAny(proc.WaitForExitAsync(), Task.Delay(1500));
        // If the process exits within 1.5 s, everything opened for this run is released and the
        // folder is deleted. The exception carries ffmpeg's stderr, and the tick's catch block
        // turns it into replayFailed.
        if (proc.HasExited)
        {
            foreach (var a in audio) a.Dispose();
            hdr?.Dispose();
            try { Directory.Delete(dir, recursive: true); } catch { }
            throw new InvalidOperationException("ffmpeg: " + (await err).Trim());
        }
        // Once the process ends, any stderr it produced goes to the log.
        _ = err.ContinueWith(t => { if (t is { Status: TaskStatus.RanToCompletion } && t.Result.Trim().Length > 0)
                                        Log.Write("geçmiş kayıt", "ffmpeg: " + t.Result.Trim()); });
        // Alanlar EN SON atanıyor: ReplaySaveAsync replay!=null olunca dosya okuyor.
        replay = proc; replayDir = dir; replayExt = ext; replayWrap = wrap; replaySecs = secs;
        replayAudio = audio; replayHdr = hdr;   // kaynaklar süreçle birlikte yaşıyor
        // Resetting replayAway starts the monitor-move check fresh on the new monitor.
        replayMon = mon; replayAway = 0;   // replayLastWanted'e kasıtla dokunulmuyor
        ApplyCaptureAffinity();
        Log.Write("geçmiş kayıt", $"başladı: son {secs} sn tutuluyor ({desc})");
        // ReplayState is built when the posted action runs, so the dock receives the fields as
        // they are at that moment.
        Ui.Post(() => Dock.Push("replay", ReplayState()));
    }

    /// <summary>ffmpeg'i durdurur, ses/HDR kaynaklarını bırakır ve geçici parça dosyalarını siler.</summary>
    private void ReplayStop()
    {
        // replay is cleared before the slow shutdown, so any code that checks it sees recording as
        // stopped at once.
        var p = replay; replay = null;
        if (p is not null)
        {
            // First ffmpeg is asked to quit through 'q' on stdin. If it has not exited after 3 s,
            // or if writing to stdin throws, the whole process tree is killed.
            try { if (!p.HasExited) { p.StandardInput.Write('q'); p.StandardInput.Flush(); if (!p.WaitForExit(3000)) p.Kill(entireProcessTree: true); } }
            catch { try { p.Kill(entireProcessTree: true); } catch { } }
            p.Dispose();
            Log.Write("geçmiş kayıt", "durdu");
        }
        // The audio sources, the HDR source and the folder are released even when no process was
        // running. This is why the failure path can call this method after a start that half
        // completed.
        foreach (var a in replayAudio) a.Dispose();
        replayAudio = [];
        replayHdr?.Dispose(); replayHdr = null;
        if (replayDir is not null)
        {
            // Deleting the folder throws away the buffered footage. Failures are ignored and the
            // path is forgotten anyway.
            try { Directory.Delete(replayDir, recursive: true); } catch { }
            replayDir = null;
        }
        ApplyCaptureAffinity();
        Ui.Post(() => Dock.Push("replay", ReplayState()));
    }

    /// <summary>
    /// seconds reports the raw setting, not the normalised value that was actually recorded.
    /// </summary>
    private object ReplayState() => new { on = SettingsStore.Current.ReplayOn, running = replay is not null,
        seconds = SettingsStore.Current.ReplaySeconds, error = replayFailed };

    /// <summary>
    /// The checks run in order: Premium, the setting, a running recorder, no save already running.
    /// replaySaving then keeps the tick from stopping or restarting ffmpeg while the segments are
    /// read.
    /// </summary>
    private async Task<object> ReplaySaveAsync()
    {
        if (!Premium.Active) throw new InvalidOperationException(L.T("Oyun klipleri Welvavel Premium'da.","Game clips are part of Welvavel Premium."));
        if (!SettingsStore.Current.ReplayOn) throw new InvalidOperationException(L.T("Geçmiş kayıt kapalı. Ayarlar → Oyun ve performans'tan açabilirsin.","Replay is off. You can turn it on in Settings → Gaming and performance."));
        if (replay is null || replayDir is null) throw new InvalidOperationException(NotRunning());
        if (replaySaving) throw new InvalidOperationException(L.T("Klip zaten kaydediliyor.", "A clip is already being saved."));
        replaySaving = true;
        try
        {
            var dir = replayDir;
            // Son replaySeconds saniyeyi kapsayan parçalar, yazılma sırasına göre birleştiriliyor.
            var done = new DirectoryInfo(dir).GetFiles("p*." + replayExt!)
                .Where(f => f.Length > 0).OrderBy(f => f.LastWriteTimeUtc).ToList();
            // secs/2+1 of the newest segments cover the duration plus one. For 30 s that is 16
            // segments, about 32 s. Fewer than 2 files counts as too little footage.
            var take = done.TakeLast(replaySecs / 2 + 1).ToList();
            if (take.Count < 2) throw new InvalidOperationException(L.T("Henüz kaydedilecek kadar görüntü yok; birkaç saniye sonra tekrar dene.","There isn't enough footage yet; try again in a few seconds."));
            var list = Path.Combine(dir, "liste.txt");
            // Each path is quoted for the concat list, and a single quote inside it is written as
            // '\'' in ffmpeg's quoting style.
            File.WriteAllLines(list, take.Select(f => "file '" + f.FullName.Replace("'", "'\\''") + "'"));

            var s = SettingsStore.Current;

            // The container comes from RecFormat (mkv or mov; anything else gives mp4). Matroska
            // (AV1) segments with a mov setting fall back to mp4.
            var ext = s.RecFormat is "mkv" or "mov" ? s.RecFormat : "mp4";
            if (replayExt == "mkv" && ext == "mov") ext = "mp4";
            Directory.CreateDirectory(ClipsDir);
            // A clip counts as a game clip if a game is active now or was seen in the last 45 s,
            // which matches the tick's grace window.
            var game = ReplayGame || Time.NowMs - replayLastWanted < 45_000;
            var pid = Native.ForegroundPid();
            // The game name is looked up for the foreground process, or for Dock.GamePid when
            // there is no foreground process or it is this app.
            string? app = game ? GameLibrary.CurrentGameName(pid != 0 && pid != (uint)Environment.ProcessId ? pid : Dock.GamePid) : null;
            // Characters not allowed in file names become spaces, and the name is trimmed and cut
            // to 60 characters.
            app = app is null ? null : string.Concat(app.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? ' ' : c)).Trim();
            if (app is { Length: > 60 }) app = app[..60].TrimEnd();
            // The name starts with the game name, or with "Game clip " / "Clip " (localised) when
            // there is none, followed by Stamp.
            var path = Path.Combine(ClipsDir, (app is { Length: > 0 } ? app + " " : game ? L.T("Oyun klibi ", "Game clip ") : L.T("Klip ", "Clip ")) + Stamp + "." + ext);
            // -safe 0 allows the absolute paths in the list, and -c copy joins the segments
            // without re-encoding.
            var args = new List<string> { "-hide_banner", "-loglevel", "error",
                "-f", "concat", "-safe", "0", "-i", list,
                "-map", "0", "-c", "copy" };
            if (ext != "mkv") args.AddRange(["-movflags", "+faststart"]);
            // The hvc1 tag follows the RecCodec setting and is added only for mp4 and mov outputs.
            if (ext != "mkv" && s.RecCodec == "hevc") args.AddRange(["-tag:v", "hvc1"]);
            args.AddRange(["-y", path]);
            var psi = new ProcessStartInfo(FfmpegExe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi) ?? throw new InvalidOperationException(L.T("Klip kaydedilemedi.", "The clip couldn't be saved."));
            ChildJob.Add(p);
            var err = p.StandardError.ReadToEndAsync();
            // After 180 s, WaitAsync throws a TimeoutException to the caller. The finally block
            // still clears replaySaving.
            await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(180));
            // Success is judged by the output file existing and being larger than 10,000 bytes,
            // not by ffmpeg's exit code.
            if (!(File.Exists(path) && new FileInfo(path).Length > 10_000))
            {
                Log.Write("geçmiş kayıt", "klip kaydedilemedi: " + (await err).Trim());
                throw new InvalidOperationException(L.T("Klip kaydedilemedi.", "The clip couldn't be saved."));
            }
            Log.Write("geçmiş kayıt", $"klip kaydedildi: {Path.GetFileName(path)} ({take.Count} parça, {new FileInfo(path).Length / 1024 / 1024} MB)");
            var state = new { path, file = Path.GetFileName(path), seconds = replaySecs, game };
            Ui.Post(() => Dock.Push("replaySaved", state));
            return state;
        }
        finally { replaySaving = false; }
    }

    /// <summary>
    /// The result is not awaited here; ReplayFromAsync reports errors itself.
    /// </summary>
    public void ReplayHotkey() => _ = ReplayFromAsync("kısayol");

    /// <summary>
    /// how only labels the log line. Every failure reaches the dock as a replaySaved push with an
    /// err field, the same event a successful save uses.
    /// </summary>
    private async Task ReplayFromAsync(string how)
    {
        try { await ReplaySaveAsync(); }
        catch (Exception ex)
        {   // kısayolla/sohbetle tetiklendi: hata loglanıyor ve dock'a bildiriliyor
            Log.Write("geçmiş kayıt", how + ": " + ex.Message);
            Ui.Post(() => Dock.Push("replaySaved", new { err = ex.Message }));
        }
    }

    /// <summary>Sohbette "klip al / bunu kaydet" benzeri bir komut mu?</summary>
    public static bool IsClipCommand(string text) => ClipWords.IsMatch(text);

    /// <summary>
    /// The reason given depends on ReplayAlways: with it on, recording only pauses when the PC is
    /// idle; with it off, recording runs only around games.
    /// </summary>
    private static string NotRunning() => SettingsStore.Current.ReplayAlways
        ? L.T("Geçmiş kayıt şu an çalışmıyor (bilgisayar bir süre boşta kaldıysa durur); birkaç saniye sonra tekrar dene.",
                   "Replay isn't running right now (it stops after the PC has been idle for a while); try again in a few seconds.")
        : L.T("Geçmiş kayıt yalnızca oyun açıkken çalışıyor; şu an kaydedilecek bir şey yok. Ayarlar → Oyun ve performans'ta \"Oyun dışında da kaydet\"i açabilirsin.",
                   "Replay only runs while a game is open, so there's nothing to save right now. You can turn on \"Record outside games too\" in Settings → Gaming and performance.");

    private LocalReply? TryReplay(string raw)
    {
        // An optional leading "hey welvavel" or "welvavel" wake word is removed, along with
        // trailing punctuation, before matching.
        var t = Regex.Replace(raw.Trim(), @"^(hey\s+)?welvavel[,\s]+", "", RegexOptions.IgnoreCase)
                     .Trim().TrimEnd('.', '!', '?');
        // Returning null means this is not a clip command, so the text is left to other handlers.
        // Inputs over 60 characters are rejected, and the Turkish capital 'İ' is lowered to 'i'
        // before matching.
        if (t.Length == 0 || t.Length > 60 || !IsClipCommand(t.Replace('İ', 'i'))) return null;
        if (!Premium.Active)
            return new LocalReply("", [], null, null, "capture");   // Premium ekranı açılıyor
        if (!SettingsStore.Current.ReplayOn)
            return new LocalReply(L.T("Geçmiş kayıt kapalı. Ayarlar → Oyun ve performans'ta \"Geçmiş kayıt\"ı aç; oyun dışında da istersen \"Oyun dışında da kaydet\"i de aç. Ondan sonra son anları tutarım, “klip al” deyince kaydederim.","Replay is off. Turn on \"Replay\" in Settings → Gaming and performance, and \"Record outside games too\" if you want it outside games as well. Then I'll keep the last moments and save them when you say “clip that”."), [],
                "settings", "perf");
        // The settings link is offered only when ReplayAlways is off, because turning it on is
        // then the way to record outside games.
        if (replay is null) return new LocalReply(NotRunning(), [],
            SettingsStore.Current.ReplayAlways ? null : "settings", SettingsStore.Current.ReplayAlways ? null : "perf");
        // The save runs in the background and the reply is returned at once. Its result reaches
        // the dock later as a replaySaved push.
        _ = ReplayFromAsync("sohbet");
        return new LocalReply(L.T("🎬 Klibi kaydediyorum.", "🎬 Saving the clip."), []);
    }

    // ---------------- Dinlenme hatırlatması ----------------
    // Uzun süre aralıksız ekran başında kalınınca mola hatırlatır; 5 dk boşta kalmak aralığı sıfırlar.
    // Aralık boyunca dakika dakika ne yapıldığı (oyun / video / iş) sayılıyor ve mesajda o söyleniyor.

    private void CheckRest()
    {
        // Each call adds one to the current activity's count, and the log reports these counts as
        // minutes.
        var s = SettingsStore.Current;
        if (!s.RestReminder) { restSince = DateTime.MinValue; return; }   // biri açınca baştan say
        var now = DateTime.Now;
        var idle = Native.IdleTime;
        // Oyunda / tam ekranda boşta kalma süresi ara sayılmıyor.
        var entertaining = Dock.FullscreenApp || Dock.GameFront || Dock.GameHidden;
        // During games and fullscreen apps idle time is ignored, since a viewer or a controller
        // player may not touch the mouse or keyboard. Elsewhere, 5 min idle ends the interval and
        // 2 to 5 min neither counts nor resets it.
        if (idle >= TimeSpan.FromMinutes(5) && !entertaining) { restSince = DateTime.MinValue; return; }   // ara verildi: yeni aralık
        if (idle >= TimeSpan.FromMinutes(2) && !entertaining) return;                      // okuma/düşünme arası, bölme
        var cur = RestActivity();
        // A new interval reminds after the RestMinutes setting clamped to 20 to 600. A setting of
        // 10 therefore waits 20 minutes.
        if (restSince == DateTime.MinValue) { restSince = now; restNext = now.AddMinutes(Math.Clamp(s.RestMinutes, 20, 600)); restUse.Clear(); }
        restUse[cur.kind + "|" + cur.name] = restUse.GetValueOrDefault(cur.kind + "|" + cur.name) + 1;
        // Do-not-disturb returns without moving restNext, so the reminder fires on the first call
        // after do-not-disturb ends.
        if (now < restNext || s.Dnd) return;
        // Repeat reminders come at half the interval, bounded to 15 to 60 minutes: 90 gives 45, 20
        // gives 15, 600 gives 60. restSince is kept, so later reminders report the growing total.
        restNext = now.AddMinutes(Math.Max(15, Math.Min(60, Math.Clamp(s.RestMinutes, 20, 600) / 2)));
        var mins = (int)Math.Round((now - restSince).TotalMinutes);
        // ne yapıldığı uydurulmuyor: ölçülmüş olarak söyleniyor
        var what = RestSummary(restUse);   // bu aralıkta en çok yapılan
        var (title, text) = RestLine(Premium.Personality, mins, what, cur.kind);
        Log.Write("dinlenme", $"{mins} dakikadır aralıksız: {string.Join(", ", restUse.OrderByDescending(x => x.Value).Select(x => $"{x.Key.TrimEnd('|')} {x.Value} dk"))}; şimdi {cur.kind} {cur.name}: hatırlatıldı");
        // While a game is hidden, the reminder is only a 10 s tray balloon.
        if (Dock.GameHidden) { tray.ShowBalloonTip(10000, title, text, ToolTipIcon.None); return; }
        var note = new Note { Source = "Welvavel", Kind = "rest", Title = title, Body = text };
        // A user active within the last 3 minutes gets a live dock notification. Otherwise the
        // note goes to the hub.
        if (Native.IdleTime < TimeSpan.FromMinutes(3)) Dock.Push("notify", note);
        else hub.Deliver(note);
    }
    /// <summary>
    /// Snoozing only moves the next reminder 10 minutes ahead; the interval keeps counting.
    /// </summary>
    private void SnoozeRest() => restNext = DateTime.Now.AddMinutes(10);


    private (string kind, string name) RestActivity()
    {
        var fg = Native.ForegroundPid();
        // A fullscreen window counts as a game unless GameDetect says the foreground is an app.
        // Trademark symbols are removed from the name, which may end up empty.
        if (Dock.GameFront || Dock.GameHidden || (Dock.FullscreenApp && !GameDetect.ForegroundIsApp()))
            return ("game", Regex.Replace(GameLibrary.CurrentGameName(fg) ?? "", @"[™®©]", "").Trim());
        var site = Watching(fg);
        return site is null ? ("work", "") : ("video", site);
    }
    /// <summary>Bu aralıkta en çok yapılan: tek bir etkinlik %70'i geçiyorsa o, bir tür
    /// geçiyorsa yalnız türü, yoksa "screen".</summary>
    private static (string kind, string name) RestSummary(Dictionary<string, int> use)
    {
        // Example: game|X 50 and work| 20 give a total of 70, and 50 ≥ 49, so the result is
        // ("game", "X"). With game|A 30, game|B 25 and work| 20, no single key reaches 52.5, but
        // the game group's 55 does, giving ("game", "").
        var total = use.Values.Sum();
        if (total == 0) return ("screen", "");
        var top = use.MaxBy(x => x.Value);
        if (top.Value >= total * 0.7) return (top.Key[..top.Key.IndexOf('|')], top.Key[(top.Key.IndexOf('|') + 1)..]);
        var grp = use.GroupBy(x => x.Key[..x.Key.IndexOf('|')])
                     .Select(g => (k: g.Key, v: g.Sum(x => x.Value))).MaxBy(g => g.v);
        return grp.v >= total * 0.7 ? (grp.k, "") : ("screen", "");
    }

    /// <summary>
    /// null means "not video". An empty string means video from a local player with no site name.
    /// </summary>
    private static string? Watching(uint pid)
    {
        if (pid == 0) return null;
        var file = Path.GetFileNameWithoutExtension(GameDetect.ImagePath(pid));
        if (VideoPlayers.Contains(file)) return "";   // yerel oynatıcı: video, site adı yok
        if (!Browsers.Contains(file)) return null;
        return VideoSite(Native.ForegroundTitle());
    }

    private static string? VideoSite(string title)
    {
        // A title part matches a site when it equals the site's name, or starts with the name plus
        // a space and contains a digit, or (for Vimeo and Dailymotion only) ends with a space plus
        // the name. The site's own spelling is returned.
        foreach (var part in TitleSplit.Split(title))
        {
            var p = part.Trim();
            foreach (var s in VideoSites)
                if (p.Equals(s, StringComparison.OrdinalIgnoreCase)
                    || (p.StartsWith(s + " ", StringComparison.OrdinalIgnoreCase) && p.Any(char.IsDigit))
                    || ((s == "Vimeo" || s == "Dailymotion") && p.EndsWith(" " + s, StringComparison.OrdinalIgnoreCase)))
                    return s;
        }
        return null;
    }

    /// <summary>Kişiliğe göre mola başlığı ve metni.</summary>
    private static (string title, string text) RestLine(string p, int mins, (string kind, string name) what, string nowKind)
    {
        // Hours are rounded to the nearest half: 100 min gives 100/30 = 3.33, rounded to 3, then
        // halved to 1.5. Hours are only shown from 90 minutes up.
        var hours = Math.Round(mins / 30d) / 2d;   // yarım saate yuvarlanmış
        // The decimal separator follows the language: Turkish gives "1,5", while en, ja, ko and zh
        // use the invariant "1.5".
        var trHours = hours.ToString("0.#", CultureInfo.GetCultureInfo("tr-TR"));
        var enHours = hours.ToString("0.#", L.Spoken is "en" or "ja" or "ko" or "zh"
            ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(L.Spoken));
        var inHours = mins >= 90;
        var trFor = inHours ? trHours + " saattir" : $"{mins} dakikadır";
        var enFor = inHours ? enHours + " hours" : $"{mins} minutes";
        var name = what.name;
        // The formal phrases are used only for the "resmi" personality's text.
        var (doing, doingFormal, enLine) = what.kind switch
        {
            "game" when name.Length > 0 => (name + " oynuyorsun", name + " oynuyorsunuz", $"You've been playing {name} for {enFor} straight"),
            "game" => ("oynuyorsun", "oynuyorsunuz", "You've been playing for " + enFor + " straight"),
            "video" when name.Length > 0 => (name + " izliyorsun", name + " izliyorsunuz", $"You've been watching {name} for {enFor} straight"),
            "video" => ("video izliyorsun", "video izliyorsunuz", "You've been watching videos for " + enFor + " straight"),
            "screen" => ("ekran başındasın", "ekran başındasınız", "You've been in front of the screen for " + enFor + " straight"),
            _ => ("çalışıyorsun", "çalışıyorsunuz", "You've been working for " + enFor + " straight"),
        };
        var line = L.N(trFor + " aralıksız " + doing, enLine);
        string[] titles = p switch
        {
            "kanka" => [L.N("Kanka bi mola ver!", "Take a break, buddy!"), L.N("Mola vakti kanka", "Break time, buddy")],
            "yakin" => [L.N("Biraz dinlen canım 💜", "Rest a little, dear 💜")],
            "resmi" => [L.N("Mola önerisi", "Break suggestion")],
            "standart" => [L.N("Mola zamanı", "Time for a break")],
            "gamer" => [L.N("AFK molası zamanı!", "Time for an AFK break!"), L.N("Pause'a bas, mola!", "Hit pause, break time!")],
            _ => [L.N("Biraz dinlen!", "Take a little break!"), L.N("Mola zamanı! ☕", "Break time! ☕")],
        };
        // The advice to pause the video depends on the current activity, not on the interval
        // summary that names the activity.
        var video = nowKind == "video";
        var text = (p, video) switch
        {
            ("resmi", true) => L.N(trFor + " aralıksız " + doingFormal + ". Videoyu durdurup birkaç dakika gözlerinizi dinlendirmenizi öneririm.", line + ". I suggest pausing the video and resting your eyes for a few minutes."),
            ("resmi", false) => L.N(trFor + " aralıksız " + doingFormal + ". Birkaç dakika ara verip gözlerinizi dinlendirmenizi öneririm.", line + ". I suggest resting your eyes for a few minutes."),
            ("gamer", true) => L.N(trFor + " aralıksız " + doing + ". Pause'a bas, kalk, gerin, su iç; video seni bekler 🎮", line + ". Hit pause, stand up, stretch, drink some water; the video will wait for you 🎮"),
            ("gamer", false) => L.N(trFor + " aralıksız " + doing + ". Kalk, gerin, su iç; respawn'dan sonra daha iyi oynarsın 🎮", line + ". Stand up, stretch, drink some water; you'll play better after the respawn 🎮"),
            ("kanka", true) => L.N(trFor + " aralıksız " + doing + " kanka. Videoyu bi durdur, kalk gerin, su iç, gözlerini dinlendir!", line + ", buddy. Pause the video, get up, stretch, drink some water, rest your eyes!"),
            ("kanka", false) => L.N(trFor + " aralıksız " + doing + " kanka. Kalk bi gerin, su iç, gözlerini dinlendir!", line + ", buddy. Get up, stretch, drink some water, rest your eyes!"),
            (_, true) => L.N(trFor + " aralıksız " + doing + ". Videoyu durdurup birkaç dakika kalk, gerin, su iç ve gözlerini dinlendir.", line + ". Pause the video, get up for a few minutes, stretch, drink some water and rest your eyes."),
            _ => L.N(trFor + " aralıksız " + doing + ". Birkaç dakika kalkıp gerin, su iç ve gözlerini dinlendir.", line + ". Get up for a few minutes, stretch, drink some water and rest your eyes."),
        };
        // When a personality has more than one title, one is picked at random.
        return (titles[Random.Shared.Next(titles.Length)], text);
    }
}
