using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using Windows.Media.Ocr;

namespace Welvavel;

/// <summary>Yazı tipi bulucu: OCR'ın okuduğu kelimeler kurulu her yazı tipiyle (normal ve kalın)
/// yeniden çizilir, çizimler ekrandaki kelimelerle görüntü olarak karşılaştırılır; en benzeyenler önde.</summary>
internal static class FontFinder
{
    /// <summary>Karşılaştırmada kelimelerin indirildiği yükseklik (piksel).</summary>
    private const int H = 32;
    /// <summary>Karşılaştırılan en fazla kelime (en uzunlar).</summary>
    private const int MaxWords = 6;

    /// <summary>Bir aday: <paramref name="Web"/> Google Fonts sayfası, <paramref name="File"/> indirilen dosya
    /// (kurulu yazı tiplerinde ikisi de yok). Score 0–100.</summary>
    public sealed record Match(string Name, bool Bold, int Score, string? Web, string? File);

    /// <summary>Aranan yazı: okunan metin, yazının alfabesi (Google Fonts alt küme adı) ve kalınlığı;
    /// kelimelerin normalleştirilmiş görüntüleri yalnız puanlamada kullanılır (sayfaya gitmez).</summary>
    public sealed class Target
    {
        public string Text { get; }
        public string Script { get; }
        public double Weight { get; }
        internal readonly List<(string Text, Shape Shape)> Words;

        internal Target(string text, double weight, List<(string, Shape)> words)
        {
            Text = text;
            Script = ScriptOf(text);
            Weight = weight;
            Words = words;
        }
    }

    /// <summary><paramref name="Crop"/>: taranan alan (yalnız imleçten tanımada dolu).</summary>
    public sealed record Result(Target Target, List<Match> Matches, string Sample, Bitmap? Crop = null);

    /// <summary>Yüksekliği <see cref="H"/> olan, mürekkep kutusuna oturtulmuş gri (0–1) görüntü.</summary>
    internal sealed record Shape(float[] Px, int W);

    /// <summary>Kırpılmış yazı alanında yazı tipini bulur. <paramref name="words"/>: OCR kelimeleri ve
    /// kutuları (OCR ölçeğinde, bkz. <see cref="OcrWeights.OcrScale"/>); <paramref name="weight"/>: yazının
    /// kalınlığı (0–1, <see cref="OcrWeights"/>).</summary>
    public static Result Find(Bitmap crop, float weight, List<(string Text, Rectangle Box)> words)
    {
        var k = OcrWeights.OcrScale(crop);
        return FindPixels(crop, weight, words.Select(x => (x.Text, Rectangle.FromLTRB(
            (int)Math.Floor(x.Box.Left * k), (int)Math.Floor(x.Box.Top * k),
            (int)Math.Ceiling(x.Box.Right * k), (int)Math.Ceiling(x.Box.Bottom * k)))).ToList());
    }

    /// <summary>İmlecin altındaki yazı satırının yazı tipi: imlecin çevresi ekrandan alınır, okunur, en
    /// yakın satır kırpılıp <see cref="Find"/> gibi puanlanır.</summary>
    public static Result Identify()
    {
        var at = Cursor.Position;
        var band = Rectangle.Intersect(Screen.FromPoint(at).Bounds, new Rectangle(at.X - 450, at.Y - 80, 900, 160));
        using var shot = new Bitmap(Math.Max(1, band.Width), Math.Max(1, band.Height), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(band.Location, Point.Empty, band.Size);
        var ocr = Recognize(shot) ?? throw new InvalidOperationException(L.T(
            "Yazı tanıma bu bilgisayarda kullanılamıyor (Windows'ta OCR dili yüklü değil).",
            "Text recognition isn't available on this PC (no OCR language is installed in Windows)."));
        var k = OcrWeights.OcrScale(shot);
        var cursor = new Point(at.X - band.X, at.Y - band.Y);
        // İmlece en yakın satır (kutusunun içindeyse uzaklık 0)
        var line = ocr.Lines.Where(l => l.Words.Count > 0)
            .Select(l => (l, box: l.Words.Select(w => OcrWeights.ToPixels(w.BoundingRect, k)).Aggregate(Rectangle.Union)))
            .OrderBy(x => Math.Max(0, Math.Max(x.box.Left - cursor.X, cursor.X - x.box.Right)) + Math.Max(0, Math.Max(x.box.Top - cursor.Y, cursor.Y - x.box.Bottom)))
            .FirstOrDefault();
        if (line.l is null) return new Result(new Target("", 0.5, []), [], "", (Bitmap)shot.Clone());
        var area = Rectangle.Inflate(line.box, line.box.Height / 4 + 2, line.box.Height / 4 + 2);
        area.Intersect(new Rectangle(Point.Empty, shot.Size));
        var crop = shot.Clone(area, PixelFormat.Format32bppArgb);
        var words = line.l.Words.Select(w =>
        {
            var r = OcrWeights.ToPixels(w.BoundingRect, k);
            r.Offset(-area.X, -area.Y);
            return (w.Text, r);
        }).ToList();
        var (gray, gw, gh) = OcrWeights.Luma(crop);
        var weight = OcrWeights.Ink(gray, gw, new Rectangle(0, 0, gw, gh)) is { } ink ? OcrWeights.Weight(ink, gw, gh) ?? 0.5 : 0.5;
        return FindPixels(crop, (float)weight, words) with { Crop = crop };
    }

    /// <summary>Yazı tipinin hedefe benzerliği, 0–1: hedefin her kelimesi bu yazı tipiyle çizilip
    /// ekrandakiyle üst üste konur (biçim), çizimin kalınlığı da hedefinkiyle karşılaştırılır.</summary>
    public static double Score(Font font, Target target)
    {
        if (target.Words.Count == 0) return 0;
        double shape = 0;
        foreach (var (text, want) in target.Words)
            shape += Render(text, font) is { } got ? Similarity(want, got) : 0;
        shape /= target.Words.Count;
        var w = RenderWeight(string.Join(" ", target.Words.Select(x => x.Text)), font) ?? target.Weight;
        // Biçim belirleyici; kalınlık aynı biçimin normal ve kalınını ayırır
        return 0.85 * shape + 0.15 * (1 - Math.Abs(w - target.Weight));
    }

    private static Result FindPixels(Bitmap crop, float weight, List<(string Text, Rectangle Box)> words)
    {
        var (gray, w, h) = OcrWeights.Luma(crop);
        var bounds = new Rectangle(0, 0, w, h);
        var samples = new List<(string, Shape)>();
        // En uzun kelimeler: kısa kelimeler (tek harf, noktalama) az şey söyler
        foreach (var (text, box) in words.Where(x => x.Text.Count(char.IsLetterOrDigit) >= 2)
                     .OrderByDescending(x => x.Text.Length).Take(MaxWords))
        {
            var r = Rectangle.Intersect(box, bounds);
            if (r.Width < 3 || r.Height < 3) continue;
            if (OcrWeights.Ink(gray, w, r) is { } ink && Normalize(ink, r.Width, r.Height) is { } s) samples.Add((text, s));
        }
        var target = new Target(string.Join(" ", words.Select(x => x.Text)), weight, samples);
        var matches = new List<Match>();
        if (samples.Count > 0)
        {
            using var installed = new InstalledFontCollection();
            var candidates = installed.Families
                .SelectMany(f => new[] { (f, bold: false), (f, bold: true) })
                .Where(c => c.f.IsStyleAvailable(c.bold ? FontStyle.Bold : FontStyle.Regular)).ToList();
            var scored = new System.Collections.Concurrent.ConcurrentBag<Match>();
            var opts = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
            Parallel.ForEach(candidates, opts, c =>
            {
                try
                {
                    using var font = new Font(c.f, 64f, c.bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                    scored.Add(new Match(c.f.Name, c.bold, (int)Math.Round(Score(font, target) * 100), null, null));
                }
                catch { }   // çizilemeyen yazı tipi atlanır
            });
            // Aynı aileden en iyisi; ilk 5
            matches = scored.GroupBy(m => m.Name).Select(g => g.OrderByDescending(m => m.Score).ThenBy(m => m.Bold).First())
                .OrderByDescending(m => m.Score).ThenBy(m => m.Name, StringComparer.Ordinal).Take(5).ToList();
        }
        return new Result(target, matches, target.Text);
    }

    /// <summary>Mono'nun GDI+'ı (libgdiplus) aynı anda birden çok iş parçacığında yazı çizemez: orada
    /// çizimler sırayla (Windows'ta kilit yok).</summary>
    private static readonly object? MonoGdi = Type.GetType("Mono.Runtime") is null ? null : new object();

    /// <summary>Yazıyı yazı tipiyle beyaz üstüne siyah çizer.</summary>
    private static Bitmap Draw(string text, Font font)
    {
        if (MonoGdi is null) return DrawNow(text, font);
        lock (MonoGdi) return DrawNow(text, font);
    }

    private static Bitmap DrawNow(string text, Font font)
    {
        SizeF size;
        using (var probe = new Bitmap(1, 1))
        using (var g = Graphics.FromImage(probe)) size = g.MeasureString(text, font);
        var bmp = new Bitmap(Math.Max(1, (int)Math.Ceiling(size.Width) + 16), Math.Max(1, (int)Math.Ceiling(size.Height) + 16), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.DrawString(text, font, Brushes.Black, 8, 8);
        }
        return bmp;
    }

    private static Shape? Render(string text, Font font)
    {
        using var bmp = Draw(text, font);
        var (gray, w, h) = OcrWeights.Luma(bmp);
        return OcrWeights.Ink(gray, w, new Rectangle(0, 0, w, h)) is { } ink ? Normalize(ink, w, h) : null;
    }

    private static double? RenderWeight(string text, Font font)
    {
        using var bmp = Draw(text, font);
        var (gray, w, h) = OcrWeights.Luma(bmp);
        return OcrWeights.Ink(gray, w, new Rectangle(0, 0, w, h)) is { } ink ? OcrWeights.Weight(ink, w, h) : null;
    }

    /// <summary>Mürekkebin sıkı kutusu <see cref="H"/> yüksekliğe ölçeklenir (en-boy korunur); her hedef
    /// piksel kaynaktan 3×3 örnekle ortalanır.</summary>
    internal static Shape? Normalize(bool[] ink, int w, int h)
    {
        int l = w, t = h, r = -1, b = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (ink[y * w + x]) { l = Math.Min(l, x); r = Math.Max(r, x); t = Math.Min(t, y); b = Math.Max(b, y); }
        if (r < 0 || b - t < 2) return null;
        int iw = r - l + 1, ih = b - t + 1;
        double sc = (double)H / ih;
        int nw = Math.Clamp((int)Math.Round(iw * sc), 1, H * 40);
        var px = new float[nw * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < nw; x++)
            {
                int hit = 0;
                for (int sy = 0; sy < 3; sy++)
                    for (int sx = 0; sx < 3; sx++)
                    {
                        int ix = l + Math.Min(iw - 1, (int)((x + (sx + 0.5) / 3) * iw / nw));
                        int iy = t + Math.Min(ih - 1, (int)((y + (sy + 0.5) / 3) / sc));
                        if (ink[iy * w + ix]) hit++;
                    }
                px[y * nw + x] = hit / 9f;
            }
        return new Shape(px, nw);
    }

    /// <summary>İkinci görüntü birincinin genişliğine çekilir, ikisi birer piksel yumuşatılıp üst üste
    /// konur: 2·Σmin / Σ(a+b); en-boy oranı farkı (ör. dar yazı tipi) ayrıca çarpan olur.</summary>
    internal static double Similarity(Shape a, Shape b)
    {
        var pa = Blur(a, a.W);
        var pb = Blur(b, a.W);
        double common = 0, all = 0;
        for (int i = 0; i < pa.Length; i++) { common += Math.Min(pa[i], pb[i]); all += pa[i] + pb[i]; }
        double aspect = Math.Min(a.W, b.W) / (double)Math.Max(a.W, b.W);
        return all == 0 ? 0 : 2 * common / all * aspect * aspect;
    }

    /// <summary><paramref name="w"/> genişliğe çekilmiş, 3×3 ortalamayla yumuşatılmış görüntü.</summary>
    private static float[] Blur(Shape s, int w)
    {
        var o = new float[w * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < w; x++)
            {
                float sum = 0;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xx = (int)((x + dx + 0.5) * s.W / w), yy = y + dy;
                        if (x + dx >= 0 && xx < s.W && yy >= 0 && yy < H) sum += s.Px[yy * s.W + xx];
                    }
                o[y * w + x] = sum / 9;
            }
        return o;
    }

    /// <summary>Metnin alfabesi, Google Fonts alt küme adıyla (latin, latin-ext, cyrillic, …).</summary>
    internal static string ScriptOf(string text)
    {
        bool ext = false;
        foreach (var c in text)
        {
            if (c is >= '\u0400' and <= '\u04FF') return "cyrillic";
            if (c is >= '\u0370' and <= '\u03FF') return "greek";
            if (c is >= '\u0590' and <= '\u05FF') return "hebrew";
            if (c is >= '\u0600' and <= '\u06FF') return "arabic";
            if (c is >= '\u1EA0' and <= '\u1EF9' or 'ơ' or 'Ơ' or 'ư' or 'Ư' or 'đ' or 'Đ') return "vietnamese";
            if (c is >= '\u0100' and <= '\u024F') ext = true;   // ğ ş ı İ …
        }
        return ext ? "latin-ext" : "latin";
    }

    /// <summary>Görüntüyü Windows OCR'ıyla okur (800 px'ten darsa büyütüp, RecognizeAsync gibi);
    /// OCR dili yoksa null.</summary>
    private static OcrResult? Recognize(Bitmap bmp)
    {
        var engine = OcrEngine.TryCreateFromUserProfileLanguages() ?? OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("tr-TR"));
        if (engine is null) return null;
        var work = bmp;
        if (work.Width < 800)
        {
            var f = 800.0 / bmp.Width;
            work = new Bitmap((int)(bmp.Width * f), (int)(bmp.Height * f));
            using var g = Graphics.FromImage(work);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(bmp, 0, 0, work.Width, work.Height);
        }
        try
        {
            using var ms = new MemoryStream();
            work.Save(ms, ImageFormat.Bmp);
            ms.Position = 0;
            using var stream = ms.AsRandomAccessStream();
            var decoder = Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
            var soft = decoder.GetSoftwareBitmapAsync().AsTask().GetAwaiter().GetResult();
            return engine.RecognizeAsync(soft).AsTask().GetAwaiter().GetResult();
        }
        finally { if (!ReferenceEquals(work, bmp)) work.Dispose(); }
    }
}
