/*
 * Shows a full-screen, topmost WebView2 overlay over a snapshot of the monitor under the cursor,
 * for zooming or drawing. Start captures the screen, gets a cached ZoomForm (rebuilt when the UI
 * language changes), and hands the bitmap to Present. Present passes raw pixels through a WebView2
 * shared buffer or, failing that, serves a BMP from an intercepted URL. The page answers with web
 * messages: ready unblocks loading, shown makes the window visible and takes focus, and close,
 * copy and save act on it. Hiding clears the image and returns focus to the window that was active
 * before.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Welvavel;

// ZoomIt: açılışta ekranın anlık görüntüsü alınır ve pencere tam ekran olarak üstüne konur.
internal static class ZoomIt
{
    /// <summary>
    /// One overlay instance reused across calls; it is replaced when disposed or when its language
    /// differs from L.Code.
    /// </summary>
    static ZoomForm? form;
    /// <summary>
    /// Re-entrancy guard: 1 while a capture is in progress, set with Interlocked.Exchange and
    /// cleared in the finally block.
    /// </summary>
    static int busy;

    // at: istemin zaman damgası; verilmezse şimdiki an kullanılır
    public static async void Start(WelvavelContext app, string mode, long at = 0)
    {
        // Every later timing mark is logged as a difference from t0, so a caller-supplied tick
        // count includes queueing delay in the total.
        long t0 = at > 0 ? at : Environment.TickCount64;
        // Oyun içindeyken yalnızca izin verilmişse çizim açılır
        if (app.Dock.GameHidden && !(mode == "draw" && SettingsStore.Current.DrawInGames)) return;
        // A visible overlay acts as a toggle: the same mode hides it, while a different mode
        // switches the page's mode without a new capture.
        if (form is { Visible: true } open)
        {
            if (open.Mode == mode) open.Hide();
            else { open.Mode = mode; open.Send(new { type = "mode", value = mode }); }
            return;
        }
        // Drops a request that arrives while an earlier one is still awaiting capture or page
        // load, so two quick presses yield one overlay.
        if (Interlocked.Exchange(ref busy, 1) == 1) return;
        try
        {
            var screen = Screen.FromPoint(Cursor.Position);
            // Read before anything is shown, since showing the overlay changes the foreground
            // window.
            var before = Native.GetForegroundWindow();  // kapanınca odak buraya döner
            long t1 = Environment.TickCount64;
            using var shot = await app.GrabScreenAsync(screen);
            long t2 = Environment.TickCount64;
            // Null when the dock has no WebView2 environment; the request then ends silently, and
            // busy is still released in finally.
            var f = await FormAsync(app);
            if (f is null) return;
            f.Mode = mode;
            f.Before = before;
            f.Bounds = screen.Bounds;
            // Four marks: request, capture start, capture end and window ready; the shown handler
            // logs their differences once.
            f.Timing = [t0, t1, t2, Environment.TickCount64];
            // Without Premium, or with no AppColor set, the theme falls back to "default".
            f.Present(shot, mode, Premium.Active ? SettingsStore.Current.AppColor ?? "default" : "default",
                      SettingsStore.Current.UiLook);   // önizleme seçili Welvavel renk ve dokuyla açılır
        }
        catch (Exception ex)
        {
            // Failures are logged and also shown to the user as a toast through the dock.
            Log.Write("zoomit", ex.Message);
            app.Dock.Push("toast", new { text = ex.Message });
        }
        finally { Volatile.Write(ref busy, 0); }
    }

    /// <summary>
    /// Hides rather than disposes, so the loaded page stays ready for the next Start.
    /// </summary>
    public static void Close()
    {
        if (form is { Visible: true }) form.Hide();
    }

    /// <summary>
    /// True only while the window is visible; a hidden cached form counts as closed.
    /// </summary>
    public static bool Open => form is { Visible: true };

    static async Task<ZoomForm?> FormAsync(WelvavelContext app)
    {
        // Reused only while undisposed and built for the current language, because the language is
        // fixed into the page URL at load time.
        if (form is { IsDisposed: false } f && f.Lang == L.Code) return f;
        form?.Dispose();
        var env = app.Dock.WebEnv;
        if (env is null) return null;
        form = new ZoomForm(app, L.Code);
        // Returns once the page reports ready or five seconds pass.
        await form.LoadAsync(env);
        return form;
    }

    /// <summary>
    /// Borderless, topmost window with no taskbar entry that covers one monitor, hosts the overlay
    /// page and relays messages between page and host.
    /// </summary>
    sealed class ZoomForm : Form
    {
        readonly WebView2 view = new() { Dock = DockStyle.Fill };
        /// <summary>
        /// Completed by the page's ready message; continuations run asynchronously, so LoadAsync
        /// does not resume inline inside the WebView2 event handler.
        /// </summary>
        readonly TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly WelvavelContext app;
        public readonly string Lang;
        public string Mode = "zoom";
        /// <summary>
        /// BMP bytes for the fallback path; while null, requests to the image host get 404.
        /// </summary>
        public byte[]? Shot;
        /// <summary>
        /// Window to refocus on hide; reset to 0 once focus has been handed back.
        /// </summary>
        public nint Before;
        public long[]? Timing;  // istem → yakalama başı → yakalama sonu → pencere hazır
        /// <summary>
        /// Incremented for each fallback image URL, for example 1.bmp then 2.bmp, so every capture
        /// gets a new address.
        /// </summary>
        int seq;
        int shotW, shotH;   // günlük için görüntü boyutu

        public ZoomForm(WelvavelContext app, string lang)
        {
            this.app = app; Lang = lang;
            Text = "Welvavel Zoom"; Icon = app.Dock.Icon;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.None;   // boyutlar DPI'den bağımsız piksel olarak kalsın
            BackColor = Color.Black;
            view.DefaultBackgroundColor = Color.Black;
            Controls.Add(view);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // The tool-window style keeps the overlay out of the Alt+Tab list.
                cp.ExStyle |= 0x00000080;  // WS_EX_TOOLWINDOW
                return cp;
            }
        }

        // WM_DPICHANGED yok sayılır; pencere ekranı piksel piksel kaplamaya devam eder
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x02E0) return;
            base.WndProc(ref m);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible)
            {
                Shot = null;
                Send(new { type = "hide" });
                // Skipped when nothing was recorded or when the recorded window is the overlay
                // itself.
                if (Before != 0 && Before != Handle)
                {
                    Native.SetForegroundWindow(Before);
                    Before = 0;
                }
            }
        }

        /// <summary>
        /// The host matches the request filter set in LoadAsync, so these addresses are answered
        /// from Shot and not from the folder mapping.
        /// </summary>
        public string ShotUrl() => $"https://zm.overlay.example/{++seq}.bmp";

        public async Task LoadAsync(CoreWebView2Environment env)
        {
            // Creates the window handle so WebView2 can initialise before the form is ever shown.
            CreateControl();
            await view.EnsureCoreWebView2Async(env);
            var core = view.CoreWebView2;
            // The browser context menu, devtools, status bar, zoom and browser shortcuts are
            // turned off so the page acts as a plain overlay.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Serves the ui folder beside the executable under the overlay.example host, which is
            // the origin the page loads from.
            core.SetVirtualHostNameToFolderMapping("overlay.example", Path.Combine(AppContext.BaseDirectory, "ui"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            core.AddWebResourceRequestedFilter("https://zm.overlay.example/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                // Shot is read once, so the status, length header and stream all come from the
                // same array; the CORS header lets the overlay.example page read an image from the
                // zm subdomain.
                var shot = Shot;
                e.Response = shot is null ? core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                    : core.Environment.CreateWebResourceResponse(new MemoryStream(shot, false), 200, "OK",
                        $"Content-Type: image/bmp\r\nContent-Length: {shot.Length}\r\nAccess-Control-Allow-Origin: https://overlay.example");
            };
            core.WebMessageReceived += (_, e) =>
            {
                try
                {
                    // A malformed message or a missing property throws here and is only logged.
                    using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                    var root = doc.RootElement;
                    switch (root.GetProperty("type").GetString())
                    {
                        case "ready": ready.TrySetResult(true); break;
                        case "shown":
                            Show();   // pencere sayfa çizildikten sonra görünür olur
                            // Moves keyboard focus into the page; any failure while focusing is
                            // ignored.
                            _ = Native.ForegroundAfterAltAsync(this, () =>
                            {
                                try { view.Focus(); core.ExecuteScriptAsync("window.focus()"); }
                                catch { }
                            });
                            // Süreler yalnızca ilk gösterimde yazılır
                            if (Timing is { } t)
                            {
                                // Example: marks 0, 5, 45 and 60 with now at 90 log 90 ms total:
                                // queue 5, capture 40, window 15, page 30.
                                Timing = null;
                                long now = Environment.TickCount64;
                                Log.Write("zoomit", $"{Mode} ({shotW}×{shotH}): {now - t[0]} ms'de açıldı (sıra {t[1] - t[0]}, görüntü {t[2] - t[1]}, pencere {t[3] - t[2]}, sayfa {now - t[3]})");
                            }
                            break;
                        case "close": Hide(); break;
                        case "copy": Copy(root.GetProperty("png").GetString()); break;
                        case "save": Save(root.GetProperty("png").GetString()); break;
                    }
                }
                catch (Exception ex) { Log.Write("zoomit", ex.Message); }
            };
            core.Navigate("https://overlay.example/zoom.html?lang=" + Lang);
            // On timeout LoadAsync returns anyway, without the page having confirmed it is
            // listening.
            await Task.WhenAny(ready.Task, Task.Delay(5000));   // sayfa hazır demeden mesaj gitmesin
        }

        // "data:image/png;base64,..." → çizili PNG baytları
        static byte[] Png(string? data) => Convert.FromBase64String((data ?? "")[(data is null ? 0 : data.IndexOf(',') + 1)..]);

        void Copy(string? data)
        {
            // An empty or non-image payload makes Bitmap throw, which the message handler logs.
            using var ms = new MemoryStream(Png(data));
            using var bmp = new Bitmap(ms);
            ClipHistory.IgnoreFor(800);  // SetImage'dan doğan pano olayını geçmiş kendi eklemesin
            Clipboard.SetImage(bmp);
            Send(new { type = "note", text = L.T("Panoya kopyalandı", "Copied to the clipboard") });
        }

        void Save(string? data)
        {
            var dir = WelvavelContext.ShotsFolder;
            Directory.CreateDirectory(dir);
            // The time goes down to the second, with dots instead of colons because colons are not
            // allowed in Windows file names.
            var path = Path.Combine(dir, $"Welvavel Zoom {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
            File.WriteAllBytes(path, Png(data));
            Log.Write("zoomit", "kaydedildi: " + Path.GetFileName(path));
            Send(new { type = "note", text = L.T("Kaydedildi:", "Saved:") + " " + Path.GetFileName(path) });
        }

        public void Present(Bitmap shot, string mode, string theme, string look)
        {
            // Kept only for the timing log line.
            shotW = shot.Width;
            shotH = shot.Height;
            var web = view.CoreWebView2;
            try
            {
                // Paylaşılan bellek: ham piksel baytları kodlanmadan aktarılır
                int w = shot.Width, h = shot.Height;
                // Four bytes per pixel in 32bpp ARGB, computed as ulong; for example 3840×2160
                // gives 33,177,600 bytes.
                ulong size = (ulong)w * (ulong)h * 4ul;
                using var mem = web.Environment.CreateSharedBuffer(size);
                // Satır aralığı genişlikten farklıysa satır satır kopyalanır
                var data = shot.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // With a width of 1000, rows are 4000 bytes; if Stride matches, one block copy
                    // is enough, otherwise each row is copied on its own and any padding is
                    // skipped.
                    if (data.Stride == w * 4)
                        Native.CopyMemory(mem.Buffer, data.Scan0, (nuint)size);
                    else
                        for (int row = 0; row < h; row++)
                            Native.CopyMemory(mem.Buffer + row * w * 4, data.Scan0 + row * data.Stride, (nuint)(w * 4));
                }
                finally { shot.UnlockBits(data); }
                // The buffer goes out together with a JSON header carrying mode, size, theme and
                // look, with camelCase names from the web defaults.
                web.PostSharedBufferToScript(mem, CoreWebView2SharedBufferAccess.ReadWrite,
                    JsonSerializer.Serialize(new { type = "show", mode, w, h, theme, look }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            }
            catch (Exception ex)
            {
                // Paylaşılan tampon kurulamazsa resim BMP diye verilir
                Log.Write("zoomit", "paylaşılan bellek kurulamadı, BMP ile: " + ex.Message);
                using var ms = new MemoryStream();
                shot.Save(ms, ImageFormat.Bmp);
                // Set before Send, so the page's request for the new URL finds the bytes.
                Shot = ms.ToArray();
                Send(new { type = "show", mode, shot = ShotUrl(), w = shot.Width, h = shot.Height, theme, look });
            }
        }

        public void Send(object o)
        {
            // A null CoreWebView2 turns the post into a no-op, and any posting error is swallowed.
            try { view.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(o, new JsonSerializerOptions(JsonSerializerDefaults.Web))); }
            catch { }
        }
    }
}
