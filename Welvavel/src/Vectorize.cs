using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;

namespace Welvavel;

/// <summary>
/// Resmi vektöre çevirir: renkler azaltılır (median cut), her renk bir katman olur; katmanın
/// piksel sınırları izlenir, basamaklar sadeleştirilir (Douglas–Peucker), yumuşak köşeler eğri olur.
/// Katmanlar çok görünenden aza üst üste çizilir; her katman üstündekileri de kapsar, aralarında boşluk kalmaz.
/// </summary>
internal static class Vectorize
{
    /// <summary><paramref name="Colors"/> 2–64 renk; <paramref name="Smooth"/> 0–100 (0: köşeli, 100: en yuvarlak);
    /// <paramref name="Detail"/> 0–100 (düşükse küçük lekeler atılır, çizgiler daha kaba);
    /// <paramref name="Transparent"/>: saydam pikseller boş kalır (yoksa beyaz zemin üstünde sayılır).</summary>
    public sealed record Options(int Colors, int Smooth, int Detail, bool Transparent);

    /// <summary>Kapalı bir çevre: köşe noktaları ve hangilerinin eğriyle yuvarlandığı.</summary>
    public sealed record Outline(List<PointF> Points, List<bool> Round);

    /// <summary>Bir renk ve çevreleri (çift-tek dolgu: içteki çevreler delik olur).</summary>
    public sealed record Layer(Color Color, List<Outline> Paths);

    /// <summary>Koordinatlar özgün resmin pikselleri cinsinden.</summary>
    public sealed record Result(int Width, int Height, List<Layer> Layers);

    /// <summary><paramref name="maxSide"/> &gt; 0 ise uzun kenarı o kadara küçültülmüş kopya izlenir (önizleme).</summary>
    public static Result Trace(Bitmap bmp, Options o, int maxSide = 0)
    {
        double scale = maxSide > 0 ? Math.Min(1.0, (double)maxSide / Math.Max(bmp.Width, bmp.Height)) : 1;
        using var small = scale < 1 ? Resize(bmp, scale) : null;
        var work = small ?? bmp;
        int w = work.Width, h = work.Height;
        var px = Pixels(work);
        // Saydam: boş; değilse beyaz üstüne karıştırılmış renk
        var colors = new int[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            int c = px[i], a = (c >> 24) & 255;
            if (o.Transparent && a < 128) { colors[i] = -1; continue; }
            int r = (((c >> 16) & 255) * a + 255 * (255 - a)) / 255, g = (((c >> 8) & 255) * a + 255 * (255 - a)) / 255, b = ((c & 255) * a + 255 * (255 - a)) / 255;
            colors[i] = r << 16 | g << 8 | b;
        }
        var palette = MedianCut(colors, Math.Clamp(o.Colors, 2, 64));
        var idx = new int[px.Length];
        var count = new int[palette.Count];
        var near = new Dictionary<int, int>();
        for (int i = 0; i < colors.Length; i++)
        {
            if (colors[i] < 0) { idx[i] = -1; continue; }
            if (!near.TryGetValue(colors[i], out var n)) near[colors[i]] = n = Nearest(palette, colors[i]);
            idx[i] = n;
            count[n]++;
        }
        // Çok görünen renk altta: sırası k olan katman, sırası ≥ k olan bütün pikselleri kapsar
        var order = Enumerable.Range(0, palette.Count).Where(i => count[i] > 0).OrderByDescending(i => count[i]).ToList();
        var rank = new int[palette.Count];
        for (int k = 0; k < order.Count; k++) rank[order[k]] = k;
        int detail = Math.Clamp(o.Detail, 0, 100);
        int minArea = 1 + (int)((100 - detail) / 100.0 * w * h / 4000);
        double tolerance = 0.6 + (100 - detail) / 100.0 * 1.6;
        double roundBelow = Math.Clamp(o.Smooth, 0, 100) / 100.0 * 120;
        var layers = new List<Layer>();
        var mask = new bool[px.Length];
        for (int k = 0; k < order.Count; k++)
        {
            for (int i = 0; i < mask.Length; i++) mask[i] = idx[i] >= 0 && rank[idx[i]] >= k;
            Despeckle(mask, w, h, minArea);
            var paths = new List<Outline>();
            foreach (var loop in Contours(mask, w, h))
            {
                var pts = Simplify(loop, tolerance);
                if (pts.Count < 3) continue;
                var round = new List<bool>(pts.Count);
                for (int i = 0; i < pts.Count; i++) round.Add(Turn(pts[(i + pts.Count - 1) % pts.Count], pts[i], pts[(i + 1) % pts.Count]) < roundBelow);
                paths.Add(new Outline(pts.Select(p => new PointF((float)(p.X / scale), (float)(p.Y / scale))).ToList(), round));
            }
            var pc = palette[order[k]];
            if (paths.Count > 0) layers.Add(new Layer(Color.FromArgb(pc >> 16 & 255, pc >> 8 & 255, pc & 255), paths));
        }
        return new Result(bmp.Width, bmp.Height, layers);
    }

    public static string ToSvg(Result r)
    {
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{r.Width}\" height=\"{r.Height}\" viewBox=\"0 0 {r.Width} {r.Height}\">\n");
        foreach (var layer in r.Layers)
        {
            sb.Append($"<path fill=\"#{layer.Color.R:x2}{layer.Color.G:x2}{layer.Color.B:x2}\" fill-rule=\"evenodd\" d=\"");
            foreach (var path in layer.Paths)
                Emit(path,
                    p => sb.Append('M').Append(N(p.X)).Append(' ').Append(N(p.Y)),
                    p => sb.Append('L').Append(N(p.X)).Append(' ').Append(N(p.Y)),
                    (a, b, p) => sb.Append('C').Append(N(a.X)).Append(' ').Append(N(a.Y)).Append(' ').Append(N(b.X)).Append(' ').Append(N(b.Y)).Append(' ').Append(N(p.X)).Append(' ').Append(N(p.Y)),
                    () => sb.Append('Z'));
            sb.Append("\"/>\n");
        }
        return sb.Append("</svg>\n").ToString();
    }

    /// <summary>Tek sayfalık PDF: sayfa resmin boyunda (96 dpi'dan noktaya), katmanlar dolu yollar.
    /// Nesneler yazılır, dosyayı (sıkıştırma, xref) PdfLite kurar.</summary>
    public static byte[] ToPdf(Result r)
    {
        const double pt = 72.0 / 96;
        var c = new StringBuilder();
        foreach (var layer in r.Layers)
        {
            c.Append(N(layer.Color.R / 255.0)).Append(' ').Append(N(layer.Color.G / 255.0)).Append(' ').Append(N(layer.Color.B / 255.0)).Append(" rg\n");
            string P(PointF p) => N(p.X * pt) + " " + N((r.Height - p.Y) * pt);   // PDF'te y yukarı
            foreach (var path in layer.Paths)
                Emit(path,
                    p => c.Append(P(p)).Append(" m\n"),
                    p => c.Append(P(p)).Append(" l\n"),
                    (a, b, p) => c.Append(P(a)).Append(' ').Append(P(b)).Append(' ').Append(P(p)).Append(" c\n"),
                    () => c.Append("h\n"));
            c.Append("f*\n");
        }
        var content = Encoding.ASCII.GetBytes(c.ToString());
        var head = Encoding.ASCII.GetBytes(
            "%PDF-1.7\n" +
            "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n" +
            "2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n" +
            $"3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(r.Width * pt)} {N(r.Height * pt)}] /Resources << >> /Contents 4 0 R >>\nendobj\n" +
            $"4 0 obj\n<< /Length {content.Length} >>\nstream\n");
        var tail = Encoding.ASCII.GetBytes("\nendstream\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n");
        var pdf = PdfLite.Load([.. head, .. content, .. tail]);
        pdf.Compress(int.MaxValue, 90, CancellationToken.None);   // içerik akışı deflate
        return pdf.Save();
    }

    private static string N(double v) => Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Çevreyi çizim komutlarına döker: köşe noktası düz çizgiyle, yuvarlak nokta komşu
    /// kenarların ortalarından geçen eğriyle (kontrol noktası köşenin kendisi).</summary>
    private static void Emit(Outline o, Action<PointF> move, Action<PointF> line, Action<PointF, PointF, PointF> curve, Action close)
    {
        var p = o.Points;
        int n = p.Count;
        PointF Mid(int i) => new((p[i].X + p[(i + 1) % n].X) / 2, (p[i].Y + p[(i + 1) % n].Y) / 2);
        move(Mid(n - 1));
        var at = Mid(n - 1);
        for (int i = 0; i < n; i++)
        {
            var end = Mid(i);
            if (o.Round[i])
            {
                // İkinci derece eğri → kübik: kontrol noktaları uçlardan köşeye 2/3 yolda
                curve(new PointF(at.X + 2f / 3 * (p[i].X - at.X), at.Y + 2f / 3 * (p[i].Y - at.Y)),
                      new PointF(end.X + 2f / 3 * (p[i].X - end.X), end.Y + 2f / 3 * (p[i].Y - end.Y)), end);
            }
            else
            {
                line(p[i]);
                // Sonraki de köşeyse aradaki orta nokta aynı doğru üstünde: atlanır
                if (o.Round[(i + 1) % n] || i == n - 1) line(end);
            }
            at = end;
        }
        close();
    }

    private static Bitmap Resize(Bitmap bmp, double scale)
    {
        var b = new Bitmap(Math.Max(1, (int)Math.Round(bmp.Width * scale)), Math.Max(1, (int)Math.Round(bmp.Height * scale)), PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(b);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.DrawImage(bmp, 0, 0, b.Width, b.Height);
        return b;
    }

    private static int[] Pixels(Bitmap bmp)
    {
        int w = bmp.Width, h = bmp.Height;
        var px = new int[w * h];
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < h; y++) System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, px, y * w, w);
        }
        finally { bmp.UnlockBits(data); }
        return px;
    }

    /// <summary>Median cut: renk kutusu, en geniş kanalında ortancadan bölünür; kutuların ortalaması palettir.</summary>
    private static List<int> MedianCut(int[] colors, int n)
    {
        var distinct = new Dictionary<int, int>();
        foreach (var c in colors) if (c >= 0) distinct[c] = distinct.TryGetValue(c, out var k) ? k + 1 : 1;
        var boxes = new List<List<(int c, int n)>> { distinct.Select(kv => (kv.Key, kv.Value)).ToList() };
        if (boxes[0].Count == 0) return [0xFFFFFF];
        static int Ch(int c, int s) => c >> s & 255;
        static (int shift, int range) Widest(List<(int c, int n)> box)
        {
            var best = (shift: 0, range: -1);
            foreach (var s in new[] { 16, 8, 0 })
            {
                int lo = 255, hi = 0;
                foreach (var (c, _) in box) { lo = Math.Min(lo, Ch(c, s)); hi = Math.Max(hi, Ch(c, s)); }
                if (hi - lo > best.range) best = (s, hi - lo);
            }
            return best;
        }
        while (boxes.Count < n)
        {
            // Bölünecek kutu: renk aralığı × piksel sayısı en büyük olan
            var split = boxes.Where(b => b.Count > 1).OrderByDescending(b => Widest(b).range * (double)b.Sum(x => x.n)).FirstOrDefault();
            if (split is null) break;
            var (shift, _) = Widest(split);
            split.Sort((a, b) => Ch(a.c, shift).CompareTo(Ch(b.c, shift)));
            long half = split.Sum(x => (long)x.n) / 2, acc = 0;
            int at = 0;
            while (at < split.Count - 1 && (acc += split[at].n) < half) at++;
            at = Math.Clamp(at + 1, 1, split.Count - 1);
            boxes.Remove(split);
            boxes.Add(split.GetRange(0, at));
            boxes.Add(split.GetRange(at, split.Count - at));
        }
        return boxes.Select(b =>
        {
            double total = b.Sum(x => (double)x.n), r = 0, g = 0, bl = 0;
            foreach (var (c, k) in b) { r += Ch(c, 16) * k; g += Ch(c, 8) * k; bl += Ch(c, 0) * k; }
            return (int)Math.Round(r / total) << 16 | (int)Math.Round(g / total) << 8 | (int)Math.Round(bl / total);
        }).ToList();
    }

    private static int Nearest(List<int> palette, int c)
    {
        int best = 0, bd = int.MaxValue;
        for (int i = 0; i < palette.Count; i++)
        {
            int dr = (palette[i] >> 16 & 255) - (c >> 16 & 255), dg = (palette[i] >> 8 & 255) - (c >> 8 & 255), db = (palette[i] & 255) - (c & 255);
            int d = 3 * dr * dr + 4 * dg * dg + 2 * db * db;
            if (d < bd) { bd = d; best = i; }
        }
        return best;
    }

    /// <summary><paramref name="minArea"/>'dan küçük lekeler silinir, küçük delikler doldurulur (4-komşuluk).</summary>
    private static void Despeckle(bool[] mask, int w, int h, int minArea)
    {
        if (minArea <= 1) return;
        var seen = new bool[mask.Length];
        var stack = new Stack<int>();
        var part = new List<int>();
        for (int s = 0; s < mask.Length; s++)
        {
            if (seen[s]) continue;
            bool v = mask[s];
            part.Clear();
            bool edge = false;
            seen[s] = true;
            stack.Push(s);
            while (stack.Count > 0)
            {
                int i = stack.Pop(), x = i % w, y = i / w;
                part.Add(i);
                if (x == 0 || y == 0 || x == w - 1 || y == h - 1) edge = true;
                void Visit(int j) { if (!seen[j] && mask[j] == v) { seen[j] = true; stack.Push(j); } }
                if (x > 0) Visit(i - 1);
                if (x < w - 1) Visit(i + 1);
                if (y > 0) Visit(i - w);
                if (y < h - 1) Visit(i + w);
            }
            // Kenara değen boşluk delik değildir, zemindir
            if (part.Count < minArea && (v || !edge))
                foreach (var i in part) mask[i] = !v;
        }
    }

    /// <summary>Maskenin piksel sınırları, kapalı çokgenler olarak (yalnız dönüş noktaları). Kenarlar içerisi
    /// sağda kalacak yönde; çapraz dokunan iki pikselde sağa dönülür, pikseller ayrı çevrelerde kalır.</summary>
    private static List<List<Point>> Contours(bool[] mask, int w, int h)
    {
        int vw = w + 1;
        var outs = new byte[vw * (h + 1)];   // her köşeden çıkan kenarlar: 1 sağ, 2 aşağı, 4 sol, 8 yukarı
        bool In(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && mask[y * w + x];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (!mask[y * w + x]) continue;
                if (!In(x, y - 1)) outs[y * vw + x] |= 1;
                if (!In(x + 1, y)) outs[y * vw + x + 1] |= 2;
                if (!In(x, y + 1)) outs[(y + 1) * vw + x + 1] |= 4;
                if (!In(x - 1, y)) outs[(y + 1) * vw + x] |= 8;
            }
        int[] dx = [1, 0, -1, 0], dy = [0, 1, 0, -1];
        var loops = new List<List<Point>>();
        for (int v0 = 0; v0 < outs.Length; v0++)
            while (outs[v0] != 0)
            {
                int d0 = 0;
                while ((outs[v0] & (1 << d0)) == 0) d0++;
                var loop = new List<Point>();
                int v = v0, d = d0, prev = -1;
                while (true)
                {
                    if (d != prev) loop.Add(new Point(v % vw, v / vw));
                    outs[v] &= (byte)~(1 << d);
                    v += dx[d] + dy[d] * vw;
                    prev = d;
                    // Önce sağa, sonra düz, sonra sola; başlangıç kenarına gelindiyse çevre kapandı
                    int nd = -1;
                    for (int j = 1; j >= -1 && nd < 0; j--)
                    {
                        int t = (d + j + 4) % 4;
                        if ((outs[v] & (1 << t)) != 0 || v == v0 && t == d0) nd = t;
                    }
                    if (nd < 0 || v == v0 && nd == d0) break;
                    d = nd;
                }
                // Başlangıç köşesi düz bir kenarın ortasına düştüyse fazladır
                if (loop.Count > 1 && prev == d0) loop.RemoveAt(0);
                loops.Add(loop);
            }
        return loops;
    }

    /// <summary>Kapalı çokgeni Douglas–Peucker ile sadeleştirir; birbirinden en uzak iki köşe sabit kalır.</summary>
    private static List<PointF> Simplify(List<Point> loop, double tolerance)
    {
        int n = loop.Count;
        if (n < 4) return loop.Select(p => (PointF)p).ToList();
        int far = 0;
        double fd = -1;
        for (int i = 1; i < n; i++)
        {
            double d = Sq(loop[i].X - loop[0].X) + Sq(loop[i].Y - loop[0].Y);
            if (d > fd) { fd = d; far = i; }
        }
        var keep = new bool[n];
        keep[0] = keep[far] = true;
        Dp(loop, 0, far, tolerance, keep);
        Dp(loop, far, n, tolerance, keep);
        var result = new List<PointF>();
        for (int i = 0; i < n; i++) if (keep[i]) result.Add(loop[i]);
        return result;
    }

    private static double Sq(double v) => v * v;

    /// <summary>a..b arası (b = n ise başa dönülür) en uzak nokta toleransı aşıyorsa tutulur, iki yana bölünür.</summary>
    private static void Dp(List<Point> p, int a, int b, double tol, bool[] keep)
    {
        if (b - a < 2) return;
        var A = p[a];
        var B = p[b % p.Count];
        double lx = B.X - A.X, ly = B.Y - A.Y, len = Math.Sqrt(lx * lx + ly * ly);
        int at = -1;
        double best = tol;
        for (int i = a + 1; i < b; i++)
        {
            double d = len < 1e-9 ? Math.Sqrt(Sq(p[i].X - A.X) + Sq(p[i].Y - A.Y)) : Math.Abs(lx * (A.Y - p[i].Y) - ly * (A.X - p[i].X)) / len;
            if (d > best) { best = d; at = i; }
        }
        if (at < 0) return;
        keep[at] = true;
        Dp(p, a, at, tol, keep);
        Dp(p, at, b, tol, keep);
    }

    /// <summary>Köşedeki dönüş açısı (derece): 0 düz devam, 90 dik köşe, 180 geri dönüş.</summary>
    private static double Turn(PointF a, PointF b, PointF c)
    {
        double a1 = Math.Atan2(b.Y - a.Y, b.X - a.X), a2 = Math.Atan2(c.Y - b.Y, c.X - b.X);
        double t = Math.Abs(a2 - a1) * 180 / Math.PI;
        return t > 180 ? 360 - t : t;
    }
}
