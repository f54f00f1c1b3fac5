using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Welvavel;

// Sol Alt + sağ tık: imlecin altındaki pencere için küçük bir menü. Seçili metni Welvavel'in metin
// araçlarına gönderir, pencereyi en üstte tutar, saydamlaştırır, küçültür, büyütür ya da kapatır.
static class AltMenu
{
    [DllImport("user32.dll")] static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] static extern bool GetLayeredWindowAttributes(nint hwnd, out uint key, out byte alpha, out uint flags);
    [DllImport("user32.dll")] static extern bool IsZoomed(nint hwnd);
    [DllImport("user32.dll")] static extern bool PostMessage(nint hwnd, uint msg, nint w, nint l);

    const int GWL_EXSTYLE = -20, WS_EX_TOPMOST = 0x8, WS_EX_LAYERED = 0x80000;
    const uint GA_ROOT = 2, LWA_ALPHA = 2, SWP_NOMOVE = 0x2, SWP_NOSIZE = 0x1, SWP_NOACTIVATE = 0x10, WM_CLOSE = 0x10;

    static ContextMenuStrip? open;

    /// <summary>
    /// Opens the menu at pt for the top-level window that holds under. The window is brought to
    /// the front first, so a text grab copies its selection.
    /// </summary>
    public static async Task OpenAsync(WelvavelContext ctx, Point pt, nint under)
    {
        var top = under != 0 ? GetAncestor(under, GA_ROOT) : 0;
        if (top == 0 || top == ctx.Dock.Handle) return;
        open?.Close();
        Native.ForceForeground(top);
        await Native.WaitModifiersUp(800);

        var menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = false, Font = new("Segoe UI", 9.5f) };
        open = menu;
        int ex = GetWindowLong(top, GWL_EXSTYLE);
        bool pinned = (ex & WS_EX_TOPMOST) != 0;
        byte alpha = (ex & WS_EX_LAYERED) != 0 && GetLayeredWindowAttributes(top, out _, out var a, out var f) && (f & LWA_ALPHA) != 0 ? a : (byte)255;

        menu.Items.Add(L.T("Seçili metin → metin araçları", "Selected text → text tools"), null, async (_, _) =>
        {
            var (text, src) = await ctx.GrabTextAsync(top);
            if (string.IsNullOrWhiteSpace(text))
            {
                ctx.Dock.Push("toast", new { text = L.T("Önce bir metin seç.", "Select some text first.") });
                return;
            }
            ctx.Dock.Push("textTools", new { text, src });
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add((pinned ? "✓ " : "") + L.T("Her zaman üstte", "Always on top"), null, (_, _) =>
            Native.SetWindowPos(top, pinned ? (nint)(-2) /*HWND_NOTOPMOST*/ : Native.HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE));
        var see = new ToolStripMenuItem(L.T("Saydamlık", "Transparency"));
        foreach (int pct in new[] { 100, 90, 75, 50 })
            see.DropDownItems.Add((Math.Abs(alpha * 100 / 255 - pct) <= 2 ? "✓ " : "") + pct + "%", null, (_, _) => Opacity(top, pct));
        menu.Items.Add(see);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(L.T("Küçült", "Minimize"), null, (_, _) => Native.ShowWindow(top, 6 /*SW_MINIMIZE*/));
        menu.Items.Add(IsZoomed(top) ? L.T("Eski boyut", "Restore") : L.T("Büyüt", "Maximize"), null, (_, _) => Native.ShowWindow(top, IsZoomed(top) ? 9 /*SW_RESTORE*/ : 3 /*SW_MAXIMIZE*/));
        menu.Items.Add(L.T("Kapat", "Close"), null, (_, _) => PostMessage(top, WM_CLOSE, 0, 0));
        menu.Closed += (_, _) => { if (open == menu) open = null; menu.BeginInvoke(new Action(menu.Dispose)); };
        menu.Show(pt);
        Log.Write("alt menü", "açıldı: " + Native.ClassOf(top));
    }

    // Saydamlık katmanlı pencere özelliğiyle; %100 katmanı geri kaldırır.
    static void Opacity(nint hwnd, int pct)
    {
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        if (pct >= 100) { SetWindowLong(hwnd, GWL_EXSTYLE, ex & ~WS_EX_LAYERED); return; }
        SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_LAYERED);
        SetLayeredWindowAttributes(hwnd, 0, (byte)(pct * 255 / 100), LWA_ALPHA);
    }
}
