// Stand-in (plain) for the command-line agents Welvavel drives: Claude Code (claude), Gemini CLI
// (gemini), Codex CLI (codex) and Antigravity's updater (agy). One program; its file name picks the
// agent (the build copies it to claude.exe, gemini.exe, codex.exe, agy.exe). No model behind it:
// each answer echoes the last line of the question, streamed word by word in the agent's own
// output format:
//   claude -p --input-format stream-json --output-format stream-json … --session-id|--resume ID
//          (one JSON user message per stdin line → system/init, stream_event text deltas, result)
//   claude auth status --json | auth login | auth logout   (sign-in kept as a file in the cwd)
//   gemini -p QUESTION --output-format stream-json [-m MODEL]   (stdin: context; JSONL events)
//   codex exec --json --skip-git-repo-check [-m MODEL] -       (stdin: prompt; JSONL events)
//   agy update                                                  (reports it is up to date)
using System.Text;
using System.Text.Json;

namespace Welvavel.Stubs;

static class Program
{
    static readonly TextWriter Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

    static int Main(string[] args)
    {
        Console.InputEncoding = new UTF8Encoding(false);
        var name = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName).ToLowerInvariant();
        return name switch
        {
            "claude" => Claude(args),
            "gemini" => Gemini(args),
            "codex" => Codex(args),
            "agy" => Agy(args),
            _ => Fail($"bilinmeyen araç adı: {name}"),
        };
    }

    static int Fail(string message) { Console.Error.WriteLine(message); return 1; }

    static string? Arg(string[] args, string name) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }

    static void Emit(object value) => Out.WriteLine(JsonSerializer.Serialize(value));

    /// <summary>The answer: the last non-empty line of the question, echoed.</summary>
    static string Answer(string question)
    {
        var last = question.Replace("\r", "").Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
        return "Yankı: " + last;
    }

    static IEnumerable<string> Pieces(string answer)
    {
        int start = 0;
        for (int i = 1; i <= answer.Length; i++)
            if (i == answer.Length || answer[i] == ' ') { yield return answer.Substring(start, i - start); start = i; }
    }

    // ---- claude -----------------------------------------------------------------------------

    static string LoginFile => Path.Combine(Environment.CurrentDirectory, ".standin-login");
    static string SessionsFile => Path.Combine(Environment.CurrentDirectory, ".standin-sessions");

    static int Claude(string[] args)
    {
        if (args.Length > 0 && args[0] == "auth") return ClaudeAuth(args.Skip(1).ToArray());
        if (args.Contains("--desktop")) return 0;
        if (!args.Contains("-p")) return Fail("claude stand-in: only print mode (-p) is served");
        var model = Arg(args, "--model") ?? "sonnet";
        var session = Arg(args, "--session-id") ?? Arg(args, "--resume") ?? Guid.NewGuid().ToString();
        var known = File.Exists(SessionsFile) ? File.ReadAllLines(SessionsFile) : [];
        if (args.Contains("--resume") && !known.Contains(session)) return Fail($"No conversation found with session ID: {session}");
        Emit(new { type = "system", subtype = "init", model = Model(model), session_id = session, tools = (Arg(args, "--tools") ?? "").Split(',') });
        string? line;
        while ((line = Console.ReadLine()) is not null)
        {
            if (line.Trim().Length == 0) continue;
            using var doc = JsonDocument.Parse(line);
            var content = doc.RootElement.GetProperty("message").GetProperty("content");
            var text = content.ValueKind == JsonValueKind.String ? content.GetString() ?? ""
                : string.Concat(content.EnumerateArray().Where(b => b.GetProperty("type").GetString() == "text").Select(b => b.GetProperty("text").GetString()));
            if (!File.Exists(LoginFile))
            {
                Emit(new { type = "result", subtype = "success", is_error = true, result = "Not logged in · Please run /login", session_id = session });
                continue;
            }
            if (!known.Contains(session)) { File.AppendAllText(SessionsFile, session + "\n"); known = [.. known, session]; }
            var answer = Answer(text);
            Emit(new { type = "stream_event", @event = new { type = "message_start" }, session_id = session });
            Emit(new { type = "stream_event", @event = new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } }, session_id = session });
            foreach (var piece in Pieces(answer))
                Emit(new { type = "stream_event", @event = new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = piece } }, session_id = session });
            Emit(new { type = "result", subtype = "success", is_error = false, result = answer, session_id = session });
        }
        return 0;
    }

    static string Model(string alias) => alias switch { "sonnet" => "claude-sonnet-standin", "opus" => "claude-opus-standin", "haiku" => "claude-haiku-standin", _ => alias };

    static int ClaudeAuth(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "status":
                Emit(new { loggedIn = File.Exists(LoginFile), authMethod = File.Exists(LoginFile) ? "claude.ai" : "none" });
                return 0;
            case "logout":
                if (File.Exists(LoginFile)) File.Delete(LoginFile);
                Out.WriteLine("Successfully logged out from your Anthropic account.");
                return 0;
            case "login":
                // The real tool prints an authorize URL and waits for the code the page shows.
                Out.WriteLine("Browser didn't open? Use the url below to sign in:");
                Out.WriteLine("https://claude.ai/oauth/authorize?code=true&client_id=standin&state=" + Guid.NewGuid().ToString("N"));
                Out.Write("Paste code here if prompted > ");
                var code = Console.ReadLine()?.Trim() ?? "";
                if (!code.Contains('#')) return Fail("OAuth error: Invalid code");
                File.WriteAllText(LoginFile, DateTime.UtcNow.ToString("o"));
                Out.WriteLine("Login successful.");
                return 0;
        }
        return Fail("claude stand-in: unknown auth command");
    }

    // ---- gemini -----------------------------------------------------------------------------

    static int Gemini(string[] args)
    {
        var prompt = Arg(args, "-p") ?? Arg(args, "--prompt");
        if (prompt is null) return Fail("gemini stand-in: only non-interactive mode (-p) is served");
        var input = Console.In.ReadToEnd();
        var model = Arg(args, "-m") ?? Arg(args, "--model") ?? "gemini-2.5-pro";
        var session = Guid.NewGuid().ToString();
        var answer = Answer(input + "\n" + prompt);
        if (Arg(args, "--output-format") != "stream-json") { Emit(new { response = answer }); return 0; }
        Emit(new { type = "init", timestamp = DateTime.UtcNow, session_id = session, model });
        Emit(new { type = "message", timestamp = DateTime.UtcNow, role = "user", content = prompt });
        foreach (var piece in Pieces(answer))
            Emit(new { type = "message", timestamp = DateTime.UtcNow, role = "assistant", content = piece, delta = true });
        Emit(new { type = "result", timestamp = DateTime.UtcNow, status = "success", stats = new { total_tokens = answer.Length } });
        return 0;
    }

    // ---- codex ------------------------------------------------------------------------------

    static int Codex(string[] args)
    {
        if (args.FirstOrDefault() != "exec" || !args.Contains("--json")) return Fail("codex stand-in: only `exec --json` is served");
        var prompt = args.Last() == "-" ? Console.In.ReadToEnd() : args.Last();
        var answer = Answer(prompt);
        Emit(new { type = "thread.started", thread_id = Guid.NewGuid().ToString() });
        Emit(new { type = "turn.started" });
        Emit(new { type = "item.completed", item = new { id = "item_0", type = "reasoning", text = "**Reading the question**" } });
        Emit(new { type = "item.completed", item = new { id = "item_1", type = "agent_message", text = answer } });
        Emit(new { type = "turn.completed", usage = new { input_tokens = prompt.Length, output_tokens = answer.Length } });
        return 0;
    }

    // ---- agy --------------------------------------------------------------------------------

    static int Agy(string[] args)
    {
        if (args.FirstOrDefault() is "update" or "--version") { Out.WriteLine("agy stand-in 0.0.0: up to date"); return 0; }
        return Fail("agy stand-in: only `update` is served");
    }
}
