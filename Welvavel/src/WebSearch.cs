using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Welvavel;

/// <summary>
/// Yerel modelin internet araması: DuckDuckGo'nun yalın HTML sonuç sayfası okunur, ilk birkaç sonucun
/// başlığı, özeti ve adresi modele metin olarak verilir. Sayfa düz istekle sonuç vermezse (ör. bot
/// sınaması) aynı sayfa dock'un görünmez tarayıcısında açılıp oradan okunur.
/// Adres WELVAVEL_SEARCH_URL ile bu makineye yönlendirilebilir.
/// </summary>
static class WebSearch
{
    static readonly string Url = Environment.GetEnvironmentVariable("WELVAVEL_SEARCH_URL") is { Length: > 0 } env ? env : "https://html.duckduckgo.com/html/";

    const string PageJs = @"(() => { const r = [...document.querySelectorAll('.result')].map(x => { const a = x.querySelector('.result__a'), s = x.querySelector('.result__snippet');
  return a && { t: a.textContent.trim(), u: a.href, s: s ? s.textContent.trim() : '' }; }).filter(Boolean);
  return r.length ? JSON.stringify(r) : null; })()";

    public static async Task<(string Results, List<string> Sources)> SearchAsync(Control dock, string query)
    {
        var url = Url + "?q=" + Uri.EscapeDataString(query);
        var hits = new List<(string Title, string Link, string Snippet)>();
        try { hits = Parse(await AiCatalog.Http.GetStringAsync(url)); }
        catch (Exception e) { Log.Write("arama", "sonuç sayfası alınamadı: " + e.Message); }
        if (hits.Count == 0 && await WebScrape.RunAsync(dock, url, PageJs, TimeSpan.FromSeconds(15), false) is { } json)
            foreach (var h in JsonDocument.Parse(json).RootElement.EnumerateArray())
                hits.Add((Json.Str(h, "t"), Json.Str(h, "u"), Json.Str(h, "s")));
        var top = hits.Where(h => h.Link.StartsWith("http")).Take(5).ToList();
        Log.Write("arama", $"{top.Count} sonuç");
        var results = string.Join("\n", top.Select((h, i) => $"{i + 1}. {h.Title} — {h.Snippet} ({new Uri(h.Link).Host})"));
        return (results, top.Select(h => h.Link).ToList());
    }

    static readonly Regex Link = new(@"<a[^>]*class=""result__a""[^>]*href=""([^""]+)""[^>]*>(.*?)</a>", RegexOptions.Singleline);
    static readonly Regex Snippet = new(@"class=""result__snippet""[^>]*>(.*?)</a>", RegexOptions.Singleline);

    /// <summary>Sonuç sayfasından (başlık, adres, özet); adresler DuckDuckGo'nun yönlendirmesinden çıkarılır.</summary>
    internal static List<(string Title, string Link, string Snippet)> Parse(string html)
    {
        static string Text(string s) => WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]+>", "")).Trim();
        var links = Link.Matches(html);
        var snippets = Snippet.Matches(html);
        var list = new List<(string, string, string)>();
        for (int i = 0; i < links.Count; i++)
        {
            var href = WebUtility.HtmlDecode(links[i].Groups[1].Value);
            var target = Regex.Match(href, @"[?&]uddg=([^&]+)");
            list.Add((Text(links[i].Groups[2].Value), target.Success ? Uri.UnescapeDataString(target.Groups[1].Value) : href,
                i < snippets.Count ? Text(snippets[i].Groups[1].Value) : ""));
        }
        return list;
    }
}
