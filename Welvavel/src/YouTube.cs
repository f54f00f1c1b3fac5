using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>
/// Bir şarkıyı YouTube'da bulmak: arama sonuç sayfasındaki ilk videonun kimliği, bulunamazsa arama
/// sayfasının adresi. Sayfa WELVAVEL_YOUTUBE_URL ile bu makineye yönlendirilebilir (ör. test sunucusu).
/// </summary>
static class YouTube
{
    /// <summary>Bir videonun kimliği (watch?v= ile açılır).</summary>
    public sealed record Video(string Id);

    static string Site => Environment.GetEnvironmentVariable("WELVAVEL_YOUTUBE_URL") is { Length: > 0 } env ? env.TrimEnd('/') + "/" : "https://www.youtube.com/";

    /// <summary>Tarayıcıda açılacak arama sayfası.</summary>
    public static string SearchUrl(string query) => "https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(query);

    /// <summary>Arama sayfasının gömülü verisindeki ilk "videoId" (11 karakter); sayfa gelmezse ya da video yoksa null.</summary>
    public static async Task<Video?> FirstAsync(string query)
    {
        try
        {
            var html = await AiCatalog.Http.GetStringAsync(Site + "results?search_query=" + Uri.EscapeDataString(query));
            var m = Regex.Match(html, "\"videoId\":\"([A-Za-z0-9_-]{11})\"");
            return m.Success ? new Video(m.Groups[1].Value) : null;
        }
        catch (Exception e) { Log.Write("müzik", "YouTube'da aranamadı: " + e.Message); return null; }
    }
}
