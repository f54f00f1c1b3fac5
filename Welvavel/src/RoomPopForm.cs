/*
 * Hosts a room page in a borderless form filled by a WebView2 control, and lets JSON messages from
 * the page drive the window's dragging, edge resizing, maximizing and minimizing. InitAsync runs
 * after construction: it creates the browser core, applies zoom and settings, and wires the page
 * events. An edge resize records the starting bounds and cursor, and then a 15 ms timer recomputes
 * the bounds from the cursor until the left button is released. The maxed and normal fields are
 * shared by ToggleMax, the fullscreen handler and the drag and resize commands, and each toggle
 * reports the new state back to the page.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Welvavel;

// Odaların kendi penceresi: çerçevesiz, sayfadan gelen mesajlarla
// sürüklenir, kenarlardan boyutlanır, büyütülür ve küçültülür.
internal sealed class RoomPopForm : Form
{
    readonly WelvavelContext app;
    readonly RoomWindow owner;
    readonly WebView2 web;
    readonly System.Windows.Forms.Timer resizeTick = new() { Interval = 15 };
    /// <summary>
    /// Compass letters from the page's resize message; a combination such as "se" moves two edges
    /// at once.
    /// </summary>
    string edge = "";
    /// <summary>
    /// from holds the bounds at the start of a resize, and normal holds the bounds to restore when
    /// leaving maximized state.
    /// </summary>
    Rectangle from, normal;
    Point at;
    bool maxed;

    public RoomPopForm(WelvavelContext app, RoomWindow owner)
    {
        this.app = app;
        this.owner = owner;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = true;
        Text = L.T("Welvavel — yayın", "Welvavel — stream");
        Icon = RoomWindow.RoomsIcon ?? app.Dock.Icon;
        TaskbarIdent.Register(this, "roomstream", "rooms", null);
        BackColor = Color.Black;
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Transparent };
        Controls.Add(web);
        resizeTick.Tick += (_, _) => Step();
    }

    // WS_EX_NOREDIRECTIONBITMAP
    protected override CreateParams CreateParams
    {
        get { var p = base.CreateParams; p.ExStyle |= 0x00200000; return p; }
    }

    /// <summary>The DPI of the window's screen (Mono's Control has no DeviceDpi).</summary>
    public new int DeviceDpi => (int)Math.Round(96 * Native.ScaleAt(new Point(Bounds.X + Bounds.Width / 2, Bounds.Y + Bounds.Height / 2)));

    public CoreWebView2 Core => web.CoreWebView2;
    public void ApplyZoom()
    {
        if (web.CoreWebView2 != null) web.ZoomFactor = DockForm.Zoom * RoomWindow.UiScale;
    }

    public async Task InitAsync(CoreWebView2Environment env)
    {
        // Reading Handle forces the native window to exist before the WebView2 core is created
        // inside it.
        _ = Handle;
        await web.EnsureCoreWebView2Async(env);
        var core = web.CoreWebView2;
        web.ZoomFactor = DockForm.Zoom * RoomWindow.UiScale;
        core.Settings.AreDevToolsEnabled = app.DevTools;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        RoomWindow.Setup(core, app);

        // Sayfa pencereyi kapatmak isterse pencereyi kendimiz kapatırız.
        core.WindowCloseRequested += (_, _) => BeginInvoke(Close);
        // Sayfa tam ekrana geçince/çıkınca pencere de büyür/küçülür.
        core.ContainsFullScreenElementChanged += (_, _) =>
        { if (core.ContainsFullScreenElement != maxed) ToggleMax(); };
        // An empty title or the bare "Welvavel" keeps the current text, so "News" gives "Welvavel
        // — News".
        core.DocumentTitleChanged += (_, _) =>
            Text = core.DocumentTitle is { Length: > 0 } t && t != "Welvavel" ? $"Welvavel — {t}" : Text;
        core.WebMessageReceived += (_, e) =>
        {
            // A malformed message or any exception in a handler is swallowed, so a bad page
            // message never reaches the form.
            try
            {
                var m = JsonDocument.Parse(e.WebMessageAsJson).RootElement;
                switch (Json.Str(m, "cmd"))
                {
                    case "external":
                        // Dış bağlantılar tarayıcıda açılır.
                        app.OpenExternal(Json.Str(Json.Obj(m, "args"), "url"));
                        break;
                    case "roomDrag":
                        // Dragging a maximized window first restores its normal bounds.
                        if (maxed) ToggleMax();
                        RoomWindow.DragWindow(this);
                        break;
                    case "roomResize":
                        if (maxed) break;
                        edge = Json.Str(Json.Obj(m, "args"), "edge");
                        // Step measures every move from this snapshot, not from the previous tick,
                        // so cursor deltas never accumulate.
                        from = Bounds; at = Cursor.Position;
                        resizeTick.Start();
                        break;
                    case "roomMax": ToggleMax(); break;
                    case "roomMin": WindowState = FormWindowState.Minimized; break;
                }
            }
            catch { }
        };
    }

    // Pencereyi verilen alanın ekranında ortalayarak gösterir.
    public void ShowAt(Rectangle near)
    {
        // With 144 DPI and zoom 1, k is 1.5, which asks for 1920x1140; this is clipped to the
        // working area and centered.
        var k = (DeviceDpi / 96.0) * DockForm.Zoom;
        var area = Screen.FromRectangle(near).WorkingArea;
        int w = Math.Min(area.Width, (int)(1280 * k)), h = Math.Min(area.Height, (int)(760 * k));
        Bounds = new Rectangle(area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h);
        Show(); Activate();
    }

    public void PushLook() { }

    void ToggleMax()
    {
        // Maximizing uses the full screen bounds rather than the working area, and the previous
        // bounds are saved for restoring.
        if (!maxed) { normal = Bounds; Bounds = Screen.FromControl(this).Bounds; maxed = true; }
        else { Bounds = normal; maxed = false; }
        try { web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize<object>(new { type = "event", @event = "popMaxed", args = new { max = maxed } })); }
        catch { }
    }

    void Step()
    {
        // The timer stops as soon as the left button is no longer reported down.
        if (!Native.Down(Native.VK_LBUTTON)) { resizeTick.Stop(); return; }
        var cur = Cursor.Position;
        int dx = cur.X - at.X, dy = cur.Y - at.Y;
        // At 96 DPI the window can shrink no smaller than 520 by 312, since the minimum height is
        // three fifths of the minimum width.
        int minW = (int)(520 * DeviceDpi / 96.0);
        Rectangle b = from;
        if (edge.Contains('e')) b.Width = Math.Max(minW, from.Width + dx);
        if (edge.Contains('s')) b.Height = Math.Max(minW * 3 / 5, from.Height + dy);
        // A west resize keeps the right edge fixed: with X=100, W=800 and dx=400, w becomes 520
        // and X becomes 380.
        if (edge.Contains('w')) { int w = Math.Max(minW, from.Width - dx); b.X = from.Right - w; b.Width = w; }
        if (edge.Contains('n')) { int h = Math.Max(minW * 3 / 5, from.Height - dy); b.Y = from.Bottom - h; b.Height = h; }
        if (b != Bounds) Bounds = b;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) resizeTick.Dispose();
        base.Dispose(disposing);
    }
}
