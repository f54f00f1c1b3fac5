using System.Net;
using System.Text.Json;

namespace Welvavel;

/// <summary>Yapay zekâ sağlayıcıları: adları, Claude'un model listesi, model türleri, ortak HTTP
/// istemcisi ve sağlayıcı hatalarının kullanıcıya okunur hali.</summary>
static class AiCatalog
{
    /// <summary>Ayarlarda gösterilen sırayla sağlayıcılar.</summary>
    public static readonly string[] Providers = ["claude", "ollama", "gemini", "openai"];

    /// <summary>Claude CLI'nin takma adları; ilki ClaudeModel'in varsayılanıdır.</summary>
    public static readonly List<ModelInfo> Claude =
    [
        new("sonnet", "Sonnet"),
        new("opus", "Opus"),
        new("haiku", "Haiku"),
    ];

    /// <summary>Bütün çağrıların paylaştığı istemci; süre sınırını her çağrı kendi belirteciyle koyar.</summary>
    public static readonly HttpClient Http = CreateHttp();

    static HttpClient CreateHttp()
    {
        var h = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("Welvavel/" + Application.ProductVersion.Split('+')[0]);
        return h;
    }

    public static string Title(string provider) => provider switch
    {
        "claude" => "Claude",
        "ollama" => "Ollama",
        "gemini" => "Gemini",
        "openai" => "ChatGPT",
        _ => provider,
    };

    /// <summary>Sohbet dışı modeller: arama ("web"), resim ("image"), video ("video"); gerisi "chat".</summary>
    public static string SystemKindOf(string model)
    {
        var m = (model ?? "").ToLowerInvariant();
        if (m.Contains("search")) return "web";
        if (m.StartsWith("gpt-image") || m.StartsWith("dall-e")) return "image";
        if (m.StartsWith("sora")) return "video";
        return "chat";
    }

    /// <summary>Sağlayıcının hata cevabından kısa bir açıklama. Anahtar hataları "anahtar" sözcüğünü
    /// taşır (ApiChatService buna bakar).</summary>
    public static string Friendly(HttpStatusCode status, string body)
    {
        string msg = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            var err = doc.RootElement.Obj("error");
            msg = err.ValueKind == JsonValueKind.String ? err.GetString() ?? "" : err.Str("message");
        }
        catch (JsonException) { }
        // Gemini geçersiz anahtarı 400 ile bildirir; metinden tanınır.
        bool keyBad = status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            || msg.IndexOf("api key", StringComparison.OrdinalIgnoreCase) >= 0;
        if (keyBad) return L.T("API anahtarı geçersiz ya da yetkisiz; Ayarlar → Yapay zekâ'dan kontrol et.", "The API key was rejected; check it in Settings → AI.");
        if (status == HttpStatusCode.TooManyRequests)
            return L.T("Kullanım sınırına ulaşıldı; biraz sonra tekrar dene.", "Usage limit reached; try again a bit later.");
        if ((int)status >= 500)
            return L.T("Sağlayıcı şu an cevap veremiyor (" + (int)status + ").", "The provider can't answer right now (" + (int)status + ").");
        return string.IsNullOrWhiteSpace(msg) ? L.T("İstek başarısız (" + (int)status + ").", "The request failed (" + (int)status + ").") : msg;
    }

    /// <summary>Dizi ise elemanları, değilse (eksik, null, nesne) boş.</summary>
    public static IEnumerable<JsonElement> EnumerateArrayOrEmpty(this JsonElement e)
        => e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : Enumerable.Empty<JsonElement>();
}
