using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Welvavel;

/// <summary>
/// Tepsi simgeleri: normal, kaçırılan bildirim rozetli (sağ üstte kırmızı nokta) ve rahatsız etmeyin
/// (soluk). Çizim ui/img/tray.ico'dan gelir; dosya yoksa boş bir yer tutucu kullanılır.
/// </summary>
sealed class TrayIcons
{
    public Icon Normal { get; }
    public Icon Badge { get; }
    public Icon Sleep { get; }

    public TrayIcons()
    {
        using var art = Art(SystemInformation.SmallIconSize);
        Normal = ToIcon(art);
        using (var b = new Bitmap(art))
        {
            using var g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var d = b.Width * 0.45f;
            using var red = new SolidBrush(Color.FromArgb(235, 64, 52));
            g.FillEllipse(red, b.Width - d, 0, d, d);
            Badge = ToIcon(b);
        }
        using (var s = new Bitmap(art.Width, art.Height))
        {
            using var g = Graphics.FromImage(s);
            // Gri tonlara çevrilip yarı saydam çizilir.
            var m = new ColorMatrix([[0.3f, 0.3f, 0.3f, 0, 0], [0.59f, 0.59f, 0.59f, 0, 0], [0.11f, 0.11f, 0.11f, 0, 0], [0, 0, 0, 0.5f, 0], [0, 0, 0, 0, 1]]);
            using var ia = new ImageAttributes();
            ia.SetColorMatrix(m);
            g.DrawImage(art, new Rectangle(0, 0, s.Width, s.Height), 0, 0, art.Width, art.Height, GraphicsUnit.Pixel, ia);
            Sleep = ToIcon(s);
        }
    }

    static Bitmap Art(Size size)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "ui", "img", "tray.ico");
        try
        {
            if (File.Exists(path))
            {
                using var ico = new Icon(path, size);
                return ico.ToBitmap();
            }
        }
        catch (Exception e) { Log.Write("tepsi", "simge okunamadı: " + e.Message); }
        return new Bitmap(size.Width, size.Height);
    }

    static Icon ToIcon(Bitmap b) => Icon.FromHandle(b.GetHicon());
}
