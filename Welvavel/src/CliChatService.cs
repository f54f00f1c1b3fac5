using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>
/// Hesap girişiyle çalışan sohbet: Gemini için Gemini komut satırı aracı, OpenAI için Codex. Her soru
/// aracın tek seferlik (etkileşimsiz) çalıştırılmasıdır; araç satır satır JSON olay yazar, cevap
/// bunlardan akarak bildirilir (delta, tool, error, done), ClaudeService ve ApiChatService gibi.
/// </summary>
internal sealed class CliChatService
{
    private int generation;
    private Process? running;

    public void NewChat() => Cancel();

    public void Cancel()
    {
        generation++;
        try { if (running is { HasExited: false } p) p.Kill(true); } catch { }
    }

    public async Task AskAsync(string provider, string model, string question, string context,
        List<(string Q, string A)> previous, Action<string, object?> emit, IReadOnlyList<string>? images = null)
    {
        Cancel();
        int my = ++generation;
        var gemini = provider == "gemini";
        var exe = gemini ? AgentTools.GeminiExe : AgentTools.CodexExe;
        var name = gemini ? "Gemini" : "Codex";
        if (exe is null)
        { emit("error", new { kind = "login", message = L.T($"{name} aracı kurulu değil. Ayarlar → Yapay zekâ'dan giriş yap ya da API anahtarı gir.", $"The {name} tool isn't installed. Sign in or enter an API key in Settings → AI.") }); return; }

        // The persona and the earlier turns travel in the text: the tools keep no chat of ours.
        var input = Persona.Prompt(provider) + "\n\n" + AgentTools.Recap(previous) + context;
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AgentTools.Work,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        var args = new List<string>();
        if (gemini)
        {
            // Gemini appends the -p text to what arrives on stdin; pictures are referenced with @path.
            args.AddRange(["-p", question + string.Concat((images ?? []).Select(i => " @" + i)), "--output-format", "stream-json"]);
            if (model is { Length: > 0 } and not "auto") args.AddRange(["-m", model]);
        }
        else
        {
            args.AddRange(["exec", "--json", "--skip-git-repo-check"]);
            if (model is { Length: > 0 } and not "default") args.AddRange(["-m", model]);
            foreach (var i in images ?? []) args.AddRange(["-i", i]);
            args.Add("-");   // soru stdin'den
            input += "\n\n" + question;
        }
        foreach (var a in args) psi.ArgumentList.Add(a);

        var started = DateTime.UtcNow;
        Log.Write(provider, $"soru gönderildi ({name}, {model}, {question.Length} karakter)");
        Process p;
        try { p = Process.Start(psi) ?? throw new InvalidOperationException("başlatılamadı"); }
        catch (Exception e)
        {
            Log.Write(provider, "başlatılamadı: " + e.Message);
            emit("error", new { kind = "start", message = L.T($"{name} başlatılamadı.", $"Couldn't start {name}.") });
            return;
        }
        running = p;
        ChildJob.Add(p);
        var err = p.StandardError.ReadToEndAsync();
        var text = new StringBuilder();
        string? failure = null;
        bool finished = false;
        try
        {
            using (var stdin = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false)))
                await stdin.WriteAsync(input);
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(4));
            string? line;
            while ((line = await p.StandardOutput.ReadLineAsync().WaitAsync(cts.Token)) is not null)
            {
                if (my != generation) return;
                if (line.Length == 0 || line[0] != '{') continue;
                JsonElement ev;
                try { ev = JsonDocument.Parse(line).RootElement; } catch { continue; }
                var piece = gemini ? GeminiEvent(ev, emit, ref finished, ref failure) : CodexEvent(ev, text, emit, ref finished, ref failure);
                if (piece.Length > 0) { text.Append(piece); emit("delta", piece); }
            }
        }
        catch (OperationCanceledException)
        {
            if (my != generation) return;
            try { p.Kill(true); } catch { }
            emit("error", new { kind = "timeout", message = L.T("Cevap çok uzun sürdü, yarıda kestim.", "The answer took too long, so I stopped it.") });
            return;
        }
        catch (Exception e) { failure ??= e.Message; }
        if (my != generation) return;
        try { await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        var detail = failure ?? "";
        try { detail += "\n" + await err.WaitAsync(TimeSpan.FromSeconds(1)); } catch { }
        var answer = text.ToString().Trim();
        if (failure is not null || !finished || answer.Length == 0)
        {
            detail = detail.Trim();
            Log.Write(provider, "hata: " + (detail.Length > 400 ? detail[..400] : detail));
            // Sign-in failures are told apart by the tool's own words.
            bool login = Regex.IsMatch(detail, @"login|log in|sign in|auth|credential|unauthori[sz]ed|401", RegexOptions.IgnoreCase);
            emit("error", new
            {
                kind = login ? "login" : "failed",
                message = login ? L.T($"{name} hesabına bağlı değilim. Ayarlar → Yapay zekâ'dan giriş yap.", $"I'm not connected to your {name} account. Sign in from Settings → AI.")
                    : detail.Length > 0 ? (detail.Length > 300 ? detail[..300] + "…" : detail) : L.T($"{name} cevap vermedi.", $"{name} didn't answer."),
            });
            return;
        }
        Log.Write(provider, $"cevap geldi ({(DateTime.UtcNow - started).TotalSeconds:0.0} sn, {answer.Length} karakter)");
        emit("done", answer);
    }

    /// <summary>Gemini'nin stream-json olayı: asistan mesajı parçası, araç kullanımı, hata ya da sonuç.</summary>
    static string GeminiEvent(JsonElement ev, Action<string, object?> emit, ref bool finished, ref string? failure)
    {
        switch (Json.Str(ev, "type"))
        {
            case "message" when Json.Str(ev, "role") == "assistant":
                return Json.Str(ev, "content");
            case "tool_use":
                emit("tool", Json.Str(ev, "tool_name"));
                break;
            case "error":
                failure = Json.Str(ev, "message");
                break;
            case "result":
                finished = true;
                if (Json.Str(ev, "status") != "success") failure ??= Json.Str(Json.Obj(ev, "error"), "message");
                break;
        }
        return "";
    }

    /// <summary>Codex'in exec --json olayı: ajan mesajı bütün gelir; ardışık mesajlar paragrafla ayrılır.</summary>
    static string CodexEvent(JsonElement ev, StringBuilder text, Action<string, object?> emit, ref bool finished, ref string? failure)
    {
        var item = Json.Obj(ev, "item");
        switch (Json.Str(ev, "type"))
        {
            case "item.started" when Json.Str(item, "type") == "web_search":
                emit("tool", "WebSearch");
                break;
            case "item.completed" when Json.Str(item, "type") == "agent_message":
                var t = Json.Str(item, "text");
                return text.Length > 0 && t.Length > 0 ? "\n\n" + t : t;
            case "turn.completed":
                finished = true;
                break;
            case "turn.failed":
                finished = true;
                failure = Json.Str(Json.Obj(ev, "error"), "message");
                break;
            case "error":
                failure = Json.Str(ev, "message");
                break;
        }
        return "";
    }
}
