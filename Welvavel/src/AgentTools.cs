using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Welvavel;

/// <summary>
/// Yapay zekâ araçlarının ortak işleri: ajanın dosya klasörü, pano, araç indirme ve açma, komut satırı
/// ajanlarının (claude, gemini, codex, agy) yeri ve oturumu, sohbete kaydolmayan tek soruluk çağrılar.
/// Tek soruluk çağrılar sohbet servislerinin kendisini kullanır; protokol bir kez yazılıdır.
/// </summary>
static partial class AgentTools
{
    /// <summary>Ajanın okuyabildiği dosyaların klasörü (ekler, ekran görüntüleri).</summary>
    public static string Work
    {
        get { var dir = Paths.Of("agent"); Directory.CreateDirectory(dir); return dir; }
    }

    /// <summary>Panodaki metin; metin yoksa ya da pano meşgulse boş.</summary>
    public static Task<string> Clip() => Sta.Run(() =>
    {
        try { return System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : ""; }
        catch { return ""; }
    });

    /// <summary>
    /// Dosyayı araçlar klasörüne indirir, ilerlemeyi bildirir ve SHA-256 özetini doğrular (özet boşsa
    /// doğrulama yok). İndirilen dosyanın yolunu döner; silmek çağıranın işidir.
    /// </summary>
    public static async Task<string> DownloadAsync(string url, string sha256, string label, Action<string> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Paths.Tools);
        var path = Path.Combine(Paths.Tools, "indirme-" + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(new Uri(url).AbsolutePath));
        progress(L.T(label + " indiriliyor…", "Downloading " + label + "…"));
        try
        {
            using var res = await AiCatalog.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            res.EnsureSuccessStatusCode();
            long total = res.Content.Headers.ContentLength ?? 0, done = 0;
            int lastPct = -1;
            using var sha = SHA256.Create();
            using (var input = await res.Content.ReadAsStreamAsync(ct))
            using (var output = File.Create(path))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read, ct);
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    done += read;
                    // Only every fifth percent is reported, so the label does not flicker.
                    var pct = total > 0 ? (int)(done * 100 / total) : -1;
                    if (pct >= 0 && pct != lastPct && pct % 5 == 0)
                    {
                        lastPct = pct;
                        progress(L.T($"{label} indiriliyor… %{pct} ({done / 1e6:0}/{total / 1e6:0} MB)", $"Downloading {label}… {pct}% ({done / 1e6:0}/{total / 1e6:0} MB)"));
                    }
                }
            }
            sha.TransformFinalBlock([], 0, 0);
            if (sha256.Length > 0 && !string.Equals(Convert.ToHexString(sha.Hash!), sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(L.T(label + " indirmesi doğrulanamadı (özet tutmuyor). Tekrar dene.", label + " download couldn't be verified (checksum mismatch). Try again."));
            Log.Write("araçlar", $"indirildi: {label} ({done / 1e6:0.0} MB)");
            return path;
        }
        catch
        {
            try { File.Delete(path); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Zip'i klasöre açar, var olan dosyaların üstüne yazar. <paramref name="stripTop"/> açıkken arşivin
    /// tek üst klasörü atlanır (ör. "ffmpeg-7.1-essentials_build/bin/ffmpeg.exe" → "bin/ffmpeg.exe").
    /// </summary>
    public static void Extract(string zip, string dir, bool stripTop)
    {
        using var archive = ZipFile.OpenRead(zip);
        var names = archive.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
        var top = stripTop && names.Count > 0 && names[0].Contains('/') ? names[0][..(names[0].IndexOf('/') + 1)] : "";
        if (top.Length > 0 && !names.All(n => n.StartsWith(top))) top = "";
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/')[top.Length..];
            if (name.Length == 0) continue;
            var target = Path.Combine(dir, name.Replace('/', Path.DirectorySeparatorChar));
            // Names that end in a slash are folders.
            if (name.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
        }
    }

    // ---- komut satırı ajanları --------------------------------------------

    /// <summary>Welvavel'in kendi indirdiği Claude aracı.</summary>
    public static string ClaudeExe => Path.Combine(Paths.Tools, "claude", "claude.exe");

    /// <summary>Claude Code'un dağıtım adresi; bir çalıştırma WELVAVEL_CLAUDE_DIST ile bu makineye yönlendirebilir.</summary>
    static readonly string ClaudeDist = Environment.GetEnvironmentVariable("WELVAVEL_CLAUDE_DIST") is { Length: > 0 } env ? env.TrimEnd('/')
        : "https://storage.googleapis.com/claude-code-dist-86c565f3-f756-42ad-8dfa-d59b1c096819/claude-code-releases";

    /// <summary>Claude aracı yoksa en son sürümünü indirip ClaudeExe'ye koyar.</summary>
    public static async Task EnsureClaudeAsync(Action<string> progress, CancellationToken ct)
    {
        if (File.Exists(ClaudeExe)) return;
        progress(L.T("Claude aracı hazırlanıyor…", "Preparing the Claude tool…"));
        var version = (await AiCatalog.Http.GetStringAsync($"{ClaudeDist}/latest", ct)).Trim();
        using var manifest = JsonDocument.Parse(await AiCatalog.Http.GetStringAsync($"{ClaudeDist}/{version}/manifest.json", ct));
        var platform = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "win32-arm64" : "win32-x64";
        var sha = Json.Str(Json.Obj(Json.Obj(manifest.RootElement, "platforms"), platform), "checksum");
        var file = await DownloadAsync($"{ClaudeDist}/{version}/{platform}/claude.exe", sha, "Claude", progress, ct);
        Directory.CreateDirectory(Path.GetDirectoryName(ClaudeExe)!);
        File.Move(file, ClaudeExe, true);
        Log.Write("claude", "araç kuruldu (" + version + ")");
    }

    /// <summary>
    /// Aracın yeri: önce Welvavel'in araçlar klasörü, sonra PATH (Windows'ta npm'in .cmd kabuğu da).
    /// </summary>
    static string? Find(string name)
    {
        var own = Path.Combine(Paths.Tools, name, name + ".exe");
        if (File.Exists(own)) return own;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var file in new[] { name + ".exe", name + ".cmd" })
                try { var c = Path.Combine(dir.Trim(), file); if (File.Exists(c)) return c; } catch { }
        return null;
    }

    public static string? GeminiExe => Find("gemini");
    public static string? CodexExe => Find("codex");

    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Gemini aracı kurulu ve Google hesabıyla girilmiş (oturum bilgisi kullanıcının klasöründe).</summary>
    public static bool GeminiLoggedIn => GeminiExe != null && File.Exists(Path.Combine(Home, ".gemini", "oauth_creds.json"));

    /// <summary>Codex aracı kurulu ve ChatGPT hesabıyla girilmiş.</summary>
    public static bool CodexLoggedIn => CodexExe != null && File.Exists(Path.Combine(
        Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } ch ? ch : Path.Combine(Home, ".codex"), "auth.json"));

    /// <summary>
    /// Sağlayıcı hesap girişiyle (komut satırı ajanı) mı konuşur: girişi var ve API anahtarı yoksa.
    /// Anahtar girilmişse anahtarlı yol seçilir.
    /// </summary>
    public static bool UsesLogin(string provider) => provider switch
    {
        "gemini" => GeminiLoggedIn && string.IsNullOrEmpty(SettingsStore.Current.GeminiKey),
        "openai" => CodexLoggedIn && string.IsNullOrEmpty(SettingsStore.Current.OpenAiKey),
        _ => false,
    };

    private static int geminiLogin;

    /// <summary>
    /// Hesapla çalışan bir Gemini modeli seçildiğinde, giriş yapılmamışsa aracın kendi giriş
    /// penceresini bu oturumda bir kez açar (araç tarayıcıda Google girişini başlatır).
    /// </summary>
    public static void GeminiQueueLoginOnce()
    {
        if (GeminiLoggedIn || GeminiExe is not { } exe || Interlocked.Exchange(ref geminiLogin, 1) == 1) return;
        try
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Work });
            Log.Write("gemini", "giriş penceresi açıldı");
        }
        catch (Exception e) { Log.Write("gemini", "giriş açılamadı: " + e.Message); }
    }

    /// <summary>Antigravity aracını (agy) kendi güncelleyicisiyle günceller; kurulu değilse bir şey yapmaz.</summary>
    public static async Task UpdateAgyAsync()
    {
        if (Find("agy") is not { } exe) return;
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Work };
            psi.ArgumentList.Add("update");
            using var p = Process.Start(psi);
            if (p is null) return;
            ChildJob.Add(p);
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            try { await p.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(2)); }
            catch (TimeoutException) { try { p.Kill(true); } catch { } Log.Write("agy", "güncelleme yanıt vermedi"); return; }
            var text = (p.ExitCode == 0 ? await output : await error).Trim();
            Log.Write("agy", (p.ExitCode == 0 ? "güncellendi: " : $"güncellenemedi (çıkış {p.ExitCode}): ") + (text.Length > 200 ? text[..200] : text));
        }
        catch (Exception e) { Log.Write("agy", "güncellenemedi: " + e.Message); }
    }

    // ---- sohbete kaydolmayan tek soru -------------------------------------

    /// <summary>Önceki soru-cevaplar, komut satırı ajanlarına metin olarak giden özet.</summary>
    public static string Recap(List<(string Q, string A)> history) => history.Count == 0 ? "" :
        "[Önceki konuşma]\n" + string.Concat(history.TakeLast(20).Select(h => $"Kullanıcı: {h.Q}\nSen: {h.A}\n"));

    public static Task<string> ClaudeOnceAsync(List<(string Q, string A)> history, string question, string context) =>
        Collect(emit => new ClaudeService { KeepWarm = false }.AskAsync(question, context, null, Recap(history), emit));

    public static Task<string> GeminiAsync(List<(string Q, string A)> history, string question, string context, string model) =>
        Collect(emit => new CliChatService().AskAsync("gemini", model, question, context, history, emit));

    public static Task<string> CodexAsync(List<(string Q, string A)> history, string question, string context, string model) =>
        Collect(emit => new CliChatService().AskAsync("openai", model, question, context, history, emit));

    /// <summary>Bir sohbet servisinin olaylarından son cevabı alır; hata olayı istisna olur.</summary>
    internal static async Task<string> Collect(Func<Action<string, object?>, Task> ask)
    {
        string? answer = null, error = null;
        await ask((kind, data) =>
        {
            if (kind == "done") answer = data as string ?? "";
            else if (kind == "error") error = Json.Str(JsonSerializer.SerializeToElement(data), "message");
        });
        return answer ?? throw new InvalidOperationException(error is { Length: > 0 } ? error : L.T("Yapay zekâ cevap vermedi.", "The AI didn't answer."));
    }
}
