/*
 * Hosts a web player and an optional right-docked chat engine in one window, and relays playback
 * between the page and the owning room window. InitAsync configures the player and restricts its
 * navigation, permissions and downloads. It forwards the agent's "ev"/"tick" messages to
 * owner.Push as "watchEv", while Command posts play/seek orders back to the page. ChatCoreAsync
 * swaps in a fresh chat engine whose width follows the chatMin flag. Fullscreen and chat
 * visibility share the full, chatWanted and fullFrom fields, and the closing flag drives a
 * two-pass close that blanks the engines before the real close.
 */
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Welvavel;

/// <summary>
/// "Watch together" window: a WebView2 player beside a second engine serving
/// our own chat UI. Room playback drives the player and the player's state is
/// reported back to the room (see watch-agent.js).
/// </summary>
internal sealed class RoomWatchForm : Form
{
    /// <summary>
    /// Receives every message this window sends to the room: "watchNav", "watchEv" and
    /// "watchClosed".
    /// </summary>
    private readonly RoomWindow owner;
    private readonly WelvavelContext app;
    private readonly WebView2 web;
    /// <summary>
    /// Starting page, then overwritten on each SourceChanged with the player's current address.
    /// </summary>
    private string url;
    /// <summary>
    /// full mirrors whether the page shows a fullscreen element; chatWanted is cleared when the
    /// chat page asks to close and set again on entering fullscreen.
    /// </summary>
    private bool full, chatWanted = true;
    /// <summary>
    /// Bounds saved on entering fullscreen and reapplied on leaving it.
    /// </summary>
    private Rectangle fullFrom;
    private WebView2? chat;
    /// <summary>
    /// Picks the collapsed (46) or expanded (340) base width in ChatWidth.
    /// </summary>
    private bool chatMin;
    /// <summary>
    /// Set by the first pass of a user close so the second Close call is allowed through.
    /// </summary>
    private bool closing;

    /// <summary>The DPI of the window's screen (Mono's Control has no DeviceDpi).</summary>
    public new int DeviceDpi => (int)Math.Round(96 * Native.ScaleAt(new Point(Bounds.X + Bounds.Width / 2, Bounds.Y + Bounds.Height / 2)));

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    /// <summary>
    /// Example: at 144 DPI with zoom and UiScale both 1, the expanded chat is 340 × 1.5 = 510 px
    /// and the collapsed one 46 × 1.5 = 69 px.
    /// </summary>
    private int ChatWidth => (int)Math.Round((chatMin ? 46 : 340) * DeviceDpi / 96.0 * DockForm.Zoom * RoomWindow.UiScale);

    public RoomWatchForm(WelvavelContext app, RoomWindow owner, string url)
    {
        this.app = app;
        this.owner = owner;
        this.url = url;
        Text = L.T("Welvavel Rooms — Birlikte izle", "Welvavel Rooms — Watch together");
        Icon = RoomWindow.RoomsIcon ?? app.Dock.Icon;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = true;
        BackColor = Color.Black;
        MinimumSize = new Size(480, 300);
        TaskbarIdent.Register(this, "roomwatch", "rooms", null);
        // Fill-docked, so the player takes whatever space the chat panel leaves.
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
        Controls.Add(web);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The return code is not checked, and any exception, such as a missing library, is
        // swallowed so the window still opens.
        try { int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { }
    }

    /// <summary>Sets up the player engine, injects the watch agent script and
    /// loads the page.</summary>
    public async Task InitAsync(CoreWebView2Environment? env)
    {
        // A null environment lets WebView2 create its default one.
        await web.EnsureCoreWebView2Async(env);
        var core = web.CoreWebView2;
        var s = core.Settings;
        s.AreDevToolsEnabled = app.DevTools;
        s.AreDefaultContextMenusEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.AreHostObjectsAllowed = false;
        s.IsZoomControlEnabled = true;
        var shim = Path.Combine(AppContext.BaseDirectory, "ui", "js", "watch-agent.js");
        // Without the agent file the page loads with no agent injected.
        if (File.Exists(shim))
            await core.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(shim));

        // New windows and downloads are blocked; only autoplay is permitted.
        core.NewWindowRequested += (_, e) => { e.Handled = true; };
        core.DownloadStarting += (_, e) => { e.Cancel = true; };
        core.PermissionRequested += (_, e) =>
        {
            // Marking the request handled applies this decision without showing a prompt.
            e.State = e.PermissionKind == CoreWebView2PermissionKind.Autoplay
                ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            e.Handled = true;
        };
        core.NavigationStarting += (_, e) =>
        {
            // Only http(s) pages outside welvavel.app, plus about:blank for closing, may load in
            // the player.
            if (!IsWeb(e.Uri) && e.Uri != "about:blank") e.Cancel = true;
        };
        // Falls back to the localized caption when the page has no title.
        core.DocumentTitleChanged += (_, _) =>
            Text = "Welvavel Rooms — " + (string.IsNullOrEmpty(core.DocumentTitle)
                ? L.T("Birlikte izle", "Watch together") : core.DocumentTitle);
        // Report in-player navigation to the room.
        core.SourceChanged += (_, _) =>
        {
            // Only the initial Navigate reads url, so this records the address rather than
            // changing navigation.
            url = core.Source;
            owner.Push("watchNav", new { url });
        };
        // Page-driven fullscreen, such as a video's fullscreen button, resizes the whole form.
        core.ContainsFullScreenElementChanged += (_, _) =>
            FullScreen(core.ContainsFullScreenElement);
        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                // Malformed JSON or missing fields throw into the catch below, dropping the
                // message.
                using var doc = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
                var m = doc.RootElement;
                if (m.ValueKind != System.Text.Json.JsonValueKind.Object) return;
                var kind = Json.Str(m, "k");
                // Any other kind, or a non-object message, is ignored.
                if (kind != "ev" && kind != "tick") return;
                // Missing, non-numeric, NaN or infinite values become 0, and Max then clamps
                // negatives. Example: {"k":"tick","t":-3} is pushed with t = 0 and dur = 0.
                double Num(string k) =>
                    m.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
                        && double.IsFinite(v.GetDouble()) ? v.GetDouble() : 0;
                owner.Push("watchEv", new
                {
                    k = kind,
                    play = Json.Bool(m, "play"),
                    t = Math.Max(0, Num("t")),
                    dur = Math.Max(0, Num("dur")),
                });
            }
            catch { }
        };
        // Goes through the NavigationStarting filter, so a non-web starting url is cancelled and
        // the player stays empty.
        core.Navigate(url);
    }


    // Any http(s) page outside the welvavel.app namespace may host the player.
    internal static bool IsWeb(string? u) =>
        Uri.TryCreate(u, UriKind.Absolute, out var x)
        && (x.Scheme == Uri.UriSchemeHttps || x.Scheme == Uri.UriSchemeHttp)
        && !x.Host.Equals("welvavel.app", StringComparison.OrdinalIgnoreCase)
        && !x.Host.EndsWith(".welvavel.app", StringComparison.OrdinalIgnoreCase);

    /// <summary>Retarget this Watch to another page and bring it up.</summary>
    public void Go(string u)
    {
        // A rejected address neither navigates nor raises the window.
        if (!IsWeb(u)) return;
        // Navigation is skipped when the source already matches exactly, so the page is not
        // reloaded. Before initialization the window is only raised.
        if (web.CoreWebView2 is { } core
            && !string.Equals(core.Source, u, StringComparison.Ordinal))
            core.Navigate(u);
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    public void Command(bool play, double t)
    {
        // Sends {"play":…,"t":…} to the page. The call does nothing before the engine exists, and
        // errors are swallowed.
        try { web.CoreWebView2?.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new { play, t })); }
        catch { }
    }

    public void ShowNear(Rectangle near)
    {
        var dpi = DeviceDpi / 96.0;
        var wa = Screen.FromRectangle(near).WorkingArea;
        // Example: a 1920×1040 working area at 96 DPI gives 1500×780, centred at left +210, top
        // +130.
        var w = Math.Min(wa.Width, (int)(1500 * dpi)); var h = Math.Min(wa.Height, (int)(780 * dpi));
        Bounds = new Rectangle(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2, w, h);
        Show(); Activate();
    }

    /// <summary>Second engine for our chat UI, prepared by RoomWindow.Setup.</summary>
    public async Task<CoreWebView2> ChatCoreAsync(CoreWebView2Environment? env)
    {
        // Re-launching Watch replaces any previous chat engine.
        if (chat != null)
        {
            // The old engine is detached and disposed before the new one is created.
            Controls.Remove(chat);
            chat.Dispose();
            chat = null;
        }
        var c = new WebView2 { Dock = DockStyle.Right, Width = ChatWidth, Visible = true,
            DefaultBackgroundColor = Color.FromArgb(0x12, 0x0E, 0x1C) };
        chat = c;
        Controls.Add(chat);
        // Docking lays out controls from the back of the z-order, so putting the fill control in
        // front makes it take what remains after the right-docked chat.
        web.BringToFront();             // player keeps the dominant pane
        await chat.EnsureCoreWebView2Async(env);
        // Uses the same scale factors as ChatWidth so the content matches the panel size.
        chat.ZoomFactor = DockForm.Zoom * RoomWindow.UiScale;
        var core = chat.CoreWebView2;
        RoomWindow.Setup(core, app);
        // These settings are applied after Setup, so they hold last.
        core.Settings.AreDevToolsEnabled = app.DevTools;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        // A close request from the chat page only hides the panel. It stays hidden until
        // fullscreen is entered again.
        core.WindowCloseRequested += (_, _) => { chatWanted = false; ShowChat(); };
        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                if (Json.Str(root, "cmd") == "watchChatMin" && chat != null)
                {
                    // args.on switches between the collapsed and expanded widths, and the width is
                    // applied at once.
                    chatMin = Json.Bool(Json.Obj(root, "args"), "on");
                    chat.Width = ChatWidth;
                }
            }
            catch { }
        };
        return core;
    }

    private void ShowChat()
    {
        // Called on fullscreen changes and chat close requests.
        if (chat != null) chat.Visible = chatWanted;
    }

    private void FullScreen(bool on)
    {
        // Repeated notifications for the same state are ignored, so fullFrom is not overwritten
        // with screen bounds.
        if (on == full) return;
        full = on;
        if (on)
        {
            // When maximized or minimized, RestoreBounds gives the normal-state size to return to.
            fullFrom = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = Screen.FromControl(this).Bounds;
            chatWanted = true;   // entering fullscreen shows the chat again
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            // Restores the saved normal bounds. A previously maximized window comes back
            // unmaximized.
            Bounds = fullFrom;
        }
        ShowChat();
    }

    /// <summary>True once the window has started closing.</summary>
    public bool Closing => closing;

    // A user close first hides the window and blanks both engines (bounded
    // wait), then closes for real; system and app exits close at once.
    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        // Shutdown, application exit and Task Manager closes skip the blanking and proceed
        // immediately.
        if (e.CloseReason is CloseReason.WindowsShutDown
            or CloseReason.ApplicationExitCall or CloseReason.TaskManagerClosing)
        {
            base.OnFormClosing(e);
            return;
        }

        // A second pass, or an engine that was never created, falls through to the normal close.
        if (!closing && web.CoreWebView2 != null)
        {
            e.Cancel = true;
            closing = true;
            Hide();
            // Navigate to about:blank before close so a busy background
            // renderer cannot keep the process busy on exit.
            var gone = new TaskCompletionSource();
            try
            {
                void H(object? s, CoreWebView2NavigationCompletedEventArgs a) => gone.TrySetResult();
                web.CoreWebView2.NavigationCompleted += H;
                web.CoreWebView2.Navigate("about:blank");
                // The chat engine is blanked too, but only the player's completion is awaited.
                chat?.CoreWebView2?.Navigate("about:blank");
            }
            catch { gone.TrySetResult(); }
            // Closing continues after at most 1200 ms even if blank navigation never completes.
            await Task.WhenAny(gone.Task, Task.Delay(1200));
            try { web.CoreWebView2?.Stop(); } catch { }
            // Re-enters OnFormClosing with closing already true, so this time the form really
            // closes.
            Close();
            return;
        }

        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // The room is told on every close, followed by disposal of both engines, with errors
        // ignored.
        owner.Push("watchClosed", new { });
        try { chat?.Dispose(); web.Dispose(); } catch { }
    }
}
