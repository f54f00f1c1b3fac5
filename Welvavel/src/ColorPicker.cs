namespace Welvavel;

/// <summary>
/// Renk seçici: ekranın anlık görüntüsü tam ekran gösterilir; imlecin yanında büyüteç ve
/// altındaki rengin kodu durur. Tık / Enter → o pikselin rengi; ok tuşları bir piksel (Shift: 10) kaydırır.
/// Esc / sağ tık → iptal (null).
/// </summary>
sealed class ColorPicker : Form
{
    /// <summary>Büyüteçte gösterilen piksel sayısı (kenar) ve büyütme.</summary>
    private const int Cells = 11, Zoom = 10;
    private readonly Bitmap frame;
    private Point at = new(-1, -1);
    private readonly TaskCompletionSource<Color?> done = new();

    private ColorPicker(Rectangle bounds, Bitmap frame)
    {
        this.frame = frame;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        Bounds = bounds;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        Cursor = Cursors.Cross;
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Finish(null);
            else if (e.KeyCode is Keys.Enter or Keys.Space && at.X >= 0) Finish(Pixel(at));
            else if (e.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
            {
                // İnce ayar: imleç de birlikte kayar, fare sonra oradan devam eder
                int step = e.Shift ? 10 : 1;
                var p = at.X < 0 ? new Point(Width / 2, Height / 2) : at;
                p.Offset(e.KeyCode == Keys.Left ? -step : e.KeyCode == Keys.Right ? step : 0,
                         e.KeyCode == Keys.Up ? -step : e.KeyCode == Keys.Down ? step : 0);
                MoveTo(new Point(Math.Clamp(p.X, 0, frame.Width - 1), Math.Clamp(p.Y, 0, frame.Height - 1)));
                Cursor.Position = PointToScreen(at);
            }
        };
        MouseMove += (_, e) => MoveTo(e.Location);
        // Sağ tık iptal; sol tık bırakıldığı pikselin rengini verir
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) Finish(null); };
        MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) Finish(Pixel(e.Location)); };
        // Odak kaybı (Alt+Tab) iptal: en üstteki katman ortada kalmasın
        Deactivate += (_, _) => Finish(null);
    }

    /// <summary>Görüntünün o pikseli (görüntü dışına taşan nokta kenara çekilir), saydamlıksız.</summary>
    private Color Pixel(Point p)
    {
        var c = frame.GetPixel(Math.Clamp(p.X, 0, frame.Width - 1), Math.Clamp(p.Y, 0, frame.Height - 1));
        return Color.FromArgb(c.R, c.G, c.B);
    }

    private void MoveTo(Point p)
    {
        // Yalnız eski ve yeni büyüteç yeniden çizilir
        Invalidate(Loupe(at));
        at = p;
        Invalidate(Loupe(at));
    }

    /// <summary>Büyütecin ve altındaki etiketin alanı: imlecin sağ altında, sığmazsa öbür yanında.</summary>
    private Rectangle Loupe(Point p)
    {
        int size = Cells * Zoom, tag = 28;
        if (p.X < 0) return Rectangle.Empty;
        int x = p.X + 24 + size > Width ? p.X - 24 - size : p.X + 24;
        int y = p.Y + 24 + size + tag > Height ? p.Y - 24 - size - tag : p.Y + 24;
        return new Rectangle(x - 2, y - 2, size + 4, size + tag + 4);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Form ile görüntünün pikselleri 1:1 (AutoScaleMode None)
        e.Graphics.DrawImageUnscaled(frame, 0, 0);
        if (at.X < 0)
        {
            var msg = L.T("Rengini almak istediğin yere tıkla · Esc: vazgeç", "Click where you want to pick the colour · Esc: cancel");
            using var f = new Font("Segoe UI", 11, FontStyle.Bold);
            var sz = e.Graphics.MeasureString(msg, f);
            using var back = new SolidBrush(Color.FromArgb(210, 16, 11, 28));
            var x = (Width - sz.Width) / 2;
            e.Graphics.FillRectangle(back, x - 14, 40, sz.Width + 28, sz.Height + 14);
            e.Graphics.DrawString(msg, f, Brushes.White, x, 47);
            return;
        }
        var box = Loupe(at);
        var lens = new Rectangle(box.X + 2, box.Y + 2, Cells * Zoom, Cells * Zoom);
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        using (var bg = new SolidBrush(Color.FromArgb(16, 11, 28))) e.Graphics.FillRectangle(bg, box);
        e.Graphics.DrawImage(frame, lens, new Rectangle(at.X - Cells / 2, at.Y - Cells / 2, Cells, Cells), GraphicsUnit.Pixel);
        e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Default;
        // Ortadaki piksel çerçeveli: alınacak renk o
        var mid = new Rectangle(lens.X + Cells / 2 * Zoom, lens.Y + Cells / 2 * Zoom, Zoom, Zoom);
        e.Graphics.DrawRectangle(Pens.Black, mid.X - 1, mid.Y - 1, Zoom + 1, Zoom + 1);
        e.Graphics.DrawRectangle(Pens.White, mid);
        using var rim = new Pen(Color.FromArgb(230, 182, 137, 255), 2);
        e.Graphics.DrawRectangle(rim, lens);
        var c = Pixel(at);
        using (var swatch = new SolidBrush(c)) e.Graphics.FillRectangle(swatch, lens.X, lens.Bottom + 6, 18, 18);
        using var tf = new Font("Segoe UI", 9, FontStyle.Bold);
        e.Graphics.DrawString($"#{c.R:X2}{c.G:X2}{c.B:X2}", tf, Brushes.White, lens.X + 24, lens.Bottom + 7);
    }

    private void Finish(Color? c)
    {
        // Tık, Esc ve Close'un tetiklediği Deactivate buraya gelebilir; yalnız ilk sonuç sayılır
        if (done.Task.IsCompleted) return;
        done.TrySetResult(c);
        Close();
    }

    public static Task<Color?> PickAsync(Rectangle bounds, Bitmap frame)
    {
        var picker = new ColorPicker(bounds, frame);
        picker.Show();
        picker.Activate();
        // Activate tek başına başka uygulamadan odağı alamayabilir; odak yoksa Esc forma ulaşmaz
        Native.ForceForeground(picker.Handle); // ön plana al
        return picker.done.Task;
    }
}
