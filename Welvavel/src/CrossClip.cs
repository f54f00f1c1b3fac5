/*
 * Carries the clipboard between devices through CloudSync: a local copy of one small file or of
 * text is uploaded, and the other device's latest entry is pulled onto this clipboard. OnClipboard
 * reads and filters the local clipboard, stamps it with a "kind:hash" signature in lastSig, and
 * hands it to SendAsync, which uploads one entry at a time. FetchAsync runs when the user comes
 * back from being idle, when the session is unlocked, shortly after Start, or on demand. It skips
 * its own, stale or already-seen entries, saves received files under InDir, and sets the clipboard
 * on the UI thread. Both directions write lastSig, so content that was just received is not sent
 * back out.
 */
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Welvavel;

/// <summary>Panoyu cihazlar arasında taşır: bir cihazda kopyalanan metin ya da tek küçük
/// dosya, öbür cihazın panosuna düşer. Çalıştırılabilir dosya türleri taşınmaz.</summary>
static class CrossClip
{
    /// <summary>
    /// 2 MiB is 2,097,152 bytes. Files larger than this, and empty files, are never sent.
    /// </summary>
    const long MaxFile = 2 * 1024 * 1024;
    const int MaxText = 100_000;
    /// <summary>
    /// File bytes are uploaded in chunks of this size. A 2,097,152-byte file becomes 3 parts:
    /// 900,000, 900,000 and 297,152 bytes.
    /// </summary>
    const int PartSize = 900_000;

    /// <summary>Bundan eski bir pano kaydı kendiliğinden alınmaz.</summary>
    static readonly TimeSpan Fresh = TimeSpan.FromMinutes(30);

    /// <summary>
    /// lastLocal is the millisecond time of the last local copy sent, and automatic fetches ignore
    /// remote entries that are not newer than it. lastFetch limits automatic fetches to one per 15
    /// seconds.
    /// </summary>
    static long lastLocal, lastFetch;
    static bool fetching;
    /// <summary>
    /// Extensions are compared case-insensitively, on both the sending and the receiving side.
    /// </summary>
    static readonly HashSet<string> Blocked = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".msix", ".appx", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe",
        ".js", ".jse", ".wsf", ".wsh", ".scr", ".com", ".pif", ".dll", ".sys", ".lnk", ".url",
        ".reg", ".hta", ".cpl", ".msc", ".jar", ".appref-ms", ".iso", ".img", ".vhd", ".vhdx",
    };
    static readonly string InDir = Paths.Of("pano-gelen");
    /// <summary>
    /// Holds the signature of the last content sent or received. A matching signature stops repeat
    /// uploads.
    /// </summary>
    static string lastSig = "";
    /// <summary>
    /// A single slot, so uploads run one at a time.
    /// </summary>
    static readonly SemaphoreSlim sendGate = new(1, 1);

    public static bool On => SettingsStore.Current.CrossClip && Account.SignedIn && Account.Ready
        && Environment.GetEnvironmentVariable("WELVAVEL_NO_CLOUD") != "1";

    /// <summary>Başka cihazdan gelen pano: tür ("text"/"file") ve kısa gösterim.</summary>
    public static event Action<string, string>? Received;

    static bool wasIdle, hooked;
    static System.Windows.Forms.Timer? idleTimer;

    static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Takes the first 32 hex characters (128 bits) of SHA-256. It is used both for signatures and
    /// to check received file data.
    /// </summary>
    static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b))[..32];

    /// <summary>Olayları bir kez bağlar: boşta kalıştan dönüşte, oturum kilidi açılınca ve
    /// açılıştan kısa süre sonra buluttaki panoya bakılır.</summary>
    public static void Start()
    {
        // Start may be called more than once; the handlers are attached only the first time.
        if (hooked) return;
        hooked = true;

        // En az 30 sn boşta kalındıktan sonra kullanıcı geri dönünce bakılır.
        idleTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        // Runs every 2 seconds. For example, a tick that sees 45 s of idle time sets wasIdle, and
        // a later tick that sees under 3 s starts a fetch.
        idleTimer.Tick += (_, _) =>
        {
            if (!On) { wasIdle = false; return; }
            var idle = Native.IdleTime;
            if (idle >= TimeSpan.FromSeconds(30)) { wasIdle = true; return; }
            if (wasIdle && idle < TimeSpan.FromSeconds(3)) { wasIdle = false; _ = FetchAsync(false); }
        };
        idleTimer.Start();
        Microsoft.Win32.SystemEvents.SessionSwitch += (_, e) =>
        {
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock) Ui.Post(() => _ = FetchAsync(false));
        };
        // The fetch is posted to the UI thread 8 seconds after Start.
        Task.Delay(8000).ContinueWith(_ => Ui.Post(() => _ = FetchAsync(false)));
    }

    /// <summary>Yerel pano değişince içeriği öbür cihazlara gönderir: tek dosya ya da metin.</summary>
    public static void OnClipboard()
    {
        if (!On || ClipHistory.Ignoring) return;
        // Pano o an başka bir pencerede açıksa okuma kısa aralıklarla yeniden denenir.
        IDataObject? data = null;
        // Up to 4 attempts, with a 40 ms pause after each failure.
        for (int i = 0; i < 4 && data is null; i++)
        {
            try { data = Clipboard.GetDataObject(); }
            catch { Thread.Sleep(40); }
        }
        if (data is null) return;

        try
        {
            if (ClipHistory.IsPrivate(data)) return;

            string kind, text = "", name = "";
            byte[]? bytes = null;

            // A file drop takes priority over text, and only a single existing, non-blocked file
            // is accepted.
            if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files)
            {
                if (files.Length != 1 || !File.Exists(files[0]) || Blocked.Contains(Path.GetExtension(files[0]))) return;
                var fi = new FileInfo(files[0]);
                if (fi.Length == 0 || fi.Length > MaxFile) return;
                kind = "file";
                name = fi.Name;
                bytes = File.ReadAllBytes(fi.FullName);
            }
            else if (data.GetDataPresent(DataFormats.UnicodeText) && data.GetData(DataFormats.UnicodeText) is string s && s.Trim().Length > 0)
            {
                kind = "text";
                // Whitespace-only text is skipped. Longer text is cut to its first 100,000
                // characters.
                text = s.Length > MaxText ? s[..MaxText] : s;
            }
            else return;

            // Files are hashed by their bytes and text by its UTF-8 encoding, so text and file
            // signatures never collide.
            var sig = kind + ":" + Sha(bytes ?? Encoding.UTF8.GetBytes(text));
            // Skips content that is unchanged, including content FetchAsync has just placed on the
            // clipboard.
            if (sig == lastSig) return;
            lastSig = sig;
            // This stamp makes later automatic fetches ignore remote entries older than this copy.
            lastLocal = NowMs;
            _ = SendAsync(kind, text, name, bytes, lastLocal, sig);
        }
        catch (Exception e)
        {
            Log.Write("pano", "diğer bilgisayarlar: okunamadı: " + e.Message);
        }
    }

    static async Task SendAsync(string kind, string text, string name, byte[]? data, long t, string sig)
    {
        // Sends that queue behind the gate are checked again after they get in. Only the newest
        // signature is uploaded.
        await sendGate.WaitAsync();
        try
        {
            if (sig != lastSig) return; // yazarken yeni bir şey kopyalandı — onu gönder, eskisini değil
            var parts = new List<byte[]>();
            if (data is not null)
                for (int i = 0; i < data.Length; i += PartSize)
                    parts.Add(data[i..Math.Min(data.Length, i + PartSize)]);
            // The header holds the metadata. For text, "size" is a character count and "sha" is
            // empty. For files, "text" is empty and the bytes travel as parts.
            await CloudSync.ClipPutAsync(new JsonObject
            {
                ["dev"] = CloudSync.MyDevice, ["devName"] = CloudSync.DeviceName,
                ["t"] = t, ["kind"] = kind, ["text"] = text, ["name"] = name,
                ["size"] = data?.Length ?? text.Length, ["parts"] = parts.Count,
                ["sha"] = data is null ? "" : Sha(data),
            }, parts);
            Log.Write("pano", $"diğer bilgisayarlara: {kind} ({data?.Length ?? text.Length} {(data is null ? "harf" : "bayt")})");
        }
        catch (Exception e)
        {
            Log.Write("pano", "diğer bilgisayarlara gönderilemedi: " + e.Message);
        }
        finally { sendGate.Release(); }
    }

    /// <summary>
    /// Returns the applied text or file name, or null when nothing was applied. Setting manual
    /// skips the 15-second throttle and the freshness checks.
    /// </summary>
    public static async Task<string?> FetchAsync(bool manual)
    {
        // The fetching flag stops a second fetch while one is still running.
        if (!On || fetching) return null;
        if (!manual && NowMs - lastFetch < 15_000) return null;

        fetching = true; lastFetch = NowMs;
        try
        {
            var head = await CloudSync.ClipGetAsync();
            // Entries uploaded by this device are ignored.
            if (head is null || head["dev"]?.GetValue<string>() == CloudSync.MyDevice) return null;

            var t = head["t"]?.GetValue<long>() ?? 0;
            if (!manual)
            {
                // The entry's t must be newer than CrossClipSeen and than lastLocal, and no older
                // than 1,800,000 ms.
                if (t <= SettingsStore.Current.CrossClipSeen || t <= lastLocal || NowMs - t > Fresh.TotalMilliseconds) return null;
            }
            // Math.Max keeps the seen mark from moving backwards, even when a manual fetch applies
            // an older entry.
            SettingsStore.Update(s => s.CrossClipSeen = Math.Max(s.CrossClipSeen, t));
            var from = head["devName"]?.GetValue<string>() ?? "";

            if (head["kind"]?.GetValue<string>() == "file")
            {
                var data = await CloudSync.ClipPartsAsync((int)(head["parts"]?.GetValue<long>() ?? 0));
                // Empty data, or data whose hash differs from the header, is dropped.
                if (data.Length == 0 || Sha(data) != head["sha"]?.GetValue<string>()) return null;
                // The sender's name is cleaned and its extension is checked against Blocked again
                // on this side.
                var name = SafeName(head["name"]?.GetValue<string>() ?? "dosya");
                if (Blocked.Contains(Path.GetExtension(name))) return null;
                Directory.CreateDirectory(InDir);
                // Bir haftadan eski gelen dosyalar silinir.
                foreach (var f in new DirectoryInfo(InDir).GetFiles().Where(x => x.LastWriteTime < DateTime.Now.AddDays(-7)))
                    try { f.Delete(); } catch { }
                var path = Unique(Path.Combine(InDir, name));
                await File.WriteAllBytesAsync(path, data);
                // Setting lastSig before the clipboard write makes the resulting OnClipboard call
                // see a matching signature, so nothing is re-sent.
                lastSig = "file:" + Sha(data);
                Ui.Post(() =>
                {
                    // If every clipboard attempt fails, nothing is logged or raised, but the name
                    // is still returned.
                    if (!Set(() => { var drop = new StringCollection(); drop.Add(path); Clipboard.SetFileDropList(drop); })) return;
                    Log.Write("pano", $"diğer bilgisayardan dosya ({from}): {data.Length} bayt");
                    Received?.Invoke("file", name);
                });
                return name;
            }
            else
            {
                var text = head["text"]?.GetValue<string>() ?? "";
                if (text.Length == 0) return null;
                // Same echo guard as for files, using the same UTF-8 hashing that OnClipboard
                // uses.
                lastSig = "text:" + Sha(Encoding.UTF8.GetBytes(text));
                Ui.Post(() =>
                {
                    if (!Set(() => Clipboard.SetText(text))) return;
                    Log.Write("pano", $"diğer bilgisayardan yazı ({from}): {text.Length} harf");
                    // The preview is the first 80 characters plus an ellipsis.
                    Received?.Invoke("text", text.Length > 80 ? text[..80] + "…" : text);
                });
                return text;
            }
        }
        catch (Exception e)
        {
            Log.Write("pano", "diğer bilgisayardan alınamadı: " + e.Message);
            return null;
        }
        finally { fetching = false; }
    }

    /// <summary>
    /// Makes up to 5 attempts with 60 ms pauses. It returns false when all of them throw.
    /// </summary>
    static bool Set(Action set)
    {
        for (int i = 0; i < 5; i++)
        {
            try { set(); return true; }
            catch { Thread.Sleep(60); }
        }
        return false;
    }

    /// <summary>
    /// Folder parts are removed, invalid characters become '_', leading dots are trimmed, and
    /// trailing dots and spaces are trimmed. For example, "../..x.txt." becomes "x.txt". An empty
    /// result becomes "dosya", and names over 120 characters keep their last 120, which preserves
    /// the extension.
    /// </summary>
    static string SafeName(string name)
    {
        name = Path.GetFileName(name);
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim().TrimStart('.').TrimEnd('.', ' ');
        return name.Length == 0 ? "dosya" : name.Length > 120 ? name[^120..] : name;
    }

    /// <summary>
    /// Adds a counter starting at 2: when "a.txt" exists, it tries "a (2).txt", then "a (3).txt",
    /// and returns the first free path.
    /// </summary>
    internal static string Unique(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            var p = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(p)) return p;
        }
    }
}
