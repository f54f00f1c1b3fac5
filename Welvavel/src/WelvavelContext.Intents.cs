using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    // Niyet yerel olarak karşılanır.
    private async Task<object> HandleIntentAsync(JsonElement m)
    {
        LocalReply? r;
        switch (Json.Str(m, "type"))
        {
            case "open": r = OpenTarget(Json.Str(m, "text").Trim()); break;
            case "volume":
                string vp = Json.Str(m, "arg");
                // Any argument other than up or down falls back to mute.
                r = Volume(vp == "up" || vp == "down" ? vp : "mute"); break;
            case "focus": r = Focus(Math.Clamp((int)Json.Num(m, "num"), 1, 240).ToString()); break;
            case "timer": r = Timer(Math.Clamp((int)Json.Num(m, "num"), 1, 1440).ToString(), 60, Json.Str(m, "text").Trim()); break;
            case "dnd":
                r = Dnd(Json.Str(m, "arg") != "off"); break;
            case "music":
                string ma = Json.Str(m, "arg"); string mt = ma == "play" || ma == "pause" || ma == "next" || ma == "prev" ? ma : "play";
                r = Music(mt); break;
            case "command":
                var mv = Json.Str(m, "text").Trim();
                // An empty command returns an empty object rather than an error.
                if (mv.Length == 0) return new { };   // görünmez manuel tetik
                // 1) Yakalama ("beni X'e çağır", "add X").
                r = TryCapture(mv);
                // 2) Oynatma niyeti, yoksa yerel komut.
                if (r == null) r = await TryPlayAsync(mv, "") ?? TryLocal(mv);
                // A play target from any of the three steps is resolved again as an unknown app
                // before replying.
                if (r != null && r.Play != null) r = await OpenUnknownAsync(r.Play);   // bilinmeyen uygulamayı bul
                if (r == null) return new { error = true };
                break;
            default:
                return new { };
        }
        // Replies that need premium return only the feature name while premium is inactive; no
        // text or actions are sent.
        if (r != null && r.Premium != null && !Premium.Active) return new { feature = r.Premium };   // ücretsiz
        return new { text = r?.Text ?? "", actions = r?.Actions ?? new List<string>(), panel = r?.Panel, query = r?.Query };
    }

    /// <summary>
    /// "tarkan kuzu kuzu şarkısını aç", "spotify'da X çal", "youtube'da X videosunu aç", "play X on spotify":
    /// a song or video by name. Without a song/video word or a platform it is no play request (an app to
    /// open, for TryLocal). <paramref name="platform"/> is used when the text names none.
    /// </summary>
    private async Task<LocalReply?> TryPlayAsync(string text, string platform)
    {
        var t = Regex.Replace(text.Trim(), @"^(hey\s+)?welvavel[,\s]+", "", RegexOptions.IgnoreCase).Trim().TrimEnd('.', '!', '?');
        if (t.Length == 0 || t.Length > 120) return null;
        var m = Rx(t, $@"^(?:{Platform}\s+)?(?<q>.+?\s+{SongWord}|.+?\s+{VideoWord})\s+(?:{Platform}\s+)?{PlayVerb}$");
        if (!m.Success) m = Rx(t, $@"^{Platform}\s+(?<q>.+?)\s+{PlayVerb}$|^(?<q>.+?)\s+{Platform}\s+{PlayVerb}$");
        // "play music", "play the next song" stay TryLocal's player commands.
        if (!m.Success) m = Rx(t, @"^play\s+(?!(the\s+)?(music|song|track|playback|next|previous|last)\b)(?<q>.+?)(?:\s+on\s+(?<p>youtube music|youtube|spotify))?$");
        if (!m.Success) return null;
        var (q, p) = ParseSongQuery(m);
        if (q == null) return null;
        await PlayAsync(q, p.Length > 0 ? p : platform);
        return Say("play", L.T("♪ açılıyor: " + q, "♪ opening: " + q));
    }

    /// <summary>
    /// Plays a song by name: "spotify" through the Spotify account (a search when the track isn't found),
    /// "youtube"/"music" as the first YouTube (Music) video; otherwise on the user's own platform, the
    /// first search hit through MusicPlayAsync, as the music panel does.
    /// </summary>
    private async Task PlayAsync(string query, string provider)
    {
        try
        {
            if (provider == "spotify")
            {
                if (await SpotifyTrackAsync(query, query) is { } id) await SpotifyPlayAsync(id);
                else Process.Start(new ProcessStartInfo("spotify:search:" + Uri.EscapeDataString(query)) { UseShellExecute = true });
            }
            else if (provider is "youtube" or "music")
            {
                var pick = await YouTube.FirstAsync(query);
                OpenExternal(pick is null ? YouTube.SearchUrl(query) : (provider == "music" ? "https://music.youtube.com/watch?v=" : "https://www.youtube.com/watch?v=") + pick.Id);
            }
            else
            {
                var hit = (await MusicSearchAsync(query)).FirstOrDefault();
                await MusicPlayAsync(hit?.Url ?? "", hit?.Title ?? query, hit?.Artist ?? "");
            }
            Log.Write("müzik", $"çalınıyor: {query} ({(provider.Length > 0 ? provider : MusicPlatform())})");
        }
        catch (Exception e) { Log.Write("müzik", "çalınamadı: " + e.Message); }
    }

    /// <summary>
    /// An app the quick paths didn't know: the apps screen is searched for a name holding every word
    /// and the best hit is opened. Nothing found gives the not-found reply again.
    /// </summary>
    private async Task<LocalReply?> OpenUnknownAsync(string name)
    {
        var hits = await Task.Run(() => Apps.Search(name, 1));
        if (hits.Count == 0)
            return new LocalReply(Tone("appNotFound", name), [L.T("✗ \"" + name + "\" bulunamadı", "✗ \"" + name + "\" not found")]);
        var (launch, shown) = hits[0];
        try { Apps.Open(launch); }
        catch (Exception ex) { return new LocalReply("", [$"✗ {shown}: {ex.Message}"]); }
        Log.Write("aç", "uygulama (arama): " + shown);
        return Say("open", L.T($"✓ {shown} açıldı", $"✓ {shown} opened"), shown);
    }

    // Windows yazı tanıma: küçük görüntüler büyütülür; kullanılan ölçek sonuçla birlikte döner.
    private static async Task<(OcrResult, double)> OcrAsync(Bitmap bmp)
    {
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine == null)
        {
            var lang = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault();
            engine = lang != null ? OcrEngine.TryCreateFromLanguage(lang) : null;
            if (engine == null)
                throw new InvalidOperationException(L.T("Windows'ta yazı tanıma için bir dil yüklü değil (Ayarlar → Saat ve dil → Dil).", "No text recognition language is installed in Windows (Settings → Time & language → Language)."));
        }
        double max = OcrEngine.MaxImageDimension;
        // Images under 400 px tall are drawn at double size; taller ones keep their size unless
        // they exceed the engine's limit.
        double up = bmp.Height < 400 ? 2d : 1d;
        // The cap wins over the upscale. Example: a 300×200 image with a 4000 limit gives min(2,
        // 13.3, 20) = 2, so 600×400.
        double scale = Math.Min(up, Math.Min(max / bmp.Width, max / bmp.Height));
        // Math.Max keeps each side at least one pixel when scaling rounds a very thin image down
        // to zero.
        using var scaled = new Bitmap(Math.Max(1, (int)(bmp.Width * scale)), Math.Max(1, (int)(bmp.Height * scale)), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(scaled))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(bmp, 0, 0, scaled.Width, scaled.Height);
        }
        using var ms = new MemoryStream();
        scaled.Save(ms, ImageFormat.Png);
        using var ras = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(ras.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(ms.ToArray());
            await writer.StoreAsync();
            // Detaching keeps the stream open when the writer is disposed, so the decoder can
            // still read it.
            writer.DetachStream();
        }
        var decoder = await BitmapDecoder.CreateAsync(ras);
        using var soft = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        // The scale is returned with the result so callers can map word boxes back to the original
        // image coordinates.
        return (await engine.RecognizeAsync(soft), scale);
    }
}
