using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Welvavel;

/// <summary>
/// OpenAI API'ye kullanıcının anahtarıyla tek soru (sohbete kaydolmaz). Sohbet modelleri
/// ApiChatService'in akışından geçer; internette arama, resim ve video modelleri kendi uçlarına gider.
/// </summary>
static class OpenAiApi
{
    public static Task SendAsync(string key, string model, List<ChatMsg> history, string question, string context,
        Action<ChatMsg> done, Action<string> delta, List<(string Mime, string Data)> images, CancellationToken ct = default) =>
        new ApiChatService().SendAsync("openai", model, key, question, context, history, images, done, delta, ct);

    /// <summary>
    /// Arama, resim ya da video üretir ve sonucu <paramref name="output"/>'a yazar: arama için cevabın
    /// metni, resim ve video için kaydedilen dosyanın yolu.
    /// </summary>
    public static async Task MediaAsync(string key, string kind, string question, List<ChatMsg> history, StringBuilder output, CancellationToken ct = default)
    {
        switch (kind)
        {
            case "web":
                // Arama modeli sohbet uçlarından konuşur; cevabı aynı akıştan gelir.
                await SendAsync(key, "gpt-4o-mini-search-preview", history, question, "", m => output.Append(m.Text), _ => { }, new(), ct);
                return;
            case "image":
            {
                using var doc = await PostAsync(key, "/v1/images/generations", new { model = "gpt-image-1", prompt = question, n = 1, size = "1024x1024" }, ct);
                var b64 = Json.Str(Json.Obj(doc.RootElement, "data").EnumerateArrayOrEmpty().FirstOrDefault(), "b64_json");
                if (b64.Length == 0) throw new InvalidOperationException(L.T("Resim üretilemedi.", "Couldn't create the image."));
                output.Append(Save("png", Convert.FromBase64String(b64)));
                return;
            }
            case "video":
            {
                using var job = await PostAsync(key, "/v1/videos", new { model = "sora-2", prompt = question }, ct);
                var id = Json.Str(job.RootElement, "id");
                // Video sırayla üretilir: bitene dek birkaç saniyede bir sorulur (en çok 10 dk).
                for (var until = DateTime.UtcNow.AddMinutes(10); ; await Task.Delay(5000, ct))
                {
                    using var state = JsonDocument.Parse(await (await SendAsync(key, HttpMethod.Get, $"/v1/videos/{id}", null, ct)).ReadAsStringAsync());
                    var status = Json.Str(state.RootElement, "status");
                    if (status == "completed") break;
                    if (status == "failed" || DateTime.UtcNow > until)
                        throw new InvalidOperationException(L.T("Video üretilemedi: ", "Couldn't create the video: ") + Json.Str(Json.Obj(state.RootElement, "error"), "message"));
                }
                output.Append(Save("mp4", await (await SendAsync(key, HttpMethod.Get, $"/v1/videos/{id}/content", null, ct)).ReadAsByteArrayAsync()));
                return;
            }
        }
        throw new ArgumentException("kind: " + kind);
    }

    static async Task<JsonDocument> PostAsync(string key, string path, object body, CancellationToken ct) =>
        JsonDocument.Parse(await (await SendAsync(key, HttpMethod.Post, path, body, ct)).ReadAsStringAsync());

    static async Task<HttpContent> SendAsync(string key, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var req = new HttpRequestMessage(method, ApiChatService.OpenAiUrl + path);
        if (body is not null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        var res = await AiCatalog.Http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(AiCatalog.Friendly(res.StatusCode, await res.Content.ReadAsStringAsync()));
        return res.Content;
    }

    /// <summary>Üretilen dosyayı ajanın klasörüne kaydeder ve yolunu döner.</summary>
    static string Save(string ext, byte[] data)
    {
        var path = Path.Combine(AgentTools.Work, $"openai-{DateTime.Now:yyyyMMdd-HHmmss}.{ext}");
        File.WriteAllBytes(path, data);
        Log.Write("openai", $"{ext} kaydedildi ({data.Length / 1024} KB)");
        return path;
    }
}
