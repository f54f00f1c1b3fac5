/*
 * Runs the claude command-line tool as a long-lived child process that exchanges newline-delimited
 * JSON over stdin and stdout, and streams each answer to the caller through an emit callback. Warm
 * and AskAsync share one Worker under the gate lock. They reuse it only when it is alive, its
 * model-plus-prompt key still matches and it belongs to the requested session; otherwise it is
 * killed and respawned. A generation counter lets Cancel or a newer AskAsync invalidate a turn in
 * flight, whose reads and Finish calls then stop. FindExe locates the executable, and LoginAsync,
 * LoggedInAsync and AuthAsync drive the tool's auth subcommands apart from chat turns.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace Welvavel;

// "Claude Code'a giriş" yöntemi: arka planda Anthropic Claude'un resmî komut satırı aracı çalışır
// ve kullanıcı hesabıyla (OAuth) konuşur, kendi sohbetlerine dokunmadan.
// Araç açık tutulur (ısıtılmış): yazı başlayınca hazır bulur, süreç açılma gecikmesi neredeyse hissedilmez.
//
// İsteklerde ayar kaynağı olarak yalnız `--setting-sources project` verilir; araç kendi boş çalışma klasöründe çalışır.
sealed partial class ClaudeService
{
    /// <summary>
    /// Session id of the latest turn, copied from the worker by AskAsync; NewChat clears it.
    /// </summary>
    private string? sessionId;
    /// <summary>
    /// Raised by Cancel and by each AskAsync. A turn keeps the value it started with and stops
    /// emitting or finishing as soon as the counter has moved on.
    /// </summary>
    private int generation;
    /// <summary>
    /// The one warm process, shared by Warm, AskAsync, Finish, Cancel and the idle timer; it is
    /// replaced or cleared only while gate is held.
    /// </summary>
    private Worker? worker;
    /// <summary>
    /// True from the moment AskAsync hands a worker a question until Finish or Cancel; while it is
    /// set, Warm and the idle timer leave the worker alone.
    /// </summary>
    private bool turn;
    private readonly object gate = new();
    public bool Busy => turn;
    public bool KeepWarm { get; init; } = true;

    /// <summary>
    /// Cancel runs first so a running turn is killed before the session is dropped; the next
    /// AskAsync without a session then gets a fresh worker.
    /// </summary>
    public void NewChat() { Cancel(); sessionId = null; }

    // Aynı sohbeti masaüstündeki Claude uygulamasında da gösterir.
    public async Task<bool> OpenInDesktopAsync(string session)
    {
        var exe = FindExe();
        if (exe is null || string.IsNullOrEmpty(session)) return false;
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Paths.Of("claude"), RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in new[] { "--desktop", "--resume", session }) psi.ArgumentList.Add(a);
            // The CLAUDECODE variable is removed from the inherited environment here, as in every
            // launch in this class.
            psi.Environment.Remove("CLAUDECODE");
            using var p = Process.Start(psi);
            if (p is null) return false;
            // WaitForExit blocks, so it runs on the thread pool; if 8000 ms pass without an exit,
            // done is false and the launch counts as a success.
            var done = await Task.Run(() => p.WaitForExit(8000));
            var ok = !done || p.ExitCode == 0;   // zaman aşımı: devir talebi kabul edildiyse yeni sürecin açılması yeterlidir
            // The failure branch is reached only when the process has exited with a nonzero code,
            // so ExitCode is readable and stderr can be read to its end.
            var detail = ok ? "sohbet Claude masaüstünde açıldı"
                : $"masaüstünde açılamadı (çıkış {p.ExitCode}): {Trim(await p.StandardError.ReadToEndAsync(), 200)}";
            Log.Write("claude", detail);
            return ok;
        }
        catch (Exception e) { Log.Write("claude", $"masaüstünde açılamadı: {e.Message}"); return false; }
    }

    /// <summary>
    /// Raises generation even when no turn is running, so any pending turn's checks fail. The
    /// worker is killed only mid-turn, so an idle warm worker survives a cancel.
    /// </summary>
    public void Cancel()
    {
        generation++;
        lock (gate)
        {
            if (!turn) return;
            worker?.Kill(); worker = null; turn = false;
        }
    }

    // Hazır kabuğun hangi model ve istemle açıldığını belirler.
    static string KeyNow() => SettingsStore.Current.ModelFor("claude")
                              + "\n" + Persona.Prompt("claude");

    // Yazı başlayınca çağrılır. Hazır kabuk uygunsa dokunmaz, değilse yenisini kurar.
    // Tur sırasında atlanır. session null ise ayrı bir temiz kabuk tutulur.
    public void Warm(string? session)
    {
        if (!KeepWarm) return;
        var exe = FindExe();
        if (exe is null) return;
        lock (gate)
        {
            if (turn) return;
            // An empty session asks for a new conversation, which only a worker still marked Fresh
            // can serve: spawned with --session-id and never asked anything.
            var fresh = string.IsNullOrEmpty(session);
            var w = worker;
            if (w is { Alive: true } && w.Key == KeyNow() && (fresh ? w.Fresh : w.Session == session))
            { w.Used = DateTime.UtcNow; return; }   // zaten hazır
            // Otherwise the worker is replaced, and a new conversation gets a new GUID as its
            // session id. If Spawn fails, worker becomes null and the next AskAsync tries to spawn
            // again.
            worker?.Kill();
            worker = Spawn(exe, fresh ? Guid.NewGuid().ToString() : session!, fresh);
            ArmIdle();
        }
    }

    // Araçla bu kadar süre konuşulmadıysa kapatılır.
    // Denetleyici arkada çalışır.
    private System.Threading.Timer? idle;
    /// <summary>
    /// Creates the timer only once through ??=. On every one-minute tick it kills the worker if no
    /// turn is running and Used is more than 15 minutes old; a worker last used 16 minutes ago goes
    /// at the next tick.
    /// </summary>
    private void ArmIdle()
    {
        idle ??= new System.Threading.Timer(_ =>
        {
            lock (gate)
            {
                if (turn) return;
                var w = worker; if (w is null) return;
                if (DateTime.UtcNow - w.Used > TimeSpan.FromMinutes(15)) { w.Kill(); worker = null; }
            }
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Starts the tool in stream-json mode on the given session and returns a Worker whose Lines
    /// channel receives stdout JSON lines and whose Err buffer collects stderr; returns null if the
    /// process cannot start.
    /// </summary>
    private Worker? Spawn(string exe, string session, bool fresh)
    {
        var s = SettingsStore.Current;
        var dir = Paths.Of("claude");
        Directory.CreateDirectory(dir);

        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8, UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = dir
        };
        var prompt = Persona.Prompt("claude");   // kabuk başına bir kez, komut satırı argümanı olarak
        // Tools are limited to WebSearch and WebFetch with permission mode dontAsk; effort is
        // "low" when ClaudeStyle is "code" and "medium" otherwise.
        foreach (var a in new[] { "-p", "--input-format", "stream-json", "--output-format", "stream-json",
            "--verbose", "--include-partial-messages", "--model", s.ModelFor("claude"),
            "--tools", "WebSearch,WebFetch", "--allowedTools", "WebSearch,WebFetch",
            "--permission-mode", "dontAsk", "--strict-mcp-config",
            "--disable-slash-commands", "--system-prompt", prompt,
            "--effort", s.ClaudeStyle == "code" ? "low" : "medium",
            "--setting-sources", "project" }) psi.ArgumentList.Add(a);
        // A fresh worker creates the conversation under the given id, while any other worker
        // resumes it; a resume of an unknown session surfaces later as "resume-failed" in
        // TurnAsync.
        psi.ArgumentList.Add(fresh ? "--session-id" : "--resume");
        psi.ArgumentList.Add(session);
        psi.Environment.Remove("CLAUDECODE");
        psi.Environment["CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"] = "1";

        Process p;
        try { p = Process.Start(psi) ?? throw new InvalidOperationException("başlatılamadı"); }
        catch (Exception e) { Log.Write("claude", $"başlatılamadı: {e.Message}"); return null; }

        // Key is built the same way as KeyNow but from the values read at spawn time, so a later
        // model or prompt change makes Warm and AskAsync treat this worker as stale.
        var w = new Worker { P = p, Session = session, Key = s.ModelFor("claude") + "\n" + prompt, Fresh = fresh };
        _ = Task.Run(async () =>   // stdout: olayları satır satır okuyan arka plan görevi
        {
            // Only lines starting with '{' are queued, so blank or plain-text output is skipped.
            // When stdout ends or fails, the channel is completed so the turn's reader sees the
            // output has ended.
            try { string? l; while ((l = await p.StandardOutput.ReadLineAsync()) is not null) if (l.Length > 0 && l[0] == '{') w.Lines.Writer.TryWrite(l); } catch { }
            w.Lines.Writer.TryComplete();
        });
        // Stderr is read continuously; Err is locked because TurnAsync clears and reads it from
        // another thread.
        _ = Task.Run(async () => { try { string? l; while ((l = await p.StandardError.ReadLineAsync()) is not null) lock (w.Err) w.Err.AppendLine(l); } catch { } });
        return w;
    }

    // İsteği açık tutulan sürece gönderir, cevabı akarak bildirir.
    public async Task AskAsync(string question, string context, string? session, string recap,
        Action<string, object?> emit, IReadOnlyList<string>? images = null)
    {
        // Cancel and then ++generation: any earlier turn sees a changed generation and stops, and
        // this turn's myGen becomes the current value.
        Cancel();

        int myGen = ++generation;
        if (FindExe() is not { } exe)
        { emit("error", new { reason = "login", message = L.T("Claude'a henüz giriş yapmadın. \"Claude ile giriş yap\"a bas; gerekirse Welvavel aracı kendisi indirir.", "You haven't signed in to Claude yet. Press \"Sign in with Claude\"; Welvavel downloads the tool itself if needed.") }); return; }
        bool fresh = string.IsNullOrEmpty(session);
        // At most two attempts. The second runs only when the first returns "resume-failed", and
        // then it runs as a new conversation.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            Worker? w;
            bool reused;
            lock (gate)
            {
                // Same reuse rule as Warm; when it holds, the worker is passed on to TurnAsync as
                // already waiting.
                reused = worker is { Alive: true } && worker.Key == KeyNow()
                    && (fresh ? worker.Fresh : worker.Session == session);
                if (!reused)
                {
                    worker?.Kill();
                    worker = Spawn(exe, fresh ? Guid.NewGuid().ToString() : session!, fresh);
                }
                w = worker;
                // Clearing Fresh marks the worker as holding a conversation, so Warm no longer
                // offers it for a new chat; refreshing Used and arming the timer keep it from
                // being idled out right away.
                if (w is not null) { turn = true; w.Fresh = false; w.Used = DateTime.UtcNow; ArmIdle(); }
            }
            if (w is null) { emit("error", new { reason = "start", message = L.T("Claude başlatılamadı.", "Couldn't start Claude.") }); return; }

            sessionId = w.Session;
            emit("session", sessionId);
            // The recap is added only when starting a new conversation and only if it is
            // non-empty; context "A" with recap "B" becomes "A\nB".
            string outcome = await TurnAsync(w, question, fresh && recap.Length > 0 ? context + "\n" + recap : context, fresh, reused, myGen, emit, images);
            if (outcome != "resume-failed") return;
            // Kayıtlı sohbet araçta yok; yeni bir sohbetle bir kez daha denenir.
            fresh = true; session = null;
        }
    }

    private void Finish(int myGen, Worker w, bool ok)
    {
        lock (gate)
        {
            if (myGen != generation) return;
            turn = false;
            if (!KeepWarm || !ok) { w.Kill(); if (worker == w) worker = null; }
        }
    }

    // Hatalı süreç atılır.
    private async Task<string> TurnAsync(Worker w, string question, string context, bool fresh,
                                                bool ready, int myGen, Action<string, object?> emit,
                                                IReadOnlyList<string>? images)
    {
        // Sends one user message, then reads events until a result event, the four-minute timeout
        // or the end of stdout; returns "ok", "error", "cancelled" or "resume-failed".
        var started = DateTime.UtcNow;
        // Stderr is cleared first, so the error matching below only sees output from this turn.
        lock (w.Err) w.Err.Clear();
        Log.Write("claude", $"soru gönderildi ({(fresh ? "yeni sohbet" : "devam")}, {question.Length} karakter{(ready ? ", hazır bekliyordu" : "")})");

        // A failed write is only logged; the read loop below still runs.
        try
        {
            // Görseller metinden önce gider.
            object content = $"{context}\n\n{question}";
            if (images is { Count: > 0 })
            {
                var parts = new List<object>();
                foreach (var p in images)
                {
                    var mime = Attachments.Mime(p);
                    parts.Add(new { type = "image", source = new { type = "base64", media_type = mime,
                        data = Convert.ToBase64String(await File.ReadAllBytesAsync(p)) } });
                }
                // At this point content still holds the plain string built above, and it becomes
                // the last element after the images.
                parts.Add(new { type = "text", text = (string)content });
                content = parts;
            }
            // One JSON line per message, shaped {type:"user", message:{role:"user", content}},
            // where content is either a string or an array of image parts followed by one text
            // part.
            await w.P.StandardInput.WriteLineAsync(JsonSerializer.Serialize(
                new { type = "user", message = new { role = "user", content } }));
            await w.P.StandardInput.FlushAsync();
        }
        catch (Exception e) { Log.Write("claude", $"soru yazılamadı: {e.Message}"); }

        // The model remembered from this worker's earlier init event is emitted up front, so a
        // reused worker reports it before any new event arrives.
        if (w.Model.Length > 0) emit("model", w.Model);

        var stream = new StringBuilder();
        string? result = null;
        bool isError = false, finished = false;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(4));   // en uzun yanıtlar birkaç dk sürer
            while (true)
            {
                // Queued lines are drained without awaiting; the loop waits only when the channel
                // is empty, and after a result event it reads nothing more.
                if (!finished && w.Lines.Reader.TryRead(out var line))
                {
                    // Checked for every line, so a cancelled or superseded turn stops emitting at
                    // once, without calling Finish.
                    if (myGen != generation) return "cancelled";
                    JsonElement ev;
                    // Lines that are not valid JSON are skipped.
                    try { ev = JsonDocument.Parse(line).RootElement; } catch { continue; }
                    switch (Json.Str(ev, "type"))
                    {
                        case "system":
                            if (Json.Str(ev, "subtype") == "init" && Json.Str(ev, "model").Length > 0)
                            { w.Model = Json.Str(ev, "model"); emit("model", w.Model); }
                            break;
                        // Text deltas are added to the stream and emitted, tool starts are
                        // reported by name, and a message_start after some text inserts a blank
                        // line so separate assistant messages do not run together: "abc" becomes
                        // "abc\n\n", while text already ending in "\n\n" is left alone.
                        case "stream_event":
                            var e = Json.Obj(ev, "event");
                            var et = Json.Str(e, "type");
                            if (et == "content_block_delta" && Json.Str(Json.Obj(e, "delta"), "type") == "text_delta")
                            { var t = Json.Str(Json.Obj(e, "delta"), "text"); stream.Append(t); emit("delta", t); }
                            else if (et == "content_block_start" && Json.Str(Json.Obj(e, "content_block"), "type") is "tool_use" or "server_tool_use")
                                emit("tool", Json.Str(Json.Obj(e, "content_block"), "name"));
                            else if (et == "message_start" && stream.Length > 0 && !stream.ToString().EndsWith("\n\n"))
                            { stream.Append("\n\n"); emit("delta", "\n\n"); }
                            break;
                        case "result":
                            finished = true;
                            // When present, the result text is preferred over the streamed text
                            // when the answer is assembled below.
                            result = Json.Str(ev, "result");
                            isError = ev.TryGetProperty("is_error", out var ie) && ie.ValueKind == JsonValueKind.True;
                            break;
                    }
                    continue;
                }
                // WaitToReadAsync returns false once the stdout reader has completed the channel,
                // which ends the loop; when the four-minute token fires it throws instead.
                if (finished || !await w.Lines.Reader.WaitToReadAsync(cts.Token)) break;
            }
        }
        catch (OperationCanceledException)
        {
            // A timeout that arrives after a cancel is treated as a cancel; otherwise the worker
            // is discarded and a timeout error is emitted.
            if (myGen != generation) return "cancelled";
            Finish(myGen, w, false);
            emit("error", new { reason = "timeout", message = L.T("Cevap çok uzun sürdü, yarıda kestim.", "The answer took too long, so I stopped it.") });
            return "error";
        }
        catch (Exception e) { Log.Write("claude", $"okuma hatası: {e.Message}"); }

        if (myGen != generation) return "cancelled";
        // Without a result event, the process gets up to 3 seconds to exit before stderr is read.
        if (!finished) try { await w.P.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); } catch { }

        string err; lock (w.Err) err = w.Err.ToString().Trim();
        var answer = (result ?? stream.ToString()).Trim();
        double secs = (DateTime.UtcNow - started).TotalSeconds;

        // A resumed session that produced no result and whose output mentions a missing
        // conversation or session is reported as "resume-failed" without emitting an error, so
        // AskAsync retries it as a new conversation.
        if (!fresh && !finished && Regex.IsMatch(err + answer, @"No conversation found|session.*not found", RegexOptions.IgnoreCase))
        { Finish(myGen, w, false); return "resume-failed"; }

        // Any run flagged is_error or ending without a result kills the worker. The detail text is
        // then sorted into a login, a limit or a generic error, checked in that order.
        if (isError || !finished)
        {
            var detail = answer + "\n" + err;
            Log.Write("claude", $"hata ({secs:0.0} sn, {(w.Alive ? "süreç açık" : $"çıkış {SafeExit(w.P)}")}): {Trim(detail, 400)}");
            Finish(myGen, w, false);
            // Auth-looking failures also set ClaudeOk to false, writing settings only when it is
            // not already false.
            if (Regex.IsMatch(detail, @"not logged in|/login|invalid api key|oauth token|authentication|please log in|unauthorized|401", RegexOptions.IgnoreCase))
            {
                if (SettingsStore.Current.ClaudeOk != false) SettingsStore.Update(x => x.ClaudeOk = false);
                emit("error", new { reason = "login", message = L.T("Claude hesabına bağlı değilim. Ayarlar → Yapay zekâ → Claude → \"Claude ile giriş yap\" ile bir kere giriş yapman yeterli.", "I'm not connected to your Claude account. Just sign in once via Settings → AI → Claude → \"Sign in with Claude\".") });
            }
            else if (Regex.IsMatch(detail, @"session limit|usage limit|rate limit|limit reached|hit your|429|overloaded", RegexOptions.IgnoreCase))
            {
                // Captures the text after "reset" or "resets" up to a newline or '·'. For example
                // "resets 5pm (UTC)." yields "5pm (UTC).", which is then trimmed and stripped of
                // its trailing period.
                var m = Regex.Match(detail, @"resets?\s+([^\n·]+)", RegexOptions.IgnoreCase);
                emit("error", new
                {
                    reason = "limit",
                    message = L.T("Claude kullanım sınırına geldin.", "You've hit your Claude usage limit.")
                            + (m.Success ? L.T($" Sınır {m.Groups[1].Value.Trim().TrimEnd('.')} sıfırlanıyor.", $" The limit resets {m.Groups[1].Value.Trim().TrimEnd('.')}.") : L.T(" Biraz sonra tekrar dener misin?", " Could you try again in a bit?"))
                            + L.T(" Bu arada Ayarlar → Yapay zekâ'dan başka bir yapay zekâya geçebilirsin.", " Meanwhile you can switch to another AI in Settings → AI.")
                });
            }
            else emit("error", new { reason = "failed", message = string.IsNullOrWhiteSpace(detail) ? "Claude cevap vermedi." : Trim(detail, 300) });
            return "error";
        }

        Log.Write("claude", $"cevap geldi ({secs:0.0} sn, {answer.Length} karakter)");
        // ClaudeOk is written only when it is not already true, so settings are not updated on
        // every answer.
        if (SettingsStore.Current.ClaudeOk != true) SettingsStore.Update(x => x.ClaudeOk = true);
        // A successful turn keeps the worker alive when KeepWarm is on.
        Finish(myGen, w, true);
        emit("done", answer);
        return "ok";
    }

    private static string SafeExit(Process p) { try { return p.ExitCode.ToString(); } catch { return "?"; } }
    /// <summary>
    /// Trims whitespace, then cuts to max characters and adds an ellipsis: Trim("abcdef", 3) gives
    /// "abc…".
    /// </summary>
    private static string Trim(string s, int max) { s = s.Trim(); return s.Length <= max ? s : s[..max] + "…"; }

    /// <summary>
    /// Extracts [[name|args]] markers from text. Names are lowercased and args are split on '|' and
    /// trimmed, except for "komut", whose whole argument is kept as one trimmed string. "[[Foo|x |
    /// y]]" gives ("foo", ["x","y"]), "[[komut|a|b]]" gives ("komut", ["a|b"]) and "[[foo]]" gives
    /// ("foo", [""]).
    /// </summary>
    public static List<(string Name, string[] Args)> Actions(string text)
    {
        var list = new List<(string, string[])>();
        foreach (Match m in ActionRegex().Matches(text))
        {
            var name = m.Groups[1].Value.ToLowerInvariant();
            var argRaw = m.Groups[2].Value;
            list.Add((name, name == "komut" ? new[] { argRaw.Trim() } : argRaw.Split('|').Select(x => x.Trim()).ToArray()));
        }
        return list;
    }

    /// <summary>
    /// Names are letters only, Turkish letters included; the argument part is matched lazily up to
    /// the first "]]" and cannot span a newline.
    /// </summary>
    [GeneratedRegex(@"\[\[([a-zA-ZçğıöşüÇĞİÖŞÜ]+)(?:\|(.*?))?\]\]")]
    private static partial Regex ActionRegex();

    // ---- araç yerleri -----------------------------------------------------

    private static string? cachedExe;
    /// <summary>
    /// While no tool is found, FindExe returns null without rescanning until this moment, one
    /// minute after the last failed search.
    /// </summary>
    private static DateTime missingUntil;

    // Birden fazla kurulu araç varsa en yeni sürüm seçilir.
    public static string? FindExe(bool refresh = false)
    {
        var custom = SettingsStore.Current.ClaudePath;
        if (!string.IsNullOrWhiteSpace(custom) && File.Exists(custom)) return custom;   // kullanıcının elle seçtiği yol önce gelir
        // The cached path is used as long as its file still exists; refresh bypasses both this
        // cache and the missing-tool wait below.
        if (!refresh && cachedExe is not null && File.Exists(cachedExe)) return cachedExe;
        if (!refresh && cachedExe is null && DateTime.UtcNow < missingUntil) return null;

        var found = new List<(string Path, Version Ver, DateTime Modified)>();
        // Only subfolders whose names parse as a Version are searched, each one recursively for
        // claude.exe; any error during a scan is ignored.
        void Scan(string root)
        {
            try
            {
                if (!Directory.Exists(root)) return;
                foreach (var d in Directory.EnumerateDirectories(root))
                {
                    if (!Version.TryParse(Path.GetFileName(d), out var ver)) continue;
                    foreach (var f in Directory.EnumerateFiles(d, "claude.exe", SearchOption.AllDirectories))
                        found.Add((f, ver, File.GetLastWriteTimeUtc(f)));
                }
            }
            catch { }
        }
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Scan(Path.Combine(roaming, "Claude", "claude-code"));
        try
        {
            var packages = Path.Combine(local, "Packages");   // masaüstü uygulaması bunu paketli tutar
            if (Directory.Exists(packages))
                foreach (var pkg in Directory.EnumerateDirectories(packages, "Claude_*"))
                    Scan(Path.Combine(pkg, "LocalCache", "Roaming", "Claude", "claude-code"));
        }
        catch { }
        // The highest version wins and ties go to the newest write time. Because folder names are
        // compared as versions, 2.0.10 beats 2.0.9.
        var best = found.OrderByDescending(f => f.Ver).ThenByDescending(f => f.Modified).Select(f => f.Path).FirstOrDefault();

        // Fallbacks run in this order when no versioned install is found: ~/.local/bin, then the
        // first PATH entry that holds claude.exe, then AgentTools.ClaudeExe.
        if (best is null)
        {
            var dotBin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "claude.exe");
            if (File.Exists(dotBin)) best = dotBin;
        }
        if (best is null)
        {
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            { try { var c = Path.Combine(dir.Trim(), "claude.exe"); if (File.Exists(c)) { best = c; break; } } catch { } }
        }
        if (best is null && File.Exists(AgentTools.ClaudeExe)) best = AgentTools.ClaudeExe;

        cachedExe = best;
        missingUntil = best is null ? DateTime.UtcNow.AddMinutes(1) : default;
        return best;
    }

    // Claude'a giriş yapar. Araç yoksa önce indirir.
    public static async Task LoginAsync(Action<string, string?> progress, CancellationToken ct)
    {
        // refresh forces a rescan, so a tool installed since the last search is found.
        var exe = FindExe(true);
        if (exe is null) { await AgentTools.EnsureClaudeAsync(t => progress(t, null), ct); exe = FindExe(true) ?? throw new InvalidOperationException(L.T("Claude aracı kurulamadı.", "Couldn't set up the Claude tool.")); }

        progress(L.T("Claude girişi hazırlanıyor…", "Preparing Claude sign-in…"), null);
        // When the status check already reports a login, no terminal is started.
        if (await LoggedInAsync() == true) { MarkLoggedIn(); return; }

        Directory.CreateDirectory(Paths.Of("claude"));
        using var term = PseudoConsole.Start(exe, Paths.Of("claude"), "auth login", 2000, 60);
        // The clipboard is recorded before login so that only a value copied afterwards can be
        // taken as the code.
        var clipBefore = await AgentTools.Clip();
        string? url = null, sentCode = null;
        var lastCheck = DateTime.UtcNow;
        var deadline = DateTime.UtcNow.AddMinutes(15);

        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(500, ct);
            var text = term.Text;

            // The first matching authorize URL in the terminal text is stored and passed to
            // progress; later matches are ignored.
            if (url is null && Regex.Match(text, @"https://\S*(?:claude\.(?:ai|com)|anthropic\.com)/\S*oauth/authorize\S+") is { Success: true } m)
            {
                url = m.Value;
                progress(L.T("Tarayıcıda Claude hesabınla giriş yap ve izin ver. Sayfa bir kod gösterirse \"Copy Code\"a basman yeter.",
                             "Sign in with your Claude account in the browser and allow access. If the page shows a code, just press \"Copy Code\"."), url);
            }

            if (url is not null && text.Contains("code", StringComparison.OrdinalIgnoreCase))
            {
                var clip = await AgentTools.Clip();
                // A new clipboard value in the form of 16 or more characters, '#', then 8 or more
                // characters is typed with Enter. sentCode stops the same value from being sent
                // twice.
                if (clip != clipBefore && clip != sentCode && Regex.IsMatch(clip, @"^[A-Za-z0-9_\-]{16,}#[A-Za-z0-9_\-]{8,}$"))
                {
                    sentCode = clip;
                    term.Write(clip + "\r");
                    progress(L.T("Kodu aldım, bağlanıyorum…", "Got the code, connecting…"), null);
                }
            }

            // Login status is checked every 3 seconds or as soon as the terminal exits; if it has
            // exited without a login, the attempt fails.
            if (term.HasExited || (DateTime.UtcNow - lastCheck) > TimeSpan.FromSeconds(3))
            {
                lastCheck = DateTime.UtcNow;
                if (await LoggedInAsync() == true) { MarkLoggedIn(); return; }
                if (term.HasExited) throw new InvalidOperationException(L.T("Claude girişi tamamlanmadı. Tekrar dene.", "Claude sign-in didn't complete. Try again."));
            }
        }
        throw new InvalidOperationException(L.T("Claude girişi 15 dakika içinde tamamlanmadı. Tekrar dene.", "Claude sign-in didn't complete within 15 minutes. Try again."));
    }

    // Bilinmiyorsa null döner.
    public static async Task<bool?> LoggedInAsync()
    {
        var json = await AuthAsync("status", "--json");
        // A missing tool, a failed command or unparsable output gives null, so callers compare the
        // result with == true.
        try { return json is null ? null : JsonDocument.Parse(json).RootElement is var e && Json.Bool(e, "loggedIn"); }
        catch { return null; }
    }

    public static Task LogoutAsync() => AuthAsync("logout");

    /// <summary>
    /// Runs "auth" plus args and returns stdout, or null when the tool is missing or anything
    /// fails. Output must arrive within 10 s and the exit within 5 s more; a process still running
    /// afterwards has its whole tree killed.
    /// </summary>
    private static async Task<string?> AuthAsync(params string[] args)
    {
        var exe = FindExe();
        if (exe is null) return null;
        try
        {
            Directory.CreateDirectory(Paths.Of("claude"));
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Paths.Of("claude") };
            psi.ArgumentList.Add("auth");
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment.Remove("CLAUDECODE");
            using var p = Process.Start(psi);
            if (p is null) return null;
            try
            {
                var stdout = await p.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(10));
                await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
                return stdout;
            }
            finally { try { if (!p.HasExited) p.Kill(true); } catch { } }
        }
        catch (Exception e) { Log.Write("claude", $"auth {string.Join(' ', args)}: {e.Message}"); return null; }
    }

    internal static void MarkLoggedIn()
    {
        if (SettingsStore.Current.ClaudeOk != true) SettingsStore.Update(x => x.ClaudeOk = true);
        Log.Write("claude", "giriş yapıldı");
    }

    /// <summary>
    /// One spawned process with its session and key. Lines and Err are filled by the reader tasks
    /// from Spawn, and Alive and Kill swallow exceptions, so a process whose state cannot be read
    /// counts as not alive.
    /// </summary>
    private sealed class Worker
    {
        public required Process P;
        public required string Session;
        public required string Key;
        /// <summary>
        /// True only until the first question is sent to the worker.
        /// </summary>
        public bool Fresh;
        public bool Alive { get { try { return !P.HasExited; } catch { return false; } } }
        public void Kill() { try { if (!P.HasExited) P.Kill(true); } catch { } }
        public string Model = "";
        public readonly Channel<string> Lines = Channel.CreateUnbounded<string>();
        public readonly StringBuilder Err = new();
        /// <summary>
        /// Refreshed by Warm and AskAsync; the idle timer compares it against 15 minutes.
        /// </summary>
        public DateTime Used = DateTime.UtcNow;
    }
}
