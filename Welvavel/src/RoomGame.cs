/*
 * Works out which game the user is playing and fetches Steam store data for the rooms UI. Tick is
 * polled repeatedly and keeps the current game in `cur`. It keeps returning that game while the
 * same process, or the same running Steam app, is still there. Only then does it look again at the
 * foreground process, falling back to Steam's running app. The async methods call Steam's web
 * endpoints through one shared HttpClient, and At can send those calls elsewhere. Results are
 * cached in static fields: artwork per app id, and the featured list for thirty minutes.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace Welvavel;

/// <summary>
/// Odadaki telefona tam yazısı: ne oynadığı. Oyunlar kütüphanelerden ya da yürüyen süreçlerden gelir.
/// Ekran yakalama yok; hiçbir bellek dokunulmaz ya da bellekte bir şey aranmaz; sadece hangi sürecin
/// önde olduğuna bakılır.
/// </summary>
internal static class RoomGame
{
    /// <summary>
    /// App is 0 when the game is not in the library. Pid is 0 when the game was found through Steam
    /// and not through a foreground process. Since is the detection time from Time.NowMs.
    /// </summary>
    public sealed record Playing(string Name, uint App, string Src, string? Icon, long Since, uint Pid);

    // Bir oyun oynanırken tespit PEŞİNE düşmez, başladığını anlar, geldiğini bellekte tutar ve bu
    // geliş ancak oyun kapanınca ya da başkasına geçilince gider. Benzer bir oyun PID'i yeniden
    // kullanırsa yenisine öncekinin tutulduğundan süreçle doğrulanır.
    private static Playing? cur;
    /// <summary>
    /// NT image path of the detected process. Tick compares it on later calls so that a reused PID
    /// running a different executable ends the session. It is empty when the game came from Steam.
    /// </summary>
    private static string curNt = "";
    /// <summary>
    /// Makes sure GameLibrary.Count runs only once, on the first Tick.
    /// </summary>
    private static bool scanned;
    /// <summary>
    /// One client is shared by every Steam request. A call that runs past 8 seconds throws and is
    /// caught and logged by its caller.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>WELVAVEL_STEAM_URL doluysa Steam istekleri aynı yol ve sorguyla oraya gider (yerel deneme
    /// sunucusu); boşsa Steam'e.</summary>
    internal static string At(string url) =>
        Environment.GetEnvironmentVariable("WELVAVEL_STEAM_URL") is { Length: > 0 } u ? u.TrimEnd('/') + new Uri(url).PathAndQuery : url;

    /// <summary>
    /// Fills the buffer with the device target of a drive name such as "C:". It returns 0 on
    /// failure, and DosPath then skips that drive.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint QueryDosDevice(string device, StringBuilder target, int max);

    /// <summary>Oda tazelemesi çağırır. Tespit olmadan biter, ek işlem yok.</summary>
    public static Playing? Tick()
    {
        try
        {
            // Runs once, before any detection.
            if (!scanned) { scanned = true; GameLibrary.Count(); }
            // Önceki oyun hâlâ yaşıyorsa tespite inmez bile.
            if (cur != null)
            {
                // A Steam-detected game (Pid 0) lasts while Steam still reports the same app id. A
                // process game lasts while the PID lives and, if a path was stored, still maps to
                // the same image.
                bool alive = cur.Pid == 0 ? GameLibrary.SteamRunning()?.Id == cur.App
                                          : GameDetect.Alive(cur.Pid) && (curNt.Length == 0 || GameDetect.ImagePath(cur.Pid) == curNt);
                if (alive) return cur;
            }
            // The old game is gone or there was none, so all state is cleared before a fresh
            // search. If nothing is found below, the method returns null.
            cur = null; curNt = "";
            // Önde oynanan tam ekran oyun
            uint pid = Native.ForegroundPid();
            // Only a foreground window that GameDetect judges to be a game is considered.
            if (pid != 0 && GameDetect.ForegroundIsGame())
            {
                // `nt` matches library entries and later liveness checks. `dos` has a drive letter
                // so that file APIs can open it for the name and the icon.
                string nt = GameDetect.ImagePath(pid), dos = DosPath(nt);
                if (nt.Length > 0)
                {
                    var lib = GameLibrary.GameAt(nt);
                    // A library match gives a name and id. Otherwise the name comes from the
                    // executable's version info, and a blank result means no game.
                    string? game = lib?.Name ?? ExeName(dos);
                    if (!string.IsNullOrWhiteSpace(game))
                    {
                        curNt = nt;
                        return cur = new Playing(game.Trim(), lib?.Id ?? 0, lib?.Source ?? "", Icon(dos), Time.NowMs, pid);
                    }
                }
            }
            // Fallback when the foreground gives nothing: a running Steam app becomes the game,
            // with Pid 0 and no icon.
            if (GameLibrary.SteamRunning() is var sr && sr != null)
                return cur = new Playing(sr.Value.Name, sr.Value.Id, "steam", null, Time.NowMs, 0);
        }
        catch (Exception ex) { Log.Write("odalar", "oynanan oyun bulunamadı: " + ex.Message); }
        // Reached after success and after a logged exception. In the latter case it is whatever
        // `cur` held when the throw happened, possibly null.
        return cur;
    }

    /// <summary>Dosyaya imza yazılmışsa ürün adı, yoksa dosya adı, o da olmazsa oyun bulunamayacak.</summary>
    private static string? ExeName(string path)
    {
        try
        {
            // A path still in NT form after DosPath fails this check, so no name is produced.
            if (!File.Exists(path)) return null;
            var v = FileVersionInfo.GetVersionInfo(path);
            string n = !string.IsNullOrWhiteSpace(v.ProductName) ? v.ProductName
                     : !string.IsNullOrWhiteSpace(v.FileDescription) ? v.FileDescription
                     : Path.GetFileNameWithoutExtension(path);
            // Names are cut to 60 characters, the same cap the Steam lists use.
            return n?.Length > 60 ? n[..60] : n;
        }
        catch { return null; }
    }

    /// <summary>Oyun tanım çubuğuna küçük bir işaret. Boyut önce aranır, üretilmemişse çekilmez.</summary>
    private static string? Icon(string path)
    {
        if (!File.Exists(path)) return null;
        // Sizes are tried largest first, and the first icon string of at most 16,000 characters
        // wins. If all three are too big, no icon is sent.
        foreach (int size in new[] { 64, 48, 32 })
        {
            var i = Apps.IconOf(path, size);
            if (i != null && i.Length <= 16_000) return i;
        }
        return null;
    }

    /// <summary>
    /// OpenProcess yolu \Device\HarddiskVolume3\... diye verir; sürücü harfli yola çevrilir.
    /// </summary>
    private static string DosPath(string nt)
    {
        // Paths that are not NT device paths are returned unchanged.
        if (!nt.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) return nt;
        var sb = new StringBuilder(512);
        foreach (var d in DriveInfo.GetDrives())
        {
            string letter = d.Name.TrimEnd('\\');          // "C:"
            // The buffer is reused for each drive. Drives whose device name cannot be read are
            // skipped.
            if (QueryDosDevice(letter, sb, sb.Capacity) == 0) continue;
            // The trailing backslash stops "\Device\HarddiskVolume3" from matching
            // "\Device\HarddiskVolume30\...". The remainder after the device name is appended to
            // the letter, so "\Device\HarddiskVolume3\Games\x.exe" becomes "C:\Games\x.exe".
            if (nt.StartsWith(sb + "\\", StringComparison.OrdinalIgnoreCase))
                return letter + nt[sb.Length..];
        }
        // No drive matched, so the NT path is returned as is.
        return nt;
    }

    /// <summary>Boş bırakılmışsa kütüphanenin tamamı.</summary>
    public static async Task<List<object>> LibraryAsync(string? q)
        => await Task.Run(() =>
        {
            // Runs on the thread pool because the library lookup and thumbnail encoding are
            // synchronous.
            var outList = new List<object>();
            try
            {
                // At most 40 entries. Only entries with app 0 get a thumbnail; Steam ones are left
                // for ArtAsync.
                foreach (var (name, app, key, src) in GameLibrary.Find(q, 40))
                    outList.Add(new { name, app, src, icon = app == 0 ? Thumb(key) : null });
            }
            catch (Exception ex) { Log.Write("odalar", "kütüphane araması: " + ex.Message); }
            // If an exception occurs, the entries added before it are still returned.
            return outList;
        });

    /// <summary>Steam resimlerinin AİT OLDUĞU havuz; üçüncü taraflar engellendi.</summary>
    private static readonly Regex SteamCdn = new(@"^https://(shared|cdn)\.(akamai|cloudflare|fastly)\.steamstatic\.com/[A-Za-z0-9_\-/.]+(\?t=\d+)?$");
    /// <summary>
    /// Accepts only a non-empty URL of at most 300 characters on the matched Steam hosts. Anything
    /// else becomes null.
    /// </summary>
    private static string? SteamImg(string? u) => u is { Length: > 0 and <= 300 } && SteamCdn.IsMatch(u) ? u : null;

    /// <summary>API, çok dilli adları UTF-8 verir; Latin-1 olarak okununca bu bozuluyordu. Bayt bayt
    /// geriye çevirilip yeniden yazılınca düzelir.</summary>
    private static string FixName(string n)
    {
        n = (n ?? "").Trim();
        // Repair is tried only when a typical mis-decoding character is present and every
        // character fits in one byte, so the Latin-1 round trip loses nothing. For example,
        // "CafÃ©" goes to bytes C3 A9 and back to "Café".
        if (n.Length == 0 || !n.Any(c => c is 'Â' or 'Ã' or 'â') || n.Any(c => c > 255)) return n;
        try
        {
            string r = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(n));
            // A replacement character means the bytes were not valid UTF-8, so the original is
            // kept.
            return r.Contains('�') ? n : r;
        }
        catch { return n; }
    }

    /// <summary>Oda küçüğü ve ayrıntı penceresi için Steam oyun resimleri.</summary>
    private static readonly Dictionary<uint, (string? box, string? img)> artCache = new();
    /// <summary>
    /// Time of the last lookup that found no images, used to retry after 10 minutes.
    /// </summary>
    private static readonly Dictionary<uint, DateTime> artMiss = new();

    /// <summary>
    /// Returns the capsule and header image URLs for a Steam app id, or nulls. Nothing is queried
    /// for id 0.
    /// </summary>
    public static async Task<(string? box, string? img)> ArtAsync(uint app)
    {
        if (app == 0) return (null, null);
        // Her API çağrısından önce haritalara sorulur.
        lock (artCache) if (artCache.TryGetValue(app, out var hit) && (hit.box != null || hit.img != null
            || !artMiss.TryGetValue(app, out var miss) || (DateTime.UtcNow - miss).TotalMinutes < 10))
                return hit;
        // The lock covers only the dictionary access and not the awaits. Two concurrent calls for
        // one app can both fetch, and the later write wins.
        string? box = null, img = null;
        try
        {
            // Mağaza API'sinin iki resmi: kütüphane kapsülü ve başlık.
            string input = "{\"ids\":[{\"appid\":" + app + "}],\"context\":{\"language\":\"english\",\"country_code\":\"US\"},\"data_request\":{\"include_assets\":true}}";
            // The JSON request is escaped into the query string. Any network or parse failure is
            // caught below, leaving both images null.
            using var api = JsonDocument.Parse(await http.GetStringAsync(At("https://api.steampowered.com/IStoreBrowseService/GetItems/v1/?input_json=" + Uri.EscapeDataString(input))));
            if (api.RootElement.TryGetProperty("response", out var r) && r.TryGetProperty("store_items", out var items)
                && items.ValueKind == JsonValueKind.Array && items.GetArrayLength() > 0
                && items[0].TryGetProperty("assets", out var as_))
            {
                // The format holds a "${FILENAME}" placeholder. Each asset file name is
                // substituted into it under the fixed asset base, and the result must still pass
                // SteamImg.
                var fmt = Json.Str(as_, "asset_url_format");

                // Oyun kovası: dosya adı API'nin "fmt" şablonuna yerleştirilir.
                string? artUrl(string file)
                    => fmt.Contains("${FILENAME}") && file.Length > 0
                       ? SteamImg("https://shared.akamai.steamstatic.com/store_item_assets/" + fmt.Replace("${FILENAME}", file))
                       : null;

                box = artUrl(Json.Str(as_, "library_capsule"));
                img = artUrl(Json.Str(as_, "header"));
            }
        }
        catch (Exception ex) { Log.Write("odalar", "Steam afişi: " + ex.Message); }
        // Yedek: mağazanın kendi uç noktası.
        if (img == null)
        {
            try
            {
                // Queried only when no header image came from the first API. The capsule (`box`)
                // can stay null.
                using var doc = JsonDocument.Parse(await http.GetStringAsync(At($"https://store.steampowered.com/api/appdetails?appids={app}&filters=basic&cc=US")));
                if (doc.RootElement.TryGetProperty(app.ToString(), out var obj) && obj.TryGetProperty("data", out var d))
                    img = SteamImg(Json.Str(d, "header_image"));
            }
            catch (Exception ex) { Log.Write("odalar", "Steam resmi: " + ex.Message); }
        }
        lock (artCache)
        {
            // A result is cached even when empty. The miss time then lets the check above retry
            // after 10 minutes, and any success clears it.
            artCache[app] = (box, img);
            if (box == null && img == null) artMiss[app] = DateTime.UtcNow;
            else artMiss.Remove(app);
        }
        return (box, img);
    }

    /// <summary>Steam'in rafındaki oyunlar, yarım saat bellekte tutulur.</summary>
    private static (DateTime at, List<object> items)? suggest;

    /// <summary>Kütüphane resminden küçük bir data: adresi; sığan ilk boyut verilir.</summary>
    private static string? Thumb(string? key)
    {
        try
        {
            // No image bytes for the key means no thumbnail.
            if (GameLibrary.Image(key) is not (var bytes, var ct)) return null;
            using var ms = new MemoryStream(bytes);
            using var src = System.Drawing.Image.FromStream(ms);
            bool png = ct == "image/png";
            foreach (int maxW in new[] { 120, 96, 72, 56 })
            {
                // Scales to fit a maxW square, keeping the aspect ratio and never enlarging. For
                // example, 600×900 at 120 gives f = 0.1333, so 80×120.
                double f = Math.Min(1.0, Math.Min(maxW / (double)src.Width, maxW / (double)src.Height));
                int w = Math.Max(1, (int)Math.Round(src.Width * f)), h = Math.Max(1, (int)Math.Round(src.Height * f));
                // PNG sources keep an alpha channel, and JPEG sources are drawn without one.
                using var scaled = new Bitmap(w, h, png ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(scaled))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, w, h);
                }
                using var mem = new MemoryStream();
                if (png) scaled.Save(mem, ImageFormat.Png);
                else
                {
                    var enc = ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == ImageFormat.Jpeg.Guid);
                    using var p = new EncoderParameters(1);
                    p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 82L);
                    scaled.Save(mem, enc, p);
                }
                string result = (png ? "data:image/png;base64," : "data:image/jpeg;base64,") + Convert.ToBase64String(mem.ToArray());
                // Widths shrink from 120 to 56 until the data URL is at most 16,000 characters. If
                // none fits, null is returned.
                if (result.Length <= 16_000) return result;
            }
            return null;
        }
        catch { return null; }
    }

    public static async Task<List<object>> SuggestAsync()
    {
        // A cached list less than 30 minutes old is returned without any request.
        if (suggest is (var at, var list) && DateTime.UtcNow - at < TimeSpan.FromMinutes(30)) return list;
        var outList = new List<object>();
        var ids = new HashSet<uint>();
        try
        {
            using var doc = JsonDocument.Parse(await http.GetStringAsync(At("https://store.steampowered.com/api/featuredcategories?cc=US&l=english")));
            // Raftaki üç liste: en çok satanlar, yeni çıkanlar ve indirimdekiler.
            // Oyun olmayanlar (ambalaj, DLC) karışmıyor.
            foreach (string cat in new[] { "top_sellers", "new_releases", "specials" })
            {
                if (!doc.RootElement.TryGetProperty(cat, out var cat2) || !cat2.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array) continue;
                foreach (var it in arr.EnumerateArray())
                {
                    // The cap of 18 applies across all three categories. Once it is reached, each
                    // later category also stops at its first item.
                    if (outList.Count >= 18) break;
                    // An item with a numeric type other than 0 is skipped, and so is one with no
                    // type.
                    if (it.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.Number && ty.GetInt32() != 0) continue;
                    uint id = it.TryGetProperty("id", out var i2) && i2.TryGetUInt32(out var v) ? v : 0;
                    string name = FixName(Json.Str(it, "name"));
                    // The id HashSet drops a game that appears in more than one category.
                    if (id != 0 && name.Length > 0 && ids.Add(id))
                        outList.Add(new { name = name.Length > 60 ? name[..60] : name, app = id, src = "steam",
                            img = SteamImg(Json.Str(it, "header_image")) ?? SteamImg(Json.Str(it, "large_capsule_image")) });
                }
            }
        }
        catch (Exception ex) { Log.Write("odalar", "Steam önerileri: " + ex.Message); }
        // Only non-empty results are cached, so a failed or empty fetch is tried again on the next
        // call.
        if (outList.Count > 0) suggest = (DateTime.UtcNow, outList);
        return outList;
    }

    /// <summary>Steam mağazasında ada göre arama.</summary>
    public static async Task<List<object>> SearchAsync(string? q)
    {
        q = (q ?? "").Trim();
        var outList = new List<object>();
        // Queries shorter than 2 characters after trimming return an empty list without a request.
        if (q.Length < 2) return outList;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<uint>();
        try
        {
            string url = $"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(q)}&l=english&cc=US";
            using var doc = JsonDocument.Parse(await http.GetStringAsync(At(url)));
            if (doc.RootElement.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var it in arr.EnumerateArray())
                {
                    if (outList.Count >= 10) break;
                    string type = Json.Str(it, "type");
                    // An empty or missing type is accepted, and any other value except "app" is
                    // skipped.
                    if (type is { Length: > 0 } && type != "app") continue; // oyun olmayanlar
                    uint app = it.TryGetProperty("id", out var i) && i.TryGetUInt32(out var v) ? v : 0;
                    string name = FixName(Json.Str(it, "name"));
                    // Duplicates are dropped by app id and also by case-insensitive name, so two
                    // ids sharing a title show once.
                    if (app == 0 || name.Length == 0 || ids.Contains(app) || !seen.Add(name)) continue;
                    ids.Add(app);
                    outList.Add(new
                    {
                        name = name.Length > 60 ? name[..60] : name, app, src = "steam",
                        img = SteamImg(Json.Str(it, "tiny_image"))
                    });
                }
        }
        catch (Exception ex) { Log.Write("odalar", "Steam araması: " + ex.Message); }
        // At most 10 results. If an exception occurs, the results gathered before it are returned.
        return outList;
    }
}
