/*
 * Recognises spoken or typed capture and QR requests and answers them locally, and runs the screen
 * tools: screenshots, text recognition, font matching, colour picking, and QR reading and making.
 * It also installs ffmpeg and probes hardware encoders for screen recording. Most tools share one
 * path: grab the monitor under the cursor, let the user pick a region or point, clone that crop,
 * then save it, copy it or analyse it and return an anonymous payload. A font search returns local
 * matches at once and keeps searching the web in the background. Each dock push carries an id, and
 * the push is dropped unless that id is still the newest search. The ffmpeg install and the
 * encoder probe each run once, guarded by a semaphore and a cached task.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Windows.Media.Ocr;
using WinForms = System.Windows.Forms;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext {
    /// <summary>asistanın cevabı gelmeden o an yapılabilen, kesin bir şey yakala/kaydet isteği var mı - "ekran
    /// görüntüsü al", "ekranı kaydet". Böylece bunlar 7-8 sn'lik bulut beklemesi olmadan hemen yerine gelir.</summary>
    private LocalReply? TryCapture(string raw) {
        // Capital dotted İ is mapped to i before lowercasing, so the patterns, which only list i
        // and ı, still match words typed in capitals.
        var n = raw.Trim().Replace('İ', 'i').ToLowerInvariant();
        // Strips an optional "hey welvavel," wake prefix and trailing punctuation, so "Welvavel,
        // take a screenshot!" becomes "take a screenshot".
        var t = Regex.Replace(n, @"^(hey\s+)?welvavel[,\s]+", "").Trim().TrimEnd('.', '!', '?');
        bool Has(string rx) => Regex.IsMatch(t, rx);
        // Empty text, or text longer than 80 characters, is not treated as a capture command and
        // is left for the assistant.
        if (t.Length == 0 || t.Length > 80) return null;
        string? k = null;
        // The order of checks matters. Stop is tested first, because "ekran kaydını durdur" also
        // contains the screen-plus-record words that would otherwise start a recording. A
        // screenshot request becomes "area" when it mentions a region or selection. For example,
        // "take a screenshot of a region" matches screenshot + take and then "region", giving
        // "area".
        if (Has(@"\b(kayd[ıi]|kay[ıi]t|kaydetmeyi|ekran kayd[ıi]n[ıi])\s+(durdur|bitir|sonland[ıi]r|kapat|kes)|\b(stop|end|finish)\b.*\brecord"))
            k = "stop";
        else if (Has(@"\bekran\w*\s+(kayd|kay[ıi]t|video)") && Has(@"(ba[şs]la|\bal|\ba[çc]|\byap|[çc]ek)") // "ekran kaydı başlat", "yapsana ekran kaydını"
            || Has(@"\bekran[ıi]?\s+(kaydet|kayda al)") || Has(@"\b(kayda|kayd[ıi])\s+ba[şs]la") || Has(@"\b(start|begin)\b.*\brecord|\brecord\s+(my\s+|the\s+)?screen|\bscreen\s?record"))
            k = "rec";
        else if (Has(@"\bekran") && Has(@"(g[öo]r[üu]nt[üu]|resm|foto)") && Has(@"\b(al|[çc]ek|yakala|kaydet)")          // "ekranın görüntüsünü al"
            || Has(@"\b(ss|screenshot|screen\s?shot|snapshot)\b") && Has(@"\b(al|[çc]ek|take|grab|capture|get|make)\b") // "bir screenshot al", "take a screenshot"
            || Has(@"^(screenshot|screen\s?shot|ekran g[öo]r[üu]nt[üu]s[üu])$"))                                       // "screenshot"
            k = Has(@"\b(alan|b[öo]lge|k[ıi]s[ıi]m|par[çc]a|se[çc]|k[ıi]rp|area|region|portion|select|snip)") ? "area" : "shot";
        // Anything that matched none of the groups returns null, so the caller can try other
        // handlers.
        if (k is null) return null;
        // The default arm covers both "rec" and "stop". The stop wording is replaced on the next
        // line.
        var say = k switch {
            "shot" => L.T("Ekran görüntüsünü alıyorum 📸", "Taking a screenshot 📸"),
            "area" => L.T("Alanı seç, ekran görüntüsünü alayım ✂️", "Select an area and I'll take the screenshot ✂️"),
            _ => recorder is not null
                ? L.T("Zaten kaydediyorum. Durdurmak için \"kaydı durdur\" de.", "I'm already recording. Say \"stop recording\" to stop.")
                : L.T("Ekran kaydı başlıyor 🎬 Durdurmak için \"kaydı durdur\" de ya da dock'taki kayıt düğmesine bas.", "Screen recording is starting 🎬 Say \"stop recording\" or press the record button in the dock to stop."),
        };
        if (k == "stop") say = recorder is not null ? L.T("Kaydı durduruyorum.", "Stopping the recording.") : L.T("Şu an ekran kaydı yapmıyorum.", "I'm not recording the screen right now.");
        // No capture action is attached when asked to start while already recording, or to stop
        // while nothing is recording. In those cases the reply only speaks. For example, "stop
        // recording" with recorder null gives capture = null.
        var capture = k == "rec" && recorder is not null || k == "stop" && recorder is null ? null : k;
        // The action kind "capture" and the mode are passed only when there is something to do.
        // Otherwise both are null and only the spoken text is used.
        return new LocalReply(say, new(), capture is null ? null : "capture", capture, "capture");
    }

    private async Task<object?> ScreenshotAsync(bool region) {
        // Uses the monitor under the mouse pointer, so on multi-monitor setups the capture comes
        // from the screen the user is looking at.
        var screen = WinForms.Screen.FromPoint(WinForms.Cursor.Position);
        using var full = await GrabScreenAsync(screen);
        // kırpılacaksa seçimi önce - alan seçilmezse yarım kalmış dosya kalmasın
        using var shot = region
            ? await RegionPicker.PickAsync(screen.Bounds, full) is not { Width: > 3, Height: > 3 } r ? null : full.Clone(r, PixelFormat.Format32bppArgb)
            : (Bitmap)full.Clone();
        // Null means the region picker was cancelled or returned a rectangle of 3 px or less on a
        // side. Nothing is written to disk in that case.
        if (shot is null) return null;
        Directory.CreateDirectory(ShotsDir);
        // The file name is a localised prefix plus Stamp, saved as PNG in ShotsDir, which is
        // created on the line above if needed.
        var path = Path.Combine(ShotsDir, L.T("Ekran görüntüsü ", "Screenshot ") + Stamp + ".png");
        shot.Save(path, ImageFormat.Png);
        // Clipboard errors are swallowed, because the file is already saved and the screenshot
        // should still count as done.
        try { WinForms.Clipboard.SetImage(shot); } catch { }
        Log.Write("yakala", $"ekran görüntüsü: {Path.GetFileName(path)} ({shot.Width}×{shot.Height})");
        // Returns the full path for opening the file and the bare name for display.
        return new { path, name = Path.GetFileName(path) };
    }

    /// <summary>seçilen alandaki metni kopyalar - Premium</summary>
    private async Task<object?> OcrAsync() {
        // Text recognition is gated on Premium. The localised exception message is what the user
        // sees.
        if (!Premium.Active) throw new InvalidOperationException(L.T("Ekrandan metin kopyalamak Welvavel Premium'a özel.", "Copying text from the screen is part of Welvavel Premium."));
        var screen = WinForms.Screen.FromPoint(WinForms.Cursor.Position);
        using var full = await GrabScreenAsync(screen);
        // Uses the same picker and the same more-than-3-px rule as a region screenshot. A
        // cancelled pick returns null.
        if (await RegionPicker.PickAsync(screen.Bounds, full) is not { Width: > 3, Height: > 3 } area) return null;
        using var crop = full.Clone(area, PixelFormat.Format32bppArgb);
        var text = await RecognizeTextAsync(crop);
        Log.Write("yakala", $"ekrandan metin: {area.Width}×{area.Height} alan, {text.Length} karakter");
        // The clipboard is set only for non-empty text, since Clipboard.SetText rejects an empty
        // string.
        if (text.Length > 0) WinForms.Clipboard.SetText(text);
        return new { text };
    }

    /// <summary>Önce yerel tarama (hızlı); ayrıca arka planda Google Fonts'tan arar.</summary>
    private async Task<object> FindFontAsync() {
        var sw = Stopwatch.StartNew();
        // Local font identification runs on the thread pool, so the UI thread stays free.
        var res = await Task.Run(FontFinder.Identify);
        Log.Write("yakala", $"yazı tipi: {string.Join(", ", res.Matches.Select(m => $"{m.Name}{(m.Bold ? " kalın" : "")} %{m.Score}"))} ({sw.ElapsedMilliseconds} ms)");
        // Each search bumps the shared fontSearch counter. Pushes from an older web search then
        // fail the id == fontSearch check and are dropped.
        var id = ++fontSearch;
        // The web search is fire-and-forget. Its results reach the dock later through Dock.Push,
        // and this method returns only the local matches.
        _ = FontWebAsync(id, res);
        return new {
            target = res.Target,
            crop = res.Crop is null ? null : Thumb(res.Crop),
            matches = res.Matches.Select(FontJson),
        };
    }

    /// <summary>
    /// Embeds the matched font file as a base64 data URL so the dock can render a sample. The
    /// preview is null when no file is known or the file no longer exists.
    /// </summary>
    private static object FontJson(FontFinder.Match m) => new {
        name = m.Name, bold = m.Bold, score = m.Score, web = m.Web,
        preview = m.File is not null && File.Exists(m.File) ? "data:font/ttf;base64," + Convert.ToBase64String(File.ReadAllBytes(m.File)) : null,
    };

    private async Task FontWebAsync(int id, FontFinder.Result res) {
        var sw = Stopwatch.StartNew();
        try {
            long last = 0;
            var progress = new Progress<(int done, int total)>(p => {
                // Throttles progress to one push per 150 ms, but always lets the final report
                // through (done == total).
                if (Environment.TickCount64 - last < 150 && p.done < p.total) return;
                last = Environment.TickCount64;
                Ui.Post(() => { if (id == fontSearch) Dock.Push("fontWeb", new { id, done = p.done, total = p.total }); });
            });
            var web = await FontWeb.SearchAsync(res.Target, progress, CancellationToken.None);
            // Merges local and web matches and keeps the six best by score.
            var shown = res.Matches.Concat(web).OrderByDescending(m => m.Score).Take(6).ToList();
            // Google Fonts'un yerel eşleşmediği ailelerle çakışanlar eksiltilmesin: en iyi 2 web sonucu listenin
            // dışında kaldıysa, sonlara düşeni (yerel varsa onu) yerlerine koy.
            foreach (var w in web.Take(2))
                if (!shown.Contains(w)) { shown.RemoveAt(shown.FindLastIndex(m => m.Web is null)); shown.Add(w); }
            // Sorts again, because substituted web entries were appended at the end.
            shown = shown.OrderByDescending(m => m.Score).ToList();
            Log.Write("yakala", $"yazı tipi (Google Fonts): {(web.Count == 0 ? "sonuç yok" : string.Join(", ", web.Select(m => $"{m.Name}{(m.Bold ? " kalın" : "")} %{m.Score}")))} ({sw.ElapsedMilliseconds} ms)");
            var json = shown.Select(FontJson).ToList();
            // The final push carries the merged list and an empty flag, so the dock can say that
            // the web search found nothing.
            Ui.Post(() => { if (id == fontSearch) Dock.Push("fontWeb", new { id, matches = json, empty = web.Count == 0 }); });
        } catch (Exception e) {
            Log.Write("yakala", "yazı tipi internette aranamadı: " + e.Message);
            // A failed web search is logged and reported to the dock as error = true. The local
            // results already shown stay in place.
            Ui.Post(() => { if (id == fontSearch) Dock.Push("fontWeb", new { id, error = true }); });
        }
    }

    /// <summary>görüntüyü küçük önizleme için PNG data-URL'ine çevirir</summary>
    private static string Thumb(Bitmap bmp) {
        // Fits the image inside 560×160 and never enlarges it. For example, 1120×100 gives scale
        // min(0.5, 1.6) = 0.5, so the thumbnail is 560×50. The Max(1, …) on the next line keeps
        // very thin crops from producing a zero-size bitmap.
        var scale = Math.Min(1.0, Math.Min(560.0 / bmp.Width, 160.0 / bmp.Height));
        using var small = new Bitmap(Math.Max(1, (int)(bmp.Width * scale)), Math.Max(1, (int)(bmp.Height * scale)), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(small)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(bmp, 0, 0, small.Width, small.Height); }
        using var ms = new MemoryStream();
        small.Save(ms, ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
    }

    // ===== Renk seçici =====

    private async Task<object?> PickColorAsync() {
        var screen = WinForms.Screen.FromPoint(WinForms.Cursor.Position);
        using var full = await GrabScreenAsync(screen);
        // The colour picker yields null on cancel, and then the method returns null.
        if (await ColorPicker.PickAsync(screen.Bounds, full) is not { } c) return null;
        // Uppercase hex with alpha dropped: R=255, G=128, B=0 gives "#FF8000".
        var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        try { WinForms.Clipboard.SetText(hex); } catch { }
        // Keeps a most-recent-first list without duplicates, capped at 12. Re-picking an existing
        // colour moves it to the front.
        SettingsStore.Update(s => { s.RecentColors.Remove(hex); s.RecentColors.Insert(0, hex); if (s.RecentColors.Count > 12) s.RecentColors.RemoveRange(12, s.RecentColors.Count - 12); });
        Log.Write("yakala", "renk: " + hex);
        // Returns the hex value together with the updated recent list for the dock's palette.
        return new { hex, recent = SettingsStore.Current.RecentColors };
    }

    // ===== QR kod =====

    /// <summary>ekrandan seçilen alandaki QR kodu/kodlarını döndürür</summary>
    private async Task<object?> ReadQrAsync() {
        var screen = WinForms.Screen.FromPoint(WinForms.Cursor.Position);
        using var full = await GrabScreenAsync(screen);
        // Same region rule as the other tools, but with a QR-specific hint shown in the picker.
        if (await RegionPicker.PickAsync(screen.Bounds, full, L.T("QR kodunun olduğu alanı seç · Esc: vazgeç", "Select the area with the QR code · Esc: cancel")) is not { Width: > 3, Height: > 3 } area) return null;
        using var crop = full.Clone(area, PixelFormat.Format32bppArgb);
        // Decoding is CPU-bound, so it runs on the thread pool.
        var texts = await Task.Run(() => DecodeQr(crop));
        Log.Write("yakala", $"QR: {texts.Count} kod");
        return new { texts };
    }

    private static List<string> DecodeQr(Bitmap bmp) {
        // küçük tarayıcı parçaları dekoderin işini zorlaştırır, büyüt
        var scale = Math.Min(bmp.Width, bmp.Height) < 300 ? 3 : 1;
        using var w = new Bitmap(bmp.Width * scale, bmp.Height * scale, PixelFormat.Format32bppArgb);
        // Nearest-neighbour scaling with a half-pixel offset turns each source pixel into a sharp
        // 3×3 block, so module edges are not blurred.
        using (var g = Graphics.FromImage(w)) { g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half; g.DrawImage(bmp, 0, 0, w.Width, w.Height); }
        var data = w.LockBits(new(0, 0, w.Width, w.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        // The buffer is sized by stride times height, copied out of the locked bits, and then
        // unlocked before decoding.
        var bytes = new byte[data.Stride * w.Height];
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        w.UnlockBits(data);
        // Looks only for QR codes, with the slower and more thorough search enabled.
        var reader = new ZXing.BarcodeReaderGeneric { Options = { TryHarder = true, PossibleFormats = [ZXing.BarcodeFormat.QR_CODE] } };
        var src = new ZXing.RGBLuminanceSource(bytes, w.Width, w.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
        // açık renkli koyu zeminli QR'lar normal okumada kaçabiliyor, tersiyle tekrar dene
        var results = reader.DecodeMultiple(src) ?? reader.DecodeMultiple(src.invert());
        // Returns up to 5 distinct, non-blank texts, or an empty list when neither the normal nor
        // the inverted pass found anything.
        return results?.Select(r => r.Text).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().Take(5).ToList() ?? [];
    }

    private static ZXing.QrCode.Internal.QRCode QrEncode(string text) {
        // Blank input is rejected with a user-facing message before encoding.
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException(L.T("Önce bir bağlantı ya da metin yaz.", "Type a link or some text first."));
        // Encodes as UTF-8 with error correction level M. The library's WriterException for
        // oversized input is turned into a localised "too long" message.
        try { return ZXing.QrCode.Internal.Encoder.encode(text, ZXing.QrCode.Internal.ErrorCorrectionLevel.M, new Dictionary<ZXing.EncodeHintType, object> { [ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8" }); }
        catch (ZXing.WriterException) { throw new InvalidOperationException(L.T("Bu metin bir QR koduna sığmayacak kadar uzun.", "This text is too long to fit in a QR code.")); }
    }

    /// <summary>yazı yazdıkça canlı önizleme: PNG yerine matrisin kendisini satır satır 0/1 olarak döndürür</summary>
    private static object QrMake(string text) {
        var code = QrEncode(text);
        var m = code.Matrix;
        var sb = new System.Text.StringBuilder(m.Width * m.Height);
        for (var y = 0; y < m.Height; y++)
            for (var x = 0; x < m.Width; x++) sb.Append(m[x, y] == 1 ? '1' : '0');
        // The rows string is row-major with size×size characters. A 21×21 code gives 441
        // characters, and the row for y starts at y×size.
        return new { size = m.Width, rows = sb.ToString() };
    }

    private static Bitmap QrBitmap(string text) {
        var code = QrEncode(text);
        var m = code.Matrix;
        var quiet = 4; // QR standardı kenar boşluğu
        var total = m.Width + 2 * quiet;
        // The quiet zone is 4 modules on each side. The cell size aims at about 1000 px but is
        // never below 4. For example, 21 modules give total 29, cell 34 and a 986 px image; 177
        // modules give total 185, cell 5 and a 925 px image.
        var cell = Math.Max(4, 1000 / total);
        var bmp = new Bitmap(total * cell, total * cell, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        // The background is filled white first, so only dark modules need drawing.
        g.Clear(Color.White);
        for (var y = 0; y < m.Height; y++)
            for (var x = 0; x < m.Width; x++)
                if (m[x, y] == 1) g.FillRectangle(Brushes.Black, (x + quiet) * cell, (y + quiet) * cell, cell, cell);
        // The caller owns the returned bitmap and must dispose it.
        return bmp;
    }

    private static void QrCopy(string text) {
        using var bmp = QrBitmap(text);
        // Unlike ScreenshotAsync, clipboard and encoding exceptions are not caught here and reach
        // the caller.
        WinForms.Clipboard.SetImage(bmp);
    }

    private static object QrSave(string text) {
        using var bmp = QrBitmap(text);
        // Saved next to the screenshots, with the same naming scheme and a localised "QR code"
        // prefix.
        Directory.CreateDirectory(ShotsDir);
        var path = Path.Combine(ShotsDir, L.T("QR kodu ", "QR code ") + Stamp + ".png");
        bmp.Save(path, ImageFormat.Png);
        Log.Write("yakala", "QR kodu kaydedildi: " + Path.GetFileName(path));
        return new { path, name = Path.GetFileName(path) };
    }

    /// <summary>"bu bağlantı için bir QR kod oluştur"</summary>
    private static LocalReply? TryQrMake(string raw) {
        // The wake prefix is removed case-insensitively without lowercasing the rest, so the QR
        // content keeps its original case.
        var s = Regex.Replace(raw.Trim(), @"^(hey\s+)?welvavel[,\s]+", "", RegexOptions.IgnoreCase).Trim();
        // The request must contain "qr" as a standalone word and be at most 1500 characters long.
        if (s.Length > 1500 || !Regex.IsMatch(s, @"\bqr\b", RegexOptions.IgnoreCase)) return null;
        Match m;
        string v;
        // Four patterns are tried in order: "<x> için qr kod oluştur", "qr kod oluştur: <x>",
        // English "make me a qr code for <x>", and "qr code for <x>". For example, "merhaba dünya
        // için qr kod yap" gives x = "merhaba dünya". A trailing "için" and surrounding quotes are
        // then trimmed from x.
        if ((m = Regex.Match(s, @"^(?<x>.+?)\s+i[çc]in\s+(bir\s+)?qr(\s*kod\w*)?\s+(olu[şs]tur|yap|[üu]ret|haz[ıi]rla|[çc][ıi]kar)\w*[.!]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success
            || (m = Regex.Match(s, @"^(bir\s+)?qr(\s*kod\w*)?\s+(olu[şs]tur|yap|[üu]ret|haz[ıi]rla|[çc][ıi]kar)\w*\s*[:\-–]?\s*(?<x>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success
            || (m = Regex.Match(s, @"^(please\s+)?(make|create|generate|give\s+me)\s+(me\s+)?(a\s+)?qr(\s*code)?\s*((for|of|from|with)\s+)?[:\-–]?\s*(?<x>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success
            || (m = Regex.Match(s, @"^qr(\s*code)?\s+(for|of)\s+(?<x>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            v = Regex.Replace(m.Groups["x"].Value.Trim(), @"\s+i[çc]in$", "", RegexOptions.IgnoreCase).Trim().Trim('"', '\'', '“', '”', '«', '»');
        else return null;
        // Deictic content such as "this link" or "bu bağlantı" is cleared, so the dock opens an
        // empty field for the user to type into.
        if (Regex.IsMatch(v, @"^(bu|[şs]u|this|that)\b", RegexOptions.IgnoreCase)) v = "";
        return new LocalReply(
            v.Length > 0
                ? L.T("QR kodun hazır 🔳 Görüntüsünü kopyalayabilir ya da kaydedebilirsin.", "Your QR code is ready 🔳 You can copy the image or save it.")
                : L.T("Bağlantıyı ya da metni yaz, QR kodu yazdıkça hazır olur 🔳", "Type the link or text and the QR code updates as you type 🔳"),
            new(), "qr", v, "qr");
    }

    /// <summary>
    /// Joins the recognised lines with newlines and trims the result. The weight part of the tuple
    /// is ignored here.
    /// </summary>
    private static async Task<string> RecognizeTextAsync(Bitmap bmp) => string.Join("\n", (await RecognizeAsync(bmp)).Item1.Lines.Select(l => l.Text)).Trim();

    /// <summary>OCR sonucu ve yazının ortalama kalınlığı (0-1)</summary>
    private static async Task<(OcrResult, double weight)> RecognizeAsync(Bitmap bmp) {
        // küçük büyüt - iş görür
        var work = bmp;
        // Crops narrower than 800 px are scaled up to 800 px wide, keeping the aspect ratio. For
        // example, 200×50 gives f = 4, so the image becomes 800×200.
        if (work.Width < 800) { var f = 800.0 / work.Width; work = new Bitmap((int)(bmp.Width * f), (int)(bmp.Height * f)); using var g = Graphics.FromImage(work); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(bmp, 0, 0, work.Width, work.Height); }
        var ms = new MemoryStream();
        // The stream is saved as BMP and rewound to position 0, so the WinRT decoder reads it from
        // the start.
        work.Save(ms, ImageFormat.Bmp); ms.Position = 0;
        var stream = ms.AsRandomAccessStream();
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        var soft = await decoder.GetSoftwareBitmapAsync();
        // Tries the user's profile languages first and falls back to a Turkish engine.
        var ocr = OcrEngine.TryCreateFromUserProfileLanguages() ?? OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("tr-TR"))!;
        var result = await ocr.RecognizeAsync(soft);
        stream.Dispose(); ms.Dispose();
        // Only the enlarged copy is disposed here. The caller's bitmap belongs to the caller.
        if (!ReferenceEquals(work, bmp)) work.Dispose();
        double[] weights = [];
        try { weights = await OcrWeights.WeightsAsync(bmp, result); } catch { }
        // Weight-estimation failures are swallowed, and 0.5 is used when no weights are available.
        return (result, weights.Length == 0 ? 0.5 : weights.Average());
    }

    // ===== Ekran kaydı =====

    /// <summary>ffmpeg.exe'nin beklenen konumu; diğer araçlar gibi Tools altına kurulur</summary>
    private static string FfmpegExe => Path.Combine(Paths.Tools, "ffmpeg", "bin", "ffmpeg.exe");

    /// <summary>ekran kaydı için ffmpeg - yoksa ilk kullanımda indirip özetini doğrular ve kurar</summary>
    private static async Task<string> FfmpegAsync(Action<string> progress) {
        // A fast path without the lock, used once ffmpeg is installed.
        if (File.Exists(FfmpegExe)) return FfmpegExe;
        // Re-checked after taking the semaphore, so concurrent callers wait for a single download
        // and install. The semaphore is released in the outer finally.
        await ffmpegSetup.WaitAsync();
        try {
            if (File.Exists(FfmpegExe)) return FfmpegExe;
            // Only the first whitespace-separated token is kept, so a checksum file of the form
            // "<hex>  <name>" still yields the bare digest. A SHA-256 digest in hex is 64
            // characters, which the next line checks.
            // WELVAVEL_FFMPEG_URL replaces the zip's address (its checksum is read beside it, url + ".sha256").
            var url = Environment.GetEnvironmentVariable("WELVAVEL_FFMPEG_URL") is { Length: > 0 } env ? env : "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
            // The checksum is fetched from the same address with ".sha256" appended.
            var sha = (await AiCatalog.Http.GetStringAsync(url + ".sha256")).Trim().Split(' ', '\n', '\r')[0];
            if (sha.Length != 64) throw new InvalidOperationException(L.T("Kayıt aracının doğrulama özeti alınamadı.", "Couldn't get the recording tool's checksum."));
            // The expected digest, a display label and the progress callback are all handed to the
            // download.
            var zip = await AgentTools.DownloadAsync(url, sha, L.T("Kayıt aracı (ffmpeg)", "Recording tool (ffmpeg)"), progress, CancellationToken.None);
            // The downloaded zip is deleted in the finally block whether or not extraction
            // succeeds.
            try {
                progress(L.T("Kayıt aracı kuruluyor…", "Setting up the recording tool…"));
                await Task.Run(() => AgentTools.Extract(zip, Path.Combine(Paths.Tools, "ffmpeg"), true));
            } finally { try { File.Delete(zip); } catch { } }
            // The archive has to contain bin/ffmpeg.exe under the ffmpeg folder, otherwise setup
            // is reported as failed.
            if (!File.Exists(FfmpegExe)) throw new InvalidOperationException(L.T("Kayıt aracı kurulamadı.", "Couldn't set up the recording tool."));
            Log.Write("araçlar", "ffmpeg kuruldu");
            return FfmpegExe;
        } finally { ffmpegSetup.Release(); }
    }

    /// <summary>ekran kartının donanım kodlayıcılarını bir kez yoklar: codec → kodlayıcı</summary>
    private static Task<Dictionary<string, string>> HwEncodersAsync(string exe) => hwProbe ??= Task.Run(async () => {
        // All callers share the one task cached in hwProbe. The found map holds, for each codec,
        // the first encoder that passed a test encode.
        var found = new Dictionary<string, string>();
        foreach (var codec in new[] { "h264", "hevc", "av1" })
            foreach (var hw in new[] { "nvenc", "amf", "qsv" }) {
                // bir üreticinin kodlayıcısı bulunduysa diğer codec'lerde yalnız onu dene (nvenc her zaman denenir)
                if (hw != "nvenc" && found.Count > 0 && !found.Values.Any(v => v.EndsWith(hw))) continue;
                var enc = codec + "_" + hw;
                if (await TryEncoderAsync(exe, enc)) { found[codec] = enc; break; }
            }
        Log.Write("yakala", "kodlayıcılar: " + (found.Count > 0 ? string.Join(", ", found.Values) : "ekran kartı kodlayıcısı yok, işlemci (x264)"));
        // The result is also kept in the hwEncoders field for callers that need it without
        // awaiting.
        return hwEncoders = found;
    });

    /// <summary>kodlayıcıyı kısa bir siyah görüntüyle dener</summary>
    private static async Task<bool> TryEncoderAsync(string exe, string enc) {
        try {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            // Encodes 0.2 s of 320×240 black at 30 fps in nv12 into the null muxer, which is
            // enough to see whether the encoder starts on this machine.
            foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=black:s=320x240:r=30:d=0.2", "-pix_fmt", "nv12", "-c:v", enc, "-f", "null", "-" })
                psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi)!;
            // Both pipes are drained so that the child process cannot block on a full output
            // buffer.
            _ = p.StandardError.ReadToEndAsync();
            _ = p.StandardOutput.ReadToEndAsync();
            // A run that hangs past 10 s throws a TimeoutException, which the catch turns into
            // false. Otherwise exit code 0 means the encoder works.
            await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            return p.ExitCode == 0;
        } catch { return false; }
    }

    /// <summary>
    /// Maps an encoder's suffix to a GPU vendor label. A null encoder or any other suffix gives an
    /// empty string.
    /// </summary>
    private static string GpuName(string? enc) => enc switch {
        null => "",
        _ when enc.EndsWith("_nvenc") => "NVIDIA",
        _ when enc.EndsWith("_amf") => "AMD",
        _ when enc.EndsWith("_qsv") => "Intel",
        _ => "",
    };
}
