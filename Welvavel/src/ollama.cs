/*
 * Downloads, unpacks, starts and supervises a local Ollama server, and talks to its HTTP API on
 * the loopback port to list, pull, delete, warm up and query models. A private copy under the
 * tools folder is preferred; a per-user system install is used when the private copy is absent or
 * marked broken. Failures from callers are funneled through Fail, which decides between falling
 * back to the system copy, asking for a repair, or switching the runner to CPU. GPU layer budgets,
 * text-only model copies and CPU mode are kept in static caches and flags shared by every request.
 * SetupAsync and PullAsync share one semaphore, so installs and pulls never overlap.
 */
namespace Welvavel;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

/// <summary>
/// Yapay zekâyı Welvavel'in kendisi kurar: programı indirip kendi klasörüne açar ve süreci başlatır.
/// Bilgisayarında elle kurduğun Ollama'ya dokunmaz; Welvavel'in kopyası bozuksa ona geçer.
/// /api/pull aynı anda ancak bir modele izin verdiği için indirmeler sıraya alınır.
/// </summary>
internal static class Ollama
{
    public const string DefaultModel = "gemma3:4b";
    private const string Host = "http://127.0.0.1:11434";
    /// <summary>
    /// No client-wide timeout, because pulls and generations can run for many minutes; PingAsync
    /// puts its own two-second limit on health checks.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Held by SetupAsync and PullAsync for their whole run, so only one install or pull goes on at
    /// a time.
    /// </summary>
    private static readonly SemaphoreSlim setup = new(1, 1);
    /// <summary>
    /// Only the process this class started itself; StopOwn kills it, and ShutdownAsync clears it
    /// after killing the private copy.
    /// </summary>
    private static Process? server;
    /// <summary>
    /// Set by Fail when a missing-file error comes from the private copy, which makes OwnBroken
    /// true even if the files on disk look complete. SetupAsync clears it after reinstalling.
    /// </summary>
    private static bool Missing;

    /// <summary>
    /// Kurulu modelleri diskteki manifestlerden okur; yalnız sunucu kapalıyken, /api/tags'e
    /// sormadan önce görünür kalsınlar diye.
    /// </summary>
    public static void ReadModelsFromDisk()
    {
        try
        {
            // An OLLAMA_MODELS value replaces the default models root; manifests are always read
            // from its "manifests" subfolder.
            var home = Environment.GetEnvironmentVariable("OLLAMA_MODELS");
            var dir = Path.Combine(
                string.IsNullOrEmpty(home) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama", "models")
                                           : home,
                "manifests");
            if (!Directory.Exists(dir)) return;
            var found = new List<(string name, long size)>();
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Manifest paths are host/namespace/model/tag, so anything that does not split
                // into exactly four parts is skipped.
                var parts = Path.GetRelativePath(dir, file).Replace('\\', '/').Split('/');
                if (parts.Length != 4) continue;
                // Trace: registry.ollama.ai/library/gemma3/4b gives "gemma3:4b",
                // registry.ollama.ai/user/m/t gives "user/m:t", and h/ns/m/t gives "h/ns/m:t".
                var name = (parts[0] == "registry.ollama.ai"
                    ? (parts[1] == "library" ? "" : $"{parts[1]}/")
                    : $"{parts[0]}/{parts[1]}/") + $"{parts[2]}:{parts[3]}";
                // Text-only copies made by RunModelAsync are internal and kept out of the user's
                // list.
                if (name.StartsWith(TextNs, StringComparison.OrdinalIgnoreCase)) continue;
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(file));
                // The size is the sum of each layer's numeric "size"; layers without a number
                // count as zero.
                found.Add((name, Json.Obj(doc.RootElement, "layers").EnumerateArrayOrEmpty()
                    .Sum(l => Json.Obj(l, "size") is { ValueKind: JsonValueKind.Number } s ? s.GetInt64() : 0)));
            }
            // A running server's /api/tags answer wins, so the disk list only fills Models while
            // the server is down. An empty scan leaves the previous list alone.
            if (found.Count > 0 && !Running) Models = found.OrderBy(m => m.name).ToList();
        }
        catch (Exception e) { Log.Write("ollama", "kurulu modeller okunamadı: " + e.Message); }
    }

    /// <summary>
    /// Prefers the private copy unless OwnBroken, then the per-user system install, else null.
    /// </summary>
    public static string? Exe =>
        (File.Exists(Path.Combine(OwnDir, "ollama.exe")) && !OwnBroken)
            ? Path.Combine(OwnDir, "ollama.exe")
            : File.Exists(SystemExe) ? SystemExe : null;

    /// <summary>
    /// A broken private copy counts as installed only if the system copy exists. Beyond that,
    /// either an executable must be found or a server must already answer.
    /// </summary>
    public static bool Installed =>
        (!OwnBroken || File.Exists(SystemExe)) && (Exe != null || Running);

    /// <summary>
    /// Welvavel'in kopyası bozuk/eksik ve bilgisayarda başka bir Ollama yok: onarmak gerekiyor.
    /// </summary>
    public static bool NeedsRepair => OwnBroken && !File.Exists(SystemExe);

    public static bool Running { get; private set; }
    public static List<(string name, long size)> Models { get; private set; } = new();

    private static string OwnDir => Path.Combine(Paths.Tools, "ollama");
    private static string SystemExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama", "ollama.exe");

    /// <summary>
    /// Broken means the private executable exists but Fail flagged a missing-file error or
    /// FilesMissing finds the runner library incomplete.
    /// </summary>
    public static bool OwnBroken => File.Exists(Path.Combine(OwnDir, "ollama.exe")) && (Missing || FilesMissing());

    /// <summary>
    /// Reports missing when the lib\ollama folder is absent, or when exactly one of the two runner
    /// files is there; both present or both absent passes.
    /// </summary>
    private static bool FilesMissing()
    {
        var lib = Path.Combine(OwnDir, "lib", "ollama");
        if (!Directory.Exists(lib)) return true;
        return File.Exists(Path.Combine(lib, "llama-server.exe")) != File.Exists(Path.Combine(lib, "libllama-server-impl.dll"));
    }

    /// <summary>
    /// Matches the two error markers that the rest of the class treats as a runner file that could
    /// not be found or loaded.
    /// </summary>
    private static bool MissingError(string msg) =>
        msg.Contains("binary not found", StringComparison.OrdinalIgnoreCase) ||
        msg.Contains("0xc0000135", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares each "ollama" process's main module path with the private executable; processes
    /// whose module cannot be read are ignored.
    /// </summary>
    private static bool OwnInUse()
    {
        var path = Path.Combine(OwnDir, "ollama.exe");
        if (!File.Exists(path)) return false;
        var any = false;
        foreach (var p in Process.GetProcessesByName("ollama"))
        {
            try { if (string.Equals(p.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase)) any = true; }
            catch { }
            p.Dispose();
        }
        return any;
    }

    /// <summary>
    /// For a packaged app, file access under LocalApplicationData is redirected into the package's
    /// LocalCache folder, so the path shown to the user is rebuilt there. If that folder does not
    /// exist, or the package lookup throws, OwnDir is shown.
    /// </summary>
    private static string ShownDir()
    {
        if (AppPackage.IsPackaged)
            try
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var shown = Path.Combine(local, "Packages", Windows.ApplicationModel.Package.Current.Id.FamilyName,
                    "LocalCache", "Local", Path.GetRelativePath(local, OwnDir));
                if (Directory.Exists(shown)) return shown;
            }
            catch { }
        return OwnDir;
    }

    /// <summary>
    /// Names the first missing piece for AvText: the folder itself, or whichever of the two runner
    /// files is absent.
    /// </summary>
    private static string MissingName()
    {
        var lib = Path.Combine(OwnDir, "lib", "ollama");
        if (!Directory.Exists(lib)) return "lib\\ollama";
        return File.Exists(Path.Combine(lib, "llama-server.exe")) ? "libllama-server-impl.dll"
            : "llama-server.exe";
    }

    /// <summary>
    /// Called only after at least one repair. It picks the "file was removed again" text when
    /// FilesMissing still holds, else the "files present but runner still fails" text, and both
    /// name the folder to exclude.
    /// </summary>
    private static string AvText()
    {
        var dir = ShownDir();
        if (FilesMissing())
        {
            var name = MissingName();
            Log.Write("ollama", $"onarımdan sonra yine eksik: {name} ({dir})");
            return L.T(
                $"Ollama'yı yeniden kurdum ama {name} dosyası yine silindi. Bunu büyük ihtimalle antivirüs programın uyarı göstermeden yapıyor (Windows Güvenliği'nde: Koruma geçmişi). Şu klasörü antivirüsün istisnalarına ekleyip Ayarlar → Yapay zekâ → Ollama'da \"Ollama'yı onar\"a yeniden basarsan düzelir: {dir} Olmazsa Ollama'yı ollama.com'dan kur; Welvavel onu kullanır.",
                $"I reinstalled Ollama, but {name} was removed again. Your antivirus is most likely doing this without showing an alert (in Windows Security: Protection history). Add this folder to your antivirus exclusions, then press \"Repair Ollama\" again in Settings → AI → Ollama: {dir} If that doesn't help, install Ollama from ollama.com; Welvavel will use it.");
        }
        Log.Write("ollama", "onarımdan sonra dosyalar yerinde ama çalıştırıcı yine açılamadı (" + dir + ")");
        return L.T(
            "Ollama'yı yeniden kurdum ama model çalıştırıcısı yine açılamadı: gereken bir dosya yüklenemedi. Dosyalar yerinde görünüyor; antivirüs programın onları engelliyor olabilir. Şu klasörü antivirüsün istisnalarına ekleyip tekrar dene: " + dir + " Olmazsa Ollama'yı ollama.com'dan kur; Welvavel onu kullanır.",
            "I reinstalled Ollama, but its model runner still couldn't start: a file it needs couldn't be loaded. The files look intact; your antivirus may be blocking them. Add this folder to your antivirus exclusions and try again: " + dir + " If that doesn't help, install Ollama from ollama.com; Welvavel will use it.");
    }

    /// <summary>
    /// Turns a raw server error into the exception shown to the user, and may change state on the
    /// way: it sets Missing and kills the private server.
    /// </summary>
    public static Exception Fail(string msg)
    {
        Log.Write("ollama", "hata: " + msg);
        var missingMsg = MissingError(msg);
        var own = OwnInUse();
        // Missing is set only when the error text matches and the private copy is the one running,
        // so a system-copy failure never marks the private copy broken.
        if (missingMsg && own) Missing = true;
        // With a system copy available, a running private copy is killed so Exe falls back to the
        // system install on the next StartAsync. If the private copy was not running, control
        // falls through to the checks below.
        if (OwnBroken && File.Exists(SystemExe))
        {
            if (own)
            {
                KillOwn();
                Log.Write("ollama", "Welvavel'in kopyası bozuk: bilgisayardaki Ollama'ya geçildi");
                return new InvalidOperationException(L.T(
                    "Welvavel'in Ollama kopyası çalışmadı, bu yüzden bilgisayarında kurulu olan Ollama'ya geçtim. Bir daha sor.",
                    "Welvavel's copy of Ollama didn't work, so I switched to the Ollama installed on your computer. Ask again."));
            }
        }
        else if (OwnBroken && repairs > 0) return new RepairException(AvText()); // yeniden kuruldu ama dosyaları yine silinmiş (AV)
        else if (OwnBroken) return new RepairException(L.T(
            "Ollama'nın bazı dosyaları silinmiş, bu yüzden cevap veremiyorum. Ayarlar → Yapay zekâ → Ollama'da \"Ollama'yı onar\"a basarsan onu yeniden kurarım (modellerin silinmez).",
            "Some of Ollama's files have been deleted, so I can't answer. Press \"Repair Ollama\" in Settings → AI → Ollama and I'll reinstall it (your models stay)."));
        // Reached when the failing server is not the private copy, or the private copy is broken
        // but not running and a system copy exists.
        if (missingMsg) return new InvalidOperationException(L.T(
            "Bilgisayarındaki Ollama'nın bazı dosyaları eksik, bu yüzden cevap veremiyorum. Ollama'yı ollama.com'dan yeniden kurarsan düzelir (modellerin silinmez).",
            "Some files of the Ollama installed on your computer are missing, so I can't answer. Reinstalling Ollama from ollama.com fixes it (your models stay)."));
        var text = L.T("Ollama cevap veremedi: " + msg, "Ollama couldn't answer: " + msg);
        // GpuException lets callers try UseCpuAsync; once already in CPU mode the same text
        // becomes a plain error.
        return GpuCrash(msg) && !CpuOnly ? new GpuException(text, msg) : new InvalidOperationException(text);
    }

    /// <summary>Modelin çalıştırıcı süreci düştü ya da ekran kartında açılamadı.</summary>
    private static bool GpuCrash(string msg) => Regex.IsMatch(msg,
        @"process has terminated|CUDA|cuInit|ggml_cuda|Vulkan|ROCm|\bHIP\b|hipError", RegexOptions.IgnoreCase) &&
        !MissingError(msg);

    private static bool OutOfMemory(string msg) =>
        msg.Contains("out of memory", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Combines the driver list with the executable's byte length, so a saved CPU-only choice
    /// lapses after a driver change or a different Ollama binary.
    /// </summary>
    private static string GpuSignature() =>
        drivers.Value + " | ollama " + (Exe is { } exe ? new FileInfo(exe).Length : 0L);

    /// <summary>
    /// CPU mode holds for this session after a switch, or across sessions while the saved signature
    /// still equals the current one.
    /// </summary>
    private static bool CpuOnly =>
        cpuSession || (SettingsStore.Current.OllamaCpu is { Length: > 0 } saved && saved == GpuSignature());

    /// <summary>
    /// Returns false without doing anything if already in CPU mode or the error is not a GPU crash.
    /// Otherwise it restarts the server in CPU mode and returns whether it came back.
    /// </summary>
    public static async Task<bool> UseCpuAsync(string msg)
    {
        if (CpuOnly || !GpuCrash(msg)) return false;
        cpuSession = cpuSwitched = true;
        var oom = OutOfMemory(msg);
        // Out-of-memory crashes switch only this session; other GPU crashes are saved with the
        // signature so later launches start on CPU.
        if (!oom) SettingsStore.Update(s => s.OllamaCpu = GpuSignature());
        Log.Write("ollama", "model ekran kartında çalışamadı, işlemciye geçiliyor" + (oom ? " (bu oturumda: kartta yer yok)" : "") + "; sürücüler: " + drivers.Value);
        // Cached layer splits were made for the GPU and would mislead OptionsAsync in CPU mode.
        gpuLayers.Clear();
        // Only the private server is killed, so StartAsync relaunches it with the CPU variables
        // from Env.
        if (OwnInUse()) KillOwn();
        return await StartAsync();
    }

    /// <summary>
    /// Only undoes a switch made in this session; a CPU choice loaded from settings without a
    /// switch here is left alone.
    /// </summary>
    public static void UndoCpu()
    {
        if (!cpuSwitched) return;
        cpuSession = cpuSwitched = false;
        if (SettingsStore.Current.OllamaCpu.Length > 0) SettingsStore.Update(s => s.OllamaCpu = "");
        Log.Write("ollama", "işlemcide de çalışmadı: ekran kartı yeniden denenecek");
    }

    /// <summary>
    /// Returns the JSON "error" field, or the whole body when it is not JSON.
    /// </summary>
    private static string ErrorText(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return Json.Str(doc.RootElement, "error");
        }
        catch { return body; }
    }

    /// <summary>
    /// Kills each matching process with its child processes and waits up to five seconds for each.
    /// Running is cleared even if nothing was killed.
    /// </summary>
    private static void KillOwn()
    {
        var path = Path.Combine(OwnDir, "ollama.exe");
        foreach (var p in Process.GetProcessesByName("ollama"))
        {
            try
            {
                if (string.Equals(p.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill(true);
                    p.WaitForExit(5000);
                }
            }
            catch { }
            p.Dispose();
        }
        Running = false;
    }

    /// <summary>
    /// Has a side effect: every call rewrites Running, which Installed, ReadModelsFromDisk and
    /// ReleaseGpuAsync read.
    /// </summary>
    private static async Task<bool> PingAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var res = await http.GetAsync($"{Host}/api/version", cts.Token);
            return Running = res.IsSuccessStatusCode;
        }
        catch { return Running = false; }
    }

    public static async Task<bool> StartAsync()
    {
        var own = Path.Combine(OwnDir, "ollama.exe");
        // A running private server whose recorded settings file is absent or differs from the
        // current Env text is killed, so the launch below applies the new variables.
        if (string.Equals(Exe, own, StringComparison.OrdinalIgnoreCase) && await PingAsync()
            && (!File.Exists(EnvMark) || File.ReadAllText(EnvMark) != EnvText))
        {
            foreach (var p in Process.GetProcessesByName("ollama"))
            {
                try
                {
                    if (string.Equals(p.MainModule?.FileName, own, StringComparison.OrdinalIgnoreCase))
                    {
                        p.Kill(true);
                        p.WaitForExit(5000);
                        Log.Write("ollama", "yeni bellek ayarları için yeniden başlatılıyor");
                    }
                }
                catch { }
                p.Dispose();
            }
        }
        if (!await PingAsync())
        {
            var exe = Exe;
            // No private or system executable: nothing can be started.
            if (exe == null) return false;
            var info = new ProcessStartInfo(exe, "serve")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            // These variables take effect only for a server started here; an already running
            // server keeps its own.
            foreach (var (key, value) in Env) info.Environment[key] = value;
            // The marker is written beside the chosen executable before launch, and a failed write
            // is ignored.
            try { File.WriteAllText(EnvMark, EnvText); } catch { }
            // Output is redirected and reads are begun at once, so the pipes keep draining and the
            // server is not blocked by a full buffer.
            info.RedirectStandardOutput = info.RedirectStandardError = true;
            try
            {
                server = Process.Start(info);
                ChildJob.Add(server);
                server?.BeginOutputReadLine();
                server?.BeginErrorReadLine();
                Log.Write("ollama", "sunucu başlatıldı");
            }
            catch (Exception e)
            {
                Log.Write("ollama", "başlatılamadı: " + e.Message);
                return false;
            }
            // Polls up to 40 times with half-second pauses, about 20 seconds plus ping time, for
            // the new server to answer.
            for (var i = 0; i < 40 && !await PingAsync(); i++) await Task.Delay(500);
            if (!Running) return false;
        }
        // Reached both when a server was already answering and after a fresh start, so Models is
        // current on every true result.
        await RefreshModelsAsync();
        return true;
    }

    /// <summary>
    /// Acts only on the process this class launched; a server started some other way keeps running.
    /// </summary>
    public static void StopOwn()
    {
        try
        {
            if (server is { HasExited: false }) server.Kill(true);
        }
        catch { }
    }

    public static async Task ShutdownAsync(string why, params string[] models)
    {
        // A nonzero Busy counter means a request is in flight, so nothing is stopped.
        if (Volatile.Read(ref Busy) > 0) return;
        try
        {
            var own = Path.Combine(OwnDir, "ollama.exe");
            // If the private copy runs, the whole server is killed. Otherwise the server is
            // someone else's install, and only the named models are unloaded.
            if (Process.GetProcessesByName("ollama").Any(p =>
                {
                    try { return string.Equals(p.MainModule?.FileName, own, StringComparison.OrdinalIgnoreCase); }
                    catch { return false; }
                    finally { p.Dispose(); }
                }))
            {
                KillOwn();
                server = null;
                Log.Write("ollama", "kapatıldı (" + why + ")");
                return;
            }
            if (!await PingAsync()) return;
            using var ps = JsonDocument.Parse(await http.GetStringAsync($"{Host}/api/ps"));
            // Each requested model is matched together with its text-only copy name,
            // case-insensitively.
            var wanted = models.SelectMany(m => new[] { m, TextName(m) }).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var name in Json.Obj(ps.RootElement, "models").EnumerateArrayOrEmpty()
                .Select(m => Json.Str(m, "name")).Where(wanted.Contains))
            {
                // A generate request with keep_alive 0 asks the server to unload the model; the
                // response is disposed unread.
                using (await http.PostAsync($"{Host}/api/generate",
                    new StringContent(JsonSerializer.Serialize(new { model = name, keep_alive = 0 }), Encoding.UTF8, "application/json"))) { }
                Log.Write("ollama", name + " bellekten çıkarıldı (" + why + ")");
            }
        }
        catch (Exception e) { Log.Write("ollama", "kapatılamadı: " + e.Message); }
    }

    public static async Task RefreshModelsAsync()
    {
        try
        {
            using var res = await http.GetAsync($"{Host}/api/tags");
            // A failed status keeps the previous list.
            if (!res.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            Models = Json.Obj(doc.RootElement, "models").EnumerateArrayOrEmpty()
                .Select(m => (name: Json.Str(m, "name"),
                    size: Json.Obj(m, "size") is { ValueKind: JsonValueKind.Number } s ? s.GetInt64() : 0L))
                .Where(m => m.name.Length > 0 && !m.name.StartsWith(TextNs, StringComparison.OrdinalIgnoreCase))
                .OrderBy(m => m.name)
                .ToList();
        }
        catch (Exception e) { Log.Write("ollama", "modeller okunamadı: " + e.Message); }
    }

    /// <summary>
    /// Installs Ollama if needed or repairs a broken private copy, starts the server, then makes
    /// sure a model exists. Pass a model to pull that one when absent; with null, DefaultModel is
    /// pulled only when no model is installed.
    /// </summary>
    public static async Task SetupAsync(Action<string> progress, CancellationToken ct, string? model = null)
    {
        await setup.WaitAsync(ct);
        try
        {
            if (OwnBroken)
            {
                Log.Write("ollama", Missing ? "Welvavel'in kopyası dosya bulamadı: yeniden kuruluyor" : "Welvavel'in kopyasının dosyaları eksik: yeniden kuruluyor");
                // The broken copy is killed first, so extraction can overwrite its files.
                KillOwn();
                await InstallAsync(progress, ct, model);
                Missing = false;
                // Counts repairs for Fail, which switches to the antivirus text once at least one
                // repair happened.
                repairs++;
                // A short wait before checking again, so files removed right after extraction are
                // noticed here and not at the first question.
                await Task.Delay(1500, ct);
                if (FilesMissing())
                {
                    Log.Write("ollama", "onarımdan hemen sonra dosyalar yine eksik (antivirüs?)");
                    // Without a system copy nothing else can run, so the explanation is thrown.
                    // With one, OwnBroken stays true and Exe picks the system install.
                    if (!File.Exists(SystemExe)) throw new InvalidOperationException(AvText());
                    Log.Write("ollama", "bilgisayardaki Ollama kullanılacak");
                }
            }
            else if (!await PingAsync() && Exe == null)
                await InstallAsync(progress, ct, model);
            progress(L.T("Ollama başlatılıyor…", "Starting Ollama…"));
            if (!await StartAsync())
                throw new InvalidOperationException(L.T(
                    "Ollama başlatılamadı. Ayrıntı Welvavel'in kaydında; tekrar dene.",
                    "Couldn't start Ollama. Details are in Welvavel's log; try again."));
            // A model counts as present under its exact name or with ":latest" added.
            if (model != null ? !Models.Any(m => m.name == model || m.name == model + ":latest") : Models.Count == 0)
                await PullCoreAsync(model ?? DefaultModel, progress, ct);
        }
        finally { setup.Release(); }
    }

    private static async Task InstallAsync(Action<string> progress, CancellationToken ct, string? model)
    {
        // Unknown models fall back to 3.5 GB. Trace for gemma3:4b: ceil(5.5 + 3.4) = 9, so at
        // least 9e9 free bytes are required on the drive holding Paths.Local.
        var gb = Recommended.FirstOrDefault(r => r.id == (model ?? DefaultModel)).gb;
        if (gb <= 0) gb = 3.5;
        var need = Math.Ceiling(5.5 + gb);
        var free = new DriveInfo(Path.GetPathRoot(Paths.Local)!).AvailableFreeSpace;
        if (free < need * 1e9)
            throw new InvalidOperationException(L.T(
                $"Diskte yeterli yer yok: Ollama ve modeli için yaklaşık {need:0} GB boş yer gerekiyor (şu an {free / 1e9:0.#} GB).",
                $"Not enough disk space: Ollama and its model need about {need:0} GB free (you have {free / 1e9:0.#} GB)."));
        progress(L.T("Ollama hazırlanıyor…", "Preparing Ollama…"));
        // Asks the GitHub releases API for the latest release; that API rejects requests without a
        // User-Agent header.
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.github.com/repos/ollama/ollama/releases/latest");
        req.Headers.UserAgent.ParseAdd("Welvavel/1.0");
        using var res = await http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        var release = doc.RootElement;
        // ARM64 Windows gets the arm64 archive; every other system gets amd64.
        var name = Environment.Is64BitOperatingSystem && RuntimeInformation.OSArchitecture == Architecture.Arm64
            ? "ollama-windows-arm64.zip"
            : "ollama-windows-amd64.zip";
        var asset = release.GetProperty("assets").EnumerateArray().FirstOrDefault(a => Json.Str(a, "name") == name);
        if (asset.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException(L.T("Ollama'nın Windows paketi bulunamadı.", "Couldn't find Ollama's Windows package."));
        // The asset's digest is passed without its "sha256:" prefix.
        var zip = await AgentTools.DownloadAsync(Json.Str(asset, "browser_download_url"),
            Json.Str(asset, "digest").Replace("sha256:", ""), "Ollama", progress, ct);
        try
        {
            progress(L.T("Ollama açılıyor…", "Unpacking Ollama…"));
            await Task.Run(() => AgentTools.Extract(zip, OwnDir, false), ct);
        }
        finally
        {
            // The archive is deleted whether extraction succeeded, failed or was cancelled.
            try { File.Delete(zip); } catch { }
        }
        Log.Write("ollama", "kuruldu (" + Json.Str(release, "tag_name") + ")");
    }

    /// <summary>
    /// Same lock as SetupAsync, but it never installs: if no server can be started it only tells
    /// the user to install first.
    /// </summary>
    public static async Task PullAsync(string model, Action<string> progress, CancellationToken ct)
    {
        await setup.WaitAsync(ct);
        try
        {
            if (!await StartAsync())
                throw new InvalidOperationException(L.T("Önce Ollama'yı kur.", "Install Ollama first."));
            await PullCoreAsync(model, progress, ct);
        }
        finally { setup.Release(); }
    }

    /// <summary>
    /// Caller must hold the setup semaphore and have a running server. It reads the streamed pull
    /// response one JSON line at a time and reports progress.
    /// </summary>
    private static async Task PullCoreAsync(string model, Action<string> progress, CancellationToken ct)
    {
        progress(L.T(Label(model) + " modeli indiriliyor…", "Downloading " + Label(model) + "…"));
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{Host}/api/pull")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { model, stream = true }), Encoding.UTF8, "application/json"),
        };
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        using var reader = new StreamReader(await res.Content.ReadAsStreamAsync(ct));
        var lastPct = -1;
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.Length == 0) continue;
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            var error = Json.Str(root, "error");
            // The server reports pull failures as an "error" field inside a streamed line, not as
            // an HTTP status.
            if (!string.IsNullOrEmpty(error))
                throw new InvalidOperationException(L.T(
                    Label(model) + " modeli indirilemedi: " + error,
                    "Couldn't download " + Label(model) + ": " + error));
            long total = Json.Num(root, "total");
            long done = Json.Num(root, "completed");
            // Percentages are reported only for parts over a million bytes. Trace: 1.5e9 of 3e9
            // gives 50, reported once; odd values and repeats are skipped.
            if (total > 1_000_000 && done > 0)
            {
                var pct = (int)(done * 100 / total);
                if (pct != lastPct && pct % 2 == 0)
                {
                    lastPct = pct;
                    progress(L.T(
                        $"{Label(model)} modeli indiriliyor… %{pct} ({done / 1e9:0.0}/{total / 1e9:0.0} GB)",
                        $"Downloading {Label(model)}… {pct}% ({done / 1e9:0.0}/{total / 1e9:0.0} GB)"));
                }
            }
            else if (Json.Str(root, "status") == "verifying sha256 digest")
                progress(L.T(Label(model) + " modeli doğrulanıyor…", "Verifying " + Label(model) + "…"));
        }
        // A stream can end without error yet without the model, so the refreshed list decides
        // success.
        await RefreshModelsAsync();
        if (!Models.Any(m => m.name == model || m.name == model + ":latest"))
            throw new InvalidOperationException(L.T(Label(model) + " modeli indirilemedi.", "Couldn't download " + Label(model) + "."));
        Log.Write("ollama", "model indirildi: " + model);
    }

    public static async Task DeleteAsync(string model)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, $"{Host}/api/delete")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { model }), Encoding.UTF8, "application/json"),
        };
        using var res = await http.SendAsync(req);
        // A 404 is accepted, so deleting a model that is already gone still continues.
        if (!res.IsSuccessStatusCode && res.StatusCode != HttpStatusCode.NotFound)
            throw new InvalidOperationException(L.T(Label(model) + " modeli silinemedi.", "Couldn't delete " + Label(model) + "."));
        // Also removes the text-only copy, ignoring every failure, because most models never had
        // one.
        try
        {
            using var del = new HttpRequestMessage(HttpMethod.Delete, $"{Host}/api/delete")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { model = TextName(model) }), Encoding.UTF8, "application/json"),
            };
            using (await http.SendAsync(del)) { }
        }
        catch { }
        // Drops the cached copy name so a later RunModelAsync checks again.
        textOf.TryRemove(model, out _);
        await RefreshModelsAsync();
        Log.Write("ollama", "model silindi: " + model);
    }

    /// <summary>
    /// Server variables: loopback binding, flash attention, 8-bit cache, one loaded model and one
    /// parallel request. CPU mode adds the CPU library and hides every GPU by device index -1.
    /// </summary>
    private static Dictionary<string, string> Env
    {
        get
        {
            var env = new Dictionary<string, string>
            {
                ["OLLAMA_HOST"] = "127.0.0.1:11434",
                ["OLLAMA_FLASH_ATTENTION"] = "1",
                ["OLLAMA_KV_CACHE_TYPE"] = "q8_0",
                ["OLLAMA_MAX_LOADED_MODELS"] = "1",
                ["OLLAMA_NUM_PARALLEL"] = "1",
            };
            if (CpuOnly)
            {
                env["OLLAMA_LLM_LIBRARY"] = "cpu";
                foreach (var name in new[] { "CUDA_VISIBLE_DEVICES", "HIP_VISIBLE_DEVICES", "ROCR_VISIBLE_DEVICES", "GGML_VK_VISIBLE_DEVICES" })
                    env[name] = "-1";
            }
            return env;
        }
    }

    /// <summary>
    /// Beside the chosen executable; with no executable the bare file name is relative to the
    /// working directory.
    /// </summary>
    private static string EnvMark => Path.Combine(Path.GetDirectoryName(Exe ?? "") ?? "", "welvavel-ayarlar.txt");
    /// <summary>
    /// One "key=value" line per variable; StartAsync compares this text with the marker file.
    /// </summary>
    private static string EnvText => string.Join("\n", Env.Select(kv => kv.Key + "=" + kv.Value));

    /// <summary>
    /// One non-streamed answer with temperature 0 and at most 240 tokens. Returns null when the
    /// server is down, the exact model name is not installed, or both attempts fail.
    /// </summary>
    public static async Task<string?> QuickAsync(string model, string prompt, CancellationToken ct = default)
    {
        if (!await StartAsync() || !Models.Any(m => m.name == model)) return null;
        var run = await RunModelAsync(model, false);
        var options = await OptionsAsync(run);
        options["temperature"] = 0;
        options["num_predict"] = 240;
        // Tries with think set to false first, then retries without the field in case the first
        // request was refused.
        foreach (var think in new bool?[] { false, null })
        {
            var body = new Dictionary<string, object>
            {
                ["model"] = run,
                ["prompt"] = prompt,
                ["stream"] = false,
                ["keep_alive"] = KeepAlive,
                ["options"] = options,
            };
            if (think.HasValue) body["think"] = think.Value;
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{Host}/api/generate")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            using var res = await http.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode)
            {
                // After a successful CPU switch CpuOnly is true, so the nested call's UseCpuAsync
                // returns false; the recursion goes at most one level deep.
                if (await UseCpuAsync(ErrorText(await res.Content.ReadAsStringAsync(ct))))
                    return await QuickAsync(model, prompt, ct);
                continue;
            }
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            // Removes any <think>…</think> blocks, non-greedy, that still reach the response text.
            return Regex.Replace(Json.Str(doc.RootElement, "response"), @"<think>[\s\S]*?</think>", "").Trim();
        }
        return null;
    }

    /// <summary>
    /// Loads the model into memory with a prompt-less generate request, so the first real question
    /// does not wait for loading. Every failure is logged, never thrown.
    /// </summary>
    public static async Task WarmAsync(string model)
    {
        try
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                if (!await StartAsync() || !Models.Any(m => m.name == model)) return;
                var run = await RunModelAsync(model, false);
                var options = await OptionsAsync(run);
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{Host}/api/generate")
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { model = run, keep_alive = KeepAlive, options }),
                        Encoding.UTF8, "application/json"),
                };
                using var res = await http.SendAsync(req);
                // Runs right after a load, when a fresh runner process is likely to exist for Calm
                // to lower.
                Calm();
                if (res.IsSuccessStatusCode) return;
                var error = ErrorText(await res.Content.ReadAsStringAsync());
                Log.Write("ollama", "ısınamadı: " + error);
                // A second failure means CPU mode did not help either, so UndoCpu lets the GPU be
                // tried next time.
                if (attempt > 0)
                {
                    UndoCpu();
                    return;
                }
                if (!await UseCpuAsync(error)) return;
            }
        }
        catch (Exception e) { Log.Write("ollama", "ısınamadı: " + e.Message); }
    }

    /// <summary>
    /// Trace: "user/m:t" becomes "welvavel-metin/user-m:t"; slashes are replaced so the name stays
    /// a single path segment after the prefix.
    /// </summary>
    private static string TextName(string model) => TextNs + model.Replace('/', '-');

    /// <summary>
    /// Returns the model name to send for a request. With images it is always the original.
    /// Otherwise it is a text-only copy built from the first weights file when the model has
    /// vision, or the original when it has none.
    /// </summary>
    public static async Task<string> RunModelAsync(string model, bool images)
    {
        if (images) return model;
        // The cache stores null for "no copy, use the original", so each model is inspected at
        // most once per session, even after a failure.
        if (textOf.TryGetValue(model, out var known)) return known ?? model;
        string? made = null;
        try
        {
            using var res = await http.PostAsync($"{Host}/api/show",
                new StringContent(JsonSerializer.Serialize(new { model }), Encoding.UTF8, "application/json"));
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var modelfile = Json.Str(root, "modelfile");
            var froms = Regex.Matches(modelfile, "^FROM (.+)$", RegexOptions.Multiline)
                .Select(m => m.Groups[1].Value.Trim()).ToList();
            var vision = Json.Obj(root, "capabilities").EnumerateArrayOrEmpty()
                .Any(c => c.ValueKind == JsonValueKind.String && c.GetString() == "vision");
            // The digest is the text after the last "sha256-" in the first FROM line, with that
            // 7-character marker replaced by "sha256:".
            var blob = froms.Count > 0 && froms[0].Contains("sha256-")
                ? "sha256:" + froms[0][(froms[0].LastIndexOf("sha256-") + 7)..]
                : "";
            // Needs a vision capability, at least two FROM lines, and a digest of 71 characters:
            // the 7-character prefix plus 64 hex digits.
            if (vision && froms.Count >= 2 && blob.Length == 71)
            {
                var parameters = new Dictionary<string, object>();
                foreach (Match p in Regex.Matches(modelfile, @"^PARAMETER (\S+) (.+)$", RegexOptions.Multiline))
                {
                    var key = p.Groups[1].Value;
                    var value = p.Groups[2].Value.Trim().Trim('"');
                    // "stop" may repeat, so its values are gathered in a list. Other values become
                    // doubles when they parse under invariant culture, else stay strings.
                    if (key == "stop")
                    {
                        if (!parameters.TryGetValue("stop", out var stops)) parameters["stop"] = stops = new List<string>();
                        ((List<string>)stops).Add(value);
                    }
                    else
                        parameters[key] = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                            ? number : value;
                }
                var name = TextName(model);
                var body = new Dictionary<string, object>
                {
                    ["model"] = name,
                    ["files"] = new Dictionary<string, string> { ["model.gguf"] = blob },
                    ["template"] = Json.Str(root, "template"),
                    ["parameters"] = parameters,
                    ["stream"] = false,
                };
                if (Json.Str(root, "system").Length > 0) body["system"] = Json.Str(root, "system");
                using var created = await http.PostAsync($"{Host}/api/create",
                    new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
                if (created.IsSuccessStatusCode)
                {
                    made = name;
                    Log.Write("ollama", model + ": görsel parçasız kopya hazır (resimsiz sorularda ~1 GB daha az bellek)");
                }
                else Log.Write("ollama", $"{model}: metin kopyası kurulamadı ({(int)created.StatusCode})");
            }
        }
        catch (Exception e) { Log.Write("ollama", model + ": metin kopyası kurulamadı: " + e.Message); }
        // Failures are stored too, as null.
        textOf[model] = made;
        return made ?? model;
    }

    /// <summary>
    /// Forces GpuLayersAsync to recompute, for example after the GPU share setting changes.
    /// </summary>
    public static void ResetGpuPlan() => gpuLayers.Clear();

    /// <summary>
    /// Computed once per run: each numbered subkey's description and driver version, sorted so
    /// registry order cannot change GpuSignature.
    /// </summary>
    private static readonly Lazy<string> drivers = new(() =>
    {
        var found = new List<string>();
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var sub in root?.GetSubKeyNames() ?? [])
            {
                if (!sub.All(char.IsDigit)) continue; // altındaki "Properties" ve "Config" dizinleri atlanır
                using var key = root!.OpenSubKey(sub);
                if (key?.GetValue("DriverVersion") is string v)
                    found.Add($"{key.GetValue("DriverDesc")} {v}");
            }
        }
        catch { }
        // Defterdeki sıra değişse de iz aynı kalsın diye sıralanıyor.
        return string.Join(", ", found.Order());
    });

    /// <summary>
    /// Original name → text-only copy name, or null when the original is to be used.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> textOf = new();
    /// <summary>Resimsiz sorular için görsel parçası çıkarılmış kopyaların ad öneki.</summary>
    private const string TextNs = "welvavel-metin/";
    /// <summary>
    /// Per run model: GPU layer count, or -1 for no limit.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> gpuLayers = new();

    /// <summary>
    /// cpuSession keeps CPU mode for this run. cpuSwitched records that UseCpuAsync made the
    /// switch, so UndoCpu only reverts its own change.
    /// </summary>
    private static bool cpuSession, cpuSwitched;

    /// <summary>Her istekte kullanılan bağlam boyutu tek yerde.</summary>
    public const int Ctx = 8192;

    /// <summary>
    /// Modeli her çağrıdan sonra bellekte bu kadar tutar: her soruda yeniden ısınmasın diye.
    /// </summary>
    public const string KeepAlive = "2m";

    /// <summary>
    /// id, approximate size in GB used by InstallAsync's disk check, Turkish and English level
    /// labels, and Turkish and English remarks.
    /// </summary>
    public static readonly (string id, double gb, string wt, string en, string wr, string er)[] Recommended =
    [
        ("llama3.2:3b", 2.0, "Çok hafif", "Very light", "Zayıf bilgisayarlar için (Türkçesi zayıf)", "For slower computers (weaker non-English)"),
        ("qwen3.5:4b", 3.3, "Hafif", "Light", "Alternatif, ekran görüntüsüne bakabilir", "Alternative, can look at screenshots"),
        ("gemma3:4b", 3.4, "Orta", "Medium", "Önerilen: Türkçesi iyi, ekran görüntüsüne bakabilir", "Recommended: good multilingual, can look at screenshots"),
        ("gemma4:e4b", 6.6, "Gelişmiş", "Advanced", "Yeni nesil, daha akıllı", "Newer generation, smarter"),
        ("gemma3:12b", 8.2, "En gelişmiş", "Most advanced", "Güçlü ekran kartı için, en akıllısı", "For a strong graphics card, the smartest"),
    ];

    /// <summary>Önerilen listedeki sıra (küçükten büyüğe); listede yoksa -1.</summary>
    private static int LevelOf(string name)
    {
        // Strips a trailing ":latest" (7 characters) before matching ids exactly.
        var id = name.EndsWith(":latest") ? name[..^7] : name;
        return Array.FindIndex(Recommended, r => r.id == id);
    }

    public static string Label(string name) { var i = LevelOf(name); return i < 0 ? name : L.T(Recommended[i].wt, Recommended[i].en); }
    /// <summary>
    /// Unknown models sort after every recommended one: Order gives Recommended.Length, so 5 here.
    /// </summary>
    public static int Order(string name) { var i = LevelOf(name); return i < 0 ? Recommended.Length : i; }

    private static int repairs;

    /// <summary>
    /// Carries the raw server message in Detail, while Message holds the localized text.
    /// </summary>
    public sealed class GpuException : InvalidOperationException
    {
        private readonly string detail;
        public GpuException(string message, string detail) : base(message) => this.detail = detail;
        public string Detail => detail;
    }

    /// <summary>
    /// Marks errors the user fixes with the repair command, separate from other failures.
    /// </summary>
    public sealed class RepairException : InvalidOperationException
    {
        public RepairException(string message) : base(message) { }
    }

    /// <summary>
    /// Returns the largest memory size found among the numbered registry subkeys, in MB, accepting
    /// 64-bit, binary and 32-bit values; 0 when none is readable.
    /// </summary>
    private static int TotalVramMb()
    {
        long total = 0;
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var sub in root?.GetSubKeyNames() ?? [])
            {
                if (!sub.All(char.IsDigit)) continue;
                using var key = root!.OpenSubKey(sub);
                var mem = key?.GetValue("HardwareInformation.qwMemorySize");
                long bytes = mem switch
                {
                    long l => l,
                    byte[] b when b.Length >= 8 => BitConverter.ToInt64(b, 0),
                    byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
                    int i => (uint)i,
                    _ => 0,
                };
                total = Math.Max(total, bytes);
            }
        }
        catch { }
        // The byte total is divided by 1048576, so 8589934592 bytes gives 8192 MB.
        return (int)(total / (1024 * 1024));
    }

    /// <summary>
    /// Decides how many layers go to the GPU so the model fits inside the user's GPU share minus
    /// the voice reserve. A result of -1 means no limit.
    /// </summary>
    private static async Task<int> GpuLayersAsync(string run)
    {
        if (gpuLayers.TryGetValue(run, out var cached)) return cached;
        var layers = -1;
        try
        {
            var share = SettingsStore.Current.GpuShare;
            var vram = TotalVramMb();
            // A share of 100, or an unknown VRAM size, leaves the limit off.
            if (share < 100 && vram > 0)
            {
                var budget = vram * share / 100 - Voice.GpuReserveMb;
                var show = await (await http.PostAsync($"{Host}/api/show",
                    new StringContent(JsonSerializer.Serialize(new { model = run }), Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(show);
                var info = Json.Obj(doc.RootElement, "model_info");
                var arch = Json.Str(info, "general.architecture");
                var blocks = info.TryGetProperty(arch + ".block_count", out var bc)
                    && bc.ValueKind == JsonValueKind.Number ? bc.GetInt32() : 0;
                using var tags = JsonDocument.Parse(await http.GetStringAsync($"{Host}/api/tags"));
                var entry = Json.Obj(tags.RootElement, "models").EnumerateArrayOrEmpty()
                    .FirstOrDefault(m => Json.Str(m, "name") == run || Json.Str(m, "name") == run + ":latest");
                var size = Json.Obj(entry, "size");
                var mb = size.ValueKind == JsonValueKind.Number ? size.GetInt64() / (1024 * 1024) : 0;
                // Trace: a budget of 3000 MB, a 3300 MB model and 34 blocks: 3300 + 900 exceeds
                // 3000, each of 35 layers is about 94.3 MB, and floor(2100 / 94.3) gives 22 layers
                // on the GPU.
                if (blocks > 0 && mb > 0 && mb + 900 > budget)
                {
                    var layerMb = (double)mb / (blocks + 1);
                    layers = (int)Math.Clamp(Math.Floor((budget - 900) / layerMb), 0, blocks + 1);
                    Log.Write("ollama", $"{run}: ekran kartı payı {budget} MB (%{share}, ses tanıma {Voice.GpuReserveMb} MB) → {layers}/{blocks + 1} katman kartta, gerisi işlemcide");
                }
            }
        }
        catch (Exception e) { Log.Write("ollama", "ekran kartı payı hesaplanamadı: " + e.Message); }
        // Errors cache -1 too, so a failed estimate is not retried until ResetGpuPlan or a CPU
        // switch clears the cache.
        gpuLayers[run] = layers;
        return layers;
    }

    /// <summary>
    /// Every request gets the Ctx context size. CPU mode forces zero GPU layers; otherwise a limit
    /// is added only when GpuLayersAsync returns one.
    /// </summary>
    public static async Task<Dictionary<string, object>> OptionsAsync(string run)
    {
        var opts = new Dictionary<string, object> { ["num_ctx"] = Ctx };
        if (CpuOnly)
        {
            opts["num_gpu"] = 0;
        }
        else
        {
            var layers = await GpuLayersAsync(run);
            if (layers >= 0) opts["num_gpu"] = layers;
        }
        return opts;
    }

    /// <summary>
    /// Lowers the CPU priority and GPU scheduling class of runner processes whose executable lies
    /// under the current Ollama folder. Each process ID is handled once.
    /// </summary>
    public static void Calm()
    {
        var dir = Exe is { } exe ? Path.GetDirectoryName(exe) : null;
        if (string.IsNullOrEmpty(dir)) return;
        foreach (var p in Process.GetProcessesByName("llama-server")
            .Concat(Process.GetProcessesByName("ollama_llama_server")))
        {
            try
            {
                // Already-lowered processes are skipped; the lock guards the set, since Calm may
                // run from several tasks.
                lock (calmed) { if (calmed.Contains(p.Id)) continue; }
                // Runner processes from other folders, or whose module cannot be read, are left
                // untouched.
                if (p.MainModule is null || !(p.MainModule.FileName?.StartsWith(dir, StringComparison.OrdinalIgnoreCase) ?? false))
                    continue;
                p.PriorityClass = ProcessPriorityClass.BelowNormal;
                D3DKMTSetProcessSchedulingPriorityClass(p.Handle, 1);
                lock (calmed) calmed.Add(p.Id);
            }
            catch { }
            finally { p.Dispose(); }
        }
    }

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTSetProcessSchedulingPriorityClass(IntPtr process, int priority);

    /// <summary>
    /// Process IDs already lowered by Calm; entries are never removed.
    /// </summary>
    private static readonly HashSet<int> calmed = [];

    /// <summary>
    /// Unloads every loaded model so speech recognition can use the GPU. Returns false when busy,
    /// not running, nothing loaded, or a request fails.
    /// </summary>
    public static async Task<bool> ReleaseGpuAsync()
    {
        if (Volatile.Read(ref Busy) > 0 || !Running) return false;
        try
        {
            var ps = await http.GetStringAsync($"{Host}/api/ps");
            using var doc = JsonDocument.Parse(ps);
            var models = Json.Obj(doc.RootElement, "models").EnumerateArrayOrEmpty()
                .Select(m => Json.Str(m, "name")).Where(n => n.Length > 0).ToArray();
            if (models.Length == 0) return false;
            foreach (var m in models)
                using (await http.PostAsync($"{Host}/api/generate",
                    new StringContent(JsonSerializer.Serialize(new { model = m, keep_alive = 0 }), Encoding.UTF8, "application/json"))) { }
            // Waits up to about three seconds for /api/ps to show no models. It returns true even
            // if models are still listed after that.
            for (var i = 0; i < 30; i++)
            {
                var res = await http.GetStringAsync($"{Host}/api/ps");
                using var doc2 = JsonDocument.Parse(res);
                if (!Json.Obj(doc2.RootElement, "models").EnumerateArrayOrEmpty().Any()) break;
                await Task.Delay(100);
            }
            Log.Write("ollama", "ses tanımaya yer açmak için model ekran kartından bırakıldı");
            return true;
        }
        catch { return false; }
    }

    /// <summary>Model düşünme izi üreten türlerden mi (qwen3, deepseek-r1).</summary>
    public static bool Thinks(string model) => model.StartsWith("qwen3", StringComparison.OrdinalIgnoreCase)
        || model.Contains("deepseek-r1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Count of requests in flight, read with Volatile.Read. Any nonzero value stops ShutdownAsync
    /// and ReleaseGpuAsync.
    /// </summary>
    public static int Busy;

    /// <summary>
    /// Exposes the server's base address to code outside this class.
    /// </summary>
    public static string Host_
    {
        get
        {
            return Host;
        }
    }

    /// <summary>
    /// The same shared client, without a timeout, used for every call here.
    /// </summary>
    public static HttpClient Http
    {
        get
        {
            return http;
        }
    }
}
