namespace Welvavel;

/// <summary>
/// Canlı altyazı penceresi: ekranın altında (ya da üstünde) kenarlıksız, her zaman üstte, tıklamayı geçiren
/// bir şerit. Kelimeler akıştan teker teker açılır; en çok iki satır görünür, eski satırlar yukarıdan düşer.
/// Çeviri açıkken asıl dil (ikinci akış) küçük ve soluk olarak çevirinin üstünde durur.
/// </summary>
internal sealed class CaptionWindow : Form
{
    const int MainLines = 2, SecondLines = 1;
    /// <summary>Konuşma bu kadar süre durunca altyazı kalkar.</summary>
    const long HideAfterMs = 6000;
    static readonly Color Key = Color.FromArgb(255, 0, 255);

    CapStream? main, second;
    string look = "";
    bool dirty = true;
    Font? mainFont, secondFont;
    int lineH, secondH, pad;
    bool box;

    public CaptionWindow()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Key;
        TransparencyKey = Key;   // kutunun dışı görünmez
        DoubleBuffered = true;
        Text = "Welvavel";
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Tıklamalar alttaki pencereye geçer; Alt+Tab'da görünmez; odak almaz.
            cp.ExStyle |= 0x00000020 /* WS_EX_TRANSPARENT */ | 0x00000080 /* WS_EX_TOOLWINDOW */ | 0x08000000 /* WS_EX_NOACTIVATE */;
            return cp;
        }
    }

    /// <summary>Settings changed (size, background, position): lay out again on the next tick.</summary>
    public void Dirty() => dirty = true;

    /// <summary>Forgets what is shown and hides the window.</summary>
    public void Clear()
    {
        main?.Wipe(); second?.Wipe();
        main = second = null;
        if (Visible) Hide();
    }

    /// <summary>
    /// One frame (~60 Hz): reveals the next queued words, lays the lines out within the work area and
    /// redraws when something changed. lastWordAt: when the engine last gave words (TickCount64 ms).
    /// </summary>
    public void Tick(CapStream text, CapStream? original, long lastWordAt, WelvavelSettings s, Rectangle area, float scale)
    {
        if (IsDisposed) return;
        long now = Environment.TickCount64;
        if (!ReferenceEquals(text, main) || !ReferenceEquals(original, second)) { main = text; second = original; dirty = true; }
        bool changed = Reveal(text, now) | (original != null && Reveal(original, now));

        // Sessizlik uzadıysa ekranda eski cümle asılı kalmasın
        if (now - lastWordAt > HideAfterMs && text.Pending == 0 && (original?.Pending ?? 0) == 0)
        {
            if (text.Words.Count > 0 || original?.Words.Count > 0) { text.Wipe(); original?.Wipe(); changed = true; }
        }

        var newLook = $"{s.CaptionSize}|{s.CaptionBg}|{s.CaptionFrame}|{s.CaptionPos}|{area}|{scale}";
        if (newLook != look) { look = newLook; dirty = true; }
        if (dirty) Fonts(s, scale);

        int maxW = (int)Math.Min(area.Width * 0.72, 1500 * scale);
        bool laid = Layout(text, mainFont!, maxW, MainLines) | (original != null && Layout(original, secondFont!, maxW, SecondLines));
        if (!changed && !laid && !dirty) return;
        dirty = false;

        if (text.Lines.Count == 0 && (original?.Lines.Count ?? 0) == 0) { if (Visible) Hide(); return; }

        // Boyut: en uzun satır + kenar boşluğu; yer: çalışma alanının ortası, altta ya da üstte
        int w = 0;
        foreach (var l in text.Lines) w = Math.Max(w, TextRenderer.MeasureText(l, mainFont).Width);
        if (original != null) foreach (var l in original.Lines) w = Math.Max(w, TextRenderer.MeasureText(l, secondFont).Width);
        int h = text.Lines.Count * lineH + (original?.Lines.Count ?? 0) * secondH;
        var size = new Size(w + pad * 2, h + pad * 2);
        int x = area.Left + (area.Width - size.Width) / 2;
        int y = s.CaptionPos == "top" ? area.Top + (int)(area.Height * 0.06) : area.Bottom - size.Height - (int)(area.Height * 0.08);
        var bounds = new Rectangle(new Point(x, y), size);
        if (Bounds != bounds) Bounds = bounds;
        if (!Visible) Show();
        Invalidate();
    }

    void Fonts(WelvavelSettings s, float scale)
    {
        float px = Math.Clamp(s.CaptionSize, 14, 64) * scale;
        mainFont?.Dispose(); secondFont?.Dispose();
        mainFont = new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel);
        secondFont = new Font("Segoe UI", px * 0.72f, FontStyle.Regular, GraphicsUnit.Pixel);
        lineH = (int)Math.Ceiling(px * 1.3f);
        secondH = (int)Math.Ceiling(px * 0.72f * 1.3f);
        pad = (int)(px * 0.45f);
        box = s.CaptionFrame && s.CaptionBg > 0;
        // Arka plan yoğunluğu pencerenin saydamlığıyla verilir (metin hep okunur kalsın diye en az %55)
        Opacity = box ? 0.55 + 0.45 * Math.Clamp(s.CaptionBg, 0, 100) / 100.0 : 1.0;
        if (main != null) main.LayoutKey = "";
        if (second != null) second.LayoutKey = "";
    }

    /// <summary>
    /// Takes the next word from the queue. The pace follows the backlog: a steady word every 90 ms,
    /// faster as words pile up, and all but the last few at once when far behind.
    /// </summary>
    static bool Reveal(CapStream c, long now)
    {
        bool any = false;
        if (c.TakeReset()) { c.Wipe(); any = true; }
        int pending = c.Pending;
        if (pending == 0) return any;
        if (pending > 12)
        {
            while (c.Pending > 4 && c.Take(out var w)) c.Words.Add(w);
            c.LastReveal = now;
            return true;
        }
        long gap = pending > 6 ? 30 : pending > 2 ? 60 : 90;
        if (now - c.LastReveal < gap) return any;
        if (c.Take(out var next)) { c.Words.Add(next); c.LastReveal = now; any = true; }
        return any;
    }

    /// <summary>Wraps the words into lines no wider than maxW and keeps the last few; the words of dropped lines go.</summary>
    static bool Layout(CapStream c, Font font, int maxW, int keep)
    {
        var key = $"{c.Words.Count}|{font.Size}|{maxW}";
        if (key == c.LayoutKey) return false;
        var lines = new List<(string text, int first)>();
        var sb = new System.Text.StringBuilder();
        int start = 0;
        for (int i = 0; i < c.Words.Count; i++)
        {
            var (word, space) = c.Words[i];
            string tryLine = sb.Length == 0 ? word : sb + (space ? " " : "") + word;
            if (sb.Length > 0 && TextRenderer.MeasureText(tryLine, font).Width > maxW)
            {
                lines.Add((sb.ToString(), start));
                sb.Clear(); sb.Append(word); start = i;
            }
            else { sb.Clear(); sb.Append(tryLine); }
        }
        if (sb.Length > 0) lines.Add((sb.ToString(), start));
        if (lines.Count > keep)
        {
            // Ekrandan çıkan satırların kelimeleri bir daha dizilmesin
            int drop = lines[lines.Count - keep].first;
            c.Words.RemoveRange(0, drop);
            lines = lines.Skip(lines.Count - keep).Select(l => (l.text, l.first - drop)).ToList();
        }
        c.Lines.Clear();
        c.Lines.AddRange(lines.Select(l => l.text));
        c.LayoutKey = $"{c.Words.Count}|{font.Size}|{maxW}";
        return true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (mainFont == null || main == null) return;
        var g = e.Graphics;
        // Kutusuz metnin kenarı saydam renkle karışmasın (pembe saçak): yumuşatma yalnız kutuda
        g.TextRenderingHint = box ? System.Drawing.Text.TextRenderingHint.AntiAliasGridFit : System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
        if (box)
            using (var b = new SolidBrush(Color.FromArgb(18, 18, 22)))
                g.FillRectangle(b, ClientRectangle);
        int y = pad;
        if (second != null)
            foreach (var l in second.Lines) { Draw(g, l, secondFont!, Color.FromArgb(200, 200, 205), y); y += secondH; }
        foreach (var l in main.Lines) { Draw(g, l, mainFont, Color.White, y); y += lineH; }
    }

    /// <summary>Centred; without a box the text gets a dark outline so it reads over any picture.</summary>
    void Draw(Graphics g, string line, Font font, Color color, int y)
    {
        using var fmt = new StringFormat { Alignment = StringAlignment.Center };
        var r = new RectangleF(0, y, ClientSize.Width, font.Height + 4);
        if (!box)
            using (var dark = new SolidBrush(Color.FromArgb(10, 10, 10)))
                foreach (var (dx, dy) in new[] { (-2, 0), (2, 0), (0, -2), (0, 2) })
                    g.DrawString(line, font, dark, new RectangleF(r.X + dx, r.Y + dy, r.Width, r.Height), fmt);
        using var brush = new SolidBrush(color);
        g.DrawString(line, font, brush, r, fmt);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { mainFont?.Dispose(); secondFont?.Dispose(); }
        base.Dispose(disposing);
    }
}
