using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace Welvavel;

/// <summary>
/// Sesli komut ("Hey Welvavel"), Dinle düğmesi, canlı sohbet, kalibrasyon ve yazıya dökme (altyazı, toplantı
/// notları). Mikrofon sesi konuşma parçalarına bölünür (ses etkinliği algılama) ve whisper.cpp sunucusuna
/// yazdırılır: uyandırma sözü sürekli açık normal modelle, komut, altyazı ve döküm istenen modelle
/// (ikisi aynıysa tek sunucu). Olaylar arka plandaki iş parçacıklarından gelir.
/// </summary>
sealed partial class Voice : IDisposable
{
    /// <summary>Duyulan komut; Alt aynı sözün uyandırma modelindeki yazılışı (farklıysa).</summary>
    public sealed record Heard(string Text, string Lang, string? Alt);
    /// <summary>Altyazı okuması: kelimeler, dil ve olasılığı, söz gruplarının bitiş anları (sn).</summary>
    public sealed record Caption(List<CapWord> Words, string Lang, double LangProb, List<double> SegEnds);
    public sealed record Transcript(string Text, string Lang);
    sealed record Utterance(float[] Pcm, long Start);

    /// <summary>off, idle (uyandırma sözü bekleniyor), listening (komut bekleniyor), thinking, live, paused.</summary>
    public event Action<string>? State;
    public event Action<Heard>? Command;
    /// <summary>Mikrofon seviyesi 0-1, ~30 ms'de bir.</summary>
    public event Action<float>? Level;
    /// <summary>Seçilen (ya da ekran kartına uygun) model eksik: arka planda indirilmeli.</summary>
    public event Action? NeedSetup;
    /// <summary>Tanımaya yazılış ipucu (çalan şarkı, sık dinlenen sanatçılar).</summary>
    public Func<string>? MusicHint;

    readonly object gate = new();
    readonly Channel<Utterance> heard = Channel.CreateUnbounded<Utterance>(new UnboundedChannelOptions { SingleReader = true });
    readonly SemaphoreSlim servers = new(1, 1);
    WhisperServer? wakeServer, mainServer;
    RecAudioSource? mic;
    volatile bool wake, paused, live, thinking, disposed, calibPrepared, calibRunning, setupAsked;
    long armedUntil;                            // bu andan önce başlayan söz komuttur (uyandırma sözünden, Dinle'den sonra)
    int pending;                                // sırada ya da işlenmekte olan söz
    TaskCompletionSource<bool>? once;           // ListenOnceAsync
    TaskCompletionSource<Utterance?>? calib;    // CalibrateAsync'in beklediği söz
    string shown = "";

    // ses etkinliği algılama: 30 ms'lik kareler, gürültü tabanının üstü konuşma
    readonly List<float> frame = new(480);
    readonly Queue<float[]> preroll = new();
    List<float>? speech;
    long speechStart;
    int silentFrames, voicedFrames;
    float noise = 0.01f;
    static readonly float[] Factor = [4f, 3f, 2f], Floor = [0.02f, 0.012f, 0.007f];

    public Voice() => _ = Task.Run(LoopAsync);

    /// <summary>Canlı sohbet: uyandırma sözü olmadan her söz komuttur.</summary>
    public bool Live => live;

    static int Sensitivity => Math.Clamp(SettingsStore.Current.VoiceSensitivity, 0, 2);
    static string Lang => SettingsStore.Current.VoiceLanguage switch { "dock" or "" => L.Spoken, var c => c };

    public void SetWake(bool on)
    {
        wake = on;
        Update();
        if (on && !paused && Installed) _ = WarmAsync(false);
    }

    /// <summary>Oyunda ya da toplantıda dinleme durur; kayıt (busy) sürmüyorsa sunucular da kapanır, ekran kartı boşalsın.</summary>
    public void SetPaused(bool paused, bool busy)
    {
        this.paused = paused;
        Update();
        if (paused && !busy) _ = StopServersAsync(true);
        else if (!paused && wake && Installed) _ = WarmAsync(false);
    }

    public async Task SetLiveAsync(bool on)
    {
        live = on;
        if (on) await ServerAsync(true);
        Update();
        Log.Write("ses", on ? "canlı sohbet açık" : "canlı sohbet kapalı");
    }

    /// <summary>Dinle düğmesi: 10 sn içinde başlayan söz komuttur; komut işlenince ya da kimse konuşmazsa biter.</summary>
    public async Task ListenOnceAsync()
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate) { once?.TrySetResult(false); once = tcs; }
        Arm(10_000);
        Update();
        _ = WarmAsync(true);
        try
        {
            while (!tcs.Task.IsCompleted)
            {
                await Task.WhenAny(tcs.Task, Task.Delay(200));
                if (Environment.TickCount64 > Volatile.Read(ref armedUntil) && speech == null && Volatile.Read(ref pending) == 0 && !thinking)
                    tcs.TrySetResult(false);
            }
        }
        finally
        {
            lock (gate) if (once == tcs) once = null;
            Update();
        }
    }

    public void CancelListening()
    {
        Volatile.Write(ref armedUntil, 0);
        lock (gate) { once?.TrySetResult(false); calib?.TrySetResult(null); }
        Update();
    }

    /// <summary>Takılı mikrofonu bırakır; gerekiyorsa ayardaki mikrofonla yeniden açar.</summary>
    public void ReopenMic()
    {
        RecAudioSource? m;
        lock (gate) { m = mic; mic = null; }
        m?.Dispose();
        Update();
    }

    /// <summary>Model ayarı ya da kurulum değişti: sunucular yeni modelle yeniden başlar.</summary>
    public void Refresh()
    {
        setupAsked = false;
        _ = StopServersAsync(true).ContinueWith(_ => { if (wake && !paused && Installed) _ = WarmAsync(false); });
    }

    /// <summary>Kayıt bitti: altyazı ve döküm için açık kalan sunucu kapanır; uyandırma sözü dinleniyorsa onunki kalır.</summary>
    public void ServersIdle()
    {
        if (live) return;
        _ = StopServersAsync(!(wake && !paused));
    }

    public async Task CalibPrepareAsync()
    {
        calibPrepared = true;
        Update();
        await WarmAsync(false);
    }

    public void CalibEnd()
    {
        calibPrepared = false;
        lock (gate) calib?.TrySetResult(null);
        Update();
    }

    /// <summary>
    /// "Hey Welvavel" demesini 10 sn bekler ve tanımanın nasıl yazdığına bakar. Ad tanınmadıysa bu yazılış
    /// (en çok beş kelime) öğrenilir: ayardaki söylenişlere eklenir (en yeni beş), sonra uyandırma sözü sayılır.
    /// </summary>
    public async Task<object?> CalibrateAsync()
    {
        var tcs = new TaskCompletionSource<Utterance?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate) { calib?.TrySetResult(null); calib = tcs; }
        calibRunning = true;
        Update();
        try
        {
            var server = await ServerAsync(false);
            var u = await Task.WhenAny(tcs.Task, Task.Delay(10_000)) == tcs.Task ? tcs.Task.Result : null;
            if (u == null) return new { ok = false, heard = "", learned = false, words = SettingsStore.Current.VoiceWakeWords.Count };
            var text = (await TranscribeAsync(server, u.Pcm, Lang, "Hey Welvavel.", CancellationToken.None))?.Text ?? "";
            var ok = AfterWake(text, SettingsStore.Current.VoiceWakeWords, Sensitivity) != null;
            var said = Fold(text);
            var learn = !ok && said.Length > 0 && said.Split(' ').Length <= 5;
            if (learn)
                SettingsStore.Update(s =>
                {
                    s.VoiceWakeWords.Remove(said);
                    s.VoiceWakeWords.Insert(0, said);
                    if (s.VoiceWakeWords.Count > 5) s.VoiceWakeWords.RemoveRange(5, s.VoiceWakeWords.Count - 5);
                });
            Log.Write("ses", ok ? "kalibrasyon: uyandırma sözü tanındı" : learn ? "kalibrasyon: söyleniş öğrenildi" : "kalibrasyon: söz anlaşılmadı");
            return new { ok, heard = text, learned = learn, words = SettingsStore.Current.VoiceWakeWords.Count };
        }
        finally
        {
            lock (gate) if (calib == tcs) calib = null;
            calibRunning = false;
            Update();
        }
    }

    /// <summary>Altyazı için okur (lang "auto" ya da kod; prior önceki metin, bağlam). Okunamazsa null.</summary>
    public async Task<Caption?> TranscribeCaptionAsync(float[] pcm, string lang, string? prior, CancellationToken ct)
    {
        try
        {
            var s = await ServerAsync(true);
            using var doc = await s.InferAsync(pcm, lang, prior, ct);
            var root = doc.RootElement;
            var words = new List<CapWord>();
            var ends = new List<double>();
            var segs = Json.Arr(root, "segments");
            for (var i = 0; i < segs.Length; i++)
            {
                ends.Add(Json.Dbl(segs[i], "end"));
                foreach (var (w, space) in CapUnits(Clean(Json.Str(segs[i], "text")))) words.Add(new CapWord(w, i, space));
            }
            return new Caption(words, LangCode(Json.Str(root, "language")), Json.Dbl(root, "detected_language_probability"), ends);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { Log.Write("altyazı", "okunamadı: " + e.Message); return null; }
    }

    /// <summary>Toplantı dökümünün bir parçası (~25 sn). Boş, döngüye girmiş ya da okunamayan parça null.</summary>
    public async Task<Transcript?> TranscribeLongAsync(float[] pcm, string lang)
    {
        try
        {
            var t = await TranscribeAsync(await ServerAsync(true), pcm, lang, null, CancellationToken.None);
            if (t != null && Degenerate(t.Text)) { Log.Write("toplantı notları", "döngüye giren parça atıldı"); return null; }
            return t;
        }
        catch (Exception e) { Log.Write("toplantı notları", "parça yazıya dökülemedi: " + e.Message); return null; }
    }

    public void Dispose()
    {
        lock (gate) { if (disposed) return; disposed = true; once?.TrySetResult(false); calib?.TrySetResult(null); }
        heard.Writer.TryComplete();
        ReopenMic();
        _ = StopServersAsync(true);
    }

    // -------------------------------------------------------------- mikrofon

    void Update()
    {
        RecAudioSource? close = null;
        var open = false;
        lock (gate)
        {
            var want = !disposed && ((!paused && (wake || live)) || once != null || calibPrepared || calibRunning);
            if (want && mic == null) open = true;
            if (!want && mic != null) { close = mic; mic = null; }
        }
        close?.Dispose();
        if (open)
        {
            lock (gate) { speech = null; frame.Clear(); preroll.Clear(); noise = 0.01f; }
            var m = RecAudioSource.OpenPcm(false, OnAudio);
            lock (gate)
            {
                if (mic == null && !disposed) mic = m;
                else { m?.Dispose(); m = null; }
            }
            if (m != null) Log.Write("ses", "mikrofon açıldı");
        }
        Report();
    }

    void Report()
    {
        string st;
        lock (gate)
            st = disposed ? "off" : thinking ? "thinking"
                : calib != null || once != null || Environment.TickCount64 < Volatile.Read(ref armedUntil) ? "listening"
                : live ? "live" : paused && wake ? "paused" : wake && mic != null ? "idle" : "off";
        if (st == shown) return;
        shown = st;
        State?.Invoke(st);
    }

    /// <summary>Bu andan başlayarak ms boyunca başlayan söz komut sayılır.</summary>
    void Arm(int ms)
    {
        Volatile.Write(ref armedUntil, Environment.TickCount64 + ms);
        Report();
        _ = Task.Delay(ms + 50).ContinueWith(_ => Report());
    }

    void OnAudio(float[] x)
    {
        lock (gate)
            foreach (var v in x)
            {
                frame.Add(v);
                if (frame.Count == 480) { Frame(frame.ToArray()); frame.Clear(); }
            }
    }

    void Frame(float[] f)
    {
        var rms = (float)Math.Sqrt(f.Sum(v => v * v) / f.Length);
        Level?.Invoke(Math.Min(1f, rms * 10));
        var s = Sensitivity;
        var loud = rms > Math.Max(Floor[s], noise * Factor[s]);
        if (speech == null)
        {
            if (!loud) noise = noise * 0.95f + rms * 0.05f;
            preroll.Enqueue(f);
            if (preroll.Count > 10) preroll.Dequeue();   // sözün başı kesilmesin: 0,3 sn önceden
            if (!loud) return;
            speech = preroll.SelectMany(p => p).ToList();
            preroll.Clear();
            speechStart = Environment.TickCount64; silentFrames = 0; voicedFrames = 1;
            return;
        }
        speech.AddRange(f);
        if (loud) { voicedFrames++; silentFrames = 0; }
        else silentFrames++;
        // 0,72 sn sessizlik sözü bitirir; 15 sn'yi aşan söz orada bölünür. 0,24 sn'den kısa ses (tık, öksürük) atılır.
        if (silentFrames < 24 && speech.Count < 15 * 16000) return;
        if (voicedFrames >= 8) { Interlocked.Increment(ref pending); heard.Writer.TryWrite(new Utterance(speech.ToArray(), speechStart)); }
        speech = null;
    }

    async Task LoopAsync()
    {
        var r = heard.Reader;
        while (await r.WaitToReadAsync())
            while (r.TryRead(out var u))
            {
                try { await HandleAsync(u); }
                catch (Exception e) { Log.Write("ses", "söz tanınamadı: " + e.Message); }
                finally { Interlocked.Decrement(ref pending); }
            }
    }

    async Task HandleAsync(Utterance u)
    {
        TaskCompletionSource<Utterance?>? c;
        lock (gate) { c = calib; calib = null; }
        if (c != null) { c.TrySetResult(u); return; }
        if (live || u.Start < Volatile.Read(ref armedUntil))
        {
            Volatile.Write(ref armedUntil, 0);
            await CommandAsync(u.Pcm, null, null);
            return;
        }
        if (!wake || paused || disposed) return;
        var ws = await ServerAsync(false);
        var t = await TranscribeAsync(ws, u.Pcm, Lang, "Hey Welvavel.", CancellationToken.None);
        if (t == null || AfterWake(t.Text, SettingsStore.Current.VoiceWakeWords, Sensitivity) is not { } rest) return;
        Log.Write("ses", "uyandırma sözü duyuldu");
        // Yalnız "Hey Welvavel": komut bir sonraki sözde (8 sn içinde başlamalı)
        if (Fold(rest).Length == 0) { Arm(8_000); return; }
        await CommandAsync(u.Pcm, ws == mainServer ? t with { Text = rest } : null, rest);
    }

    async Task CommandAsync(float[] pcm, Transcript? known, string? alt)
    {
        thinking = true;
        Report();
        try
        {
            var t = known ?? await TranscribeAsync(await ServerAsync(true), pcm, Lang, "Hey Welvavel. " + Hint(), CancellationToken.None);
            if (t == null) return;
            // Baştaki "Hey Welvavel" komuta girmez (uyandırma sözünü bulan okuma onu zaten ayırdı)
            var text = (known != null ? t.Text : AfterWake(t.Text, SettingsStore.Current.VoiceWakeWords, Sensitivity) ?? t.Text).Trim();
            if (Fold(text).Length == 0) return;
            Command?.Invoke(new Heard(text, t.Lang, alt is { Length: > 0 } && Fold(alt) != Fold(text) ? alt : null));
        }
        finally
        {
            thinking = false;
            lock (gate) once?.TrySetResult(true);
            Report();
        }
    }

    string Hint()
    {
        try { return MusicHint?.Invoke() ?? ""; }
        catch { return ""; }
    }

    /// <summary>Söz → metin; konuşma olmayan işaretler ("[BLANK_AUDIO]", "(music)") atılır. Boşsa null.</summary>
    static async Task<Transcript?> TranscribeAsync(WhisperServer s, float[] pcm, string lang, string? prompt, CancellationToken ct)
    {
        using var doc = await s.InferAsync(pcm, lang, prompt, ct);
        var text = Clean(Json.Str(doc.RootElement, "text"));
        var code = LangCode(Json.Str(doc.RootElement, "language"));
        return text.Length == 0 ? null : new Transcript(text, code.Length > 0 ? code : lang);
    }

    static string Clean(string text) =>
        Regex.Replace(Regex.Replace(text, @"\[[^\]]*\]|\([^)]*\)|\*[^*]*\*|♪", " "), @"\s+", " ").Trim();

    // -------------------------------------------------------------- sunucular

    async Task WarmAsync(bool main)
    {
        try { await ServerAsync(main); }
        catch (Exception e) { Log.Write("ses", "tanıma sunucusu açılamadı: " + e.Message); }
    }

    /// <summary>Uyandırma (normal model) ya da ana (istenen model) sunucu; gerekirse başlatır.</summary>
    async Task<WhisperServer> ServerAsync(bool main)
    {
        await servers.WaitAsync();
        try
        {
            if (disposed) throw new ObjectDisposedException(nameof(Voice));
            if (!Installed) throw new InvalidOperationException(L.T("Ses tanıma kurulu değil.", "Speech recognition isn't installed."));
            var model = main ? Want : "small";
            // Büyük model henüz inmediyse indirilene dek normal model
            if (!File.Exists(ModelPath(model))) { AskSetup(); model = "small"; }
            var have = main ? mainServer : wakeServer;
            if (have is { Alive: true } && have.Model == model) return have;
            if (have is { Alive: false } && !SettingsStore.Current.VoiceGpuFailed && WhisperServer.GpuFailure(have.Log)) GpuFailed(have.Log);
            var other = main ? wakeServer : mainServer;
            var s = other is { Alive: true } && other.Model == model ? other : await StartServerAsync(model);
            if (have != null && have != other && have != s) have.Dispose();
            if (main) { mainServer = s; Engine = (s.Model, s.Gpu); }
            else wakeServer = s;
            return s;
        }
        finally { servers.Release(); }
    }

    async Task<WhisperServer> StartServerAsync(string model)
    {
        var cpu = SettingsStore.Current.VoiceGpuFailed;
        try
        {
            var s = await WhisperServer.StartAsync(ServerExe, ModelPath(model), model, cpu);
            if (s.Gpu)
            {
                gpuSeen = true;
                if (GpuDriver() is { Length: > 0 } d && d != SettingsStore.Current.VoiceGpuOkDriver) SettingsStore.Update(x => x.VoiceGpuOkDriver = d);
            }
            if (NeedsSetup) AskSetup();
            return s;
        }
        catch (InvalidOperationException e) when (!cpu && WhisperServer.GpuFailure(e.Message))
        {
            GpuFailed(e.Message);
            return await WhisperServer.StartAsync(ServerExe, ModelPath(model), model, true);
        }
    }

    /// <summary>Tanıma ekran kartında çöktü: bundan sonra işlemcide (sürücü değişince yeniden denenir, bkz. Migrate).</summary>
    static void GpuFailed(string why)
    {
        Log.Write("ses", "ekran kartında tanıma çöktü, işlemciye geçiliyor: " + (why.Length > 200 ? why[^200..] : why).Trim());
        var d = GpuDriver();
        SettingsStore.Update(x => { x.VoiceGpuFailed = true; x.VoiceGpuDriver = d; });
        Ollama.ResetGpuPlan();
    }

    void AskSetup()
    {
        if (setupAsked) return;
        setupAsked = true;
        NeedSetup?.Invoke();
    }

    async Task StopServersAsync(bool all)
    {
        await servers.WaitAsync();
        try
        {
            var keep = all ? null : wakeServer;
            foreach (var s in new[] { mainServer, wakeServer }.Distinct())
                if (s != null && s != keep) s.Dispose();
            if (mainServer != keep) mainServer = null;
            if (all) wakeServer = null;
        }
        finally { servers.Release(); }
    }
}
