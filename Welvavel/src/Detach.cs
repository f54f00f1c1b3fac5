/*
 * Lifts dock panels into frameless windows of their own and keeps them in step with the dock.
 * Detach holds the live windows by panel name and records each window's bounds in the settings
 * store, so a window reopens where it was left. It also routes named dock events to the right
 * windows. Each DetachForm hosts the same web page in a WebView2 that shares the dock's
 * environment, posts nothing until its page sends "ready", and answers page commands with replies
 * keyed by id. Moves, resizes and maximise toggles feed back into Detach.Remember, while Attach
 * and CloseAll close windows quietly so that closing does not rewrite their bounds.
 */
using System.Text.Json; using System.Collections.Generic; using System.Drawing;
using System.Linq; using System.Windows.Forms;
using System; using System.IO; using System.Threading.Tasks; using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.WinForms;

namespace Welvavel;

/// <summary>
/// A panel becomes its own <see cref="DetachForm"/> when the user drags it off the dock. Mouse-over
/// channels stay attached: they are the dock's channel machinery, and the glass, hover and drag state
/// all live in the dock page. Once detached everything else - click, chat, settings, efekt - travels
/// as an ordinary web message, so it is the same page and the same code that draws it here.
/// </summary>
internal static class Detach
{
    /// <summary>
    /// Only these panel names can be detached. Detach_ ignores any other name, and List filters the
    /// stored entries through this set, so a name left in the settings but not listed here is never
    /// reported to the dock.
    /// </summary>
    public static readonly HashSet<string> Allowed = new()
    {
        "chat", "notes", "memo", "finance", "git", "capture", "audio", "mail", "settings", "clips", "music",
        "find", "calc", "stats", "convert", "mixer", "captions", "meet", "todo", "routines", "games", "fun", "sysinfo", "achv", "emoji", "focus"
    };
    /// <summary>
    /// Events the dock keeps for itself; Forward never passes these to detached windows.
    /// </summary>
    private static readonly HashSet<string> DockOnly = new() { "cursor", "layout", "outsideClick", "open", "game", "fullscreen",
        "notify", "dialog", "moved", "level", "shotHotkey",
        "palette", "palRun", "textTools", "meetOpen", "askFolder", "askResize", "premiumNeed",
        "idleSync", "idleUpdate", "toast", "roomClosed", "roomFocus", "roomPinned", "roomSize", "wx", "hotkeyDown" };
    // travel to the chat window alone while one is open.
    private static readonly HashSet<string> ChatOnly = new() { "claude", "attach", "chatLang" };

    /// <summary>
    /// Live windows by panel name. An entry is dropped when its window closes, and Alive also
    /// checks IsDisposed before an entry is reused.
    /// </summary>
    private static readonly Dictionary<string, DetachForm> forms = new();
    /// <summary>
    /// The last context handed to Detach_ or Show. Changed uses it to reach the dock and does
    /// nothing while it is still null.
    /// </summary>
    private static WelvavelContext? app;

    /// <summary>
    /// Detached state lives in the settings, not in the window map, so a panel counts as detached
    /// even while no window is open for it.
    /// </summary>
    public static bool IsDetached(string panel) => SettingsStore.Current.Detached.ContainsKey(panel);

    private static bool Alive(string panel) => forms.TryGetValue(panel, out var f) && !f.IsDisposed;
    public static List<string> List() => SettingsStore.Current.Detached.Keys.Where(Allowed.Contains).ToList();

    /// Lift a panel off the dock into a window of its own, placed where it was on the dock.
    public static void Detach_(WelvavelContext a, string panel, Rectangle from)
    {
        if (!Allowed.Contains(panel)) return;
        app = a;
        // Stores the dock rectangle as X, Y, Width, Height; DetachForm.Open reads these four
        // numbers back as the new window's bounds.
        SettingsStore.Update(s => s.Detached[panel] = new[] { from.X, from.Y, from.Width, from.Height });
        Changed();
        Show(a, panel, activate: true);
    }

    public static void Show(WelvavelContext a, string panel, bool activate = true)
    {
        // Show only reopens panels that are already recorded as detached, so a fresh detach has to
        // go through Detach_ first.
        if (!IsDetached(panel)) return;
        app = a;
        if (!Alive(panel))
        {
            var form = new DetachForm(a, panel);
            forms[panel] = form;
            // A newer window for the same panel may already have replaced this one in the map, so
            // the entry is removed only while it still points at this form.
            form.FormClosed += (_, _) => { if (forms.TryGetValue(panel, out var cur) && ReferenceEquals(cur, form)) forms.Remove(panel); };
            form.Open();
        }
        else forms[panel].Front();
    }

    /// Put a window back on the dock and close it.
    public static void Attach(WelvavelContext a, string panel)
    {
        // Removing the settings entry first makes Remember ignore this panel from now on, and
        // CloseQuietly keeps the closing window from saving its bounds.
        SettingsStore.Update(s => s.Detached.Remove(panel));
        if (forms.Remove(panel, out var f) && !f.IsDisposed) f.CloseQuietly();
        Changed();
        // Reopens the panel on the dock once its window is gone.
        a.Open(panel);
    }

    /// Remember a user move or resize, so the window comes back where it was left.
    public static void Remember(string panel, Rectangle r)
    {
        // A late move or close event from a window whose panel was just attached must not put the
        // panel back into the detached list.
        if (!IsDetached(panel)) return;
        SettingsStore.Update(s => s.Detached[panel] = new[] { r.X, r.Y, r.Width, r.Height });
    }

    private static void Changed()
    {
        var ids = List();
        // Sends the dock page the current detached ids, for example { ids: ["chat", "notes"] }.
        app?.Dock.Push("detached", new { ids });
    }

    /// Travel a named message from the dock or assistant harness to its own window(s).
    public static bool Forward(string name, object data)
    {
        // With no windows open, nothing is serialized. The result is true only when a chat-only
        // name reached a live chat window; every other path returns false, broadcasts included.
        if (forms.Count == 0 || DockOnly.Contains(name)) return false;
        string? json = null;
        // The payload is built at most once, and the same string is posted to every window.
        string J() => json ??= JsonSerializer.Serialize(new { @event = "event", name, data }, Json.Options);
        // "voice" goes to the chat window alone, like the chat-only names, but still returns
        // false. When no chat window is alive it is posted nowhere.
        if (ChatOnly.Contains(name) || name == "voice")
        {
            if (!Alive("chat")) return false;
            forms["chat"].Post(J());
            return ChatOnly.Contains(name);
        }
        // A copy of the values is iterated so that the map may change while posting.
        foreach (var f in forms.Values.ToList()) if (!f.IsDisposed) f.Post(J());
        return false;
    }

    public static void CloseAll()
    {
        // CloseQuietly keeps each window from saving its bounds. The settings entries stay, so the
        // panels still count as detached.
        foreach (var f in forms.Values.ToList()) f.CloseQuietly();
        forms.Clear();
    }
}

/// <summary>
/// A panel lifted off the dock: a plain, frameless window holding the same page at dock size.
/// </summary>
internal sealed class DetachForm : Form
{
    /// <summary>
    /// Navigations and web messages are accepted only from this origin.
    /// </summary>
    private const string Origin = "https://welvavel.app/";
    /// <summary>
    /// Commands that OnMessage drops without logging or handling them; a reply, if one is asked
    /// for, carries no data.
    /// </summary>
    private static readonly HashSet<string> Ignore = new()
    {
        // What the other windows say about themselves; nothing here reacts to it.
        "region", "focus", "memLow", "uiHidden", "stageLength", "levelWanted", "dockTime", "dockSide", "dockMove",
        "cursorAgain", "alive", "roomPanel"
    };

    private readonly WelvavelContext app;
    private readonly string panel;
    private readonly WebView2 web;
    /// <summary>
    /// Polls the mouse every 15 ms while an edge resize is in progress; Step stops it when the
    /// button is released.
    /// </summary>
    private readonly System.Windows.Forms.Timer resizeTick = new() { Interval = 15 };
    /// <summary>
    /// Holds the resize edge letters from the page, such as "e" or "nw". from and at keep the
    /// bounds and cursor position at the start of the resize, and normal keeps the bounds that
    /// ToggleMax restores.
    /// </summary>
    private string edge = "";
    private Rectangle from, normal;
    private Point at;
    /// <summary>
    /// maxed marks the window as filling its screen's working area, quiet stops bounds from being
    /// saved on close, and ready lets Post through once the page has booted.
    /// </summary>
    private bool maxed, quiet, ready;

    public DetachForm(WelvavelContext app, string panel)
    {
        this.app = app; this.panel = panel;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = true;
        // Uses the panel's own icon when TaskbarIdent has one, otherwise the dock's.
        Text = "Welvavel"; Icon = TaskbarIdent.IconOf(panel) ?? app.Dock.Icon; BackColor = Color.Black;
        TaskbarIdent.Register(this, panel);
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Transparent };
        Controls.Add(web);
        resizeTick.Tick += (_, _) => Step();
    }

    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ExStyle |= 0x200000; /* WS_EX_NOREDIRECTIONBITMAP */ return cp; }
    }

    /// <summary>
    /// Device pixels per page pixel. At 144 DPI and zoom 1.0 this is 1.5, so Step's 340 by 260
    /// minimum becomes 510 by 390.
    /// </summary>
    private double PxScale => DeviceDpi / 96.0 * DockForm.Zoom;

    public void Open()
    {
        var g = SettingsStore.Current.Detached.GetValueOrDefault(panel);
        // Stored bounds are used only when all four numbers are present and the size exceeds 200
        // by 150. Otherwise a 640 by 560 window opens with its top-left corner 300 pixels left of
        // and 200 above the cursor.
        var r = g is { Length: 4 } && g[2] > 200 && g[3] > 150 ? new Rectangle(g[0], g[1], g[2], g[3])
            : new Rectangle(Cursor.Position.X - 300, Cursor.Position.Y - 200, 640, 560);
        // The size is first shrunk to fit the working area, so the clamp's upper bound never falls
        // below its lower one. In a 1920-wide area, X 1800 with width 640 clamps to X 1280.
        var wa = Screen.FromRectangle(r).WorkingArea;
        r.Width = Math.Min(r.Width, wa.Width); r.Height = Math.Min(r.Height, wa.Height);
        r.X = Math.Clamp(r.X, wa.Left, wa.Right - r.Width);
        r.Y = Math.Clamp(r.Y, wa.Top, wa.Bottom - r.Height);
        Bounds = r;
        // Creates the native window now without showing it. InitAsync shows the form only after
        // the web view is set up and navigation has begun.
        _ = Handle;
        // Fire and forget: InitAsync catches and logs its own failures.
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            // Reusing the dock's environment puts this window in the dock's browser profile. If
            // the dock has no environment yet, the throw lands in the catch below, which closes
            // the window.
            var env = app.Dock.WebEnv ?? throw new InvalidOperationException("WebView2 hazır değil");
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            web.ZoomFactor = DockForm.Zoom;
            var cws = core.Settings;
            // Developer tools and browser shortcut keys follow the app's dev-tools flag.
            cws.AreDevToolsEnabled = app.DevTools;
            cws.AreBrowserAcceleratorKeysEnabled = app.DevTools;
            cws.IsZoomControlEnabled = false; cws.IsPinchZoomEnabled = false;
            cws.IsStatusBarEnabled = false; cws.IsSwipeNavigationEnabled = false;
            cws.IsPasswordAutosaveEnabled = false; cws.IsGeneralAutofillEnabled = false;
            cws.AreDefaultContextMenusEnabled = false;
            // Page files are served from the ui folder beside the executable, under the app's
            // virtual host.
            core.SetVirtualHostNameToFolderMapping("welvavel.app", Path.Combine(AppContext.BaseDirectory, "ui"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            // Only image requests to the games host reach OnGameImage.
            core.AddWebResourceRequestedFilter("https://games.welvavel.example/*", CoreWebView2WebResourceContext.Image);
            core.WebResourceRequested += OnGameImage;
            core.NavigationStarting += (_, e) => {
                // Pages under the app's own origin load normally. Any other http or https address
                // opens outside the app, and every other scheme is simply cancelled.
                if (e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
                e.Cancel = true;
                if (e.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) app.OpenExternal(e.Uri);
            };
            // Popups never open a web view; their address always goes outside the app.
            core.NewWindowRequested += (_, e) => { e.Handled = true; app.OpenExternal(e.Uri); };
            core.WebMessageReceived += OnMessage;
            core.DocumentTitleChanged += (_, _) => {
                var t = core.DocumentTitle;
                // A page title other than the app name is shown in front of the app name in the
                // window title.
                if (!string.IsNullOrEmpty(t) && t != "Welvavel") Text = t + " — Welvavel";
            };
            var st = SettingsStore.Current;
            // The query tells the page its language, spoken language and accent colour, that it is
            // laid out as a top-side dock, and which panel to show on its own.
            core.Navigate("https://welvavel.app/index.html?lang=" + L.Code + "&spoken=" + L.Spoken
                + "&color=" + Uri.EscapeDataString(st.AppColor) + "&side=top&detach=" + panel);
            Show();
            Activate();
        }
        catch (Exception e) { Log.Write("ayrı pencere", panel + ": " + e.Message); Close(); }
    }

    private void OnGameImage(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Requests outside the img path get no response here, so WebView2 handles them as usual.
        if (!e.Request.Uri.StartsWith("https://games.welvavel.example/img/", StringComparison.Ordinal)) return;
        // The key is the path after img/, with the query dropped and escapes decoded:
        // …/img/a%20b.png?v=2 gives "a b.png".
        var key = Uri.UnescapeDataString(e.Request.Uri["https://games.welvavel.example/".Length..]["img/".Length..].Split('?')[0]);
        // The deferral holds the request open while the image loads off the UI thread.
        var env = web.CoreWebView2.Environment; var deferral = e.GetDeferral();
        // The lookup runs on the thread pool, and the response is built back on the UI thread
        // through BeginInvoke.
        Task.Run(() => GameLibrary.Image(key)).ContinueWith(t => BeginInvoke((Action)(() => {
            try
            {
                // Any result that is not a completed (bytes, content type) pair becomes a 404, and
                // found images may be cached for a day. The finally releases the request even if
                // building the response throws.
                e.Response = t.Status == TaskStatus.RanToCompletion && t.Result is (var bytes, var ct)
                    ? env.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK", "Content-Type: " + ct + "\r\nCache-Control: max-age=86400")
                    : env.CreateWebResourceResponse(null, 404, "Not Found", "");
            }
            catch { }
            finally { deferral.Complete(); }
        })));
    }

    /// Bring an already open window forward again.
    public void Front()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (!Visible) Show();
        Activate(); Native.SetForegroundWindow(Handle);
    }

    public void Post(string json)
    {
        // Messages sent before the page reports "ready", or after the form is disposed, are
        // dropped rather than queued.
        if (!ready || IsDisposed) return;
        try { web.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
    }

    private async void OnMessage(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any page outside the app origin are ignored.
        if (!e.Source.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
        JsonElement msg;
        // Clone keeps the element usable apart from its parsed document. Malformed JSON is dropped
        // without a reply.
        try { msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement.Clone(); }
        catch { return; }
        // An id of 0 means the page wants no reply; a drop never gets one.
        var id = Json.Num(msg, "id");
        var cmd = Json.Str(msg, "cmd")!;
        var args = Json.Obj(msg, "args");

        // A drop: files dragged onto this window are attached, converted or kept with a note.
        if (cmd == "drop")
        {
            var paths = new List<string>();
            // Only dropped files that have a path are kept. A failure while reading the extra
            // objects keeps whatever was collected so far.
            try { if (e.AdditionalObjects != null) foreach (var o in e.AdditionalObjects) if (o is CoreWebView2File f && !string.IsNullOrEmpty(f.Path)) paths.Add(f.Path); }
            catch { }
            // The attach flag wins over convert. With neither flag set, a note text is required,
            // and a drop with none of these does nothing.
            if (Json.Bool(args, "attach")) app.AttachDropped(paths);
            else if (Json.Bool(args, "convert")) app.ConvertDropped(paths);
            else { var txt = Json.Str(args, "note"); if (!string.IsNullOrEmpty(txt)) app.NoteDropped(txt, paths); }
            return;
        }

        object? data = null;
        string? error = null;
        try
        {
            switch (cmd)
            {
                // The page's own boot answer.
                case "ready":
                    // Answers with the app snapshot and lets forwarded events through Post from
                    // now on.
                    data = app.SnapshotFor(); ready = true;
                    break;
                // Dragging the panel's own title bar moves this window; its edges resize it.
                case "winDrag":
                    // Dragging a maximised window first restores it to its bounds from before
                    // maximising.
                    if (maxed) ToggleMax();
                    RoomWindow.DragWindow(this);
                    break;
                case "winResize":
                    // The edge must be an optional n or s followed by an optional e or w, such as
                    // "n", "se" or "w". Anything else is ignored, and so is any resize while
                    // maximised.
                    if (maxed || !Regex.IsMatch(Json.Str(args, "edge"), "^[ns]?[ew]?$")) break;
                    edge = Json.Str(args, "edge");
                    // The start bounds and cursor position are captured once, and Step measures
                    // every change from them.
                    from = Bounds; at = Cursor.Position;
                    resizeTick.Start();
                    break;
                case "winMax": ToggleMax(); break;
                case "winClose": Close(); break;
                case "winMin": WindowState = FormWindowState.Minimized; break;
                // "Back to panel": hand it back to the dock.
                case "winAttach": Detach.Attach(app, panel); break;
                default:
                    if (Ignore.Contains(cmd)) break;
                    Log.Op(cmd, args);
                    data = await app.Handle(cmd, args);
                    // Settings changed here are also pushed to the dock page, so both views agree.
                    if (cmd == "settings" && data != null) app.Dock.Push("settings", data);
                    break;
            }
        }
        catch (Exception ex) { error = ex.Message; Log.Write("komut", $"{cmd} (ayrı pencere): {ex.Message}"); }

        // With no id, the reply and any error message are discarded; the error is already in the
        // log.
        if (id == 0) return;
        try
        {
            web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(
                new { @event = "reply", id, ok = error == null, data, error }, Json.Options));
        }
        catch { }
    }

    private void ToggleMax()
    {
        // The bounds from before maximising are kept in normal, so the second call restores them
        // exactly.
        if (!maxed) { normal = Bounds; Bounds = Screen.FromControl(this).WorkingArea; maxed = true; }
        else { Bounds = normal; maxed = false; }
        // Only restored bounds are saved, so a window never reopens at its maximised size.
        if (!maxed) Detach.Remember(panel, Bounds);
        // Posts winMaxed with the new state; Post drops it if the page is not ready yet.
        Post(JsonSerializer.Serialize(new { @event = "event", name = "winMaxed", data = new { max = maxed } }));
    }

    private void Step()
    {
        // Releasing the left button ends the resize and saves the final bounds.
        if (!Native.Down(Native.VK_LBUTTON)) { resizeTick.Stop(); Detach.Remember(panel, Bounds); return; }
        var p = Cursor.Position;
        int dx = p.X - at.X, dy = p.Y - at.Y;
        // The minimum size is 340 by 260 page pixels, scaled by PxScale.
        int minW = (int)(340 * PxScale), minH = (int)(260 * PxScale);
        var r = from;
        if (edge.Contains('e')) r.Width = Math.Max(minW, from.Width + dx);
        if (edge.Contains('s')) r.Height = Math.Max(minH, from.Height + dy);
        // West and north edges keep the opposite side fixed. Starting from X 100 and width 600, dx
        // 50 gives width 550 at X 150. With dx 400 the width stops at the minimum (340 at scale
        // 1), and X becomes 360.
        if (edge.Contains('w')) { int w = Math.Max(minW, from.Width - dx); r.X = from.Right - w; r.Width = w; }
        if (edge.Contains('n')) { int h = Math.Max(minH, from.Height - dy); r.Y = from.Bottom - h; r.Height = h; }
        // Bounds are set only when they change, so a tick without movement does nothing.
        if (r != Bounds) Bounds = r;
    }

    protected override void WndProc(ref Message m)
    {
        // Wherever the user drags this window, that is where it reopens.
        if (m.Msg == Native.WM_EXITSIZEMOVE && !maxed) Detach.Remember(panel, Bounds);
        base.WndProc(ref m);
    }

    /// <summary>
    /// Close errors are swallowed so that CloseAll can go on closing the rest.
    /// </summary>
    public void CloseQuietly() { quiet = true; try { Close(); } catch { } }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Bounds are saved on close only when the window is neither maximised nor minimised.
        if (!quiet && !maxed && WindowState == FormWindowState.Normal) Detach.Remember(panel, Bounds);
        base.OnFormClosing(e);
    }

    /// <summary>
    /// The timer is not among the form's controls, so it is disposed here by hand.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) resizeTick.Dispose(); base.Dispose(disposing); }
}
