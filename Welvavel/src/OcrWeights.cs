using System.Drawing.Imaging;
using Windows.Media.Ocr;

namespace Welvavel;

/// <summary>OCR satırlarının yazı kalınlığı (0 ince … 1 çok kalın): satırdaki mürekkebin çizgi
/// genişliği, yazının yüksekliğine oranla.</summary>
internal static class OcrWeights
{
    /// <summary>Her OCR satırı için bir kalınlık (0–1), satır sırasıyla; ölçülemeyen satır 0.5.</summary>
    public static Task<double[]> WeightsAsync(Bitmap bmp, OcrResult result) => Task.Run(() =>
    {
        var (gray, w, h) = Luma(bmp);
        var k = OcrScale(bmp);
        return result.Lines.Select(line =>
        {
            var box = Rectangle.Empty;
            foreach (var word in line.Words)
            {
                var r = ToPixels(word.BoundingRect, k);
                box = box.IsEmpty ? r : Rectangle.Union(box, r);
            }
            box.Intersect(new Rectangle(0, 0, w, h));
            // Boş ya da mürekkepsiz satır: ortalamayı bozmasın diye orta değer
            return box.Width < 2 || box.Height < 2 || Ink(gray, w, box) is not { } ink ? 0.5 : Weight(ink, box.Width, box.Height) ?? 0.5;
        }).ToArray();
    });

    /// <summary>OCR kutularından bitmap piksellerine çarpan: yazı tanıma 800 px'ten dar görüntüyü
    /// 800 px genişliğe büyütüp tanır (WelvavelContext.RecognizeAsync), kutular o ölçektedir.</summary>
    internal static double OcrScale(Bitmap bmp) => bmp.Width < 800 ? bmp.Width / (double)(int)(bmp.Width * (800.0 / bmp.Width)) : 1;

    internal static Rectangle ToPixels(Windows.Foundation.Rect r, double k) =>
        Rectangle.FromLTRB((int)Math.Floor(r.X * k), (int)Math.Floor(r.Y * k),
            (int)Math.Ceiling((r.X + r.Width) * k), (int)Math.Ceiling((r.Y + r.Height) * k));

    /// <summary>Mürekkep maskesinin kalınlığı: her mürekkep pikselinde yatay ve dikey koşunun kısası
    /// çizgi genişliğidir; ortancası, mürekkebin yüksekliğine bölünüp 0–1'e yayılır.</summary>
    internal static double? Weight(bool[] ink, int w, int h)
    {
        var runH = new int[ink.Length];
        var runV = new int[ink.Length];
        int top = h, bottom = -1, count = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w;)
            {
                if (!ink[y * w + x]) { x++; continue; }
                int s = x;
                while (x < w && ink[y * w + x]) x++;
                for (int i = s; i < x; i++) runH[y * w + i] = x - s;
                top = Math.Min(top, y); bottom = y; count += x - s;
            }
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h;)
            {
                if (!ink[y * w + x]) { y++; continue; }
                int s = y;
                while (y < h && ink[y * w + x]) y++;
                for (int i = s; i < y; i++) runV[i * w + x] = y - s;
            }
        // Birkaç piksellik leke yazı sayılmaz
        if (count < 12 || bottom - top < 3) return null;
        var strokes = new List<int>(count);
        for (int i = 0; i < ink.Length; i++)
            if (ink[i]) strokes.Add(Math.Min(runH[i], runV[i]));
        strokes.Sort();
        double ratio = strokes[strokes.Count / 2] / (double)(bottom - top + 1);
        // ~0.06 ince (Light), ~0.11 normal, ~0.18 kalın, 0.26+ siyah (Black)
        return Math.Clamp((ratio - 0.03) / 0.24, 0, 1);
    }

    /// <summary>Bitmap'in parlaklığı (0–255), satır satır.</summary>
    internal static (byte[] gray, int w, int h) Luma(Bitmap bmp)
    {
        int w = bmp.Width, h = bmp.Height;
        var px = new int[w * h];
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, px, y * w, w);
        }
        finally { bmp.UnlockBits(data); }
        var gray = new byte[w * h];
        for (int i = 0; i < px.Length; i++)
        {
            int c = px[i], a = (c >> 24) & 255;
            int l = (((c >> 16) & 255) * 299 + ((c >> 8) & 255) * 587 + (c & 255) * 114) / 1000;
            // Saydam pikseller beyaz zemin üstünde sayılır
            gray[i] = (byte)((l * a + 255 * (255 - a)) / 255);
        }
        return (gray, w, h);
    }

    /// <summary>Alandaki mürekkep (yazı) pikselleri: Otsu eşiğiyle iki sınıf; kenarlarda çoğunlukta
    /// olan sınıf zemindir, böylece koyu zemin üstündeki açık yazı da bulunur. Tek renkli alan: null.</summary>
    internal static bool[]? Ink(byte[] gray, int stride, Rectangle r)
    {
        var hist = new int[256];
        for (int y = r.Top; y < r.Bottom; y++)
            for (int x = r.Left; x < r.Right; x++) hist[gray[y * stride + x]]++;
        int total = r.Width * r.Height;
        double sum = 0;
        for (int i = 0; i < 256; i++) sum += i * (double)hist[i];
        double sumB = 0, best = -1;
        int wB = 0, t = -1;
        for (int i = 0; i < 255; i++)
        {
            wB += hist[i];
            if (wB == 0) continue;
            int wF = total - wB;
            if (wF == 0) break;
            sumB += i * (double)hist[i];
            double mB = sumB / wB, mF = (sum - sumB) / wF;
            double between = (double)wB * wF * (mB - mF) * (mB - mF);
            if (between > best) { best = between; t = i; }
        }
        if (t < 0) return null;
        // Kenar piksellerinin çoğu eşiğin altındaysa zemin koyudur, yazı açık
        int dark = 0, edge = 0;
        for (int x = r.Left; x < r.Right; x++)
        {
            dark += (gray[r.Top * stride + x] <= t ? 1 : 0) + (gray[(r.Bottom - 1) * stride + x] <= t ? 1 : 0);
            edge += 2;
        }
        for (int y = r.Top; y < r.Bottom; y++)
        {
            dark += (gray[y * stride + r.Left] <= t ? 1 : 0) + (gray[y * stride + r.Right - 1] <= t ? 1 : 0);
            edge += 2;
        }
        bool darkInk = dark * 2 <= edge;
        var ink = new bool[total];
        for (int y = 0; y < r.Height; y++)
            for (int x = 0; x < r.Width; x++)
                ink[y * r.Width + x] = gray[(y + r.Top) * stride + x + r.Left] <= t == darkInk;
        return ink;
    }
}
