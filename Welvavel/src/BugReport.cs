/*
 * Sends user bug reports and ideas to a web endpoint as one JSON payload. The payload holds the
 * message, a hashed machine id, a machine and settings summary and, optionally, the zipped session
 * logs. SendAsync builds and posts the payload. When the post fails, it writes the payload to an
 * outbox folder and starts RetryAsync, which calls FlushAsync every five minutes to repost queued
 * files oldest first. Every post goes through PostAsync, which runs one request at a time and
 * counts a send as successful only when the reply's JSON says ok.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Welvavel;

/// <summary>
/// Kullanıcının mesajını ve oturum günlüğünü bir Apps Script adresine gönderir.
/// Gönderim başarısızsa paket "bildirimler" klasörüne sıraya alınır ve yeniden denenir.
/// </summary>
internal static class BugReport
{
    /// <summary>Sunucu tarafındaki rapor anahtarı ile aynı olmalı.</summary>
    internal const string Key = "YOUR_REPORT_KEY";

    /// <summary>
    /// A 0/1 flag, swapped with Interlocked so that only one retry loop runs at a time. RetryAsync
    /// clears it in its finally block.
    /// </summary>
    static int retrying;

    /// <summary>Raporların gönderildiği Apps Script dağıtım adresi; WELVAVEL_REPORT_URL başka bir adrese yöneltir.</summary>
    static string Endpoint => Environment.GetEnvironmentVariable("WELVAVEL_REPORT_URL") is { Length: > 0 } u ? u : "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec";

    /// <summary>
    /// Queued payloads are stored here under timestamp names of the form yyyyMMdd-HHmmss. Ordinal
    /// name order therefore matches time order, and both the pruning in SendAsync and the send
    /// order in FlushAsync rely on this.
    /// </summary>
    static string Outbox => Paths.Of("bildirimler");

    /// <summary>Sürüm numarasının numara dışındaki parçası ("+06d0cfdf") yapı zamanından gelir; raporda sadece numara istenir.</summary>
    public static string Version => Application.ProductVersion.Split('+')[0];

    /// <summary>Form yanıtının içine düşen, okunabilir çekirdek: sürüm, cihaz, zaman.</summary>
    public static string Header() =>
        $"{Flavor.VersionText(Version)} · oturum {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{Machine()}";

    /// <summary>Mesajı ve günlüğü betiğe yollar; olmazsa diske bırakır.</summary>
    /// <param name="kind">"bug" ya da "idea"; öneriler metinde işaretlenir.</param>
    public static async Task<bool> SendAsync(string text, string contact, bool log = true, string kind = "bug")
    {
        // Without logs the zip is empty, so the size logged below is 0 KB and fileName and content
        // serialise as null.
        byte[] zip = log ? Zip() : Array.Empty<byte>();
        if (kind == "idea") text = "[Öneri] " + text;
        string json = JsonSerializer.Serialize(new
        {
            key = Key,
            kind,
            app = Version,
            machine = MachineId(),
            text,
            contact,
            detail = Machine() + Environment.NewLine + SettingsSummary(),
            fileName = log ? $"welvavel-gunluk-{DateTime.Now:yyyyMMdd-HHmm}.zip" : null,
            content = log ? Convert.ToBase64String(zip) : null,
        }, Json.Options);

        // Integer division: a 1,500-byte zip logs as 1 KB, and anything under 1,024 bytes logs as
        // 0.
        Log.Write("hata bildir", $"gönderiliyor: açıklama {text.Length} karakter, günlük {zip.Length / 1024} KB");
        if (await PostAsync(json))
        {
            Log.Write("hata bildir", "gönderildi");
            return true;
        }

        try
        {
            Directory.CreateDirectory(Outbox);
            // Stores the exact JSON that failed, so a later flush reposts it unchanged.
            File.WriteAllText(Path.Combine(Outbox, $"{DateTime.Now:yyyyMMdd-HHmmss}.json"), json);
            // Yalnız en yeni 10 bekleyen paket tutulur.
            foreach (var old in Directory.GetFiles(Outbox, "*.json").OrderByDescending(f => f).Skip(10))
                File.Delete(old);
        }
        catch (Exception ex) { Log.Write("hata bildir", "bekletilemedi: " + ex.Message); }

        // Not awaited: the caller gets false at once while retrying continues in the background. A
        // second failure while a loop is running starts nothing new, because of the retrying flag.
        _ = RetryAsync();
        return false;
    }

    /// <summary>Bekleyen bildirimleri uygulama açıkken aralıklarla yeniden dener.</summary>
    private static async Task RetryAsync()
    {
        if (Interlocked.Exchange(ref retrying, 1) == 1) return;
        try
        {
            // At most 24 rounds five minutes apart, about two hours. The loop stops early once the
            // outbox has no .json files left.
            for (int i = 0; i < 24 && Directory.Exists(Outbox) && Directory.GetFiles(Outbox, "*.json").Length > 0; i++)
            {
                await Task.Delay(TimeSpan.FromMinutes(5));
                await FlushAsync();
            }
        }
        catch { }
        finally { retrying = 0; }
    }

    /// <summary>Bekleyen bildirimleri sırayla yollar; biri başarısız olursa kalanı sonraki denemeye kalır.</summary>
    public static async Task FlushAsync()
    {
        if (!Directory.Exists(Outbox)) return;
        // Ascending name order sends the oldest file first. A file is deleted only after its post
        // succeeded.
        foreach (var file in Directory.GetFiles(Outbox, "*.json").OrderBy(f => f))
        {
            string json;
            try { json = File.ReadAllText(file); }
            catch { continue; }

            if (!await PostAsync(json)) return;
            Log.Write("hata bildir", "bekleyen bildirim gönderildi: " + Path.GetFileName(file));
            try { File.Delete(file); } catch { }
        }
    }

    /// <summary>
    /// One client is shared by every post. A request that runs longer than 60 seconds throws, and
    /// PostAsync logs that as a failure.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };
    // Gönderimler sırayla yapılır.
    static readonly SemaphoreSlim gate = new(1, 1);
    static async Task<bool> PostAsync(string json)
    {
        if (Endpoint.Length == 0)
        {
            Log.Write("hata bildir", "gönderme adresi tanımlı değil, bekletiliyor");
            return false;
        }

        // SendAsync and a background flush can try to post at the same moment; the gate makes the
        // second one wait.
        await gate.WaitAsync();
        try
        {
            using var res = await http.PostAsync(Endpoint, new StringContent(json, Encoding.UTF8, "application/json"));
            var body = await res.Content.ReadAsStringAsync();
            // The HTTP status code is not checked; success depends only on the body's ok field. A
            // reply that is not JSON makes Parse throw, which is caught and returns false.
            using var doc = JsonDocument.Parse(body);
            if (Json.Bool(doc.RootElement, "ok")) return true;

            Log.Write("hata bildir", "kabul edilmedi: " + Json.Str(doc.RootElement, "error"));
        }
        catch (Exception ex) { Log.Write("hata bildir", "gönderilemedi: " + ex.Message); }
        finally { gate.Release(); }
        return false;
    }

    /// <summary>Oturum günlüklerini paketler; eklenemeyen bir dosya diğerlerini engellemez.</summary>
    private static byte[] Zip()
    {
        using var ms = new MemoryStream();
        // leaveOpen true keeps ms usable after the archive is disposed. The disposal at the end of
        // this block writes the zip's central directory, which is why ToArray comes after it.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var (file, name) in new[]
            {
                (Log.SessionFile, "bu-oturum.txt"),
                (Log.PreviousSessionFile, "onceki-oturum.txt"),
            })
            {
                if (!File.Exists(file)) continue;
                try
                {
                    // The share flags let the log be read while another handle still has it open
                    // for writing or deletion.
                    using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var dst = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                    src.CopyTo(dst);
                }
                catch (Exception ex) { Log.Write("hata bildir", name + " eklenemedi: " + ex.Message); }
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Computed once, on first use, and reused for the rest of the process.
    /// </summary>
    static readonly Lazy<string> machineId = new(() =>
    {
        static string? Read()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return k?.GetValue("MachineGuid") as string;
            }
            catch { return null; }
        }

        var guid = Read();
        var basis = guid is { Length: > 0 } ? $"guid\u0001{guid}" : $"{Environment.MachineName}\u0001{Environment.UserName}";
        // The SHA-256 hex string is 64 characters; only its first 12, lowercased, are kept, so 48
        // bits of the hash form the id and the raw basis is not part of it.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(basis))).Substring(0, 12).ToLowerInvariant();
    });

    /// <summary>
    /// Windows'un kendi <c>MachineGuid</c> değerinden türetilen kısa kimlik; okunamazsa
    /// makine ve kullanıcı adından türetilir.
    /// </summary>
    internal static string MachineId() => machineId.Value;

    /// <summary>İşletim sistemi, işlemci, bellek, ekran kartları ve ekranların özeti.</summary>
    static string Machine()
    {
        var sb = new StringBuilder();
        try
        {
            using var nt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // Windows 11 kendini NT 10.0 / "Windows 10" olarak raporluyor; derleme numarasından ayırt edilir.
            int build = int.TryParse(nt?.GetValue("CurrentBuild") as string, out var b)
                ? b : Environment.OSVersion.Version.Build;
            string name = (nt?.GetValue("ProductName") as string ?? "Windows")
                .Replace("Windows 10", build >= 22000 ? "Windows 11" : "Windows 10");
            sb.Append($"{name} {nt?.GetValue("DisplayVersion")} (derleme {build}.{nt?.GetValue("UBR")})");
        }
        catch { sb.Append(Environment.OSVersion.VersionString); }

        try
        {
            using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            sb.Append($" · {(cpu?.GetValue("ProcessorNameString") as string)?.Trim() ?? "işlemci"} ({Environment.ProcessorCount} iş parçacığı)");
        }
        catch { }
        // The byte count is divided by 2^30 and shown with at most one decimal: 17,179,869,184
        // bytes gives 16 GB.
        sb.Append($" · bellek {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824d:0.#} GB");

        var gpus = new List<string>();
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (string sub in root?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                // Subkeys whose names are not made only of digits are skipped.
                if (!sub.All(char.IsDigit)) continue;
                using var k = root!.OpenSubKey(sub);
                if (k?.GetValue("DriverDesc") is not string desc) continue;
                // The size may be stored either as a 64-bit value or as a byte array, whose first
                // 8 bytes are read. Any other type, or a shorter array, gives 0, and the entry is
                // then listed by its description alone.
                long memory = k.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long v => v,
                    byte[] v when v.Length >= 8 => BitConverter.ToInt64(v, 0),
                    _ => 0,
                };
                gpus.Add(memory > 0 ? $"{desc} {memory / 1073741824d:0.#} GB (sürücü {k.GetValue("DriverVersion")})" : desc);
            }
        }
        catch { }
        // Distinct collapses identical lines, so two entries with the same name, size and driver
        // appear once.
        if (gpus.Count > 0) sb.Append(Environment.NewLine + "Ekran kartı: " + string.Join(" · ", gpus.Distinct()));

        // Produces text such as "1920×1080 (ana) · 2560×1440".
        try { sb.Append(Environment.NewLine + "Ekranlar: " + string.Join(" · ", Screen.AllScreens.Select(s => $"{s.Bounds.Width}×{s.Bounds.Height}{(s.Primary ? " (ana)" : "")}"))); }
        catch { }

        sb.Append($" · Windows dili {System.Globalization.CultureInfo.CurrentUICulture.Name}");
        return sb.ToString();
    }

    /// <summary>Uygulamanın kendi tercihlerinin özeti.</summary>
    static string SettingsSummary()
    {
        var s = SettingsStore.Current;
        var provider = s.AiProvider;
        // When the model text is empty, only the provider name appears in the summary.
        var model = s.ModelFor(provider);
        return string.Join(" · ",
            "Welvavel dili " + s.Language,
            "yapay zekâ " + provider + (model.Length > 0 ? " / " + model : ""),
            $"sesli komut {(s.VoiceWake ? "açık" : "kapalı")} (model {s.VoiceModel}, dil {s.VoiceLanguage})",
            $"ekran kartı payı %{s.GpuShare}",
            "oyun modu " + (s.GameMode ? "açık" : "kapalı"),
            "dock " + s.DockSide,
            "premium " + (Premium.Active ? "açık" : "kapalı"),
            "hesap " + (string.IsNullOrEmpty(s.AccountId) ? "yok" : s.AccountProvider),
            $"mail hesabı {s.MailAccounts.Count}, takvim {s.Calendars.Count}, dock'ta {s.Apps.Count} uygulama");
    }
}
