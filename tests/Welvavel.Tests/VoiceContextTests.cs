using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace Welvavel.Tests;

/// <summary>
/// Toplantı notu ve canlı altyazı, paylaşılan programın sayfa komutlarıyla: bilgisayarın sesi ve mikrofon
/// yerine espeak-ng'nin konuşması (stubs/Audio), konuşma motoru yerine stubs/SpeechStandIn (VoiceTests gibi
/// yerel bir sunucudan kurulur), özet için DockApp'teki Ollama stand-in'i. İkisi de Premium.
/// </summary>
[Collection("program")]
public class VoiceContextTests(DockApp fx) : IDisposable
{
    readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-toplanti-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly VoiceTests.Downloads engine = NoEngine();

    /// <summary>Motor kurulu değil: sayfa komutu onu WELVAVEL_VOICE_URL'deki sunucudan kurar.</summary>
    static VoiceTests.Downloads NoEngine()
    {
        var dir = Path.Combine(Paths.Tools, "whisper");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var d = new VoiceTests.Downloads(new() { ["whisper-bin-x64.zip"] = VoiceTests.EngineZip(), ["ggml-base.bin"] = [1, 2, 3] });
        Environment.SetEnvironmentVariable("WELVAVEL_VOICE_URL", d.Url);
        return d;
    }

    public void Dispose()
    {
        fx.Premium(false);
        engine.Dispose();
        foreach (var v in new[] { "WELVAVEL_VOICE_URL", "WELVAVEL_AUDIO_APPS", "WELVAVEL_LOOPBACK_WAV", "WELVAVEL_MIC_WAV" }) Environment.SetEnvironmentVariable(v, null);
        try { Directory.Delete(work, true); } catch { }
    }

    static JsonElement Ok(JsonElement reply) { Assert.True(Json.Bool(reply, "ok"), Json.Str(reply, "error")); return Json.Obj(reply, "data"); }

    /// <summary>espeak-ng'nin konuşması (cümleler arasında 1,2 sn sessizlik) ve süresi (sn).</summary>
    (string, double) Speech(params string[] sentences)
    {
        var parts = new List<string>();
        for (var i = 0; i < sentences.Length; i++)
        {
            parts.Add(Path.Combine(work, $"cumle-{i}.wav"));
            Run("espeak-ng", $"-v en-us -s 140 -w \"{parts[i]}\" \"{sentences[i]}\"");
        }
        var wav = Path.Combine(work, "konusma.wav");
        Run("sox", "-R " + string.Join(" \"|sox -n -r 22050 -c 1 -p trim 0 1.2\" ", parts.Select(p => $"\"{p}\"")) + $" \"{wav}\"");
        var b = File.ReadAllBytes(wav);
        return (wav, (b.Length - 44) / (double)(BitConverter.ToInt32(b, 28)));
    }

    static void Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void A_recorded_meeting_is_transcribed_summarised_and_saved()
    {
        fx.Premium(true);
        Ok(fx.Send("ollamaRefresh"));   // özeti yazacak Ollama'nın modelleri (sohbet açmadan)
        var (wav, seconds) = Speech("Good morning everyone", "The budget is due on Friday", "Please send the report to the team before the meeting",
            "We will meet again next week");
        // Bilgisayarın sesi: Welvavel dışındaki bir uygulamanın (sleep) çaldığı loopback WAV'ı
        using var app = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false })!;
        Environment.SetEnvironmentVariable("WELVAVEL_AUDIO_APPS", "sleep");
        Environment.SetEnvironmentVariable("WELVAVEL_LOOPBACK_WAV", wav);
        try
        {
            // İlk başlatma motoru kurar; kayıt ikinci başlatmada başlar
            Assert.Equal("idle", Json.Str(Ok(fx.Send("meetStart", new { mic = false, lang = "en" })), "state"));
            Assert.NotNull(fx.Pushed("meetNotes", d => Json.Bool(d, "installed"), 60));
            Assert.Equal("recording", Json.Str(Ok(fx.Send("meetStart", new { mic = false, lang = "en" })), "state"));
            Thread.Sleep(TimeSpan.FromSeconds(seconds + 1));
            Ok(fx.Send("meetStop"));
            var done = fx.Pushed("meetNotes", d => Json.Str(d, "state") is "done" or "error", 120);
            Assert.NotNull(done);
            var note = MeetStore.Get(Json.Str(Json.Obj(done!.Value, "data"), "noteId"));
            Assert.NotNull(note);
            // pocketsphinx 16 kHz'e indirilmiş sesten sözlerin bir kısmını doğru yazar
            var heard = string.Join(" ", note!.Lines.Select(l => l.Text)).ToLowerInvariant();
            string[] spoken = ["morning", "everyone", "budget", "friday", "please", "send", "report", "team", "before", "meeting", "will", "meet", "again", "next", "week"];
            Assert.True(heard.Split(' ').Intersect(spoken).Count() >= 2, heard);
            Assert.StartsWith("Yankı:", note.Summary);   // özet Ollama'nın stand-in'inden
        }
        finally { try { app.Kill(); } catch { } }
    }

    [Fact]
    public void Live_caption_words_reach_the_caption_stream()
    {
        fx.Premium(true);
        Environment.SetEnvironmentVariable("WELVAVEL_MIC_WAV", Speech("stop the music", "open the calculator", "stop the music", "open the calculator").Item1);
        Ok(fx.Send("captionsSet", new { source = "mic" }));
        try
        {
            Assert.False(Json.Bool(Ok(fx.Send("captions", new { on = true })), "active"));
            Assert.NotNull(fx.Pushed("captions", d => Json.Bool(d, "installed") && !Json.Bool(d, "setup"), 60));
            Assert.True(Json.Bool(Ok(fx.Send("captions", new { on = true })), "active"));
            // Kısa pencerelerden okuyan pocketsphinx sözlerin bir kısmını doğru yazar (cümleler bu yüzden iki kez).
            // Altyazı penceresinin gösterdiği sözler (CapStream.Words): sessizlikte silinir, bu yüzden biriktirilir
            var caps = typeof(WelvavelContext).GetField("caps", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var shown = new HashSet<string>();
            string[] spoken = ["stop", "music", "open", "calculator"];
            for (var i = 0; i < 150 && shown.Intersect(spoken).Count() < 1; i++)
            {
                Thread.Sleep(200);
                foreach (var w in fx.OnUi(() => caps.GetValue(fx.App) is { } s
                    ? ((CapStream)s.GetType().GetField("Orig")!.GetValue(s)!).Words.Select(w => w.Item1.Trim('.', ',').ToLowerInvariant()).ToList() : []))
                    shown.Add(w);
            }
            Assert.True(shown.Intersect(spoken).Count() >= 1, string.Join(" ", shown));
        }
        finally
        {
            fx.Send("captions", new { on = false });
            fx.Send("captionsSet", new { source = "sys" });
        }
    }
}
