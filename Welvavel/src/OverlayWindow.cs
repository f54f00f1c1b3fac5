using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welvavel;

// Oyunun üstündeki FPS/sıcaklık göstergesi: kenarlıksız, en üstte, tıklamaları geçiren,
// odağı hiç almayan küçük bir pencere. Her tikte Show ile yeni satırlar gelir.
sealed class OverlayWindow : Form
{
    static readonly Color Back = Color.FromArgb(16, 16, 20);
    List<Overlay.Row> rows = [];
    string layout = "list";
    int fontPx = 14, bgPct = 55;
    Font? font, small;

    public OverlayWindow()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = Back;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Text = "Welvavel FPS";
    }

    // Tıklamalar alttaki oyuna geçer; pencere alt-tab listesinde görünmez ve odağı çalmaz.
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x80000 /*WS_EX_LAYERED*/ | 0x20 /*WS_EX_TRANSPARENT*/ | 0x80 /*WS_EX_TOOLWINDOW*/ | 0x8000000 /*WS_EX_NOACTIVATE*/ | 0x8 /*WS_EX_TOPMOST*/;
            return cp;
        }
    }

    /// <summary>
    /// Draws the rows in the corner pos ("tl", "tr", "bl", "br", or "tc"/"bc" for the middle of an
    /// edge) of the screen area: one stat per line in the "list" layout, side by side otherwise.
    /// size is the text height in pixels, bg the backdrop's opacity in percent.
    /// </summary>
    public void Show(List<Overlay.Row> rows, string pos, string layout, int size, int bg, Rectangle screen)
    {
        if (IsDisposed) return;
        this.rows = rows;
        this.layout = layout;
        bgPct = Math.Clamp(bg, 0, 100);
        if (font == null || fontPx != Math.Clamp(size, 8, 48))
        {
            fontPx = Math.Clamp(size, 8, 48);
            font?.Dispose(); small?.Dispose();
            font = new Font("Segoe UI", fontPx, FontStyle.Bold, GraphicsUnit.Pixel);
            small = new Font("Segoe UI", Math.Max(7, fontPx * 0.75f), FontStyle.Regular, GraphicsUnit.Pixel);
        }
        var want = Measure();
        int margin = Math.Max(6, fontPx / 2);
        int x = pos is "tr" or "br" ? screen.Right - want.Width - margin
              : pos is "tc" or "bc" ? screen.Left + (screen.Width - want.Width) / 2
              : screen.Left + margin;
        int y = pos is "bl" or "br" or "bc" ? screen.Bottom - want.Height - margin : screen.Top + margin;
        Bounds = new Rectangle(x, y, want.Width, want.Height);
        // A backdrop of 0 is no backdrop: only the text is drawn (its colour is the window's
        // transparency key). Otherwise the whole window fades with it, never below half, so the
        // text stays readable.
        TransparencyKey = bgPct == 0 ? Back : Color.Empty;
        Opacity = bgPct == 0 ? 1 : 0.5 + 0.5 * bgPct / 100.0;
        if (!Visible) base.Show();
        Invalidate();
    }

    int Pad => Math.Max(4, fontPx / 3);
    int GraphW => fontPx * 5;

    /// <summary>Size of the drawn rows: label and value columns in the list, one line otherwise.</summary>
    Size Measure()
    {
        if (rows.Count == 0 || font == null || small == null) return new Size(1, 1);
        using var g = CreateGraphics();
        int lh = (int)Math.Ceiling(font.GetHeight(g)) + 2;
        if (layout == "list")
        {
            int lw = rows.Max(r => (int)g.MeasureString(r.Label, small).Width);
            int vw = rows.Max(r => (int)g.MeasureString(r.Text, font).Width + (r.Graph != null ? GraphW + Pad : 0));
            return new Size(Pad * 3 + lw + vw, Pad * 2 + lh * rows.Count);
        }
        int w = rows.Sum(r => (int)(g.MeasureString(r.Label, small).Width + g.MeasureString(r.Text, font).Width) + (r.Graph != null ? GraphW + Pad : 0) + Pad * 3);
        return new Size(w + Pad, Pad * 2 + lh);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Back);
        if (font == null || small == null) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        int lh = (int)Math.Ceiling(font.GetHeight(g)) + 2;
        using var dim = new SolidBrush(Color.FromArgb(180, 190, 200));
        int lw = layout == "list" && rows.Count > 0 ? rows.Max(r => (int)g.MeasureString(r.Label, small).Width) : 0;
        float x = Pad, y = Pad;
        foreach (var r in rows)
        {
            using var ink = new SolidBrush(r.Color);
            float labelW = layout == "list" ? lw : g.MeasureString(r.Label, small).Width;
            // Etiket küçük ve soluk, değer büyük ve renkli; ikisi aynı taban çizgisinde.
            g.DrawString(r.Label, small, dim, x, y + (font.GetHeight(g) - small.GetHeight(g)));
            float vx = x + labelW + Pad;
            g.DrawString(r.Text, font, ink, vx, y);
            float after = vx + g.MeasureString(r.Text, font).Width;
            if (r.Graph is { Length: > 1 } gr) DrawGraph(g, gr, new RectangleF(after + Pad, y + 2, GraphW, lh - 4), r.Color);
            if (layout == "list") y += lh;
            else x = after + (r.Graph != null ? GraphW + Pad : 0) + Pad * 2;
        }
    }

    /// <summary>Frame times as a line, the slowest frame at the top; spikes stand out.</summary>
    static void DrawGraph(Graphics g, float[] ms, RectangleF box, Color color)
    {
        float top = Math.Max(ms.Max(), 1f);
        var pts = ms.Select((v, i) => new PointF(box.Left + box.Width * i / (ms.Length - 1), box.Bottom - box.Height * Math.Min(v, top) / top)).ToArray();
        using var pen = new Pen(color, 1.2f);
        g.DrawLines(pen, pts);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { font?.Dispose(); small?.Dispose(); }
        base.Dispose(disposing);
    }
}
