// Stand-in helper: the small HTTP host (HttpListener on loopback) that the stand-in servers share.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Welvavel.Stubs;

public abstract class LoopbackServer : IDisposable
{
    readonly HttpListener listener = new();
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    protected LoopbackServer(int port)
    {
        Port = port;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(LoopAsync);
    }

    async Task LoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = await listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    string body;
                    using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = await r.ReadToEndAsync();
                    using var doc = JsonDocument.Parse(body.Length > 0 ? body : "{}");
                    await HandleAsync(c, c.Request.HttpMethod, c.Request.Url!.AbsolutePath, doc.RootElement);
                }
                catch (Exception e) { try { await Json(c, 500, new { error = e.Message }); } catch { } }
                finally { try { c.Response.Close(); } catch { } }
            });
        }
    }

    protected abstract Task HandleAsync(HttpListenerContext c, string method, string path, JsonElement body);

    protected static async Task Json(HttpListenerContext c, int status, object value)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value));
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        c.Response.ContentLength64 = bytes.Length;
        await c.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    /// <summary>Writes one line (NDJSON or an SSE frame) of a streamed answer and flushes it.</summary>
    protected static async Task Line(HttpListenerContext c, string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        await c.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        await c.Response.OutputStream.FlushAsync();
    }

    protected static void Streaming(HttpListenerContext c, string type)
    {
        c.Response.StatusCode = 200;
        c.Response.ContentType = type;
        c.Response.SendChunked = true;
    }

    /// <summary>The answer every stand-in gives: the last line of the question, echoed.</summary>
    public static string Answer(string question)
    {
        var last = question.Replace("\r", "").Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
        return "Yankı: " + last;
    }

    /// <summary>The answer cut into word-sized deltas, spaces kept, so joined they give it back.</summary>
    public static IEnumerable<string> Pieces(string answer)
    {
        int start = 0;
        for (int i = 1; i <= answer.Length; i++)
            if (i == answer.Length || answer[i] == ' ') { yield return answer.Substring(start, i - start); start = i; }
    }

    public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
}
