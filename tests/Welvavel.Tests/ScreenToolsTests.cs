using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Windows.Media.Ocr;

namespace Welvavel.Tests;

// Ekran araçları: yazı tipi bulma, vektöre çevirme, renk seçici, yazı kalınlığı.
public class ScreenToolsTests
{
    // Kelimeleri sırayla çizer; kutular OCR'ın vereceği gibi (800 px'ten dar görüntüde büyütülmüş ölçekte).
    static (Bitmap crop, OcrResult ocr) Sample(int width, params (string text, string family, FontStyle style, float px, int y)[] lines)
    {
        var bmp = new Bitmap(width, lines.Max(l => l.y) + 60, PixelFormat.Format32bppArgb);
        var ocrLines = new List<OcrLine>();
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        var k = OcrWeights.OcrScale(bmp);
        foreach (var (text, family, style, px, y) in lines)
        {
            using var font = new Font(family, px, style, GraphicsUnit.Pixel);
            float x = 10;
            var words = new List<OcrWord>();
            foreach (var word in text.Split(' '))
            {
                var size = g.MeasureString(word, font);
                g.DrawString(word, font, Brushes.Black, x, y);
                words.Add(new OcrWord(word, new Windows.Foundation.Rect { X = x / k, Y = y / k, Width = size.Width / k, Height = size.Height / k }));
                x += size.Width + px / 3;
            }
            ocrLines.Add(new OcrLine(words));
        }
        return (bmp, new OcrResult(ocrLines));
    }

    // ScanRegionAsync'in yolu: OCR kelimeleri + satır kalınlıklarının ortalaması → FontFinder.Find
    static FontFinder.Result Find(Bitmap crop, OcrResult ocr)
    {
        var weight = OcrWeights.WeightsAsync(crop, ocr).Result.Average();
        var words = ocr.Lines.SelectMany(l => l.Words)
            .Select(w => (w.Text, new Rectangle((int)w.BoundingRect.X, (int)w.BoundingRect.Y, (int)w.BoundingRect.Width, (int)w.BoundingRect.Height)))
            .ToList();
        return FontFinder.Find(crop, (float)weight, words);
    }

    [Fact]
    public void Font_of_a_rendered_sample_is_found_first_among_installed_fonts()
    {
        var (crop, ocr) = Sample(560, ("Quick brown foxes jumping", "DejaVu Sans", FontStyle.Regular, 30, 10));
        using var _ = crop;
        var res = Find(crop, ocr);
        Assert.Equal("Quick brown foxes jumping", res.Sample);
        Assert.Equal("DejaVu Sans", res.Matches[0].Name);
        Assert.False(res.Matches[0].Bold);
        Assert.Null(res.Matches[0].Web);
        var serif = res.Matches.Single(m => m.Name == "DejaVu Serif");
        Assert.True(res.Matches[0].Score > serif.Score, $"{res.Matches[0].Score} vs {serif.Score}");
        // En iyi önde, aile başına bir aday
        Assert.Equal(res.Matches.OrderByDescending(m => m.Score).Select(m => m.Name), res.Matches.Select(m => m.Name));
        Assert.Equal(res.Matches.Count, res.Matches.Select(m => m.Name).Distinct().Count());
    }

    [Fact]
    public void Bold_sample_is_matched_with_the_bold_style()
    {
        var (crop, ocr) = Sample(900, ("Quick brown foxes jumping", "DejaVu Serif", FontStyle.Bold, 30, 10));
        using var _ = crop;
        var top = Find(crop, ocr).Matches[0];
        Assert.Equal(("DejaVu Serif", true), (top.Name, top.Bold));
    }

    [Fact]
    public void Sample_without_readable_words_scores_no_font()
    {
        var (crop, ocr) = Sample(300, ("a , .", "DejaVu Sans", FontStyle.Regular, 30, 10));
        using var _ = crop;
        var res = Find(crop, ocr);
        Assert.Empty(res.Matches);
        using var font = new Font("DejaVu Sans", 64, GraphicsUnit.Pixel);
        Assert.Equal(0, FontFinder.Score(font, res.Target));
    }

    // Google Fonts'un yerine: liste, CSS API'si ve TTF dosyaları (kurulu DejaVu dosyalarının kopyaları, başka adlarla)
    sealed class GoogleFonts : IDisposable
    {
        readonly HttpListener http = new();
        readonly string url;
        public readonly List<string> Asked = new();
        static readonly Dictionary<string, string> Files = new()
        {
            ["Test Sans:400"] = "DejaVuSans.ttf", ["Test Sans:700"] = "DejaVuSans-Bold.ttf",
            ["Test Mono:400"] = "DejaVuSansMono.ttf", ["Cyr Only:400"] = "DejaVuSerif.ttf",
        };
        public GoogleFonts()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            url = $"http://127.0.0.1:{port}/";
            http.Prefixes.Add(url); http.Start();
            Environment.SetEnvironmentVariable("WELVAVEL_FONTS_URL", url + "metadata/fonts");
            Environment.SetEnvironmentVariable("WELVAVEL_FONTS_CSS_URL", url + "css2");
            Task.Run(async () => { while (http.IsListening) try { Answer(await http.GetContextAsync()); } catch { } });
        }
        void Answer(HttpListenerContext c)
        {
            var path = c.Request.Url!.AbsolutePath;
            byte[] body;
            if (path == "/metadata/fonts")
                body = Encoding.UTF8.GetBytes(")]}'\n" + """
                    {"familyMetadataList":[
                      {"family":"Test Sans","category":"Sans Serif","popularity":3,"subsets":["latin","latin-ext"],"fonts":{"400":{},"400i":{},"700":{}}},
                      {"family":"Test Mono","category":"Monospace","popularity":5,"subsets":["latin"],"fonts":{"400":{}}},
                      {"family":"Cyr Only","category":"Serif","popularity":1,"subsets":["cyrillic"],"fonts":{"400":{}}}]}
                    """);
            else if (path == "/css2")
            {
                var css = new StringBuilder();
                foreach (var part in c.Request.Url.Query.TrimStart('?').Split('&'))
                {
                    var key = Uri.UnescapeDataString(part.Substring("family=".Length).Replace('+', ' ')).Replace(":wght@", ":");
                    lock (Asked) Asked.Add(key);
                    var fw = key.Split(':');
                    css.Append($"@font-face {{\n  font-family: '{fw[0]}';\n  font-style: normal;\n  font-weight: {fw[1]};\n  src: url({url}f/{Uri.EscapeDataString(key)}.ttf) format('truetype');\n}}\n");
                }
                body = Encoding.UTF8.GetBytes(css.ToString());
            }
            else body = File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/" + Files[Uri.UnescapeDataString(path.Substring(3, path.Length - 7))]);
            c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
        }
        public void Dispose()
        {
            http.Stop();
            Environment.SetEnvironmentVariable("WELVAVEL_FONTS_URL", null);
            Environment.SetEnvironmentVariable("WELVAVEL_FONTS_CSS_URL", null);
        }
    }

    // Puanlama burada izlenemez: Mono'nun GDI+'ı (libgdiplus) PrivateFontCollection'daki yazı tipini
    // ölçemez, glifleri kutu çizer; FontWeb.Score onları null sayar. İstekler ve indirme izlenir.
    [Fact]
    public async Task Web_search_fetches_the_fonts_that_support_the_targets_script()
    {
        var dir = Path.Combine(Paths.Local, "yazitipleri");
        void Clean() { if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir).Where(f => f.EndsWith("liste.json") || Path.GetFileName(f).StartsWith("Test-") || Path.GetFileName(f).StartsWith("Cyr-"))) File.Delete(f); }
        Clean();
        using var web = new GoogleFonts();
        try
        {
            var (crop, ocr) = Sample(700, ("Quick brown foxes jumping", "DejaVu Sans", FontStyle.Bold, 30, 10));
            using var _ = crop;
            var found = await FontWeb.SearchAsync(Find(crop, ocr).Target, null);
            Assert.Equal(new[] { "Test Mono:400", "Test Sans:400" }, web.Asked.Take(2).OrderBy(x => x));
            Assert.True(File.Exists(Path.Combine(dir, "Test-Sans-400.ttf")) && File.Exists(Path.Combine(dir, "Test-Mono-400.ttf")));
            Assert.False(File.Exists(Path.Combine(dir, "Cyr-Only-400.ttf")));
            Assert.All(found, m => Assert.StartsWith("Test ", m.Name));
        }
        finally { Clean(); }
    }

    [Theory]
    [InlineData("Hello world", "latin")]
    [InlineData("Günaydın çiçek", "latin-ext")]
    [InlineData("Привет", "cyrillic")]
    [InlineData("Καλημέρα", "greek")]
    [InlineData("Xin chào thế giới", "vietnamese")]
    public void Target_script_names_the_google_fonts_subset(string text, string script)
    {
        var (crop, ocr) = Sample(300, ("x", "DejaVu Sans", FontStyle.Regular, 20, 10));
        using var _ = crop;
        var words = new List<(string, Rectangle)> { (text, new Rectangle(0, 0, 10, 10)) };
        Assert.Equal(script, FontFinder.Find(crop, 0.5f, words).Target.Script);
    }

    [Fact]
    public void Bold_line_weighs_more_than_a_thin_one()
    {
        // fonts-dejavu-core (fontconfig'in yazı tipleri) yeter: normal ve kalın
        var (bmp, ocr) = Sample(700,
            ("Thin line of text", "DejaVu Sans", FontStyle.Regular, 28, 10),
            ("Bold line of text", "DejaVu Sans", FontStyle.Bold, 28, 70));
        using var _ = bmp;
        var w = OcrWeights.WeightsAsync(bmp, ocr).Result;
        Assert.Equal(2, w.Length);
        Assert.True(w[1] > w[0] + 0.15, string.Join(", ", w));
        Assert.All(w, x => Assert.InRange(x, 0, 1));
    }

    // ---- Vektör

    static Bitmap Png(int w, int h, Action<Graphics> draw)
    {
        using var src = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(src)) { g.Clear(Color.White); draw(g); }
        var path = Path.Combine(Path.GetTempPath(), "vec-" + Guid.NewGuid().ToString("N") + ".png");
        src.Save(path, ImageFormat.Png);
        try { using var loaded = new Bitmap(path); return new Bitmap(loaded); }
        finally { File.Delete(path); }
    }

    static List<PointF> Coords(string d) => Regex.Matches(d, @"(-?[\d.]+) (-?[\d.]+)")
        .Cast<System.Text.RegularExpressions.Match>()
        .Select(m => new PointF(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToList();

    [Fact]
    public void Png_of_a_square_becomes_svg_and_pdf()
    {
        using var bmp = Png(100, 80, g => g.FillRectangle(Brushes.Black, 20, 15, 40, 30));
        var res = Vectorize.Trace(bmp, new Vectorize.Options(2, 50, 60, false));

        var svg = Vectorize.ToSvg(res);
        Assert.StartsWith("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"80\"", svg);
        var black = Regex.Match(svg, "<path fill=\"#000000\" fill-rule=\"evenodd\" d=\"([^\"]+)\"/>");
        Assert.True(black.Success, svg);
        var pts = Coords(black.Groups[1].Value);
        Assert.Equal((20f, 15f, 60f, 45f), (pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y)));

        var pdf = Vectorize.ToPdf(res);
        var text = System.Text.Encoding.ASCII.GetString(pdf);
        Assert.StartsWith("%PDF-", text);
        var xref = int.Parse(Regex.Match(text, @"startxref\s+(\d+)").Groups[1].Value);
        Assert.Equal("xref", text.Substring(xref, 4));
        var page = Assert.Single(PdfLite.Load(pdf).Pages());
        Assert.Equal(new double[] { 0, 0, 75, 60 }, page.Box);   // 96 dpi → nokta
    }

    [Fact]
    public void Square_traces_to_its_four_corners_with_its_hole_apart()
    {
        using var bmp = Png(60, 60, g =>
        {
            g.FillRectangle(Brushes.Black, 10, 10, 40, 40);
            g.FillRectangle(Brushes.White, 25, 25, 10, 10);
        });
        var res = Vectorize.Trace(bmp, new Vectorize.Options(2, 0, 100, false));
        // Altta beyaz zemin (en çok piksel), üstte siyah
        Assert.Equal(new[] { Color.FromArgb(255, 255, 255), Color.FromArgb(0, 0, 0) }, res.Layers.Select(l => l.Color));
        var paths = res.Layers[1].Paths;
        Assert.Equal(2, paths.Count);
        var outer = paths.Single(p => p.Points.Any(q => q.X == 10));
        Assert.Equal(new[] { new PointF(10, 10), new PointF(50, 10), new PointF(50, 50), new PointF(10, 50) }.OrderBy(p => p.X).ThenBy(p => p.Y),
            outer.Points.OrderBy(p => p.X).ThenBy(p => p.Y));
        Assert.All(outer.Round, r => Assert.False(r));   // Smooth 0: köşeler keskin
        var hole = paths.Single(p => p != outer);
        Assert.Equal((25f, 35f), (hole.Points.Min(p => p.X), hole.Points.Max(p => p.X)));
    }

    [Fact]
    public void Low_detail_drops_specks_and_preview_keeps_original_coordinates()
    {
        using var bmp = Png(200, 200, g =>
        {
            g.FillRectangle(Brushes.Black, 40, 40, 100, 100);
            g.FillRectangle(Brushes.Black, 170, 170, 3, 3);
        });
        Assert.Equal(2, Vectorize.Trace(bmp, new Vectorize.Options(2, 0, 100, false)).Layers[1].Paths.Count);
        var rough = Vectorize.Trace(bmp, new Vectorize.Options(2, 0, 0, false), 100);
        var only = Assert.Single(rough.Layers[1].Paths);
        Assert.Equal((200, 200), (rough.Width, rough.Height));
        Assert.InRange(only.Points.Max(p => p.X), 138, 142);
    }

    [Fact]
    public void Transparent_pixels_stay_empty()
    {
        using var bmp = new Bitmap(50, 50, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.Transparent); g.FillEllipse(Brushes.Red, 10, 10, 30, 30); }
        var layer = Assert.Single(Vectorize.Trace(bmp, new Vectorize.Options(4, 80, 80, true)).Layers);
        Assert.Equal(Color.FromArgb(255, 0, 0), layer.Color);
        Assert.Contains(true, layer.Paths[0].Round);   // daire: yuvarlak köşeler
        Assert.InRange(layer.Paths[0].Points.Min(p => p.X), 9, 11);
    }

    // ---- Renk seçici

    static Color? Pick(Bitmap frame, Action<Form> act)
    {
        Color? result = null;
        Exception? error = null;
        var t = new Thread(() =>
        {
            try
            {
                var task = ColorPicker.PickAsync(new Rectangle(0, 0, frame.Width, frame.Height), frame);
                Application.DoEvents();
                var form = Application.OpenForms.OfType<ColorPicker>().Single();
                act(form);
                Application.DoEvents();
                Assert.True(task.IsCompleted);
                result = task.Result;
                Assert.True(form.IsDisposed || !form.Visible);
            }
            catch (Exception e) { error = e; }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (error != null) throw new Exception("picker", error);
        return result;
    }

    static void Raise(Form f, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, [e.GetType()], null)!.Invoke(f, [e]);

    static Bitmap TwoColours()
    {
        var b = new Bitmap(200, 120, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(b);
        g.Clear(Color.FromArgb(200, 30, 40));
        g.FillRectangle(new SolidBrush(Color.FromArgb(20, 90, 230)), 100, 0, 100, 120);
        return b;
    }

    [Fact]
    public void Colour_picker_answers_the_clicked_pixel()
    {
        using var frame = TwoColours();
        var c = Pick(frame, f =>
        {
            Raise(f, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 150, 60, 0));
            Raise(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 150, 60, 0));
            Raise(f, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 150, 60, 0));
        });
        Assert.Equal(Color.FromArgb(20, 90, 230), c);
    }

    [Fact]
    public void Colour_picker_keys_move_by_a_pixel_and_escape_cancels()
    {
        using var frame = TwoColours();
        // 99'dan bir sağa: mavinin ilk pikseli
        var c = Pick(frame, f =>
        {
            Raise(f, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 99, 60, 0));
            Raise(f, "OnKeyDown", new KeyEventArgs(Keys.Right));
            Raise(f, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        });
        Assert.Equal(Color.FromArgb(20, 90, 230), c);
        Assert.Null(Pick(frame, f => Raise(f, "OnKeyDown", new KeyEventArgs(Keys.Escape))));
        Assert.Null(Pick(frame, f => Raise(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 10, 10, 0))));
    }
}
