/*
 * Shows a borderless, topmost window over the given bounds, painted with a dimmed copy of a
 * captured frame, and lets a left-drag mark a rectangle. PickAsync returns the task of a
 * TaskCompletionSource. Finish completes it exactly once and closes the form, giving the rectangle
 * in the form's client coordinates, or null for Esc, right-click, losing focus or a drag that is
 * too small. Since the frame is drawn unscaled at 0,0 and auto-scaling is off, client coordinates
 * match the frame's pixel coordinates.
 */
namespace Welvavel;

/// <summary>
/// Ekran alanı seçici: ekranın anlık görüntüsü tam ekran gösterilir;
/// kullanıcı sürükleyerek bir alan seçer.
/// Esc / sağ tık → iptal (null).
/// </summary>
sealed class RegionPicker : Form
{
    /// <summary>
    /// Owned by the caller; Dispose releases only dim.
    /// </summary>
    private readonly Bitmap frame;
    private readonly Bitmap dim;
    /// <summary>
    /// Null until a mouse press, so moving the mouse before pressing draws nothing.
    /// </summary>
    private Point? start;
    private Rectangle sel;
    private readonly string? hint;
    private readonly TaskCompletionSource<Rectangle?> done = new();

    private RegionPicker(Rectangle bounds, Bitmap frame, string? hint)
    {
        this.frame = frame;
        this.hint = hint;
        // dim is a copy of the frame under a dark overlay with alpha 120 of 255, which is painted
        // as the background.
        dim = new Bitmap(frame.Width, frame.Height);
        using (var g = Graphics.FromImage(dim))
        {
            g.DrawImageUnscaled(frame, 0, 0);
            using var shade = new SolidBrush(Color.FromArgb(120, 8, 5, 16));
            g.FillRectangle(shade, 0, 0, dim.Width, dim.Height);
        }
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        Bounds = bounds;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        Cursor = Cursors.Cross;
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Finish(null); };
        // Any button other than right starts a new selection and clears the previous one.
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) Finish(null); else { start = e.Location; sel = Rectangle.Empty; } };
        MouseMove += (_, e) =>
        {
            if (start is not { } p) return;
            // Normalises the corners so dragging up and left still gives a positive size: from
            // (200,150) to (120,90) the result is 80×60 at (120,90).
            sel = Rectangle.FromLTRB(Math.Min(p.X, e.X), Math.Min(p.Y, e.Y), Math.Max(p.X, e.X), Math.Max(p.Y, e.Y));
            Invalidate();
        };
        MouseUp += (_, e) =>
        {
            if (start is null || e.Button != MouseButtons.Left) return;
            // Both sides must be more than 3 pixels, so 4×4 is accepted and 3×50 gives null.
            Finish(sel.Width > 3 && sel.Height > 3 ? sel : null); // tık / minik çizgi → iptal sayılır
        };
        // Switching to another window counts as cancelling.
        Deactivate += (_, _) => Finish(null);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.DrawImageUnscaled(dim, 0, 0);
        if (sel.Width > 0 && sel.Height > 0)
        {
            // Copies the same rectangle from the undimmed frame, so the selection shows at normal
            // brightness.
            e.Graphics.DrawImage(frame, sel, sel, GraphicsUnit.Pixel); // seçili alan doğal parlaklık
            using var pen = new Pen(Color.FromArgb(230, 182, 137, 255), 2);
            e.Graphics.DrawRectangle(pen, sel);
            var label = sel.Width + " × " + sel.Height;
            using var f = new Font("Segoe UI", 9, FontStyle.Bold);
            var sz = e.Graphics.MeasureString(label, f);
            // The size label sits above the selection unless that would cross the top edge: Top 10
            // with a 15-pixel-high label gives -11, so it moves below the bottom.
            var ly = sel.Top - sz.Height - 6 < 0 ? sel.Bottom + 6f : sel.Top - sz.Height - 6f;
            using var tag = new SolidBrush(Color.FromArgb(200, 16, 11, 28));
            e.Graphics.FillRectangle(tag, sel.Left, ly, sz.Width + 10, sz.Height + 2);
            e.Graphics.DrawString(label, f, Brushes.White, sel.Left + 5, ly + 1);
        }
        else
        {
            var msg = hint ?? L.T("Seçmek istediğin alanı sürükle · Esc: vazgeç", "Drag to select an area · Esc: cancel");
            using var f = new Font("Segoe UI", 11, FontStyle.Bold);
            var sz = e.Graphics.MeasureString(msg, f);
            using var tag = new SolidBrush(Color.FromArgb(210, 16, 11, 28));
            // Before any selection exists, the hint is centred horizontally at a fixed 40 pixels
            // from the top.
            var x = (Width - sz.Width) / 2;
            e.Graphics.FillRectangle(tag, x - 14, 40, sz.Width + 28, sz.Height + 14);
            e.Graphics.DrawString(msg, f, Brushes.White, x, 47);
        }
    }

    private void Finish(Rectangle? r)
    {
        // Esc, a mouse-up and Deactivate can all arrive, and closing can raise another; later
        // calls return early so the first result wins.
        if (done.Task.IsCompleted) return;
        done.TrySetResult(r);
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) dim.Dispose();
        base.Dispose(disposing);
    }

    public static Task<Rectangle?> PickAsync(Rectangle bounds, Bitmap frame, string? hint = null)
    {
        var picker = new RegionPicker(bounds, frame, hint);
        // Show is non-modal, so the method returns at once and callers await the task, which
        // completes when the form finishes.
        picker.Show();
        picker.Activate();
        Native.ForceForeground(picker.Handle); // ön plana al
        return picker.done.Task;
    }
}
