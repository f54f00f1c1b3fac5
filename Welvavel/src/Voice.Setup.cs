namespace Welvavel;

/// <summary>
/// Ses tanımanın kurulumu: whisper.cpp sunucusu ve modelleri araçlar klasörüne bir kez indirilir.
/// "small" (normal) her zaman gerekir (uyandırma sözü onunla dinlenir); "big" tanıma ekran kartında
/// çalışabiliyorsa (otomatik) ya da kullanıcı seçtiyse.
/// </summary>
sealed partial class Voice
{
    static string Dir => Path.Combine(Paths.Tools, "whisper");
    static string ServerExe => Path.Combine(Dir, "whisper-server.exe");

    const string EngineUrl = "https://github.com/ggml-org/whisper.cpp/releases/download/v1.7.6/whisper-bin-x64.zip";
    const int EngineMb = 8;
    static readonly Dictionary<string, (string Url, int Mb)> ModelFiles = new()
    {
        ["small"] = ("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin", 148),
        ["big"] = ("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo-q5_0.bin", 574),
    };

    /// <summary>İndirme adresi; WELVAVEL_VOICE_URL verilmişse dosya o adresten (aynı adla) alınır.</summary>
    static string Url(string real) => Environment.GetEnvironmentVariable("WELVAVEL_VOICE_URL") is { Length: > 0 } env
        ? env.TrimEnd('/') + "/" + Path.GetFileName(new Uri(real).AbsolutePath) : real;

    static string ModelPath(string model) => Path.Combine(Dir, Path.GetFileName(new Uri(ModelFiles[model].Url).AbsolutePath));

    static readonly SemaphoreSlim setup = new(1, 1);
    /// <summary>Bu oturumda bir tanıma sunucusu ekran kartını kullanabildi.</summary>
    static bool gpuSeen;

    /// <summary>Sunucu ve normal model kurulu: sesli komut, altyazı ve toplantı notları çalışabilir.</summary>
    public static bool Installed => File.Exists(ServerExe) && File.Exists(ModelPath("small"));

    /// <summary>Kurulu ama seçilen (ya da otomatikte ekran kartına uygun) büyük model eksik.</summary>
    public static bool NeedsSetup => Installed && !File.Exists(ModelPath(Want));

    /// <summary>Şu an istenen model: seçilen, otomatikte ekran kartı çalışıyorsa büyük, yoksa normal.</summary>
    static string Want => SettingsStore.Current.VoiceModel switch
    {
        "small" => "small",
        "big" => "big",
        _ => gpuSeen && !SettingsStore.Current.VoiceGpuFailed ? "big" : "small",
    };

    /// <summary>Son başlayan ana tanıma sunucusu: (model, ekran kartında mı); henüz yoksa null.</summary>
    public static (string, bool)? Engine { get; private set; }

    /// <summary>Kurulum için daha indirilecek boyut (MB).</summary>
    public static int SetupMb =>
        (File.Exists(ServerExe) ? 0 : EngineMb)
        + new[] { "small", Want }.Distinct().Where(m => !File.Exists(ModelPath(m))).Sum(m => ModelFiles[m].Mb);

    /// <summary>Eksik parçaları (sunucu, normal model, istenen model) indirir. Aynı anda ikinci çağrı ilkini bekler.</summary>
    public static async Task SetupAsync(Action<string> progress, CancellationToken ct = default)
    {
        await setup.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Dir);
            if (!File.Exists(ServerExe))
            {
                var zip = await AgentTools.DownloadAsync(Url(EngineUrl), "", L.T("Ses tanıma", "Speech recognition"), progress, ct);
                try
                {
                    progress(L.T("Ses tanıma kuruluyor…", "Setting up speech recognition…"));
                    await Task.Run(() => AgentTools.Extract(zip, Dir, true), ct);
                }
                finally { try { File.Delete(zip); } catch { } }
                if (!File.Exists(ServerExe)) throw new InvalidOperationException(L.T("Ses tanıma kurulamadı.", "Couldn't set up speech recognition."));
            }
            foreach (var m in new[] { "small", Want }.Distinct())
            {
                if (File.Exists(ModelPath(m))) continue;
                var file = await AgentTools.DownloadAsync(Url(ModelFiles[m].Url), "",
                    m == "small" ? L.T("Ses modeli", "Speech model") : L.T("Büyük ses modeli", "Large speech model"), progress, ct);
                File.Move(file, ModelPath(m), true);
            }
            Log.Write("ses", "ses tanıma kuruldu (" + string.Join(", ", ModelFiles.Keys.Where(m => File.Exists(ModelPath(m)))) + ")");
            progress(L.T("Ses tanıma hazır.", "Speech recognition is ready."));
        }
        finally { setup.Release(); }
    }

    /// <summary>Kurulu değilse kurar (altyazı).</summary>
    public static Task EnsureAsync() => Installed ? Task.CompletedTask : SetupAsync(_ => { });

    /// <summary>
    /// Açılışta ayarları bugüne taşır: eski model adları (tiny/base/medium/large…) normal/büyük olur; tanıma
    /// bir ekran kartı sürücüsünde çöktüyse ve sürücü o zamandan beri değiştiyse ekran kartı yeniden denenir.
    /// </summary>
    public static void Migrate()
    {
        var s = SettingsStore.Current;
        var model = s.VoiceModel is "auto" or "small" or "big" ? s.VoiceModel
            : s.VoiceModel.Contains("large") || s.VoiceModel.Contains("medium") ? "big"
            : s.VoiceModel is "tiny" or "base" ? "small" : "auto";
        var retry = s.VoiceGpuFailed && GpuDriver() is { Length: > 0 } d && d != s.VoiceGpuDriver;
        if (model == s.VoiceModel && !retry) return;
        SettingsStore.Update(x => { x.VoiceModel = model; if (retry) x.VoiceGpuFailed = false; });
        if (retry) Log.Write("ses", "ekran kartı sürücüsü değişti; tanıma ekran kartında yeniden denenecek");
    }

    /// <summary>Ekran kartı sürücüsünün sürümü (görüntü bağdaştırıcıları sınıfının ilk aygıtı); okunamazsa boş.</summary>
    static string GpuDriver()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000");
            return k?.GetValue("DriverVersion") as string ?? "";
        }
        catch { return ""; }
    }

    /// <summary>Mikrofonlar ve (yoksa) kullanıcıya ne yapacağını söyleyen ipucu.</summary>
    public static (List<AudioRecorder.Mic>, string) Mics()
    {
        var list = AudioRecorder.Mics();
        return (list, list.Count > 0 ? ""
            : L.T("Mikrofon bulunamadı. Takılı olduğundan ve Windows Ayarlar → Gizlilik → Mikrofon'da masaüstü uygulamalarına izin verildiğinden emin ol.",
                  "No microphone found. Check that one is plugged in and that desktop apps may use it in Windows Settings → Privacy → Microphone."));
    }
}
