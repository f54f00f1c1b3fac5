/*
 * Streams a chat answer from an OpenAI-style chat completions endpoint or from Gemini's
 * streamGenerateContent, read as server-sent events. AskAsync and SendAsync both fill the shared
 * history and shots fields, then Send picks the provider and, on HttpBadRequest, retries with
 * fewer optional settings while no text has arrived yet. OpenAi and Gemini build their request
 * bodies from those fields and hand them to Stream, which feeds each "data:" line to a
 * provider-specific parser that appends text and emits "delta". A generation counter ties each
 * stream to the call that started it, so a newer call or Cancel makes older streams stop quietly.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

internal sealed class ApiChatService
{
    // The API addresses; a run points them at this machine with WELVAVEL_OPENAI_URL / WELVAVEL_GEMINI_URL.
    internal static readonly string OpenAiUrl = Environment.GetEnvironmentVariable("WELVAVEL_OPENAI_URL") is { Length: > 0 } o ? o.TrimEnd('/') : "https://api.openai.com";
    internal static readonly string GeminiUrl = Environment.GetEnvironmentVariable("WELVAVEL_GEMINI_URL") is { Length: > 0 } g ? g.TrimEnd('/') : "https://generativelanguage.googleapis.com";
    /// <summary>
    /// Raised by Cancel and by each new request; a request keeps its own value in "my" and stops
    /// reading or reporting once the field no longer matches it.
    /// </summary>
    private int generation;
    /// <summary>
    /// Timeout source of the latest AskAsync; Cancel cancels it, while SendAsync uses its own
    /// linked source instead.
    /// </summary>
    private CancellationTokenSource? cts;
    // Last few exchanges, sent along with new questions.
    private List<(string Role, string Text)> history = new();
    // Pictures for the next question only.
    private List<(string Mime, string Data)> shots = new();

    public void NewChat() => Cancel();

    public void Cancel()
    {
        // Bumping first means any stream or catch block still running sees a mismatch and stays
        // silent; any exception from cancelling the source is ignored.
        generation++;
        try { cts?.Cancel(); } catch { }
    }

    public async Task AskAsync(string provider, string model, string key, string question,
        string context, List<(string Q, string A)> previous, Action<string, object?> emit,
        IReadOnlyList<string>? images = null)
    {
        Cancel();
        // Cancel already raised the counter, so "my" ends up two above its old value, e.g. 5
        // becomes 6 in Cancel and 7 here.
        int my = ++generation;
        // Only the last few exchanges are sent, each as the user's turn and the answer's turn.
        history = previous.TakeLast(40).SelectMany(p => new[] { ("user", p.Q), ("assistant", p.A) }).ToList();
        shots = new();
        // Screenshots travel with the question, not with the context.
        foreach (string path in images ?? Array.Empty<string>())
            shots.Add((Attachments.Mime(path), Convert.ToBase64String(await File.ReadAllBytesAsync(path))));
        // The limit covers the whole Send call, including every retry it makes.
        cts = new CancellationTokenSource(TimeSpan.FromMinutes(4));
        var token = cts.Token;
        var started = DateTime.UtcNow;

        var text = new StringBuilder();
        Log.Write(provider, $"soru gönderildi ({model}, {question.Length} karakter)");
        try
        {
            await Send(provider, model, key, question, context, text, emit, my, token);
        }
        catch (OperationCanceledException)
        {
            // A user Cancel has already moved the generation, so only a cancellation that reached
            // this point unchanged is reported as a timeout.
            if (my != generation) return;
            emit("error", new { kind = "timeout",
                message = L.T("Cevap çok uzun sürdü, yarıda kestim.", "The answer took too long, so I stopped it.") });
            return;
        }
        catch (Exception ex)
        {
            if (my != generation) return;
            Log.Write(provider, "hata: " + ex.Message);
            // Status 429 becomes "limit"; a bad request still failing after every retry arrives
            // here as "failed".
            emit("error", new { kind = ex is HttpFailure { Limit: true } ? "limit" : "failed", message = ex.Message });
            return;
        }
        // Stream returns without an exception when superseded, so this check keeps partial text
        // from an old request from being reported as "done".
        if (my != generation) return;
        var finalAnswer = text.ToString().Trim();
        Log.Write(provider, $"cevap geldi ({(DateTime.UtcNow - started).TotalSeconds:0.0} sn, {finalAnswer.Length} karakter)");
        emit("done", finalAnswer);
    }

    private async Task Send(string provider, string model, string key, string question, string context,
        StringBuilder text, Action<string, object?> emit, int my, CancellationToken token)
    {
        // Gemini gets up to three attempts: search with thinking settings, search alone, then
        // neither. Each retry happens only while text is empty, so streamed text is never sent
        // twice.
        if (provider == "gemini")
        {
            // If the model rejects a parameter, retry without the thinking
            // settings, then without searching as well.
            try { await Gemini(model, key, question, context, true, true, text, emit, my, token); }
            catch (HttpBadRequest) when (text.Length == 0)
            { try { await Gemini(model, key, question, context, true, false, text, emit, my, token); }
              catch (HttpBadRequest) when (text.Length == 0)
              { await Gemini(model, key, question, context, false, false, text, emit, my, token); } }
        }
        else
        {
            // Low reasoning effort first; drop it only when the chosen
            // model rejects it.
            try { await OpenAi(model, key, question, context, true, text, emit, my, token); }
            catch (HttpBadRequest) when (text.Length == 0)
            { await OpenAi(model, key, question, context, false, text, emit, my, token); }
        }
    }

    /// <summary>
    /// GeminiApi ve OpenAiApi için: sohbete kaydolmayan tek soru, aynı akışla. Hata istisna olarak
    /// döner; parçalar <paramref name="delta"/>'ya, biten cevap <paramref name="done"/>'a gider.
    /// </summary>
    internal async Task SendAsync(string provider, string model, string key, string question, string context,
        List<ChatMsg> previous, List<(string Mime, string Data)> images, Action<ChatMsg> done, Action<string> delta,
        CancellationToken ct = default)
    {
        // No earlier token is cancelled here, but raising the counter makes any older stream stop
        // at its next line. Errors are not caught, so they reach the caller.
        int my = ++generation;
        // Stored messages are taken as they are, up to the last 80, with no pairing.
        history = previous.TakeLast(80).Select(m => (m.Role, m.Text)).ToList();
        shots = images;
        var text = new StringBuilder();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The call ends on the caller's token or after four minutes, whichever comes first.
        limit.CancelAfter(TimeSpan.FromMinutes(4));
        // Only "delta" events are forwarded; "tool" events are dropped for this path.
        await Send(provider, model, key, question, context, text, (kind, data) => { if (kind == "delta") delta((string)data!); }, my, limit.Token);
        done(new ChatMsg("assistant", text.ToString().Trim()));
    }

    // Models that accept a reasoning_effort setting.
    private static bool OpenAiReasons(string model) =>
        model.StartsWith("gpt-5", StringComparison.OrdinalIgnoreCase) ||
        Regex.IsMatch(model, @"^o\d", RegexOptions.IgnoreCase);

    // gemini-3 uses thinkingLevel, 2.5 uses thinkingBudget, and "-latest"
    // (a family alias) gets the gemini-3 style.
    private static object? GeminiThinking(string model)
    {
        // The order matters: "gemini-2.5-flash-latest" ends with "-latest", so it gets
        // thinkingLevel before the 2.5 checks run. Models matching none of the checks get null,
        // and no generationConfig is sent.
        if (model.Contains("gemini-3", StringComparison.OrdinalIgnoreCase) ||
            model.EndsWith("-latest", StringComparison.OrdinalIgnoreCase))
            return new { thinkingLevel = "low" };
        if (model.Contains("2.5-flash", StringComparison.OrdinalIgnoreCase))
            return new { thinkingBudget = 0 };
        if (model.Contains("2.5-pro", StringComparison.OrdinalIgnoreCase))
            return new { thinkingBudget = 128 };
        return null;
    }

    private async Task OpenAi(string model, string key, string question, string context,
        bool fast, StringBuilder text, Action<string, object?> emit, int my,
        CancellationToken ct)
    {
        // Message order is the persona as system, then history, then one user turn with the
        // context and the question separated by a blank line.
        var messages = new List<object>
        {
            new { role = "system", content = Persona.Prompt("openai") }
        };
        foreach (var h in history)
            messages.Add(new { role = h.Role, content = h.Text });
        if (shots.Count == 0)
            messages.Add(new { role = "user", content = context + "\n\n" + question });
        // Text part first, then each picture as a data URL.
        else
            messages.Add(new
            {
                role = "user",
                content = new object[] { new { type = "text", text = context + "\n\n" + question } }
                    .Concat(shots.Select(x => (object)new
                    {
                        type = "image_url",
                        image_url = new { url = "data:" + x.Mime + ";base64," + x.Data }
                    })).ToArray()
            });
        // reasoning_effort is added only when fast is set and the model matches; Send's second
        // attempt passes fast=false and sends the plain body.
        using var req = new HttpRequestMessage(HttpMethod.Post, OpenAiUrl + "/v1/chat/completions")
        {
            Content = new StringContent(fast && OpenAiReasons(model)
                ? JsonSerializer.Serialize(new { model, stream = true, messages, reasoning_effort = "low" })
                : JsonSerializer.Serialize(new { model, stream = true, messages }),
                Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        await Stream(req, ct, my, data =>
        {
            // Returning false makes Stream stop reading at the end marker.
            if (data == "[DONE]") return false;
            using var doc = JsonDocument.Parse(data);
            // Only the first choice's delta content is taken; chunks with no content add nothing.
            var choice = Json.Obj(doc.RootElement, "choices").EnumerateArrayOrEmpty().FirstOrDefault();
            var piece = Json.Str(Json.Obj(choice, "delta"), "content");
            if (piece.Length > 0)
            {
                text.Append(piece);
                emit("delta", piece);
            }
            return true;
        });
    }

    private async Task Gemini(string model, string key, string question, string context,
        bool withSearch, bool fast, StringBuilder text, Action<string, object?> emit, int my,
        CancellationToken ct)
    {
        // Stored "assistant" turns become Gemini's "model" role, and every other role is sent as
        // "user".
        var contents = new List<object>();
        foreach (var h in history)
            contents.Add(new
            {
                role = h.Role == "assistant" ? "model" : "user",
                parts = new object[] { new { text = h.Text } }
            });
        // Unlike the OpenAI body, the pictures come before the text part here.
        if (shots.Count == 0)
            contents.Add(new { role = "user", parts = new object[] { new { text = context + "\n\n" + question } } });
        else
            contents.Add(new
            {
                role = "user",
                parts = shots.Select(x => (object)new { inlineData = new { mimeType = x.Mime, data = x.Data } })
                    .Append(new { text = context + "\n\n" + question }).ToArray()
            });
        var body = new Dictionary<string, object?>
        {
            ["systemInstruction"] = new { parts = new object[] { new { text = Persona.Prompt("gemini") } } },
            ["contents"] = contents
        };
        // Search is declared as a tool only on the first attempt; Send drops it on the last one.
        if (withSearch)
            body["tools"] = new object?[] { new { google_search = new { } } };
        // Thinking settings apply only on the first attempt and only for models GeminiThinking
        // recognises.
        if (fast)
        {
            if (GeminiThinking(model) is { } thinking)
                body["generationConfig"] = new { thinkingConfig = thinking };
        }
        // The model name is escaped into the path, and alt=sse makes the reply arrive as "data:"
        // lines that Stream can read.
        using var req = new HttpRequestMessage(HttpMethod.Post,
            GeminiUrl + "/v1beta/models/" +
            Uri.EscapeDataString(model) + ":streamGenerateContent?alt=sse")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        req.Headers.Add("x-goog-api-key", key);
        // Grounding metadata can show up in several chunks, so this flag keeps the "tool" event to
        // one per attempt.
        bool searched = false;
        await Stream(req, ct, my, data =>
        {
            using var doc = JsonDocument.Parse(data);
            var candidate = Json.Obj(doc.RootElement, "candidates").EnumerateArrayOrEmpty().FirstOrDefault();
            if (!searched && Json.Obj(candidate, "groundingMetadata").ValueKind == JsonValueKind.Object)
            {
                searched = true;
                emit("tool", "GoogleSearch");
            }
            foreach (var part in Json.Obj(Json.Obj(candidate, "content"), "parts").EnumerateArrayOrEmpty())
            {
                // Parts marked as thoughts are skipped, so reasoning text never reaches the
                // answer.
                if (Json.Bool(part, "thought")) continue;
                var piece = Json.Str(part, "text");
                if (piece.Length == 0) continue;
                text.Append(piece);
                emit("delta", piece);
            }
            return true;
        });
    }

    /// <summary>
    /// Thrown only for a rejected request, and caught only by Send to choose a retry.
    /// </summary>
    private sealed class HttpBadRequest : Exception
    {
        public HttpBadRequest(string message) : base(message) { }
    }

    /// <summary>
    /// Limit is true only for status 429, which AskAsync reports as "limit".
    /// </summary>
    private sealed class HttpFailure : Exception
    {
        public HttpFailure(string message, bool limit) : base(message) => Limit = limit;
        public bool Limit { get; }
    }

    private async Task Stream(HttpRequestMessage req, CancellationToken ct, int my, Func<string, bool> onData)
    {
        // Reading starts once the headers arrive, so chunks can be emitted as they stream in.
        using var res = await AiCatalog.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode)
        {
            var err = await res.Content.ReadAsStringAsync(ct);
            var friendly = AiCatalog.Friendly(res.StatusCode, err);
            // A request the model refused as malformed (not as unauthenticated),
            // so the caller can retry without the field it rejected.
            if (res.StatusCode == HttpStatusCode.BadRequest && !friendly.Contains("anahtar"))
                throw new HttpBadRequest(friendly);
            // Every other failure lands here, including a 400 whose message mentions "anahtar", so
            // Send does not retry it.
            throw new HttpFailure(friendly, res.StatusCode == HttpStatusCode.TooManyRequests);
        }
        using var stream = await res.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            // Checked before each line, so once the request is superseded nothing more is appended
            // or emitted.
            if (my != generation) return;
            if (!line.StartsWith("data:")) continue;
            // "data:" is five characters, so "data: {...}" yields "{...}" after trimming.
            var data = line[5..].Trim();
            if (data.Length == 0) continue;
            try
            {
                // A chunk that is not valid JSON is skipped; other exceptions from the parser
                // reach the caller.
                if (!onData(data)) return;
            }
            catch (JsonException) { }
        }
    }
}
