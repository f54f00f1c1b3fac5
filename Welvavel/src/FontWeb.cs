using System.Collections.Concurrent;
using System.Drawing.Text;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using static Welvavel.FontFinder;
using Match = Welvavel.FontFinder.Match;

namespace Welvavel;

/// <summary>Göz arama: Google Fonts'tan sistemde kurulu olmayan, hedef yazıyı destekleyen yazı tiplerini
/// indirir ve hedefe benzerliğe göre skorlar; liste ve dosyalar diskte saklanır.</summary>
internal static class FontWeb
{
    private static readonly string Dir = Path.Combine(Paths.Local, "yazitipleri");
    private static readonly string ListFile = Path.Combine(Dir, "liste.json");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>Google Fonts'un listesi ve CSS API'si; WELVAVEL_FONTS_URL / WELVAVEL_FONTS_CSS_URL başka bir adrese yöneltir.</summary>
    private static string ListUrl => Environment.GetEnvironmentVariable("WELVAVEL_FONTS_URL") is { Length: > 0 } u ? u : "https://fonts.google.com/metadata/fonts";
    private static string CssUrl => Environment.GetEnvironmentVariable("WELVAVEL_FONTS_CSS_URL") is { Length: > 0 } u ? u : "https://fonts.googleapis.com/css2";
    /// <summary>Taranacak aile sayısı — popülerlikle en başta olanlar (tüm liste değil).</summary>
    private const int Top = 150;
    /// <summary>Kalın sürüm denenecek aile sayısı — en iyi adaylardan.</summary>
    private const int BoldTry = 6;

    /// <summary>Google Fonts meta verisinden tek satır (API anahtarı yok).</summary>
    private sealed record Fam(string Family, string Category, int Popularity, string[] Subsets, string[] Weights);

    /// <summary>Göz arama: kurulu olmayan yazı tiplerinden skor + en iyi adaylarda KALIN sürüm denemesi.</summary>
    public static async Task<List<Match>> SearchAsync(Target target, IProgress<(int at, int of)>? progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Dir);
        var all = await ListAsync(ct);
        // With no list, whether from a fresh fetch or the cache, there is nothing to search.
        if (all.Count == 0) return new();
        // Sistemde zaten kurulu olanlar taranmaz.
        var installed = new InstalledFontCollection().Families.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Hedef yazıyı destekleyen, popülerlik sırasında en öndeki aileler.
        var pick = all
            .Where(f => f.Subsets.Contains(target.Script) && !installed.Contains(f.Family))
            .OrderBy(f => f.Popularity).Take(Top).ToList();
        // Ağırlık: 400 varsa o, yoksa listedeki ilk ağırlık.
        var targets = pick
            .Select(f => (f, w: f.Weights.Contains("400") ? 400
                : int.Parse(f.Weights.FirstOrDefault() ?? "400")))
            .ToList();
        var files = await FilesAsync(targets.Select(x => (x.f.Family, x.w)).ToList(), progress, ct);
        var scored = new ConcurrentBag<Match>();   // eş zamanlı puanlama

        void Score((Fam f, int w) x)
        {
            // A font whose file could not be fetched is simply left out of the results.
            if (!files.TryGetValue((x.f.Family, x.w), out var path)) return;   // indirilemedi
            if (FontWeb.Score(path, target) is { } s)
                scored.Add(new Match(x.f.Family, x.w >= 600, s, Specimen(x.f.Family), path));
        }
        // One core is left free for the UI thread, but never fewer than one worker.
        var seq = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1), CancellationToken = ct };
        Parallel.ForEach(targets, seq, Score);
        // Only the six best regular-weight scores are considered for a bold retry.
        var c = scored.OrderByDescending(m => m.Score).Take(BoldTry).ToList();
        // En iyi adaylarda 700 varsa (ve ilk ağırlık zaten 700 değilse) kalın sürüm de denenir.
        var bold = c.Select(m => pick.First(f => f.Family == m.Name))
            .Where(f => f.Weights.Contains("700") && f.Weights.FirstOrDefault() != "700")
            .Select(f => (f.Family, 700)).ToList();
        if (bold.Count > 0)
        {
            // Already-cached bold files are reused, and nothing is reported because the progress
            // bar belongs to the first pass.
            var bfiles = await FilesAsync(bold, null, ct);   // kalın: ilerleme bildirilmez
            foreach (var (family, w) in bold)
                if (bfiles.TryGetValue((family, w), out var path) && FontWeb.Score(path, target) is { } s)
                    scored.Add(new Match(family, true, s, Specimen(family), path));
        }
        // Aynı aileden en yüksek skorlu olan; ilk 5.
        return scored.GroupBy(m => m.Name).Select(g => g.OrderByDescending(m => m.Score).First())
            .OrderByDescending(m => m.Score).Take(5).ToList();
    }

    /// <summary>Google Fonts'taki yazı tipi sayfası (<c>fonts.google.com/specimen/…</c>, boşluklar +).</summary>
    private static string Specimen(string family) =>
        "https://fonts.google.com/specimen/" + Uri.EscapeDataString(family).Replace("%20", "+");

    /// <summary>0..100 skor (dosya okunamazsa ya da bozuksa <c>null</c>).</summary>
    private static int? Score(string path, Target target)
    {
        try
        {
            using var pfc = new PrivateFontCollection();
            // A corrupt or unreadable file throws here and scores null.
            pfc.AddFontFile(path);
            var fam = pfc.Families.FirstOrDefault();
            if (fam is null) return null;
            // Regular yoksa Bold ile skorlanır.
            var style = fam.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold;
            using var f = new Font(fam, 64f, style, GraphicsUnit.Pixel);
            // For example, a similarity of 0.734 becomes 73.
            return (int)Math.Round(FontFinder.Score(f, target) * 100);   // 0–100 tam
        }
        catch { return null; }                         // dosya bozuk
    }

    // ---- Google Fonts: liste ve dosyalar

    private static async Task<List<Fam>> ListAsync(CancellationToken ct)
    {
        List<Fam>? old = null;
        try
        {
            if (File.Exists(ListFile))
                old = JsonSerializer.Deserialize<List<Fam>>(await File.ReadAllTextAsync(ListFile, ct));
        }
        catch { }
        // The cached list is reused for 14 days from its last write; after that a refetch is
        // tried, and on failure the stale list is still returned.
        if (old is { Count: > 0 } && DateTime.UtcNow - File.GetLastWriteTimeUtc(ListFile) < TimeSpan.FromDays(14))
            return old;
        try
        {
            var raw = await Http.GetStringAsync(ListUrl, ct);
            // The JSON starts at the first '{'; if there is none, the range throws and the catch
            // below returns the old list or an empty one.
            using var json = JsonDocument.Parse(raw[raw.IndexOf('{')..]);   // başında var )]}' güvenlik
            var list = new List<Fam>();
            foreach (var e in json.RootElement.GetProperty("familyMetadataList").EnumerateArray())
            {
                // Marka ve Noto yazı tipleri atlanır.
                if (e.TryGetProperty("isBrandFont", out var brand) && brand.ValueKind == JsonValueKind.True) continue;
                if (e.TryGetProperty("isNoto", out var noto) && noto.ValueKind == JsonValueKind.True) continue;
                var weights = e.GetProperty("fonts").EnumerateObject()
                    .Select(p => p.Name).Where(n => !n.EndsWith('i')).ToArray();   // italikler hariç
                // Families with only italic weights are skipped, so Weights is never empty later.
                if (weights.Length == 0) continue;
                list.Add(new(e.GetProperty("family").GetString() ?? "", e.GetProperty("category").GetString() ?? "",
                    e.GetProperty("popularity").GetInt32(),
                    e.GetProperty("subsets").EnumerateArray().Select(x => x.GetString() ?? "").ToArray(), weights));
            }
            // Writing the list also resets its 14-day age.
            await File.WriteAllTextAsync(ListFile, JsonSerializer.Serialize(list), ct);
            Log.Write("yakala", $"Google Fonts listesi: {list.Count} yazı tipi");
            return list;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Write("yakala", $"Google Fonts listesi alınamadı: {e.Message}");
            return old ?? new();   // eski liste varsa o, yoksa boş
        }
    }

    /// <summary>Diskte olmayan dosyaların TTF adreslerini Google Fonts CSS API'sinden alır ve indirir;
    /// diskte olanlar yeniden inmez.</summary>
    private static async Task<Dictionary<(string, int), string>> FilesAsync(List<(string family, int weight)> want,
        IProgress<(int at, int of)>? progress, CancellationToken ct)
    {
        var have = new Dictionary<(string, int), string>();
        var missing = new List<(string family, int weight)>();
        foreach (var (f, w) in want)
        {
            var path = Path.Combine(Dir, FileName(f, w));
            // A file of 1000 bytes or less counts as missing and is fetched again, so a truncated
            // earlier download gets replaced.
            if (File.Exists(path) && new FileInfo(path).Length > 1000) have[(f, w)] = path;
            else missing.Add((f, w));
        }
        // The total includes files already on disk, so progress starts at the cached count.
        int total = want.Count;
        progress?.Report((have.Count, total));
        if (missing.Count == 0) return have;
        var urls = new Dictionary<(string, int), string>();
        // Each request asks for at most 25 families; if one request fails, only those 25 lose
        // their URLs and the rest still download.
        foreach (var part in missing.Chunk(25))   // 25'erli istek
        {
            var query = string.Join("&", part.Select(x => $"family={Uri.EscapeDataString(x.family).Replace("%20", "+")}:wght@{x.weight}"));
            try
            {
                var css = await Http.GetStringAsync(CssUrl + "?" + query, ct);
                foreach (System.Text.RegularExpressions.Match m in Regex.Matches(css,
                             @"font-family:\s*'([^']+)';[^}]*?font-weight:\s*(\d+);[^}]*?src:\s*url\(([^)]+\.ttf)\)"))
                    urls[(m.Groups[1].Value, int.Parse(m.Groups[2].Value))] = m.Groups[3].Value;   // yalnız TTF adresleri
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                Log.Write("yakala", $"Google Fonts adresleri alınamadı: {e.Message}");
            }
        }
        int done = have.Count;
        var gate = new SemaphoreSlim(8);   // en fazla 8 eş zamanlı indirme
        var lockObj = new object();
        await Task.WhenAll(missing.Select(async x =>
        {
            // The key must match the CSS font-family and font-weight exactly; if the CSS names a
            // family differently from the list, that font is silently not downloaded.
            if (!urls.TryGetValue(x, out var url)) return;
            // The wait sits outside the try, so a cancelled wait never reaches the finally and
            // never releases a slot it did not take.
            await gate.WaitAsync(ct);
            try
            {
                var data = await Http.GetByteArrayAsync(url, ct);
                var path = Path.Combine(Dir, FileName(x.family, x.weight));
                await File.WriteAllBytesAsync(path, data, ct);
                // The dictionary and the counter are shared by all download tasks, so both are
                // updated under one lock; progress counts finished downloads plus files already on
                // disk.
                lock (lockObj) { have[x] = path; progress?.Report((++done, total)); }
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { }   // inenler kullanılır
            finally { gate.Release(); }
        }));
        return have;
    }

    /// <summary>
    /// Any run of non-word characters becomes one '-', so families that differ only in punctuation
    /// share a file name.
    /// </summary>
    private static string FileName(string family, int w) => Regex.Replace(family, @"[^\w]+", "-") + "-" + w + ".ttf";
}
