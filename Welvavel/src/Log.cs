/*
 * Writes two text logs in the data folder. log.txt keeps Write lines across runs and is moved to
 * log.old.txt once it passes 1,000,000 bytes. The session file is started by StartSession and
 * receives Write, Trace and Op lines only after that start succeeds. Every file operation runs
 * under one lock, and IO errors are swallowed so logging never throws to callers. Once the session
 * file grows past its limit, it is cut down to the header plus its last part.
 */
using System.Text.Json;

namespace Welvavel;

static class Log
{
    /// <summary>
    /// Session is only called while this lock is held, so the counter and file appends never
    /// interleave.
    /// </summary>
    static readonly object Gate = new();

    // Her çalıştırmanın ayrıntılı kaydı oturum.txt'ye yazılır; yeni oturum başlarken
    // eskisi oturum.onceki.txt olarak kalır.
    public static string SessionFile => Paths.Of("oturum.txt");
    public static string PreviousSessionFile => Paths.Of("oturum.onceki.txt");

    /// <summary>
    /// Stays false until StartSession has written the header, so earlier session lines are dropped.
    /// </summary>
    static bool session;
    /// <summary>
    /// Counts string lengths plus 2 per line, not encoded bytes.
    /// </summary>
    static long sessionBytes;

    /// <summary>Sık gelen, oturum kaydına yazılmayan komutlar.</summary>
    static readonly HashSet<string> QuietOps = new(StringComparer.Ordinal)
    {
        "alive", "region", "log", "trace", "seen", "memLow", "warm", "dockTime", "captureThumb", "lyrics",
        "focus", "voiceState", "mailState", "aiStatus", "indexStatus", "recState", "premiumState",
        "winNotifyState", "calendarState", "gitState", "monitors", "chatSave", "noteSave",
        "chatList", "notesList", "captureList", "arecOptions", "voiceMics", "mailPrefetch",
        "finGet", "drop", "delta", "premiumRefresh", "convertCanvasDone",
    };

    /// <summary>Oturum başlar: bir önceki oturum oturum.onceki.txt olarak saklanır.</summary>
    public static void StartSession(string header)
    {
        lock (Gate)
        {
            try
            {
                // Overwriting keeps only one earlier session.
                if (File.Exists(SessionFile))
                    File.Move(SessionFile, PreviousSessionFile, overwrite: true);
                File.WriteAllText(SessionFile, header + Environment.NewLine + Environment.NewLine);
                sessionBytes = header.Length;
                session = true;
            }
            catch { }
        }
    }

    public static void Write(string area, string message)
    {
        lock (Gate)
        {
            try
            {
                var path = Paths.Of("log.txt");
                var fi = new FileInfo(path);
                // Only one older generation is kept; each rollover replaces log.old.txt.
                if (fi.Exists && fi.Length > 1_000_000)
                {
                    // 1 MB'ı geçen günlük eski günlüğe devredilir.
                    File.Move(path, Paths.Of("log.old.txt"), overwrite: true);
                }
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{area}] {message}{Environment.NewLine}");
            }
            catch { }
            // Runs even when the log.txt append failed, so the session file still gets the line.
            Session($"{DateTime.Now:HH:mm:ss.fff} [{area}] {message}");
        }
    }

    /// <summary>Yalnızca oturum kaydına yazılan satır.</summary>
    public static void Trace(string area, string message)
    {
        lock (Gate) Session($"{DateTime.Now:HH:mm:ss.fff} · {area}: {message}");
    }

    /// <summary>Panelden gelen komutu oturum kaydına yazar: yalnızca güvenli alanlar ve metnin uzunluğu.</summary>
    public static void Op(string cmd, JsonElement args)
    {
        if (!session || QuietOps.Contains(cmd)) return;
        var tail = new List<string>();
        if (args.ValueKind == JsonValueKind.Object)
        {
            if (cmd == "settings") // ayar değerleri yazılmaz: yalnızca hangi alanlar
                tail.Add(string.Join(", ", args.EnumerateObject().Select(p => p.Name)));
            else
                foreach (var key in SafeArgs)
                    if (args.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                    {
                        // Only the keys in SafeArgs with scalar values are written, each cut to 40
                        // characters plus "…".
                        var s = v.ToString();
                        tail.Add(key + "=" + (s.Length <= 40 ? s : s[..40] + "…"));
                    }
            // The text itself is never written, only its length.
            if (args.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String) tail.Add($"{t.GetString()!.Length} karakter");
        }
        // For example, command "open" with {"panel":"notes","text":"hello"} gives "open
        // (panel=notes, 5 karakter)".
        Trace("komut", tail.Count > 0 ? cmd + " (" + string.Join(", ", tail) + ")" : cmd);
    }

    /// <summary>
    /// The order of this array sets the order of the fields in the line.
    /// </summary>
    static readonly string[] SafeArgs = ["action", "provider", "kind", "panel", "model", "platform", "side", "on", "state", "level"];

    static void Session(string line)
    {
        if (!session) return;
        try
        {
            File.AppendAllText(SessionFile, line + Environment.NewLine);
            sessionBytes += line.Length + 2;
            if (sessionBytes > 6_000_000)
            {
                // Sınıra varınca başlık ve son 3 MB korunur, ortası kesilir.
                var all = File.ReadAllText(SessionFile);
                // The head runs through the first blank line after the header. The +4 covers two
                // line breaks when NewLine is CRLF.
                var head = all[..Math.Min(all.Length, Math.Max(0, all.IndexOf(Environment.NewLine + Environment.NewLine, StringComparison.Ordinal)) + 4)];
                var tail = all[^3_000_000..];
                tail = tail[(tail.IndexOf('\n') + 1)..]; // yarım kalan ilk satır atılır
                File.WriteAllText(SessionFile, head + "… (oturumun başı kısaltıldı)" + Environment.NewLine + tail);
                // The counter restarts from the kept text, so the trim repeats only after another
                // roughly 3,000,000 characters.
                sessionBytes = head.Length + tail.Length;
            }
        }
        catch { }
    }
}
