using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Welvavel;

/// <summary>LRCLIB'den senkronize şarkı sözü çeker (ücretsiz, anahtarsız, embed yok).</summary>
internal static class Lyrics
{
    private static readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    // şarkı sözleri "şu anki şarkı" için tek otorite — ayrı küçük bir önbellek yeter
    private static readonly Dictionary<string, LyricsInfo?> cache = new();

    static Lyrics()
    {
        // ProductVersion can carry a "+build" suffix, so only the part before the first '+' goes
        // into the user agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Welvavel/" + Application.ProductVersion.Split('+')[0] + " (Windows desktop assistant)");
    }

    /// <summary>
    /// Lowercased "artist|title" is the cache key and is also stored in the returned LyricsInfo.
    /// </summary>
    public static string KeyOf(string title, string artist)
        => (artist + "|" + title).ToLowerInvariant();

    public static async Task<LyricsInfo?> FindAsync(string title, string artist, double duration)
    {
        var key = KeyOf(title, artist);
        // A cached null also counts as a hit, so a song with no lyrics is not searched for again.
        lock (cache) { if (cache.TryGetValue(key, out var hit)) return hit; }

        LyricsInfo? found = null;
        // Any exception returns null before the cache write, so network or parse failures are
        // retried on the next call.
        try
        {
            var t = CleanTitle(title);
            // ek sanatçıları "A & B" aramada elemek sonucu bozuyor
            var main = artist.Split(new[] { ", ", " & ", " feat", " ft." }, StringSplitOptions.None)[0].Trim();
            // Only the cleaned title and the first listed artist are sent; for "A, B & C" the
            // query uses "A".
            // WELVAVEL_LYRICS_URL points the search at another address (a local test server).
            var api = Environment.GetEnvironmentVariable("WELVAVEL_LYRICS_URL") is { Length: > 0 } u ? u.TrimEnd('/') : "https://lrclib.net";
            var url = api + "/api/search?track_name=" + Uri.EscapeDataString(t)
                                                                  + "&artist_name=" + Uri.EscapeDataString(main);
            using var res = await http.GetAsync(url);
            if (res.IsSuccessStatusCode)
            {
                // Entries whose duration differs by more than 8 seconds are dropped, unless either
                // duration is unknown (zero or less). Synced entries come first, then the closest
                // duration. With a track of 200 s, entries of 195 s and 210 s become 195 kept and
                // 210 dropped.
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                // en yakın süreli + senkronizeli kayıt
                var best = doc.RootElement.EnumerateArray()
                    .Select(e => (e, dur: e.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : 0))
                    .Where(x => duration <= 0 || x.dur <= 0 || Math.Abs(x.dur - duration) <= 8)
                    .OrderBy(x => Json.Str(x.e, "syncedLyrics").Length > 0 ? 0 : 1)
                    .ThenBy(x => duration > 0 && x.dur > 0 ? Math.Abs(x.dur - duration) : 0)
                    .Select(x => x.e).FirstOrDefault();

                // FirstOrDefault on an empty result gives a default element whose kind is
                // Undefined, so only a real object goes on.
                if (best.ValueKind == JsonValueKind.Object)
                {
                    var synced = ParseLrc(Json.Str(best, "syncedLyrics"));
                    var plain = Json.Str(best, "plainLyrics").Trim();
                    var instr = best.TryGetProperty("instrumental", out var ins) && ins.ValueKind == JsonValueKind.True;
                    // A record with no synced lines, no plain text and no instrumental flag leaves
                    // found null.
                    if (synced.Count > 0 || plain.Length > 0 || instr)
                        found = new LyricsInfo(key, synced.Count > 0 ? synced : null, plain.Length > 0 ? plain : null, instr);
                }
            }
        }
        catch (Exception ex) { Log.Write("şarkı sözleri", "aranamadı: " + ex.Message); return null; }

        lock (cache) cache[key] = found;   // negatifi de sakla (yoksa her saniye yeniden ararız)
        return found;
    }

    /// <summary>Parantezli/ek bilgileri atıp LRCLIB'in tanıyacağı çekirdek başlık.</summary>
    private static string CleanTitle(string t)
    {
        // Drops bracketed groups holding a tag word, so "Song (feat. X)" becomes "Song".
        t = Regex.Replace(t, @"\s*[\(\[][^\)\]]*(feat\.?|ft\.|official|video|audio|lyrics?|remaster|live|version|edit)[^\)\]]*[\)\]]", "", RegexOptions.IgnoreCase);
        // Drops a " - ..." tail that names a remaster, version, edit or mix.
        t = Regex.Replace(t, @"\s+-\s+.*(remaster|version|edit|live|mono|stereo|mix).*$", "", RegexOptions.IgnoreCase);
        return t.Trim();
    }

    private static List<LyricLine> ParseLrc(string lrc)
    {
        var list = new List<LyricLine>();
        foreach (var raw in lrc.Split('\n'))
        {
            // One line may carry several time tags; each tag gets the same text.
            var tags = Regex.Matches(raw, @"\[(\d{1,2}):(\d{2}(?:[.:]\d{1,3})?)\]");
            if (tags.Count == 0) continue;
            var text = raw[(tags[^1].Index + tags[^1].Length)..].Trim();
            foreach (Match m in tags)
            {
                // Both "mm:ss.xx" and "mm:ss:xx" are read as decimal seconds, so "[01:02.50]"
                // gives 62.5.
                var t = double.Parse(m.Groups[2].Value.Replace(':', '.'), System.Globalization.CultureInfo.InvariantCulture);
                list.Add(new LyricLine(int.Parse(m.Groups[1].Value) * 60 + t, text));
            }
        }
        // Repeated tags add lines out of time order, so the list is sorted by time.
        return list.OrderBy(l => l.T).ToList();
    }
}

/// <summary>One synced lyric line; T is its time in seconds.</summary>
internal sealed record LyricLine(double T, string Text);

/// <summary>Lyrics of one song: Key is "artist|title" lowercased; Synced and Plain are null when LRCLIB has none.</summary>
internal sealed record LyricsInfo(string Key, List<LyricLine>? Synced, string? Plain, bool Instrumental);
