using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Welvavel;

/// <summary>
/// Welvavel Rooms penceresi: odalar sayfasını (ui/rooms.html) tutan çerçevesiz pencere, aynı anda
/// yalnız bir tane. Sayfanın komutları buradan oda koduna gider: hesap anahtarı (RoomAccount),
/// odalar ve mesajlar (RoomStore), oynanan oyun (RoomGame), ekran paylaşımı (RoomCapture), birlikte
/// izle (RoomWatchForm) ve yayını ayrı pencereye alma (RoomPopForm). Aktarma sunucusunun adresi
/// (Flavor.RoomRelay) sayfaya açılışta verilir; odalar arası trafik sayfayla o sunucu arasındadır.
/// </summary>
/// <remarks>
/// Page commands (cmd → what they reach; args are named after the parameters):
///   ready → boot data · roomDrag/roomResize/roomMax/roomMin/roomHide/external → this window
///   roomLoad, roomSave, roomLoadPv, roomSavePv, roomPrefs, roomSetPrefs, roomMessages, roomAppend,
///   roomForget, roomUsage, roomFilesSize, roomPrune, roomWritePart, roomImport, roomImportBg,
///   roomProfileGif, roomAddBytes, roomSaveTo, roomSaveToDownloads, roomStickers, roomAddSticker,
///   roomStickerFromRoom, roomAddStickerBytes, roomDeleteSticker, roomDimgList, roomDimgPut → RoomStore
///   roomAccount → RoomAccount.Get · gameTick/gameLibrary/gameArt/gameSuggest/gameSearch → RoomGame
///   capSources/capStart/capStop → RoomCapture · watchOpen/watchGo/watchCommand/watchClose → RoomWatchForm
///   popOpen/popClose → RoomPopForm · roomVoice, roomNote, roomsUnread, roomTranslate, spotifyLocalNow,
///   spotifyFollow → WelvavelContext.
/// Events go out as {type:"event", name, data}, replies as {type:"reply", id, ok, data, error}.
/// </remarks>
internal sealed class RoomWindow : Form
{
    private const string Origin = "https://welvavel.app/";
    /// <summary>Oda dosyaları, çıkartmalar, arka planlar ve diyalog kutuları bu sahte adresten verilir.</summary>
    private const string FilesHost = "https://roomfiles.chat.example/";
    /// <summary>Pencerenin kendisiyle ilgili komutlar: yalnız bu pencerenin sayfasından gelince yapılır
    /// (yayın penceresi aynılarını kendisi karşılar).</summary>
    private static readonly HashSet<string> WindowCmds = new() { "roomDrag", "roomResize", "roomMax", "roomMin", "roomHide", "external", "watchChatMin" };

    private static RoomWindow? current;
    private static Icon? roomsIcon;
    private static bool iconRead;

    /// <summary>Açık oda penceresi; hiç açılmadıysa ya da kapandıysa null.</summary>
    public static RoomWindow? Current => current is { IsDisposed: false } ? current : null;
    /// <summary>Sayfa bir sesli odadayken true (toplantı sayılır, güncelleme ertelenir).</summary>
    public static bool InVoice { get; private set; }
    /// <summary>İçinde bulunulan sesli oda; sesli odada değilken null.</summary>
    public static string? VoiceRoom { get; private set; }
    /// <summary>Odaların simgesi (ui/img/panel-rooms.ico); yoksa null.</summary>
    public static Icon? RoomsIcon
    {
        get
        {
            if (!iconRead) { iconRead = true; roomsIcon = TaskbarIdent.IconOf("rooms"); }
            return roomsIcon;
        }
    }
    /// <summary>Oda arayüzünün büyüklüğü (Ayarlar ▸ roomSize): s, m, l.</summary>
    public static double UiScale => SettingsStore.Current.RoomSize switch { "s" => 0.9, "l" => 1.15, _ => 1.0 };

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll", EntryPoint = "SendMessageW")] private static extern nint SendMessage(nint hwnd, int msg, nint w, nint l);

    private readonly WelvavelContext app;
    private readonly WebView2 web;
    private readonly System.Windows.Forms.Timer resizeTick = new() { Interval = 15 };
    /// <summary>"ready" demiş sayfalar: bu pencereninki, yayın penceresininki, birlikte izlemenin sohbeti.</summary>
    private readonly List<CoreWebView2> views = new();
    private bool ready, placed, maxed;
    private string? invite;
    private string edge = "";
    private Rectangle from, normal;
    private Point at;
    private RoomCapture? capture;
    private RoomWatchForm? watch;
    private RoomPopForm? pop;

    private RoomWindow(WelvavelContext app)
    {
        this.app = app;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = true;
        Text = "Welvavel Rooms";
        Icon = RoomsIcon ?? app.Dock.Icon;
        BackColor = Color.FromArgb(0x12, 0x0E, 0x1C);
        TaskbarIdent.Register(this, "rooms");
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Transparent };
        Controls.Add(web);
        resizeTick.Tick += (_, _) => Step();
        Activated += (_, _) => app.Dock.Push("roomFocus", new { on = true });
        Deactivate += (_, _) => app.Dock.Push("roomFocus", new { on = false });
        ApplyOpacity();
    }

    protected override CreateParams CreateParams
    {
        // WS_EX_NOREDIRECTIONBITMAP: the transparent web view needs no GDI surface behind it.
        get { var p = base.CreateParams; p.ExStyle |= 0x00200000; return p; }
    }

    /// <summary>Tek pencere: yoksa kurulur ve sayfası yüklenir, gizli kalır.</summary>
    public static RoomWindow Ensure(WelvavelContext ctx)
    {
        if (Current is { } w) return w;
        w = current = new RoomWindow(ctx);
        _ = w.InitAsync();
        return w;
    }

    /// <summary>The DPI of the window's screen (Mono's Control has no DeviceDpi).</summary>
    public new int DeviceDpi => (int)Math.Round(96 * Native.ScaleAt(new Point(Bounds.X + Bounds.Width / 2, Bounds.Y + Bounds.Height / 2)));

    public CoreWebView2? Core => web.CoreWebView2;
    public bool IsShown => !IsDisposed && Visible && WindowState != FormWindowState.Minimized;

    private async Task InitAsync()
    {
        try
        {
            // The handle must exist before the web view binds to this form.
            _ = Handle;
            await web.EnsureCoreWebView2Async(app.Dock.WebEnv);
            var core = web.CoreWebView2;
            web.ZoomFactor = DockForm.Zoom * UiScale;
            var s = core.Settings;
            s.AreDevToolsEnabled = app.DevTools;
            s.AreBrowserAcceleratorKeysEnabled = app.DevTools;
            s.AreDefaultContextMenusEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            Setup(core, app);
            core.Navigate(PageUrl("main"));
        }
        catch (Exception e) { Log.Write("odalar", "oda penceresi açılamadı: " + e.Message); }
    }

    private static string PageUrl(string view) =>
        Origin + "rooms.html?lang=" + L.Code + "&color=" + Uri.EscapeDataString(SettingsStore.Current.AppColor) + "&view=" + view;

    /// <summary>Bir web görünümünü odalar sayfasına hazırlar: ui klasörü, oda dosyaları ve sayfanın
    /// komutları (bu pencerenin, yayın penceresinin ve birlikte izleme sohbetinin görünümü).</summary>
    public static void Setup(CoreWebView2 core, WelvavelContext ctx)
    {
        core.SetVirtualHostNameToFolderMapping("welvavel.app", Path.Combine(AppContext.BaseDirectory, "ui"),
            CoreWebView2HostResourceAccessKind.DenyCors);
        core.AddWebResourceRequestedFilter(FilesHost + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) => ServeFile(core, e);
        core.NavigationStarting += (_, e) =>
        {
            // Only the app's own pages load here; other web links open in the browser.
            if (e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;
            if (e.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                ctx.OpenExternal(e.Uri);
        };
        core.NewWindowRequested += (_, e) => { e.Handled = true; ctx.OpenExternal(e.Uri); };
        core.WebMessageReceived += (_, e) => Ensure(ctx).OnMessage(core, e);
    }

    /// <summary>Sayfanın oda dosyası istekleri: f/&lt;oda&gt;/&lt;dosya&gt;, stk/&lt;çıkartma&gt;,
    /// bg/&lt;arka plan&gt;, dimg/&lt;diyalog kutusu&gt;. Adları RoomStore denetler.</summary>
    private static void ServeFile(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var uri = e.Request.Uri;
        if (!uri.StartsWith(FilesHost, StringComparison.Ordinal)) return;
        var parts = uri.Substring(FilesHost.Length).Split('?', '#')[0].Split('/').Select(Uri.UnescapeDataString).ToArray();
        try
        {
            string? path = parts switch
            {
                ["f", var rid, var fid] => RoomStore.FilePath(rid, fid),
                ["stk", var id] => RoomStore.StickerPath(id),
                ["bg", var name] => RoomStore.BgPath(name),
                ["dimg", var name] => RoomStore.DimgPath(name),
                _ => null
            };
            e.Response = path != null
                ? core.Environment.CreateWebResourceResponse(File.OpenRead(path), 200, "OK",
                    "Content-Type: " + RoomStore.TypeOf(path) + "\r\nCache-Control: max-age=86400")
                : core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        }
        catch (Exception ex) { Log.Write("odalar", "oda dosyası verilemedi: " + ex.Message); }
    }

    // ------------------------------------------------------------ sayfanın komutları

    private async void OnMessage(CoreWebView2 core, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!e.Source.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
        JsonElement msg;
        try { msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement.Clone(); }
        catch { return; }
        var id = Json.Num(msg, "id");
        var cmd = Json.Str(msg, "cmd");
        var args = Json.Obj(msg, "args");
        object? data = null;
        string? error = null;
        try
        {
            // The pop-out and watch windows answer their own window commands.
            if (!WindowCmds.Contains(cmd) || core == web.CoreWebView2)
                data = await Run(core, cmd, args, e);
        }
        catch (Exception ex) { error = ex.Message; Log.Write("odalar", $"{cmd}: {ex.Message}"); }
        if (id == 0) return;
        try
        {
            core.PostWebMessageAsJson(JsonSerializer.Serialize(
                new { type = "reply", id, ok = error == null, data, error }, Json.Options));
        }
        catch { }
    }

    private async Task<object?> Run(CoreWebView2 core, string cmd, JsonElement a, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string rid = Json.Str(a, "rid");
        switch (cmd)
        {
            case "ready":
                if (!views.Contains(core)) views.Add(core);
                if (core == web.CoreWebView2) ready = true;
                var boot = Boot();
                // A pending invite travels once, with the first boot of the room window's own page.
                if (core == web.CoreWebView2) invite = null;
                return boot;

            // --- the window itself
            case "roomDrag": if (maxed) ToggleMax(); DragWindow(this); return null;
            case "roomResize":
                if (maxed || !Regex.IsMatch(Json.Str(a, "edge"), "^[ns]?[ew]?$")) return null;
                edge = Json.Str(a, "edge"); from = Bounds; at = Cursor.Position;
                resizeTick.Start();
                return null;
            case "roomMax": ToggleMax(); return null;
            case "roomMin": WindowState = FormWindowState.Minimized; return null;
            case "roomHide": ShowRooms(false); return null;
            case "external": app.OpenExternal(Json.Str(a, "url")); return null;
            case "watchChatMin": return null;

            // --- RoomStore
            case "roomLoad": return RoomStore.Load();
            case "roomSave": RoomStore.Save(Json.Obj(a, "data")); return null;
            case "roomLoadPv": return RoomStore.LoadPv();
            case "roomSavePv": RoomStore.SavePv(Json.Obj(a, "data")); return null;
            case "roomPrefs": return RoomStore.Prefs();
            case "roomSetPrefs": RoomStore.SetPrefs(Json.Obj(a, "change")); return null;
            case "roomMessages": return RoomStore.Messages(rid);
            case "roomAppend": RoomStore.Append(rid, Json.Obj(a, "msgs")); return null;
            case "roomForget": RoomStore.Forget(rid); return null;
            case "roomUsage": return RoomStore.Usage(Strings(a, "rids"));
            case "roomFilesSize": return RoomStore.FilesSize(rid, Strings(a, "fids"));
            case "roomPrune":
                return RoomStore.Prune(rid, new HashSet<string>(Strings(a, "ids")), Strings(a, "fids"), Json.Obj(a, "mark"));
            case "roomWritePart":
                RoomStore.WritePart(rid, Json.Str(a, "fid"), Json.Str(a, "ext"), Json.Num(a, "off"), Json.Bool(a, "last"), Json.Str(a, "b64"));
                return null;
            case "roomImport":
            {
                // Files dropped on the page come with the message; otherwise the user picks them.
                var paths = (e.AdditionalObjects ?? Array.Empty<object>()).OfType<CoreWebView2File>().Select(f => f.Path).ToList();
                if (paths.Count == 0) paths = Pick(L.T("Dosya ekle", "Attach files"), "", true);
                var (added, skipped) = RoomStore.Import(rid, paths, Json.Bool(a, "gifOnly"));
                return new { added, skipped };
            }
            case "roomImportBg":
            {
                var path = Pick(L.T("Arka plan seç", "Choose a background"),
                    "Resim ve video|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.mp4;*.webm;*.mov;*.m4v", false).FirstOrDefault();
                if (path == null) return null;
                if (RoomStore.ImportBg(path, out var err) is not (var name, var type)) throw new Exception(err);
                return new { name, type };
            }
            case "roomProfileGif":
            {
                var path = Pick(L.T("GIF seç", "Choose a GIF"), "GIF|*.gif", false).FirstOrDefault();
                if (path == null) return null;
                return RoomStore.ProfileGif(path, out var err) ?? throw new Exception(err);
            }
            case "roomAddBytes": return RoomStore.AddBytes(rid, Convert.FromBase64String(Json.Str(a, "data")), Json.Str(a, "type"));
            case "roomSaveTo":
            {
                using var d = new SaveFileDialog { FileName = RoomStore.SafeName(Json.Str(a, "name")), OverwritePrompt = true };
                return d.ShowDialog(this) == DialogResult.OK ? RoomStore.SaveTo(rid, Json.Str(a, "fid"), d.FileName) : null;
            }
            case "roomSaveToDownloads": return RoomStore.SaveToDownloads(rid, Json.Str(a, "fid"), Json.Str(a, "name"));
            case "roomStickers": return RoomStore.Stickers();
            case "roomAddSticker":
            {
                var path = Pick(L.T("Çıkartma seç", "Choose a sticker"), "Resim|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp", false).FirstOrDefault();
                return path == null ? null : RoomStore.AddSticker(path);
            }
            case "roomStickerFromRoom": return RoomStore.StickerFromRoom(rid, Json.Str(a, "fid"));
            case "roomAddStickerBytes": return RoomStore.AddStickerBytes(Convert.FromBase64String(Json.Str(a, "data")), Json.Str(a, "type"));
            case "roomDeleteSticker": RoomStore.DeleteSticker(Json.Str(a, "id")); return null;
            case "roomDimgList": return RoomStore.DimgList();
            case "roomDimgPut": RoomStore.DimgPut(Json.Str(a, "n"), Json.Str(a, "dataUrl")); return null;

            // --- RoomAccount: the public part of this account's key
            case "roomAccount": return RoomAccount.Get();

            // --- RoomGame
            case "gameTick": return RoomGame.Tick();
            case "gameLibrary": return await RoomGame.LibraryAsync(Json.Str(a, "q"));
            case "gameArt":
            {
                var (box, img) = await RoomGame.ArtAsync((uint)Json.Num(a, "app"));
                return new { box, img };
            }
            case "gameSuggest": return await RoomGame.SuggestAsync();
            case "gameSearch": return await RoomGame.SearchAsync(Json.Str(a, "q"));

            // --- RoomCapture: screen share
            case "capSources":
            {
                nint self = Handle;
                return await Task.Run(() => RoomCapture.Sources(self));
            }
            case "capStart":
                capture?.Dispose();
                capture = null;
                try
                {
                    capture = RoomCapture.Start(this, Json.Str(a, "id"), Json.Num(a, "w", 1920), Json.Num(a, "h", 1080),
                        Json.Num(a, "fps", 30), Json.Bool(a, "audio"));
                }
                catch (Exception ex) { throw new Exception(L.T("Yayın başlatılamadı: ", "The stream couldn't start: ") + ex.Message); }
                return capture.Info;
            case "capStop": capture?.Dispose(); capture = null; return null;

            // --- RoomWatchForm: watch together
            case "watchOpen": return await WatchOpen(Json.Str(a, "url"));
            case "watchGo": watch?.Go(Json.Str(a, "url")); return null;
            case "watchCommand": watch?.Command(Json.Bool(a, "play"), Json.Dbl(a, "t")); return null;
            case "watchClose": watch?.Close(); return null;

            // --- RoomPopForm: the stream in a window of its own
            case "popOpen": return await PopOpen(rid);
            case "popClose": pop?.Close(); return null;

            // --- the rest of the program
            case "roomVoice":
                InVoice = Json.Bool(a, "inVoice");
                VoiceRoom = InVoice && Json.Str(a, "room") is { Length: > 0 } vr ? vr : null;
                app.RoomVoiceChanged();
                return null;
            case "roomNote":
                // A note only when the user isn't already looking at the rooms.
                if (SettingsStore.Current.RoomNotify && !(IsShown && ActiveForm == this))
                    app.RoomNote(Json.Str(a, "room"), Json.Str(a, "from"), Json.Str(a, "text"));
                return null;
            case "roomsUnread": app.RoomsUnread((int)Json.Num(a, "n")); return null;
            case "roomTranslate": return await app.RoomTranslateAsync(Json.Str(a, "text"));
            case "spotifyLocalNow": return await app.SpotifyLocalNowAsync();
            case "spotifyFollow":
                return await app.SpotifyFollowAsync(Json.Str(a, "uri"), Json.Num(a, "ms"), Json.Bool(a, "play"), Json.Str(a, "name"), Json.Str(a, "artist"));
            default:
                throw new Exception(L.T("Bilinmeyen oda komutu: ", "Unknown room command: ") + cmd);
        }
    }

    private static List<string> Strings(JsonElement a, string name) =>
        Json.Arr(a, name).Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList();

    private List<string> Pick(string title, string filter, bool many)
    {
        using var d = new OpenFileDialog { Title = title, Multiselect = many };
        if (filter.Length > 0) d.Filter = filter;
        return d.ShowDialog(this) == DialogResult.OK ? d.FileNames.ToList() : new List<string>();
    }

    /// <summary>Sayfanın açılış bilgisi.</summary>
    private object Boot() => new
    {
        relay = Flavor.RoomRelay,
        me = Try(() => RoomAccount.Get()),
        rooms = RoomStore.Load(),
        prefs = RoomStore.Prefs(),
        app = AppState(),
        look = Look(),
        settings = RoomSettings(),
        invite,
        inVoice = InVoice,
        voiceRoom = VoiceRoom,
        lang = L.Code,
        roomsOnly = Flavor.Rooms,
    };

    /// <summary>An answer that can't be had here (no P-256 key under Mono) is logged and left out.</summary>
    private static object? Try(Func<object> f)
    {
        try { return f(); }
        catch (Exception e) { Log.Write("odalar", "hesap kimliği alınamadı: " + e.Message); return null; }
    }

    private static object AppState() => new
    {
        account = Account.State(),
        premium = Premium.Snapshot(),
        update = Updater.HasPending,
        version = Flavor.VersionText(Updater.CurrentVersion),
    };

    private static object Look()
    {
        var s = SettingsStore.Current;
        return new { s.UiLook, s.AppColor, s.SoundOn, s.Volume };
    }

    private static object RoomSettings()
    {
        var s = SettingsStore.Current;
        return new { s.RoomPinned, s.RoomSize, s.RoomW, s.RoomH, s.RoomOverlay, s.RoomOverlayGames, s.RoomOverlayPos, s.RoomOverlayDim, s.RoomNotify, s.RoomOpacity };
    }

    // ------------------------------------------------------------ pencereler

    private async Task<object> WatchOpen(string url)
    {
        if (!RoomWatchForm.IsWeb(url)) throw new Exception(L.T("Bu bir web sayfası değil.", "That isn't a web page."));
        if (watch is { IsDisposed: false, Closing: false })
        {
            watch.Go(url);
            return new { open = true };
        }
        var w = watch = new RoomWatchForm(app, this, url);
        w.FormClosed += (_, _) => { if (watch == w) watch = null; };
        // Shown first: the web views bind to a window that exists.
        w.ShowNear(Bounds);
        var env = web.CoreWebView2.Environment;
        await w.InitAsync(env);
        var chat = await w.ChatCoreAsync(env);
        w.FormClosed += (_, _) => views.Remove(chat);
        chat.Navigate(PageUrl("watch"));
        return new { open = true };
    }

    private async Task<object> PopOpen(string rid)
    {
        if (pop is { IsDisposed: false })
        {
            pop.Activate();
            return new { open = true };
        }
        var p = pop = new RoomPopForm(app, this);
        p.FormClosed += (_, _) => { if (pop == p) pop = null; Push("popClosed", new { room = rid }); };
        await p.InitAsync(web.CoreWebView2.Environment);
        var core = p.Core;
        p.FormClosed += (_, _) => views.Remove(core);
        core.Navigate(PageUrl("pop") + "&room=" + Uri.EscapeDataString(rid));
        p.ShowAt(Bounds);
        return new { open = true };
    }

    /// <summary>Çerçevesiz bir pencereyi, sol tuş basılıyken başlık çubuğundan tutulmuş gibi sürükletir.</summary>
    public static void DragWindow(Form form)
    {
        try
        {
            ReleaseCapture();
            SendMessage(form.Handle, 0xA1 /* WM_NCLBUTTONDOWN */, 2 /* HTCAPTION */, 0);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    // ------------------------------------------------------------ gösterme, yerleşim

    public void ShowRooms(bool show)
    {
        if (IsDisposed) return;
        if (!show)
        {
            if (Visible) { Hide(); app.Dock.Push("roomClosed", new { }); }
            return;
        }
        if (!placed) Place();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (!Visible) Show();
        Activate();
        try { Native.SetForegroundWindow(Handle); } catch { }
    }

    /// <summary>Tepsi tıklaması: öndeyse gizler, değilse gösterir.</summary>
    public void Toggle()
    {
        if (IsShown && ActiveForm == this) ShowRooms(false);
        else ShowRooms(true);
    }

    /// <summary>Davet bağlantısının oda kodu sayfaya gider; sayfa hazır değilse açılışını bekler.</summary>
    public void Invite(string room)
    {
        if (ready) Push("invite", new { code = room });
        else invite = room;
    }

    /// <summary>Sayfaya olay: hazır olan her oda görünümüne (pencere, yayın, izleme sohbeti).</summary>
    public void Push(string name, object data)
    {
        var json = JsonSerializer.Serialize(new { type = "event", name, data }, Json.Options);
        void Send()
        {
            foreach (var v in views.ToList())
                try { v.PostWebMessageAsJson(json); } catch { views.Remove(v); }
        }
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke((Action)Send); } catch { } }
        else Send();
    }

    /// <summary>Hazır JSON'u bu pencerenin sayfasına gönderir; her iş parçacığından çağrılabilir
    /// (yayın kareleri ve ses buradan gider).</summary>
    public Task PushAsync(string json)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Send()
        {
            try { if (ready && !IsDisposed) web.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
            done.TrySetResult(true);
        }
        if (IsDisposed || !IsHandleCreated) return Task.CompletedTask;
        if (InvokeRequired) { try { BeginInvoke((Action)Send); } catch { done.TrySetResult(false); } }
        else Send();
        return done.Task;
    }

    public void PushApp() => Push("app", AppState());

    public void PushLook()
    {
        Push("look", Look());
        pop?.PushLook();
    }

    /// <summary>Ayarlar ▸ oda ayarları değişti: pencereye uygulanır, sayfaya ve dock'a bildirilir.</summary>
    public void SettingsChanged(WelvavelSettings before)
    {
        var s = SettingsStore.Current;
        if (s.RoomOpacity != before.RoomOpacity) ApplyOpacity();
        if (s.RoomSize != before.RoomSize)
        {
            ApplyZoom();
            app.Dock.Push("roomSize", new { size = s.RoomSize });
        }
        if ((s.RoomW != before.RoomW || s.RoomH != before.RoomH) && s.RoomW > 200 && s.RoomH > 200 && !maxed)
            Size = new Size(s.RoomW, s.RoomH);
        if (s.RoomPinned != before.RoomPinned) app.Dock.Push("roomPinned", new { pinned = s.RoomPinned });
        Push("settings", RoomSettings());
    }

    /// <summary>Paylaşılan pencere kapandı ya da yakalama durdu: yayın biter, sayfa nedenini gösterir.</summary>
    public void CaptureEnded(string text)
    {
        void End()
        {
            capture?.Dispose();
            capture = null;
            Push("capEnded", new { text });
        }
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke((Action)End); } catch { } }
        else End();
    }

    private void ApplyOpacity() => Opacity = Math.Clamp(SettingsStore.Current.RoomOpacity, 30, 100) / 100.0;

    private void ApplyZoom()
    {
        if (web.CoreWebView2 != null) web.ZoomFactor = DockForm.Zoom * UiScale;
        pop?.ApplyZoom();
    }

    /// <summary>İlk gösterişte: kayıtlı boyut (yoksa 440×720), ana ekranın sağ alt köşesinde.</summary>
    private void Place()
    {
        placed = true;
        var s = SettingsStore.Current;
        double k = DeviceDpi / 96.0;
        var wa = Screen.PrimaryScreen?.WorkingArea ?? Screen.AllScreens[0].WorkingArea;
        int w = s.RoomW > 200 ? s.RoomW : (int)(440 * k), h = s.RoomH > 200 ? s.RoomH : (int)(720 * k);
        w = Math.Min(w, wa.Width); h = Math.Min(h, wa.Height);
        int m = (int)(12 * k);
        Bounds = new Rectangle(Math.Max(wa.Left, wa.Right - w - m), Math.Max(wa.Top, wa.Bottom - h - m), w, h);
    }

    private void Remember()
    {
        if (maxed || WindowState != FormWindowState.Normal) return;
        var (w, h) = (Width, Height);
        if (SettingsStore.Current.RoomW != w || SettingsStore.Current.RoomH != h)
            SettingsStore.Update(s => { s.RoomW = w; s.RoomH = h; });
    }

    private void ToggleMax()
    {
        if (!maxed) { normal = Bounds; Bounds = Screen.FromControl(this).WorkingArea; maxed = true; }
        else { Bounds = normal; maxed = false; }
        Push("roomMaxed", new { max = maxed });
    }

    private void Step()
    {
        // The resize ends when the left button is released; the size is kept for next time.
        if (!Native.Down(Native.VK_LBUTTON)) { resizeTick.Stop(); Remember(); return; }
        var p = Cursor.Position;
        int dx = p.X - at.X, dy = p.Y - at.Y;
        double k = DeviceDpi / 96.0;
        int minW = (int)(340 * k), minH = (int)(480 * k);
        var r = from;
        if (edge.Contains('e')) r.Width = Math.Max(minW, from.Width + dx);
        if (edge.Contains('s')) r.Height = Math.Max(minH, from.Height + dy);
        if (edge.Contains('w')) { int w = Math.Max(minW, from.Width - dx); r.X = from.Right - w; r.Width = w; }
        if (edge.Contains('n')) { int h = Math.Max(minH, from.Height - dy); r.Y = from.Bottom - h; r.Height = h; }
        if (r != Bounds) Bounds = r;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Native.WM_EXITSIZEMOVE) Remember();
        base.WndProc(ref m);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The user's close only hides the rooms; the program (tray) keeps running and the voice
        // call with it.
        if (e.CloseReason == CloseReason.UserClosing && !app.Exiting)
        {
            e.Cancel = true;
            ShowRooms(false);
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        try { capture?.Dispose(); } catch { }
        capture = null;
        try { watch?.Close(); pop?.Close(); } catch { }
        if (current == this) current = null;
        if (InVoice) { InVoice = false; VoiceRoom = null; app.RoomVoiceChanged(); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) resizeTick.Dispose();
        base.Dispose(disposing);
    }
}
