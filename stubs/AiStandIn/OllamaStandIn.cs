// Stand-in (plain) for the Ollama server at 127.0.0.1:11434: the endpoints ollama.cs and
// OllamaChatService.cs call (version, tags, ps, show, pull, delete, create, chat, generate).
// Models are names with a computed size, kept in memory; chat and generate echo the last user
// message (see LoopbackServer.Answer). A pull of a name that ends in ":yok" fails as an unknown
// model does on the real server.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace Welvavel.Stubs;

public sealed class OllamaStandIn : LoopbackServer
{
    readonly ConcurrentDictionary<string, long> models = new();
    readonly ConcurrentDictionary<string, bool> loaded = new();
    /// <summary>The request bodies of /api/chat, in order, for a test to read.</summary>
    public readonly ConcurrentQueue<string> Chats = new();

    public OllamaStandIn(int port = 11434, params string[] installed) : base(port)
    {
        foreach (var m in installed) models[Full(m)] = SizeOf(m);
    }

    static string Full(string name) => name.Contains(':') ? name : name + ":latest";
    // 100 MB per character of the name: a size that differs per model and needs no download.
    static long SizeOf(string name) => name.Length * 100_000_000L;
    string? Find(string name) => models.ContainsKey(name) ? name : models.ContainsKey(Full(name)) ? Full(name) : null;

    protected override async Task HandleAsync(HttpListenerContext c, string method, string path, JsonElement body)
    {
        string model = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
        switch (method + " " + path)
        {
            case "GET /api/version":
                await Json(c, 200, new { version = "0.0.0-standin" });
                break;
            case "GET /api/tags":
                await Json(c, 200, new { models = models.OrderBy(x => x.Key).Select(x => new { name = x.Key, model = x.Key, size = x.Value }) });
                break;
            case "GET /api/ps":
                await Json(c, 200, new { models = loaded.Keys.Select(n => new { name = n, model = n }) });
                break;
            case "POST /api/show":
                if (Find(model) is not { } shown) { await Json(c, 404, new { error = $"model '{model}' not found" }); break; }
                await Json(c, 200, new
                {
                    modelfile = "FROM /models/blobs/sha256-" + new string('0', 64) + "\n",
                    template = "{{ .Prompt }}",
                    capabilities = new[] { "completion" },
                    model_info = new Dictionary<string, object> { ["general.architecture"] = "standin", ["standin.block_count"] = 8 },
                });
                break;
            case "POST /api/create":
                models[Full(model)] = SizeOf(model);
                await Json(c, 200, new { status = "success" });
                break;
            case "DELETE /api/delete":
                if (Find(model) is { } gone && models.TryRemove(gone, out _)) { loaded.TryRemove(gone, out _); await Json(c, 200, new { }); }
                else await Json(c, 404, new { error = $"model '{model}' not found" });
                break;
            case "POST /api/pull":
                await PullAsync(c, model);
                break;
            case "POST /api/generate":
                await GenerateAsync(c, model, body);
                break;
            case "POST /api/chat":
                Chats.Enqueue(body.GetRawText());
                await ChatAsync(c, model, body);
                break;
            default:
                await Json(c, 404, new { error = "404 page not found" });
                break;
        }
    }

    async Task PullAsync(HttpListenerContext c, string model)
    {
        Streaming(c, "application/x-ndjson");
        await Line(c, JsonSerializer.Serialize(new { status = "pulling manifest" }));
        if (model.EndsWith(":yok")) { await Line(c, JsonSerializer.Serialize(new { error = "pull model manifest: file does not exist" })); return; }
        long total = SizeOf(model);
        for (int i = 1; i <= 4; i++)
            await Line(c, JsonSerializer.Serialize(new { status = "pulling " + model, digest = "sha256:" + new string('1', 64), total, completed = total * i / 4 }));
        await Line(c, JsonSerializer.Serialize(new { status = "verifying sha256 digest" }));
        models[Full(model)] = total;
        await Line(c, JsonSerializer.Serialize(new { status = "success" }));
    }

    async Task GenerateAsync(HttpListenerContext c, string model, JsonElement body)
    {
        if (Find(model) is not { } run) { await Json(c, 404, new { error = $"model '{model}' not found, try pulling it first" }); return; }
        // keep_alive 0 unloads the model; a request without a prompt only loads it.
        if (body.TryGetProperty("keep_alive", out var k) && k.ValueKind == JsonValueKind.Number && k.GetInt32() == 0)
        { loaded.TryRemove(run, out _); await Json(c, 200, new { model, response = "", done = true, done_reason = "unload" }); return; }
        loaded[run] = true;
        var prompt = body.TryGetProperty("prompt", out var p) ? p.GetString() ?? "" : "";
        await Json(c, 200, new { model, response = prompt.Length > 0 ? Answer(prompt) : "", done = true });
    }

    async Task ChatAsync(HttpListenerContext c, string model, JsonElement body)
    {
        if (Find(model) is not { } run) { await Json(c, 404, new { error = $"model '{model}' not found, try pulling it first" }); return; }
        loaded[run] = true;
        var last = body.GetProperty("messages").EnumerateArray().LastOrDefault(x => x.GetProperty("role").GetString() == "user");
        var answer = Answer(last.ValueKind == JsonValueKind.Object ? last.GetProperty("content").GetString() ?? "" : "");
        bool stream = !body.TryGetProperty("stream", out var s) || s.ValueKind != JsonValueKind.False;
        if (!stream) { await Json(c, 200, new { model, message = new { role = "assistant", content = answer }, done = true }); return; }
        Streaming(c, "application/x-ndjson");
        foreach (var piece in Pieces(answer))
            await Line(c, JsonSerializer.Serialize(new { model, message = new { role = "assistant", content = piece }, done = false }));
        await Line(c, JsonSerializer.Serialize(new { model, message = new { role = "assistant", content = "" }, done = true, done_reason = "stop" }));
    }
}
