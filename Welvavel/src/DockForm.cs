using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Welvavel;

/// <summary>
/// The dock: a frameless, always-on-top window on the chosen screen's top edge holding the web page
/// every panel draws in. The page's messages go to <see cref="WelvavelContext.Handle"/>; the window
/// itself keeps the global hotkeys, the clipboard listener, dropped files and the game/full-screen
/// state the rest of the program reads.
/// </summary>
internal sealed class DockForm : Form
{
    private const string Origin = "https://welvavel.app/";
    /// <summary>What only the window itself answers; none of it reaches Handle.</summary>
    private static readonly HashSet<string> Own = new() { "region", "focus", "uiHidden", "dockSide", "dockMove", "cursorAgain", "alive", "memLow", "stageLength", "roomPanel" };

    private readonly WelvavelContext app;
    private readonly WebView2 web;
    private readonly TaskCompletionSource<bool> webReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly System.Windows.Forms.Timer watch = new() { Interval = 1000 };
    /// <summary>Kayıtlı kısayollar: eylem adı → tuş birleşimi (gösterim biçimi).</summary>
    private readonly Dictionary<string, string> registered = new();
    private bool ready, clipListening;

    /// <summary>Sayfanın yakınlaştırması (Ayarlar → arayüz boyutu); ayrı pencereler de bunu kullanır.</summary>
    public static double Zoom { get; private set; } = 1.0;

    public CoreWebView2Environment? WebEnv { get; private set; }
    /// <summary>The page's cookie jar (music sign-ins); null until the view is made.</summary>
    public CoreWebView2CookieManager? Cookies => web.CoreWebView2?.CookieManager;
    /// <summary>True once the page has booted ("ready"), false when the view could not start.</summary>
    public Task<bool> WebReady => webReady.Task;
    /// <summary>The screen the dock stands on.</summary>
    public Monitors.Info Monitor { get; private set; }
    /// <summary>Ön plandaki pencere bu ekranı tamamen kaplıyor (film, sunum, tam ekran oyun).</summary>
    public bool Fullscreen { get; private set; }
    /// <summary>Full screen or a maximised frameless window: something the user watches or plays.</summary>
    public bool FullscreenApp { get; private set; }
    /// <summary>Önde bir oyun var.</summary>
    public bool GameFront { get; private set; }
    /// <summary>Oyun modu: oyun öndeyken dock çekilir.</summary>
    public bool GameHidden { get; private set; }
    /// <summary>The last game seen in front (0: none yet).</summary>
    public uint GamePid { get; private set; }
    /// <summary>The window that had the focus before the dock took it: where a paste goes back to.</summary>
    public nint PasteTarget { get; private set; }
    /// <summary>Every switched-on hotkey got its combo.</summary>
    public bool HotkeyOk { get; private set; } = true;
    public string? TextHotkey => HotkeyNow("text");
    public string? ClipHotkey => HotkeyNow("clips");
    /// <summary>Where the dock stands, in screen pixels, and the page's scale: the page lays itself out by it.</summary>
    public object LayoutInfo => new { x = Bounds.X, y = Bounds.Y, width = Bounds.Width, height = Bounds.Height, scale = PxScale, zoom = Zoom, monitor = Monitor.Id };
    /// <summary>The dock screen's DPI (Mono's Control has no DeviceDpi).</summary>
    public new int DeviceDpi => (int)Math.Round(96 * Native.ScaleAt(new Point(Monitor.Bounds.X + Monitor.Bounds.Width / 2, Monitor.Bounds.Y + Monitor.Bounds.Height / 2)));
    private double PxScale => DeviceDpi / 96.0 * Zoom;

    public DockForm(WelvavelContext app)
    {
        this.app = app;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Text = "Welvavel";
        BackColor = Color.Black;
        Monitor = Monitors.Selected();
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Transparent };
        Controls.Add(web);
        // Dosyalar dock'a bırakılınca: uygulama/klasör olarak eklenir.
        AllowDrop = web.AllowDrop = true;
        DragEnter += OnDragEnter; web.DragEnter += OnDragEnter;
        DragDrop += OnDragDrop; web.DragDrop += OnDragDrop;
        watch.Tick += (_, _) => Watch();
        Place();
    }

    protected override CreateParams CreateParams
    {
        // WS_EX_TOOLWINDOW (0x80): no taskbar button, no Alt+Tab; WS_EX_NOREDIRECTIONBITMAP as the
        // detached windows have.
        get { var cp = base.CreateParams; cp.ExStyle |= 0x80 | 0x200000; return cp; }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        clipListening = Native.AddClipboardFormatListener(Handle);
        RegisterHotkeys();
        _ = InitAsync();
        watch.Start();
    }

    private async Task InitAsync()
    {
        try
        {
            WebEnv = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Paths.Local, "WebView2"));
            await web.EnsureCoreWebView2Async(WebEnv);
            var core = web.CoreWebView2;
            web.ZoomFactor = Zoom;
            var cws = core.Settings;
            cws.AreDevToolsEnabled = app.DevTools;
            cws.AreBrowserAcceleratorKeysEnabled = app.DevTools;
            cws.IsZoomControlEnabled = false; cws.IsPinchZoomEnabled = false;
            cws.IsStatusBarEnabled = false; cws.IsSwipeNavigationEnabled = false;
            cws.IsPasswordAutosaveEnabled = false; cws.IsGeneralAutofillEnabled = false;
            cws.AreDefaultContextMenusEnabled = app.DevTools;
            core.SetVirtualHostNameToFolderMapping("welvavel.app", Path.Combine(AppContext.BaseDirectory, "ui"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            core.NavigationStarting += (_, e) =>
            {
                // Only the app's own pages load here; web links open in the browser.
                if (e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
                e.Cancel = true;
                if (e.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) app.OpenExternal(e.Uri);
            };
            core.NewWindowRequested += (_, e) => { e.Handled = true; app.OpenExternal(e.Uri); };
            core.WebMessageReceived += OnMessage;
            Navigate();
        }
        catch (Exception e) { Log.Write("dock", "WebView2 açılamadı: " + e.Message); webReady.TrySetResult(false); }
    }

    private void Navigate()
    {
        var st = SettingsStore.Current;
        ready = false;
        web.CoreWebView2?.Navigate(Origin + "index.html?lang=" + L.Code + "&spoken=" + L.Spoken
            + "&color=" + Uri.EscapeDataString(st.AppColor) + "&side=top" + (app.Demo ? "&demo=1" : ""));
    }

    /// <summary>Dil değişince sayfa baştan yüklenir; "ready" yeni anlık görüntüyü alır.</summary>
    public void ReloadUi() => Navigate();

    /// <summary>Sends a named event to the page, and to the detached windows that show it.</summary>
    public void Push(string name, object? data)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(new Action(() => Push(name, data))); } catch (InvalidOperationException) { } return; }
        // A chat-only event that a detached chat window took is not the dock's to show.
        if (Detach.Forward(name, data!)) return;
        Post(JsonSerializer.Serialize(new { @event = "event", name, data }, Json.Options));
    }

    private void Post(string json)
    {
        // Before the page's "ready" it cannot take events; its boot snapshot covers them.
        if (!ready || IsDisposed) return;
        try { web.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
    }

    private async void OnMessage(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!e.Source.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
        JsonElement msg;
        try { msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement.Clone(); }
        catch { return; }
        var id = Json.Num(msg, "id");
        var cmd = Json.Str(msg, "cmd");
        var args = Json.Obj(msg, "args");

        if (cmd == "drop")
        {
            var paths = new List<string>();
            try { if (e.AdditionalObjects != null) foreach (var o in e.AdditionalObjects) if (o is CoreWebView2File f && !string.IsNullOrEmpty(f.Path)) paths.Add(f.Path); }
            catch { }
            if (Json.Bool(args, "attach")) app.AttachDropped(paths);
            else if (Json.Bool(args, "convert")) app.ConvertDropped(paths);
            else if (Json.Str(args, "note") is { Length: > 0 } note) app.NoteDropped(note, paths);
            else app.AddDropped(paths, Json.Has(args, "at") ? (int)Json.Num(args, "at") : null);
            return;
        }

        object? data = null;
        string? error = null;
        try
        {
            switch (cmd)
            {
                case "ready":
                    data = app.SnapshotFor(); ready = true;
                    // The panels left detached last time come back with the page's first boot.
                    if (webReady.TrySetResult(true)) foreach (var panel in Detach.List()) Detach.Show(app, panel, activate: false);
                    break;
                case "region": SetRegion(args); break;
                case "focus": if (Json.Bool(args, "on")) FocusForTyping(); else ReleaseFocus(Json.Bool(args, "back")); break;
                case "uiHidden": if (Json.Bool(args, "on")) ReleaseFocus(true); break;
                default:
                    if (Own.Contains(cmd)) break;
                    Log.Op(cmd, args);
                    data = await app.Handle(cmd, args);
                    break;
            }
        }
        catch (Exception ex) { error = ex.Message; Log.Write("komut", $"{cmd}: {ex.Message}"); }

        // An id of 0 asks for no reply.
        if (id == 0) return;
        try
        {
            web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(
                new { @event = "reply", id, ok = error == null, data, error }, Json.Options));
        }
        catch (Exception ex) { Log.Write("komut", $"{cmd}: yanıt gönderilemedi: {ex.Message}"); }
    }

    /// <summary>Sayfanın çizdiği alanlar (CSS pikseli): pencere yalnızca onlarda tıklanır, gerisi alttaki pencereye kalır.</summary>
    private void SetRegion(JsonElement args)
    {
        var k = PxScale;
        nint rgn = Native.CreateRectRgn(0, 0, 0, 0);
        foreach (var r in AiCatalog.EnumerateArrayOrEmpty(Json.Obj(args, "rects")))
        {
            var n = r.EnumerateArray().Select(v => v.TryGetDouble(out var d) ? d : 0).ToArray();
            if (n.Length < 4) continue;
            nint one = Native.CreateRectRgn((int)(n[0] * k), (int)(n[1] * k), (int)((n[0] + n[2]) * k), (int)((n[1] + n[3]) * k));
            Native.CombineRgn(rgn, rgn, one, Native.RGN_OR);
            Native.DeleteObject(one);
        }
        // The window owns the region once it is set; it is not deleted here.
        if (Native.SetWindowRgn(Handle, rgn, true) == 0) Native.DeleteObject(rgn);
    }

    /// <summary>Puts the dock on the chosen screen's top edge at the page's zoom.</summary>
    public void Place()
    {
        var s = SettingsStore.Current;
        Monitor = Monitors.Selected();
        Zoom = Math.Clamp(s.UiZoom, 50, 200) / 100.0;
        if (web.CoreWebView2 != null) web.ZoomFactor = Zoom;
        var wa = Monitor.WorkingArea;
        int top = wa.Top + Math.Max(0, s.DockOffsetTop);
        Bounds = new Rectangle(wa.Left, top, wa.Width, Math.Max(1, Math.Min(wa.Bottom - top, (int)(640 * PxScale))));
        Post(JsonSerializer.Serialize(new { @event = "event", name = "layout", data = LayoutInfo }, Json.Options));
    }

    // ------------------------------------------------------------- focus

    /// <summary>Takes the keyboard for the page (chat, search), remembering where it came from.</summary>
    public void FocusForTyping()
    {
        var fg = Native.GetForegroundWindow();
        if (fg != 0 && fg != Handle) PasteTarget = fg;
        Native.ForceForeground(Handle);
        web.Focus();
    }

    /// <summary>Leaves the keyboard; <paramref name="back"/> hands it to the window that had it.</summary>
    public void ReleaseFocus(bool back)
    {
        ActiveControl = null;
        if (back && PasteTarget != 0 && Native.IsWindow(PasteTarget)) Native.ForceForeground(PasteTarget);
    }

    // ------------------------------------------------------------- hotkeys

    /// <summary>
    /// Registers each switched-on key hotkey under its definition's id: the user's combo, else the
    /// first default Windows gives. Mouse combos ("draw", "move") are InputHooks' own.
    /// </summary>
    public void RegisterHotkeys()
    {
        if (!IsHandleCreated) return;
        var s = SettingsStore.Current;
        registered.Clear();
        bool ok = true;
        foreach (var d in Hotkeys.All)
        {
            Native.UnregisterHotKey(Handle, d.Id);
            if (!Hotkeys.On(s, d.Key)) continue;
            var found = false;
            foreach (var combo in Hotkeys.Candidates(s, d))
            {
                if (Hotkeys.ParseMouse(combo) is { } mouse) { registered[d.Key] = mouse.Display; found = true; break; }
                if (Hotkeys.Parse(combo) is not { } key) continue;
                if (!Native.RegisterHotKey(Handle, d.Id, key.Mods | Native.MOD_NOREPEAT, key.Vk)) continue;
                registered[d.Key] = key.Display; found = true; break;
            }
            if (!found) { ok = false; Log.Write("kısayol", d.Key + ": hiçbir tuş birleşimi alınamadı"); }
        }
        HotkeyOk = ok;
    }

    /// <summary>The combo an action answers to now; null when it is off or none could be had.</summary>
    public string? HotkeyNow(string key) => registered.TryGetValue(key, out var c) ? c : null;

    /// <summary>Her eylem: açık mı, şu anki ve varsayılan birleşimleri (Ayarlar → Kısayollar).</summary>
    public object HotkeyList()
    {
        var s = SettingsStore.Current;
        return Hotkeys.All.Select(d => new
        {
            key = d.Key, on = Hotkeys.On(s, d.Key), combo = HotkeyNow(d.Key),
            custom = Hotkeys.Custom(s, d.Key), defaults = d.Defaults,
            label = HotkeyNow(d.Key) is { } c ? Hotkeys.Label(c) : null,
        }).ToList();
    }

    /// <summary>Runs a hotkey's action (WM_HOTKEY carries the definition's id).</summary>
    internal void RunHotkey(int id)
    {
        var key = Hotkeys.All.FirstOrDefault(d => d.Id == id)?.Key;
        if (key == null) return;
        Push("hotkeyDown", new { key });
        switch (key)
        {
            case "ask":
                var fg = Native.GetForegroundWindow();
                if (fg != 0 && fg != Handle) PasteTarget = fg;
                app.OpenChat();
                break;
            case "text": app.OnTextHotkey(); break;
            case "clips":
                var was = Native.GetForegroundWindow();
                if (was != 0 && was != Handle) PasteTarget = was;
                app.Open("clips");
                break;
            case "overlay": app.ToggleOverlayHotkey(); break;
            case "overlayReset": app.ResetOverlayStats(); break;
            case "replay": app.ReplayHotkey(); break;
            case "palette": app.OpenPalette(); break;
            case "bench": app.BenchHotkey(); break;
            case "filter": app.FilterHotkey(); break;
            case "shot" or "shotFull": Push("shotHotkey", new { full = key == "shotFull" }); break;
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Native.WM_HOTKEY) RunHotkey((int)m.WParam);
        else if (m.Msg == Native.WM_CLIPBOARDUPDATE) app.OnClipboardUpdate();
        base.WndProc(ref m);
    }

    // ------------------------------------------------------------- drops

    private static void OnDragEnter(object? s, DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
    }

    private void OnDragDrop(object? s, DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] files) app.AddDropped(files.ToList(), null);
    }

    // ------------------------------------------------------------- game and full screen

    /// <summary>
    /// Once a second: what is in front of the dock's screen. Game mode steps the dock aside while a
    /// game is in front (and auto game mode turns game mode on the first time one is seen).
    /// </summary>
    private void Watch()
    {
        var s = SettingsStore.Current;
        var screen = Monitor.Bounds;
        bool full = Native.FullscreenOn(screen, Handle);
        FullscreenApp = full || Native.MaximizedChromeless(screen, Handle);
        bool game = Native.D3DFullscreen || GameDetect.ForegroundIsGame();
        GameFront = game;
        if (game && Native.ForegroundPid() is var pid and not 0) GamePid = pid;
        if (full != Fullscreen) { Fullscreen = full; Push("fullscreen", new { on = full }); }
        if (game && !s.GameMode && s.AutoGameMode) app.GameAutoOn();
        bool hide = game && SettingsStore.Current.GameMode;
        if (hide == GameHidden) return;
        GameHidden = hide;
        Log.Write("oyun modu", hide ? "oyun önde: dock çekildi" : "oyun bitti: dock döndü");
        if (hide) Hide(); else Show();
        app.SetLevelWanted(gameHidden: hide);
        app.VoicePause(hide);
        Push("game", new { on = hide, pid = GamePid });
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        watch.Stop();
        if (IsHandleCreated)
        {
            foreach (var d in Hotkeys.All) Native.UnregisterHotKey(Handle, d.Id);
            if (clipListening) Native.RemoveClipboardFormatListener(Handle);
        }
        webReady.TrySetResult(false);
        // The detached panels are the dock's own windows: they close with it.
        Detach.CloseAll();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing) { if (disposing) watch.Dispose(); base.Dispose(disposing); }
}
