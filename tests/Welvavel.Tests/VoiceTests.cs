using System.Diagnostics;
using System.IO.Compression;
using System.Net;

namespace Welvavel.Tests;

/// <summary>
/// Sesli komut, ses kaydedici ve ffmpeg'e giden ses: espeak-ng'nin konuşması mikrofon yerine (stubs/Audio)
/// çalınır, whisper.cpp sunucusunun yerine stubs/SpeechStandIn (pocketsphinx) yazıya döker.
/// </summary>
public class VoiceTests : IDisposable
{
    readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-ses-" + Guid.NewGuid().ToString("N"))).FullName;
    string Work => work;

    public void Dispose() { try { Directory.Delete(work, true); } catch { } }

    static string Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, exe + ": " + err.Result);
        return o;
    }

    /// <summary>espeak-ng ile konuşma: cümleler arasında 1,2 sn sessizlik, başta yarım saniye.</summary>
    string Speech(string name, params string[] sentences)
    {
        var parts = new List<string> { Path.Combine(Work, "bos.wav") };
        Run("sox", "-R", "-n", "-r", "22050", "-c", "1", "-b", "16", parts[0], "trim", "0", "0.5");   // -R: titreşim her çalışmada aynı
        var gap = Path.Combine(Work, "ara.wav");
        Run("sox", "-R", "-n", "-r", "22050", "-c", "1", "-b", "16", gap, "trim", "0", "1.2");
        for (var i = 0; i < sentences.Length; i++)
        {
            var s = Path.Combine(Work, $"{name}-{i}.wav");
            Run("espeak-ng", "-v", "en-us", "-s", "140", "-w", s, sentences[i]);
            if (i > 0) parts.Add(gap);
            parts.Add(s);
        }
        var wav = Path.Combine(Work, name + ".wav");
        Run("sox", ["-R", .. parts, wav]);
        return wav;
    }

    /// <summary>Bir stand-in'in derleme klasörü, testin kendi klasörünün üstlerinde aranır.</summary>
    static string Stub(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
        throw new DirectoryNotFoundException(relative);
    }

    /// <summary>Kurulum dosyalarını veren yerel sunucu (WELVAVEL_VOICE_URL): sunucu zip'i ve model.</summary>
    internal sealed class Downloads : IDisposable
    {
        readonly HttpListener http = new();
        public readonly string Url;
        readonly Dictionary<string, byte[]> files;

        public Downloads(Dictionary<string, byte[]> files)
        {
            this.files = files;
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/"; l.Stop();
            http.Prefixes.Add(Url);
            http.Start();
            _ = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await http.GetContextAsync(); } catch { return; }
                    var name = c.Request.Url!.AbsolutePath.TrimStart('/');
                    if (files.TryGetValue(name, out var b)) { c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            });
        }

        public void Dispose() => http.Close();
    }

    internal static byte[] EngineZip()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            zip.CreateEntryFromFile(Path.Combine(Stub(Path.Combine("stubs", "SpeechStandIn", "bin", "Debug", "net48")), "whisper-server.exe"), "Release/whisper-server.exe");
        return ms.ToArray();
    }

    [Fact]
    public async Task Calibrated_wake_phrase_then_a_spoken_command_is_heard()
    {
        var dir = Path.Combine(Paths.Tools, "whisper");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var before = SettingsStore.Current;
        var (lang, words, sens, mic) = (before.VoiceLanguage, before.VoiceWakeWords.ToList(), before.VoiceSensitivity, before.VoiceMic);
        using var server = new Downloads(new() { ["whisper-bin-x64.zip"] = EngineZip(), ["ggml-base.bin"] = [1, 2, 3] });
        Environment.SetEnvironmentVariable("WELVAVEL_VOICE_URL", server.Url);
        SettingsStore.Update(s => { s.VoiceLanguage = "en"; s.VoiceWakeWords.Clear(); s.VoiceSensitivity = 1; s.VoiceMic = ""; s.VoiceModel = "auto"; });
        var voice = new Voice();
        try
        {
            var progress = new List<string>();
            await Voice.SetupAsync(progress.Add);
            Assert.True(Voice.Installed);
            Assert.False(Voice.NeedsSetup);

            // Kalibrasyon: pocketsphinx "Welvavel"i bilmez; nasıl yazdığı öğrenilir
            Environment.SetEnvironmentVariable("WELVAVEL_MIC_WAV", Speech("uyan", "Hey Welvavel"));
            await voice.CalibrateAsync();
            Assert.NotEmpty(SettingsStore.Current.VoiceWakeWords);

            Environment.SetEnvironmentVariable("WELVAVEL_MIC_WAV", Speech("komut", "Hey Welvavel", "stop the music"));
            var heard = new TaskCompletionSource<Voice.Heard>(TaskCreationOptions.RunContinuationsAsynchronously);
            var states = new List<string>();
            voice.State += st => { lock (states) states.Add(st); };
            voice.Command += h => heard.TrySetResult(h);
            voice.SetWake(true);
            Assert.Same(heard.Task, await Task.WhenAny(heard.Task, Task.Delay(60_000)));
            Assert.Contains("music", heard.Task.Result.Text);
            Assert.Equal("en", heard.Task.Result.Lang);
            lock (states) Assert.Contains("listening", states);   // uyandırma sözünden sonra komut beklendi
        }
        finally
        {
            voice.Dispose();
            Environment.SetEnvironmentVariable("WELVAVEL_MIC_WAV", null);
            Environment.SetEnvironmentVariable("WELVAVEL_VOICE_URL", null);
            SettingsStore.Update(s => { s.VoiceLanguage = lang; s.VoiceWakeWords = words; s.VoiceSensitivity = sens; s.VoiceMic = mic; });
            await Task.Delay(500);
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    [Fact]
    public async Task Recorder_writes_the_microphone_to_wav_and_converts_it_to_mp3()
    {
        var ffmpeg = Path.Combine(Paths.Tools, "ffmpeg", "bin", "ffmpeg.exe");
        var placed = !File.Exists(ffmpeg);
        if (placed)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ffmpeg)!);
            Run("ln", "-s", "/usr/bin/ffmpeg", ffmpeg);   // Debian'ın ffmpeg'i, kodun aradığı yerde
        }
        Environment.SetEnvironmentVariable("WELVAVEL_MIC_WAV", Speech("kayit", "one two three four five six seven"));
        var wav = Path.Combine(Work, "kayit-al.wav");
        var mp3 = Path.Combine(Work, "kayit.mp3");
        try
        {
            var r = AudioRecorder.Start("", wav, true);
            var clock = Stopwatch.StartNew();
            await Task.Delay(1500);
            Assert.True(r.TakePeak() > 0.05f);
            r.Paused = true;
            var recorded = clock.ElapsedMilliseconds;
            await Task.Delay(500);
            r.Dispose();
            // Duraklamadaki yarım saniye kayda girmez
            Assert.InRange(r.Elapsed.TotalMilliseconds, recorded - 250, recorded + 50);
            Assert.Equal(r.Elapsed.TotalMilliseconds, WavMs(wav), 0);
            Assert.Equal(mp3, await AudioRecorder.ToMp3Async(r.Path, mp3, r.Rate, r.Channels));
            var probe = Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name,sample_rate", "-of", "csv=p=0", mp3).Trim();
            Assert.Equal($"mp3,{AudioRecorder.Mp3Rate(r.Rate)}", probe);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WELVAVEL_MIC_WAV", null);
            if (placed) File.Delete(ffmpeg);
        }
    }

    static double WavMs(string path)
    {
        var b = File.ReadAllBytes(path);
        return BitConverter.ToUInt32(b, 40) * 1000.0 / BitConverter.ToInt32(b, 28);
    }

    [Fact]
    public async Task Computer_audio_reaches_ffmpeg_through_its_input_args()
    {
        Environment.SetEnvironmentVariable("WELVAVEL_LOOPBACK_WAV", Speech("hoparlor", "this is the sound of the computer"));
        var outWav = Path.Combine(Work, "ffmpeg-ses.wav");
        try
        {
            using var src = RecAudioSource.Open(true, "");
            Assert.NotNull(src);
            var args = new List<string> { "-hide_banner", "-loglevel", "error" };
            args.AddRange(src!.InputArgs());
            args.AddRange(["-t", "1.5", "-y", outWav]);
            var run = Task.Run(() => Run("ffmpeg", [.. args]));
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(20_000)));
            Assert.Equal(1.5, double.Parse(Run("soxi", "-D", outWav).Trim(), System.Globalization.CultureInfo.InvariantCulture), 1);
        }
        finally { Environment.SetEnvironmentVariable("WELVAVEL_LOOPBACK_WAV", null); }
    }

    [Fact]
    public void Degenerate_finds_loops_but_not_ordinary_speech()
    {
        Assert.True(Voice.Degenerate("Thank you. Thank you. Thank you. Thank you. Thank you. Thank you."));
        Assert.True(Voice.Degenerate("we will we will we will we will we will we will go"));
        Assert.True(Voice.Degenerate("no no no no no no"));
        Assert.True(Voice.Degenerate("谢谢谢谢谢谢谢谢"));
        Assert.False(Voice.Degenerate("No, no. We said the budget is due on Friday, and Ayşe will send the draft to the team before the meeting."));
        Assert.False(Voice.Degenerate("## Özet\n- yok\n## Kararlar\n- yok\n## Yapılacaklar\n- yok"));
    }

    [Fact]
    public void Unspaced_scripts_split_into_characters_and_keep_their_punctuation()
    {
        Assert.True(Voice.IsUnspaced('日'));
        Assert.True(Voice.IsUnspaced('カ'));
        Assert.False(Voice.IsUnspaced('한'));   // Korece boşlukla yazılır
        Assert.False(Voice.IsUnspaced('a'));
        Assert.Equal(new[] { ("今", true), ("日", false), ("は。", false), ("OK,", true), ("fine", true) }, Voice.CapUnits(" 今日は。 OK, fine").ToList());
    }

    [Theory]
    [InlineData("Hey Welvavel, open my notes", "open my notes")]
    [InlineData("hey well vavel what time is it", "what time is it")]
    [InlineData("Velvabel. Stop the music!", "Stop the music!")]
    [InlineData("Hey Welvavel.", "")]
    [InlineData("okay so um welvavel play jazz", "play jazz")]
    [InlineData("do you wear little play jazz", "play jazz")]      // öğrenilen söyleniş
    [InlineData("I told my friend yesterday that welvavel is nice", null)]   // ilk dört kelimede değil
    [InlineData("hey there, what's up", null)]
    public void Wake_phrase_is_found_near_the_start(string text, string? rest)
    {
        Assert.Equal(rest, Voice.AfterWake(text, ["Do you wear little"], 1));
    }

    [Fact]
    public void Wake_phrase_spelling_tolerance_follows_the_sensitivity()
    {
        Assert.Null(Voice.AfterWake("hey welfabel open", [], 0));
        Assert.Equal("open", Voice.AfterWake("hey welfabel open", [], 1));
    }
}
