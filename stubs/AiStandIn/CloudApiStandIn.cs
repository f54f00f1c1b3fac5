// Stand-in (plain) for the OpenAI and Gemini HTTP APIs (api.openai.com, generativelanguage.googleapis.com)
// on one loopback port: OpenAI chat completions (SSE), image generation and videos; Gemini
// streamGenerateContent (SSE). No model behind it: the answer echoes the last user turn. Like the
// real services it checks the key's shape (OpenAI "sk-…", Gemini "AIza…") and rejects settings a
// model does not take: reasoning_effort on a non-reasoning OpenAI model (gpt-4*, *-chat*), and
// thinkingLevel on a Gemini model before gemini-3, both with HTTP 400.
// It also serves the web search page the local model's search reads (DuckDuckGo's plain HTML
// results, GET /html/?q=…): three results made from the query's words.
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel.Stubs;

public sealed class CloudApiStandIn : LoopbackServer
{
    /// <summary>Request bodies as they arrived ("path body"), for a test to read.</summary>
    public readonly ConcurrentQueue<string> Requests = new();
    readonly ConcurrentDictionary<string, string> videos = new();

    public CloudApiStandIn(int port = 11435) : base(port) { }

    protected override async Task HandleAsync(HttpListenerContext c, string method, string path, JsonElement body)
    {
        Requests.Enqueue(path + " " + body.GetRawText());
        if (path == "/html/") { await SearchPageAsync(c, c.Request.QueryString["q"] ?? ""); return; }
        if (path.StartsWith("/v1beta/models/")) { await GeminiAsync(c, path, body); return; }
        var auth = c.Request.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer sk-"))
        { await Json(c, 401, new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" } }); return; }
        switch (method + " " + path)
        {
            case "POST /v1/chat/completions": await ChatAsync(c, body); return;
            case "POST /v1/images/generations": await ImageAsync(c, body); return;
            case "POST /v1/videos":
                var id = "video_" + videos.Count;
                videos[id] = body.GetProperty("prompt").GetString() ?? "";
                await Json(c, 200, new { id, @object = "video", status = "queued" });
                return;
        }
        var v = Regex.Match(path, @"^/v1/videos/([^/]+)(/content)?$");
        if (method == "GET" && v.Success && videos.TryGetValue(v.Groups[1].Value, out var prompt))
        {
            if (!v.Groups[2].Success) { await Json(c, 200, new { id = v.Groups[1].Value, status = "completed", progress = 100 }); return; }
            var bytes = Encoding.UTF8.GetBytes(Answer(prompt));   // yer tutucu: videonun yerine cevabın metni
            c.Response.ContentType = "video/mp4";
            await c.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            return;
        }
        await Json(c, 404, new { error = new { message = "Unknown request URL: " + method + " " + path } });
    }

    static async Task SearchPageAsync(HttpListenerContext c, string query)
    {
        var html = new StringBuilder("<html><body>");
        var words = query.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < 3; i++)
        {
            var target = $"https://example.org/{i + 1}/{Uri.EscapeDataString(string.Join("-", words))}";
            html.Append($"<div class=\"result\"><h2><a rel=\"nofollow\" class=\"result__a\" href=\"//duckduckgo.com/l/?uddg={Uri.EscapeDataString(target)}&amp;rut=x\">{WebUtility.HtmlEncode(query)} &amp; {i + 1}</a></h2>")
                .Append($"<a class=\"result__snippet\" href=\"#\">Sonuç {i + 1}: <b>{WebUtility.HtmlEncode(words.FirstOrDefault() ?? "")}</b></a></div>");
        }
        var bytes = Encoding.UTF8.GetBytes(html.Append("</body></html>").ToString());
        c.Response.ContentType = "text/html; charset=utf-8";
        await c.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    static bool Reasons(string model) =>
        (model.StartsWith("gpt-5") || Regex.IsMatch(model, @"^o\d")) && !model.Contains("-chat");

    async Task ChatAsync(HttpListenerContext c, JsonElement body)
    {
        var model = body.GetProperty("model").GetString() ?? "";
        if (body.TryGetProperty("reasoning_effort", out _) && !Reasons(model))
        {
            await Json(c, 400, new { error = new { message = "Unsupported parameter: 'reasoning_effort' is not supported with this model.",
                type = "invalid_request_error", param = "reasoning_effort", code = "unsupported_parameter" } });
            return;
        }
        var last = body.GetProperty("messages").EnumerateArray().LastOrDefault(m => m.GetProperty("role").GetString() == "user");
        var content = last.ValueKind == JsonValueKind.Object ? last.GetProperty("content") : default;
        // Resimli soruda içerik parçalardan oluşur: metin parçası okunur.
        var text = content.ValueKind == JsonValueKind.Array
            ? string.Concat(content.EnumerateArray().Where(p => p.GetProperty("type").GetString() == "text").Select(p => p.GetProperty("text").GetString()))
            : content.ValueKind == JsonValueKind.String ? content.GetString() ?? "" : "";
        Streaming(c, "text/event-stream");
        foreach (var piece in Pieces(Answer(text)))
        {
            await Line(c, "data: " + JsonSerializer.Serialize(new { @object = "chat.completion.chunk", model, choices = new[] { new { index = 0, delta = new { content = piece } } } }));
            await Line(c, "");
        }
        await Line(c, "data: [DONE]");
    }

    async Task ImageAsync(HttpListenerContext c, JsonElement body)
    {
        var prompt = body.GetProperty("prompt").GetString() ?? "";
        // Resim, isteğin metninden türetilen tek renkli küçük bir PNG'dir.
        int h = prompt.Aggregate(17, (a, ch) => a * 31 + ch);
        using var bmp = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(255, h & 255, (h >> 8) & 255, (h >> 16) & 255));
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        await Json(c, 200, new { created = 0, data = new[] { new { b64_json = Convert.ToBase64String(ms.ToArray()), revised_prompt = prompt } } });
    }

    async Task GeminiAsync(HttpListenerContext c, string path, JsonElement body)
    {
        var key = c.Request.Headers["x-goog-api-key"] ?? "";
        if (!key.StartsWith("AIza"))
        {
            await Json(c, 400, new { error = new { code = 400, message = "API key not valid. Please pass a valid API key.", status = "INVALID_ARGUMENT",
                details = new[] { new { reason = "API_KEY_INVALID" } } } });
            return;
        }
        var name = Uri.UnescapeDataString(path.Substring("/v1beta/models/".Length));
        var model = name.Contains(':') ? name.Substring(0, name.LastIndexOf(':')) : name;
        if (body.TryGetProperty("generationConfig", out var gc) && gc.TryGetProperty("thinkingConfig", out var tc)
            && tc.TryGetProperty("thinkingLevel", out _) && !model.Contains("gemini-3"))
        {
            await Json(c, 400, new { error = new { code = 400, message = "Thinking level is not supported for this model.", status = "INVALID_ARGUMENT" } });
            return;
        }
        var last = body.GetProperty("contents").EnumerateArray().LastOrDefault(x => x.GetProperty("role").GetString() == "user");
        var text = last.ValueKind == JsonValueKind.Object
            ? string.Concat(last.GetProperty("parts").EnumerateArray().Where(p => p.TryGetProperty("text", out _)).Select(p => p.GetProperty("text").GetString()))
            : "";
        bool search = body.TryGetProperty("tools", out var tools) && tools.EnumerateArray().Any(t => t.TryGetProperty("google_search", out _));
        Streaming(c, "text/event-stream");
        bool first = true;
        foreach (var piece in Pieces(Answer(text)))
        {
            object candidate = first && search
                ? new { content = new { role = "model", parts = new[] { new { text = piece } } }, groundingMetadata = new { webSearchQueries = new[] { text } } }
                : new { content = new { role = "model", parts = new[] { new { text = piece } } } };
            first = false;
            await Line(c, "data: " + JsonSerializer.Serialize(new { candidates = new[] { candidate }, modelVersion = model }));
            await Line(c, "");
        }
    }
}
