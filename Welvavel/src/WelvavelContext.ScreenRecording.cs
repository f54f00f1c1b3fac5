/*
 * Builds the screen-recording options shown in the dock, stores changes to them, and runs ffmpeg
 * to record the monitor under the cursor. RecordStartAsync gets ffmpeg and the hardware encoder
 * probe, then opens audio sources and an optional HDR source. It builds arguments with RecArgs and
 * starts the process; if ffmpeg exits within 1.5 seconds, it restarts with the GDI arguments from
 * RecArgsGdi. The fields recorder, recPath, recSince, recHdr, recSys and recMic are shared state:
 * RecordFinished tears all of them down, whether RecordStopAsync sent ffmpeg its quit key or the
 * process exited on its own. CaptureList lists the newest saved files, and UFold folds Turkish
 * text for matching.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    /// <summary>DOM'a giden ekran kaydı seçenekleri (checkbox'ların karşılığı).</summary>
    private object RecOptions()
    {
        var s = SettingsStore.Current;
        // While hwProbe is null and ffmpeg exists, an encoder probe is started in the background,
        // and the options are rebuilt and pushed to the dock again on the UI thread when it ends.
        // This first answer may therefore show no hardware encoders.
        if (hwProbe == null && File.Exists(FfmpegExe))
            _ = HwEncodersAsync(FfmpegExe).ContinueWith(_ => Ui.Post(() => Dock.Push("recOptions", RecOptions())));
        var hw = hwEncoders;
        // Uses the monitor under the cursor, the same screen RecordStartAsync records, so the size
        // reported to the panel matches the capture.
        var moves = Screen.FromPoint(Cursor.Position).Bounds;
        var (mics, micErr) = Voice.Mics();
        // Null when VoiceMic is empty or no longer among the listed devices.
        string? micName = s.VoiceMic.Length > 0 ? mics.FirstOrDefault(m => m.Id == s.VoiceMic)?.Name : null;
        // micId falls back to an empty string when the saved device is gone. av1 is offered only
        // when the hardware encoder map has an av1 entry, and hdrAvailable only means that map
        // exists.
        return new
        {
            format = s.RecFormat,
            codec = s.RecCodec,
            fps = s.RecFps,
            height = s.RecHeight,
            bitrate = s.RecBitrate,
            encoder = s.RecEncoder,
            cursor = s.RecCursor,
            showWelvavel = s.RecShowWelvavel,
            sysAudio = s.RecSystemAudio,
            mic = s.RecMic,
            micId = mics.Any(m => m.Id == s.RecMicId) ? s.RecMicId : "",
            mics = mics.Select(m => new { v = m.Id, t = m.Name }),
            micErr,
            micName,
            hdrAvailable = hw != null,
            ffmpeg = File.Exists(FfmpegExe),
            gpu = GpuName(hw?.Values.FirstOrDefault()),
            codecs = new[] { "h264", "hevc", "av1" }.Where(c => c != "av1" || (hw?.ContainsKey("av1") ?? false)),
            screen = new { w = moves.Width, h = moves.Height },
            shotsDir = ShotsDir,
            clipsDir = ClipsDir,
            audioDir = AudioDir,
        };
    }

    /// <summary>Sohbetin ekran kaydı düğmesi — panelin ekran kaydı alanıyla aynı ayarlar.</summary>
    private object RecSet(JsonElement a)
    {
        // A field changes only when its key is present and, for enumerated settings, its value is
        // allowed; anything else leaves the old setting, so fps 45 keeps the previous RecFps.
        SettingsStore.Update(s =>
        {
            if (Json.Has(a, "format") && Json.Str(a, "format") is "mp4" or "mkv" or "mov") s.RecFormat = Json.Str(a, "format");
            if (Json.Has(a, "codec") && Json.Str(a, "codec") is "h264" or "hevc" or "av1") s.RecCodec = Json.Str(a, "codec");
            // The cast truncates, so 60.7 is accepted as 60.
            if (Json.Has(a, "fps") && (int)Json.Num(a, "fps") is 30 or 60 or 120) s.RecFps = (int)Json.Num(a, "fps");
            if (Json.Has(a, "height") && (int)Json.Num(a, "height") is 0 or 720 or 1080 or 1440 or 2160) s.RecHeight = (int)Json.Num(a, "height");
            // Clamped to 0..200, so 500 is stored as 200 and -5 as 0. Zero leaves Mbps out of the
            // recording description.
            if (Json.Has(a, "bitrate")) s.RecBitrate = Math.Clamp((int)Json.Num(a, "bitrate"), 0, 200);
            if (Json.Has(a, "encoder") && Json.Str(a, "encoder") is "auto" or "cpu") s.RecEncoder = Json.Str(a, "encoder");
            if (Json.Has(a, "cursor")) s.RecCursor = Json.Bool(a, "cursor");
            if (Json.Has(a, "showWelvavel")) s.RecShowWelvavel = Json.Bool(a, "showWelvavel");
            if (Json.Has(a, "sysAudio")) s.RecSystemAudio = Json.Bool(a, "sysAudio");
            if (Json.Has(a, "mic")) s.RecMic = Json.Bool(a, "mic");
            if (Json.Has(a, "micId")) s.RecMicId = Json.Str(a, "micId");
        });
        // Display affinity is reapplied only when the visibility setting was actually sent.
        if (Json.Has(a, "showWelvavel")) ApplyCaptureAffinity();
        // Returns options rebuilt from the stored settings, so the caller sees what was kept
        // rather than what it sent.
        return RecOptions();
    }

    /// <summary>Kaydın boyutu ve FPS'i: ayarlanan yükseklik ekrandan küçükse oran korunarak
    /// küçültülür; boyutlar çift sayıya yuvarlanır.</summary>
    private static (int w, int h, int fps) RecSize(Rectangle b)
    {
        var s = SettingsStore.Current;
        // Clearing the lowest bit rounds down to even (1365 → 1364), which the 4:2:0 pixel formats
        // used below need.
        int w = b.Width & ~1, h = b.Height & ~1;
        // Scaling only goes down: a height of 0, or one not below the screen's height, keeps the
        // native size.
        if (s.RecHeight > 0 && s.RecHeight < b.Height)
        {
            h = s.RecHeight & ~1;
            // Width keeps the aspect ratio: 2560×1440 at 1080 gives round(1920.0) = 1920; 1366×768
            // at 720 gives round(1280.6) = 1281, made even to 1280.
            w = (int)Math.Round(b.Width * (double)h / b.Height) & ~1;
        }
        // Any other stored fps falls back to 60.
        return (w, h, s.RecFps is 30 or 60 or 120 ? s.RecFps : 60);
    }

    /// <summary>
    /// Opens the HDR source at the same size and rate RecArgs will use, so both sides of the
    /// pipeline agree; a null result leads RecArgs down the graphics-capture path.
    /// </summary>
    private static HdrVideoSource? OpenHdr(Rectangle b, nint monitor)
    {
        var (w, h, fps) = RecSize(b);
        return HdrVideoSource.Open(monitor, w, h, fps, SettingsStore.Current.RecCursor);
    }

    /// <summary>ffmpeg argümanları: grafik yakalama (ya da HDR kaynağı), ses karışımı ve kodlayıcı ayarları.</summary>
    private List<string> RecArgs(Rectangle b, nint monitor, string path,
        IReadOnlyList<RecAudioSource> audio, out string desc, HdrVideoSource? hdr = null)
    {
        var s = SettingsStore.Current;
        var (w, h, fps) = RecSize(b);
        // Unknown codec values become h264.
        string codec = s.RecCodec is "hevc" or "av1" ? s.RecCodec : "h264";
        // A hardware encoder is used unless the CPU is forced; it stays null when the probe found
        // none for this codec.
        string? encoder = s.RecEncoder != "cpu" ? hwEncoders?.GetValueOrDefault(codec) : null;
        if (encoder == null)
        {
            // No software av1 encoder is chosen here, so av1 drops to h264 and hevc uses libx265.
            if (codec == "av1") codec = "h264";
            encoder = codec == "hevc" ? "libx265" : "libx264";
        }
        string format = s.RecFormat is "mkv" or "mov" ? s.RecFormat : "mp4";
        // A mov container is not used with av1, which is written to mp4 instead.
        if (format == "mov" && codec == "av1") format = "mp4";

        // The monitor handle goes to the gfxcapture source as an unsigned integer.
        string source = $"gfxcapture=hmonitor={(ulong)monitor}:max_framerate={fps}:capture_cursor={(s.RecCursor ? 1 : 0)}";
        // Resize options are added only when RecSize actually shrank the frame.
        if (w != (b.Width & ~1) || h != (b.Height & ~1))
            source += $":width={w}:height={h}:resize_mode=scale_aspect";
        // NVENC takes the captured frames as they are; other encoders get them downloaded and
        // converted to yuv420p for the lib encoders or nv12 for hardware ones.
        string video = encoder.EndsWith("_nvenc")
            ? source
            : source + ",hwdownload,format=bgra,format=" + (encoder.StartsWith("lib") ? "yuv420p" : "nv12");

        int mbps = s.RecBitrate;
        var args = new List<string> { "-hide_banner", "-loglevel", "error" };
        // Audio inputs come first, so they are inputs 0 and 1 and the video input index equals
        // audio.Count; with two sources, the HDR video is mapped as 2:v.
        foreach (var r in audio) args.AddRange(r.InputArgs());
        if (hdr != null)
        {
            args.AddRange(hdr.InputArgs());
            // AudioMix starts with ';' so it can follow the video graph; Substring(1) drops it
            // when the mix stands alone.
            if (audio.Count == 2) args.AddRange(["-filter_complex", AudioMix(audio).Substring(1)]);
            // HDR frames are tagged as BT.709 limited range, matching the output colour flags
            // added below.
            args.AddRange(["-map", $"{audio.Count}:v", "-filter:v", "setparams=range=tv:colorspace=bt709:color_primaries=bt709:color_trc=bt709"]);
        }
        else
        {
            // Without HDR, gfxcapture is a source filter inside the filter graph, labelled [v],
            // with the audio mix chained after it.
            args.AddRange(["-filter_complex", video + "[v]" + AudioMix(audio), "-map", "[v]"]);
        }
        AudioOut(args, audio);
        // Constant frame rate with a keyframe every two seconds: 60 fps gives -g 120.
        args.AddRange(["-fps_mode", "cfr", "-r", fps.ToString(), "-c:v", encoder, "-g", (fps * 2).ToString()]);
        if (hdr != null)
            args.AddRange(["-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709", "-color_range", "tv"]);

        // One quality level per codec, passed to each encoder family in its own option names.
        string q = codec == "h264" ? "23" : codec == "hevc" ? "26" : "30";
        var enc = new EncodeArgs { args = args, mbps = mbps };
        if (encoder.EndsWith("_nvenc"))
        {
            args.AddRange(["-preset", "p4", "-rc", "vbr"]);
            AddQualityArgs(new[] { "-cq", q, "-b:v", "0" }, ref enc);
        }
        else if (encoder.EndsWith("_amf"))
        {
            args.AddRange(["-quality", "balanced"]);
            AddQualityArgs(new[] { "-rc", "cqp", "-qp_i", q, "-qp_p", q }, ref enc);
        }
        else if (encoder.EndsWith("_qsv"))
        {
            args.AddRange(["-preset", "medium"]);
            AddQualityArgs(new[] { "-global_quality", q }, ref enc);
        }
        else
        {
            // libx265, or more than 30 fps, gets the fastest preset to keep up in real time.
            args.AddRange(["-preset", encoder == "libx265" || fps > 30 ? "ultrafast" : "veryfast"]);
            // Codec is only h264 or hevc here, since av1 without hardware already fell back to
            // h264.
            AddQualityArgs(new[] { "-crf", codec == "hevc" ? "26" : "23" }, ref enc);
        }
        // The hvc1 tag is used for HEVC in mp4 and mov, not in mkv.
        if (codec == "hevc" && format != "mkv") args.AddRange(["-tag:v", "hvc1"]);
        // Fragmented MP4 output keeps the file readable up to its last fragment even if ffmpeg is
        // killed.
        if (format != "mkv") args.AddRange(["-movflags", "+frag_keyframe+empty_moov+default_base_moof"]);
        // The output path must stay the last argument, because RecordStartAsync reads it back as
        // recPath.
        args.AddRange(["-y", Path.ChangeExtension(path, format)]);

        // For example, "1920×1080 60 FPS, h264_nvenc, mp4, 20 Mbps, ses: mikrofon (...)".
        desc = $"{w}×{h} {fps} FPS, {encoder}, {format}{(mbps > 0 ? $", {mbps} Mbps" : "")}{(hdr != null ? ", HDR → SDR" : "")}{AudioDesc(audio)}";
        return args;
    }

    /// <summary>Grafik yakalama açılamazsa GDI ile 30 FPS kayıt.</summary>
    private static List<string> RecArgsGdi(Rectangle b, string path, IReadOnlyList<RecAudioSource> audio)
    {
        var args = new List<string> { "-hide_banner", "-loglevel", "error" };
        foreach (var r in audio) args.AddRange(r.InputArgs());
        // gdigrab records at a fixed 30 fps with the cursor drawn; the offsets select this monitor
        // within the virtual desktop.
        args.AddRange(["-f", "gdigrab", "-framerate", "30", "-draw_mouse", "1",
            "-offset_x", b.X.ToString(), "-offset_y", b.Y.ToString(),
            "-video_size", $"{b.Width & ~1}x{b.Height & ~1}", "-i", "desktop"]);
        if (audio.Count == 2) args.AddRange(["-filter_complex", AudioMix(audio).Substring(1)]);
        // Same input order as RecArgs, so video is at index audio.Count.
        args.AddRange(["-map", $"{audio.Count}:v"]);
        AudioOut(args, audio);
        args.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p",
            "-movflags", "+frag_keyframe+empty_moov+default_base_moof", "-y", path]);
        return args;
    }

    private static string AudioMix(IReadOnlyList<RecAudioSource> audio) =>
        audio.Count != 2 ? "" : ";[0:a][1:a]amix=inputs=2:duration=longest:normalize=0[a]";

    private static void AudioOut(List<string> args, IReadOnlyList<RecAudioSource> audio)
    {
        if (audio.Count == 0) return;
        // A single source is mapped straight from input 0.
        args.AddRange(audio.Count == 2 ? ["-map", "[a]"] : ["-map", "0:a"]);
        args.AddRange(["-c:a", "aac", "-b:a", "192k", "-ac", "2", "-ar", "48000"]);
    }

    private static string AudioDesc(IReadOnlyList<RecAudioSource> audio) =>
        audio.Count != 0
            ? ", ses: " + string.Join(" + ", audio.Select(a =>
                $"{(a.Loopback ? a.Apps ? "uygulamalar" : "bilgisayar" : "mikrofon")} ({a.Rate} Hz, {a.Channels} kanal, {a.Format})"))
            : ", sessiz";

    private List<RecAudioSource> OpenRecAudio()
    {
        // Closing first keeps a second call, as in the GDI fallback, from holding the earlier
        // sources open.
        CloseRecAudio();
        var s = SettingsStore.Current;
        if (s.RecSystemAudio) recSys = RecAudioSource.OpenApps();
        if (s.RecMic) recMic = RecAudioSource.Open(false, RecMicDevice);
        // Nulls are dropped; system audio comes first, so it is input 0 when both are on.
        return new[] { recSys, recMic }.OfType<RecAudioSource>().ToList();
    }

    private static string RecMicDevice =>
        SettingsStore.Current.RecMicId is { Length: > 0 } id ? id : SettingsStore.Current.VoiceMic;

    private void CloseRecAudio()
    {
        recSys?.Dispose();
        recMic?.Dispose();
        recSys = recMic = null;
    }

    private Process StartFfmpeg(string exe, List<string> args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi) ?? throw new InvalidOperationException(L.T("Kayıt başlatılamadı.", "Couldn't start recording."));
        ChildJob.Add(p);
        GpuPriority.Raise(p);
        // Any argument naming a hardware encoder raises the process priority; failures are
        // ignored.
        if (args.Any(a => a.EndsWith("_nvenc") || a.EndsWith("_amf") || a.EndsWith("_qsv")))
        {
            try { p.PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }
        }
        return p;
    }

    private async Task<object> RecordStartAsync()
    {
        // Returns the current state instead of starting a second recording.
        if (recorder != null) return RecState();
        string exe = await FfmpegAsync(t => Ui.Post(() => Dock.Push("capture", new { status = t })));
        await HwEncodersAsync(exe);
        await HdrVideoSource.BorderlessAsync();
        // The awaits above can yield, so a second start may have created a recorder in the
        // meantime, or may still be waiting for its ffmpeg to settle. Checking again here stops two
        // ffmpeg processes from running.
        if (recorder != null || recStarting) return RecState();
        recStarting = true;
        try
        {
            // The cursor position is read once so the bounds and the monitor handle describe the
            // same screen.
            var at = Cursor.Position;
            var b = Screen.FromPoint(at).Bounds;
            Directory.CreateDirectory(ClipsDir);
            var audio = OpenRecAudio();
            nint monitor = Native.MonitorAt(at);
            recHdr = OpenHdr(b, monitor);
            var args = RecArgs(b, monitor, Path.Combine(ClipsDir, L.T("Ekran kaydı ", "Screen recording ") + Stamp + ".mp4"), audio, out string desc, recHdr);
            recPath = args[^1];
            // Unless showWelvavel is set, the dock window is excluded from capture until
            // RecordFinished restores it.
            if (!SettingsStore.Current.RecShowWelvavel)
            {
                const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
                Native.SetWindowDisplayAffinity(Dock.Handle, WDA_EXCLUDEFROMCAPTURE);
            }

            var p = StartFfmpeg(exe, args);
            recSince = DateTime.Now;
            // Reading stderr from the start keeps a full pipe from stalling ffmpeg.
            var errTask = p.StandardError.ReadToEndAsync();
            await Task.WhenAny(p.WaitForExitAsync(), Task.Delay(1500));
            // An exit within 1.5 seconds is treated as a failed graphics capture.
            if (p.HasExited)
            {
                Log.Write("yakala", "grafik yakalama açılamadı, GDI ile kaydediliyor: " + (await errTask).Trim());
                p.Dispose();
                recHdr?.Dispose();
                recHdr = null;
                // The GDI path always writes mp4, whatever format the settings chose.
                recPath = Path.ChangeExtension(recPath, ".mp4");
                audio = OpenRecAudio();
                p = StartFfmpeg(exe, RecArgsGdi(b, recPath, audio));
                errTask = p.StandardError.ReadToEndAsync();
                desc = $"{b.Width}×{b.Height} 30 FPS, gdigrab + libx264" + AudioDesc(audio);
                recSince = DateTime.Now;
            }
            recorder = p;
            _ = errTask.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result.Trim().Length > 0)
                    Log.Write("yakala", "ffmpeg: " + t.Result.Trim());
            });
            // The exit handler finishes only if this process is still the recorder, so a stale
            // exit cannot tear down a newer recording.
            var me = recorder;
            _ = me.WaitForExitAsync().ContinueWith(_ => Ui.Post(() =>
            {
                if (recorder == me) RecordFinished();
            }));
            Log.Write("yakala", "ekran kaydı başladı (" + desc + ")");
        }
        finally { recStarting = false; }
        return RecState();
    }

    private async Task<object> RecordStopAsync()
    {
        var p = recorder;
        if (p == null) return RecState();
        try
        {
            // 'q' on stdin makes ffmpeg stop and finish the file.
            await p.StandardInput.WriteAsync('q');
            await p.StandardInput.FlushAsync();
            // Waits up to 10 seconds; a failed write or a timeout kills the process tree instead.
            await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch
        {
            try { p.Kill(true); } catch { }
        }
        // RecordFinished returns null when the exit handler already cleaned up, so the plain state
        // is returned then.
        return RecordFinished() ?? RecState();
    }

    private object? RecordFinished()
    {
        if (recorder == null) return null;
        string? path = recPath;
        int secs = (int)(DateTime.Now - recSince).TotalSeconds;
        recorder.Dispose();
        CloseRecAudio();
        recHdr?.Dispose();
        recHdr = null;
        recorder = null;
        ApplyCaptureAffinity();
        // A file of 1000 bytes or less counts as not saved.
        bool ok = path != null && File.Exists(path) && new FileInfo(path).Length > 1000;
        Log.Write("yakala", ok ? $"ekran kaydı bitti: {Path.GetFileName(path)} ({secs} sn)" : "ekran kaydı dosyası oluşmadı");
        var result = new
        {
            recording = false,
            path = ok ? path : null,
            name = ok ? Path.GetFileName(path) : null,
            error = ok ? null : L.T("Kayıt kaydedilemedi.", "The recording couldn't be saved."),
        };
        Dock.Push("rec", result);
        return result;
    }

    private object RecState() =>
        new { recording = recorder != null, since = recorder != null ? new DateTimeOffset(recSince).ToUnixTimeMilliseconds() : 0L };

    private object CaptureList()
    {
        // Newest 60 by write time in each list.
        var shots = FilesByExt(ShotsDir, ".png", ".jpg", ".jpeg").OrderByDescending(f => f.LastWriteTime).Take(60);
        var clips = FilesByExt(ClipsDir, ".mp4", ".mkv", ".webm").OrderByDescending(f => f.LastWriteTime).Take(60);
        var tracks = AudioFiles().Take(60);
        return new
        {
            shots = shots.Select(f => FileEntry(f, "shot")).ToList(),
            clips = clips.Select(f => FileEntry(f, "clip")).ToList(),
            audio = tracks.Select(f => FileEntry(f, "audio")).ToList(),
            shotsDir = ShotsDir,
            clipsDir = ClipsDir,
            audioDir = AudioDir
        };
    }

    /// <summary>Türkçe kurallarla küçük harfe çevirip Türkçe harfleri düz karşılıklarına indirir.</summary>
    private static string UFold(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        // Lower-cases, then maps Turkish letters and the curly apostrophe to plain ones: "Çiçek"
        // becomes "cicek".
        foreach (char c in s.ToLower(TrC))
            sb.Append(c switch
            {
                'ı' => 'i', 'ç' => 'c', 'ş' => 's', 'ğ' => 'g', 'ö' => 'o', 'ü' => 'u', 'â' => 'a', '’' => '\'',
                _ => c,
            });
        return sb.ToString();
    }
}
