using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Welvavel.Tests;

/// <summary>
/// Toplantı notu ve canlı altyazı, programın kendi yolundan (WelvavelContext): bilgisayarın sesi yerine
/// espeak-ng'nin konuşması (stubs/Audio), konuşma motoru yerine stubs/SpeechStandIn, özet için Ollama'nın
/// yerine AiStandIn. Premium bir hesapla, kendi AppDomain'inde (CloudDevice gibi).
/// </summary>
[Collection("ai")]
public class VoiceContextTests : IDisposable
{
    readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-toplanti-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly Process app;   // "uygulamaların sesi" bu süreçten gelir (WELVAVEL_AUDIO_APPS)
    readonly VoiceTests.Downloads engine = new(new() { ["whisper-bin-x64.zip"] = VoiceTests.EngineZip(), ["ggml-base.bin"] = [1, 2, 3] });

    public VoiceContextTests()
    {
        app = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false })!;
        Environment.SetEnvironmentVariable("WELVAVEL_AUDIO_APPS", "sleep");
        Environment.SetEnvironmentVariable("WELVAVEL_VOICE_URL", engine.Url);
    }

    public void Dispose()
    {
        try { app.Kill(); } catch { }
        engine.Dispose();
        Environment.SetEnvironmentVariable("WELVAVEL_VOICE_URL", null);
        Environment.SetEnvironmentVariable("WELVAVEL_AUDIO_APPS", null);
        Environment.SetEnvironmentVariable("WELVAVEL_LOOPBACK_WAV", null);
        try { Directory.Delete(work, true); } catch { }
    }

    string Speech(params string[] sentences)
    {
        var wav = Path.Combine(work, "konusma.wav");
        Run("espeak-ng", "-v", "en-us", "-s", "140", "-w", wav, string.Join(". ", sentences));
        return wav;
    }

    static void Run(string exe, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void A_recorded_meeting_is_transcribed_summarised_and_saved()
    {
        Environment.SetEnvironmentVariable("WELVAVEL_LOOPBACK_WAV", Speech(
            "Good morning everyone", "The budget is due on Friday", "Please send the report to the team before the meeting",
            "We will meet again next week"));
        var pc = VoiceDevice.Open("meeting@example.test");
        var note = pc.Meeting();
        Assert.Contains("budget", note.Transcript);
        Assert.True(note.Summary.Length > 0);   // AiStandIn özeti sorunun son satırından yazar
    }

    [Fact]
    public void Live_caption_words_reach_the_caption_stream()
    {
        Environment.SetEnvironmentVariable("WELVAVEL_LOOPBACK_WAV", Speech("stop the music", "open the calculator"));
        var pc = VoiceDevice.Open("captions@example.test");
        Assert.Contains("music", pc.Captions());
    }
}

/// <summary>Premium hesaplı bir bilgisayar: WelvavelContext kendi UI iş parçacığında açılır.</summary>
public sealed class VoiceDevice : MarshalByRefObject
{
    [Serializable] public sealed record Note(string Transcript, string Summary);

    internal static VoiceDevice Open(string email)
    {
        var server = CloudDevice.Server;
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-ses-pc-" + Guid.NewGuid().ToString("N"))).FullName;
        var u = server.SignIn(email);
        server.SetPlan(u.Uid, "yearly");
        var s = new JsonObject
        {
            ["accountId"] = u.Uid, ["accountEmail"] = u.Email, ["accountProvider"] = "password", ["accountRefresh"] = u.Refresh,
            ["accountVerified"] = true, ["language"] = "en", ["aiProvider"] = "ollama", ["captionSource"] = "sys", ["captionLang"] = "en",
        };
        File.WriteAllText(Path.Combine(dir, "settings.json"), s.ToJsonString());
        var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
        var domain = AppDomain.CreateDomain("ses-" + email, null, setup);
        var d = (VoiceDevice)domain.CreateInstanceAndUnwrap(typeof(VoiceDevice).Assembly.FullName!, typeof(VoiceDevice).FullName!);
        d.Init(dir, server.Url);
        return d;
    }

    WelvavelContext ctx = null!;
    Thread ui = null!;

    public void Init(string dir, string url)
    {
        Environment.SetEnvironmentVariable("WELVAVEL_DATA_DIR", dir);
        Environment.SetEnvironmentVariable("WELVAVEL_FIRESTORE_URL", url + "v1/");
        Environment.SetEnvironmentVariable("WELVAVEL_AUTH_URL", url);
        _ = Paths.Data;
        SettingsStore.Load();
        Premium.TrustLocalAuth = true;
        Premium.RefreshAsync(true).GetAwaiter().GetResult();
        Assert.True(Premium.Active);
        // Konuşma motoru: VoiceTests gibi sunucunun yerine stand-in kurulu olmalı
        Voice.EnsureAsync().GetAwaiter().GetResult();
        var ready = new ManualResetEventSlim();
        ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Ui.Init();
            ctx = new WelvavelContext(false, false);
            ready.Set();
            Application.Run(ctx);
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ready.Wait();
    }

    object Call(string name, params object?[] args) =>
        Ui.Send(() => typeof(WelvavelContext).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(ctx, args)!);

    public Note Meeting()
    {
        Call("MeetStart", false, "en", (bool?)false);
        Thread.Sleep(12_000);   // konuşma bilgisayarın sesinden gerçek zamanlı gelir
        Call("MeetStop");
        for (var i = 0; i < 120 && MeetStore.Count == 0; i++) Thread.Sleep(500);
        var id = (string)JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(Call("MeetState")))!["noteId"]!.GetValue<string>();
        var n = MeetStore.Get(id)!;
        return new Note(string.Join(" ", n.Lines.Select(l => l.Text)), n.Summary);
    }

    public string Captions()
    {
        Call("CaptionsToggle", true);
        var caps = typeof(WelvavelContext).GetField("caps", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var text = "";
        for (var i = 0; i < 60 && !text.Contains("music"); i++)
        {
            Thread.Sleep(250);
            // Kesinleşen sözler: oturumun geçmişi ve bekleyen kelimeleri (altyazı penceresi aynı sözleri çizer)
            try
            {
                var s = caps.GetValue(ctx);
                if (s == null) continue;
                var t = s.GetType();
                var done = ((IEnumerable<Voice.CapWord>)t.GetField("BufDone")!.GetValue(s)!).ToList();
                text = t.GetField("History")!.GetValue(s) + " " + string.Join(" ", done.Select(w => w.Text));
            }
            catch (InvalidOperationException) { }   // liste okunurken değişti: bir sonraki turda
        }
        Call("CaptionsToggle", false);
        return text;
    }
}
