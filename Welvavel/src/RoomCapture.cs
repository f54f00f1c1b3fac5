/*
 * Captures one monitor or window with Windows.Graphics.Capture into FP16 textures. A dedicated
 * thread converts the newest frame to I420, sized to fit the requested bounds, writes it into a
 * ring of slots in a WebView2 shared buffer and announces each slot with a capFrame event. Sources
 * lists what can be shared, Start opens one source and Dispose tears everything down in order.
 * OnFrame and Run share latest, latestView, outW/outH and conv under the gate lock, and fresh
 * marks a frame not yet converted. An optional audio thread writes fixed-size float blocks into a
 * second shared ring and announces each with capAudio.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using BID = Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice;

namespace Welvavel;

/// <summary>Yayını gönderen tarafta ekran ya da bir pencere kare kare yakalanır.
/// Kare yayıncının GPU'sunda (HDR ise SDR'a dönüştürülerek) I420'ye çevrilip
/// paylaşılan belleğe yazılır. Ses, pencerenin sürecinden ya da ekran paylaşımında
/// bu süreç dışındaki her şeyden alınır.</summary>
sealed class RoomCapture : IDisposable
{
    /// <summary>
    /// The video ring has Slots slots after an Hdr-byte header whose first int is read as the
    /// receiver's consumed sequence number. Each of the ASlots audio slots holds AFrames frames of
    /// two 4-byte floats, so one audio slot is 960 × 2 × 4 = 7680 bytes.
    /// </summary>
    private const int Slots = 6, Hdr = 64, ASlots = 64, AFrames = 960;

    /// <summary>
    /// Open sets this to true for a monitor id; it stays false for a window.
    /// </summary>
    public bool Screen { get; private set; }
    /// <summary>Yayının özü: {w,h,fps,hdr,audio}.</summary>
    public object Info { get; private set; } = new { };

    private readonly RoomWindow win;
    private ID3D11Device device = null!;
    private ID3D11DeviceContext ctx = null!;
    private BID winrt = null!;
    private HdrToSdr? conv;
    private GraphicsCaptureItem item = null!;
    private Direct3D11CaptureFramePool pool = null!;
    private GraphicsCaptureSession session = null!;
    /// <summary>
    /// A persistent copy of the last captured frame with a full mip chain, recreated only when the
    /// content size changes; it is guarded by gate.
    /// </summary>
    private ID3D11Texture2D? latest;
    private ID3D11ShaderResourceView? latestView;
    private readonly object gate = new();
    private CoreWebView2SharedBuffer vbuf = null!, abuf = null!;
    private nint vptr, aptr;
    private SizeInt32 poolSize;
    /// <summary>
    /// maxW/maxH are the even, clamped bounds that size every video slot, while outW/outH is the
    /// current conversion size and can change mid-stream.
    /// </summary>
    private int maxW, maxH, outW, outH, fps;
    /// <summary>
    /// Set once in Open from the monitor probe and passed to every conv.Push.
    /// </summary>
    private float scale = 1f, white = 2f;
    /// <summary>
    /// stop ends both worker loops and makes Dispose run once; fresh is set by OnFrame and cleared
    /// by Run after it pushes the frame to the converter.
    /// </summary>
    private volatile bool stop, fresh;
    private Thread? thread, athread;
    private readonly Stopwatch ran = Stopwatch.StartNew();
    /// <summary>
    /// Records that GpuPriority.Enter ran, so Dispose calls Leave exactly once.
    /// </summary>
    private bool boosted;
    /// <summary>
    /// Counts slots written, used only for the closing log line.
    /// </summary>
    private long frames;

    private RoomCapture(RoomWindow win) => this.win = win;

    // ---------------------------------------------------------------- kaynaklar

    private delegate bool EnumProc(nint h, nint l);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, nint l);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] static extern nint GetWindow(nint h, uint cmd);
    [DllImport("user32.dll")] static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(nint h, out int pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern int GetWindowTextLength(nint h);
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int l, t, r, b; }
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll")] static extern bool PrintWindow(nint h, nint dc, uint flags);
    [StructLayout(LayoutKind.Sequential)] struct POINT { public int x, y; }
    [DllImport("user32.dll")] static extern nint MonitorFromPoint(POINT p, uint flags);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint h, uint flags);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint h, int attr, out int v, int size);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint h, int attr, out RECT v, int size);

    /// <summary>Paylaşılabilir ekranlar ve pencereler: {id, tür, genişlik, yükseklik, hdr, ad, küçük resim}.</summary>
    public static List<object> Sources(nint self)
    {
        // Monitors come first with id "m:" plus their AllScreens index, and windows follow with
        // "w:" plus the handle value; Open parses both forms back.
        var o = new List<object>();
        foreach (var (sc, i) in System.Windows.Forms.Screen.AllScreens.Select((s, i) => (s, i)))
        {
            // HDR state is probed on the monitor found at the centre point of the screen's bounds.
            bool hdr = HdrVideoSource.Probe(MonitorFromPoint(
                new POINT { x = sc.Bounds.Left + sc.Bounds.Width / 2, y = sc.Bounds.Top + sc.Bounds.Height / 2 }, 2)).Item1;
            o.Add(new
            {
                id = "m:" + i,
                type = "screen",
                w = sc.Bounds.Width & ~1,
                h = sc.Bounds.Height & ~1,
                hdr,
                title = L.T($"Ekran {i + 1}", $"Screen {i + 1}") + (sc.Primary ? L.T(" (ana ekran)", " (main)") : ""),
                thumb = ScreenThumb(sc.Bounds)
            });
        }
        int mine = Environment.ProcessId;
        var wins = new List<(nint h, string name, Rectangle rc)>();
        // The callback returns true to keep enumerating and false to stop, which caps the list at
        // 30 windows.
        EnumWindows((h, _) =>
        {
            // Hidden, minimized and owned windows are skipped.
            if (!IsWindowVisible(h) || IsIconic(h) || GetWindow(h, 4) != 0) return true;      // GW_OWNER
            int ex = GetWindowLong(h, -20);                                                   // GWL_EXSTYLE
            if ((ex & 0x80) != 0 && (ex & 0x40000) == 0) return true;                         // araçlar; ya da WS_EX_APPWINDOW
            if (DwmGetWindowAttribute(h, 14, out int cloaked, 4) == 0 && cloaked != 0) return true; // başka sanal masaüstü
            GetWindowThreadProcessId(h, out int pid);
            // Windows belonging to this process are never offered.
            if (pid == mine) return true;
            int n = GetWindowTextLength(h);
            if (n == 0) return true;
            var sb = new StringBuilder(n + 1);
            GetWindowText(h, sb, sb.Capacity);
            string name = sb.ToString();
            if (name is "Program Manager" or "Windows Input Experience") return true;
            // If the DWM attribute query fails, the plain window rectangle is used instead.
            if (DwmGetWindowAttribute(h, 9, out RECT rc, Marshal.SizeOf<RECT>()) != 0)
                GetWindowRect(h, out rc);
            var r = Rectangle.FromLTRB(rc.l, rc.t, rc.r, rc.b);
            // Windows smaller than 160×100 are dropped.
            if (r.Width < 160 || r.Height < 100) return true;
            wins.Add((h, name, r));
            return wins.Count < 30;
        }, 0);
        // Thumbnails and icons are made after enumeration finishes, outside the callback.
        foreach (var (h, name, rc) in wins)
        {
            bool hdr = HdrVideoSource.Probe(MonitorFromWindow(h, 2)).Item1;
            o.Add(new { id = "w:" + h.ToInt64(), type = "window", w = rc.Width & ~1, h = rc.Height & ~1, hdr,
                        title = name, thumb = WindowThumb(h, rc), icon = WindowIcon(h) });
        }
        return o;
    }

    /// <summary>
    /// Copies the screen area into a bitmap and returns a JPEG data URL; any failure yields "" so
    /// the list still builds.
    /// </summary>
    private static string ScreenThumb(Rectangle b)
    {
        try
        {
            using var bmp = new Bitmap(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
            return Jpeg(bmp);
        }
        catch { return ""; }
    }

    private static string WindowThumb(nint h, Rectangle rc)
    {
        try
        {
            GetWindowRect(h, out RECT wr);
            // wr is the full window rectangle that PrintWindow draws, while rc may be a tighter
            // rectangle from DWM, so the result is cropped to rc's offset inside wr.
            using var bmp = new Bitmap(Math.Max(1, wr.r - wr.l), Math.Max(1, wr.b - wr.t), System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                nint dc = g.GetHdc();
                try { PrintWindow(h, dc, 2); } finally { g.ReleaseHdc(dc); }   // 2 = ekranda görünmüyorsa da
            }
            // E.g. wr starting at x 100 and rc starting at x 107 gives a crop from x 7; an empty
            // intersection falls back to the whole bitmap.
            var crop = new Rectangle(rc.X - wr.l, rc.Y - wr.t, rc.Width, rc.Height);
            crop.Intersect(new Rectangle(0, 0, bmp.Width, bmp.Height));
            using var clone = bmp.Clone(crop.Width > 0 ? crop : new Rectangle(0, 0, bmp.Width, bmp.Height), bmp.PixelFormat);
            return Jpeg(clone);
        }
        catch { return ""; }
    }

    private static string Jpeg(Bitmap src)
    {
        const int W = 320;
        // Keeps the aspect ratio at width 320, e.g. 1920×1080 becomes 320×180; the Max calls avoid
        // a zero size or a division by zero.
        int h = Math.Max(1, src.Height * W / Math.Max(1, src.Width));
        using var sm = new Bitmap(W, h);
        using (var g = Graphics.FromImage(sm)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; g.DrawImage(src, 0, 0, W, h); }
        using var ms = new MemoryStream();
        // First throws if no JPEG encoder exists, and the callers' catch turns that into "".
        var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using var q = new System.Drawing.Imaging.EncoderParameters(1) { Param = { [0] = new(System.Drawing.Imaging.Encoder.Quality, 72L) } };
        sm.Save(ms, codec, q);
        return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Takes the icon associated with the owning process's executable and returns it as a 32×32 PNG
    /// data URL; a null path or any exception yields "".
    /// </summary>
    private static string WindowIcon(nint h)
    {
        try
        {
            GetWindowThreadProcessId(h, out int pid);
            using var p = Process.GetProcessById(pid);
            string? path = p.MainModule?.FileName;
            if (path == null) return "";
            using var ico = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (ico == null) return "";
            using var bmp = new Bitmap(ico.ToBitmap(), 32, 32);
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch { return ""; }
    }

    // ----------------------------------------------------------------- açılış

    /// <summary>Kaynağı açar, paylaşılan belleği gönderenin WebView'ine yollar ve
    /// yakalamayı başlatır. Bulunamayan ekran ya da pencere bir istisnadır.</summary>
    public static RoomCapture Start(RoomWindow win, string id, int w, int h, int fps, bool audio)
    {
        // If Open throws partway, Dispose releases whatever was already created before the
        // exception is rethrown.
        var c = new RoomCapture(win);
        try { c.Open(id, w, h, fps, audio); return c; }
        catch { c.Dispose(); throw; }
    }

    private void Open(string id, int w, int h, int fpsWant, bool audio)
    {
        // E.g. a request for 120 becomes 60, and one for 2 becomes 5.
        this.fps = Math.Clamp(fpsWant, 5, 60);
        nint mon; nint hwnd = 0;
        // The id must match the formats Sources produces; an out-of-range index or a handle that
        // is no longer a window falls through to the throw.
        if (id.StartsWith("m:") && int.TryParse(id.AsSpan(2), out int mi) && mi >= 0 && mi < System.Windows.Forms.Screen.AllScreens.Length)
        {
            var b = System.Windows.Forms.Screen.AllScreens[mi].Bounds;
            mon = MonitorFromPoint(new POINT { x = b.Left + b.Width / 2, y = b.Top + b.Height / 2 }, 2);
            Screen = true;
        }
        else if (id.StartsWith("w:") && long.TryParse(id.AsSpan(2), out long hv) && IsWindow((nint)hv))
        {
            hwnd = (nint)hv;
            mon = MonitorFromWindow(hwnd, 2);
        }
        else throw new InvalidOperationException(L.T("Bu ekran ya da pencere artık yok.", "That screen or window is gone."));
        // E.g. w = 1921 becomes 1920 and w = 100 becomes 160; these bounds also fix each slot's
        // byte size.
        maxW = Math.Clamp(w & ~1, 160, 4096); maxH = Math.Clamp(h & ~1, 90, 2304);

        // Doğrusal ölçek: 80 nit, ekranın SDR beyazına oranlanır.
        var (hdr, sdrWhite, peak) = HdrVideoSource.Probe(mon);
        // With an SDR white of 400 nits, scale is 0.2, so SDR white maps to 80 nits.
        scale = 80f / sdrWhite;
        // Beyaz noktası, tepe parlaklığın SDR beyazına oranıdır; 2× ile 16× arasında tutulur.
        this.white = Math.Clamp(peak / sdrWhite, 2f, 16f);

        // CheckError throws if device creation fails, and Start then disposes and rethrows.
        D3D11.D3D11CreateDevice((IDXGIAdapter?)null, DriverType.Hardware,
            DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out device, out _, out ctx).CheckError();
        using (var dxgiDevice = device.QueryInterface<IDXGIDevice>()) dxgiDevice.SetGPUThreadPriority(7);
        // Paired with GpuPriority.Leave in Dispose through the boosted flag.
        GpuPriority.Enter();
        boosted = true;
        // The frame pool is built on this same device, so captured textures can be copied directly
        // into latest and read by the converter.
        winrt = HdrVideoSource.WinRtDevice(device);
        item = hwnd != 0 ? HdrVideoSource.ItemForWindow(hwnd) : HdrVideoSource.ItemForMonitor(mon);
        // The stop check keeps a Closed event raised during Dispose from being reported as an
        // unexpected end.
        item.Closed += (_, _) => { if (!stop) win.CaptureEnded(L.T("Yayın durdu: paylaşılan pencere kapandı.", "The stream stopped: the shared window was closed.")); };
        poolSize = item.Size;
        // This is only the initial output size; OnFrame recomputes it when the content size
        // changes.
        var (ow, oh) = Fit(poolSize.Width, poolSize.Height);
        outW = ow; outH = oh;
        conv = new HdrToSdr(device, ctx, outW, outH);

        // A free-threaded pool raises FrameArrived on its own threads; FP16 keeps HDR values for
        // the converter, and the pool holds 3 buffers.
        pool = Direct3D11CaptureFramePool.CreateFreeThreaded(winrt, DirectXPixelFormat.R16G16B16A16Float, 3, poolSize);
        pool.FrameArrived += OnFrame;
        session = pool.CreateCaptureSession(item);
        session.IsCursorCaptureEnabled = true;
        HdrVideoSource.NoBorder(session);
        // The minimum update interval is half a frame period: at 30 fps it is 10,000,000 / 60 =
        // 166,666 ticks, about 16.7 ms.
        HdrVideoSource.MinUpdate(session, TimeSpan.FromTicks(10_000_000L / (2 * fps)));

        var core = win.Core ?? throw new InvalidOperationException("sayfa yok");
        // One I420 frame takes 1.5 bytes per pixel (full luma plus two quarter-size chroma
        // planes), so 1920×1080 needs 3,110,400 bytes per slot and 64 + 6 × that in total.
        int cap = maxW * maxH * 3 / 2;
        vbuf = core.Environment.CreateSharedBuffer((ulong)(Hdr + cap * Slots));
        vptr = vbuf.Buffer;
        // With the counter at zero, sequences 1 to 6 can be written before Run waits: at sequence
        // 7, 7 − 6 = 1 > 0.
        Marshal.WriteInt32(vptr, 0);
        core.PostSharedBufferToScript(vbuf, CoreWebView2SharedBufferAccess.ReadWrite,
            JsonSerializer.Serialize(new { id = "video", cap, n = Slots, hdr = Hdr }));
        bool haveAudio = false;
        if (audio)
        {
            // 64 × 960 × 2 × 4 = 491,520 bytes, shared with the page as read-only.
            abuf = core.Environment.CreateSharedBuffer((ulong)(ASlots * AFrames * 2 * 4));
            aptr = abuf.Buffer;
            core.PostSharedBufferToScript(abuf, CoreWebView2SharedBufferAccess.ReadOnly,
                JsonSerializer.Serialize(new { id = "audio", cap = AFrames * 2 * 4, n = ASlots }));
            int pid = Environment.ProcessId;
            bool excludeMine = true;
            // A window source captures that window's process, while a screen source captures
            // everything except this process.
            if (hwnd != 0) { GetWindowThreadProcessId(hwnd, out pid); excludeMine = false; }
            athread = new(() => AudioRun(pid, excludeMine)) { IsBackground = true, Name = "oda-yayın-sesi" };
            // The apartment state must be set before Start, because .NET rejects changing it
            // afterwards.
            athread.SetApartmentState(ApartmentState.MTA); athread.Start();
            haveAudio = true;
        }
        // Capture begins only after the buffers are posted and the session is configured.
        session.StartCapture();
        thread = new(Run) { IsBackground = true, Name = "oda-yayın", Priority = ThreadPriority.AboveNormal };
        thread.Start();
        // Info keeps the initial output size and is not updated when OnFrame later changes it.
        Info = new { w = outW, h = outH, fps, hdr, audio = haveAudio };
        Log.Write("odalar", $"yayın başladı: {(Screen ? "ekran" : "pencere")} {poolSize.Width}×{poolSize.Height} → {outW}×{outH} {fps} FPS{(hdr ? ", HDR → SDR" : "")}{(haveAudio ? ", sesli" : "")}");
    }

    /// <summary>Boyutu en-boy oranını koruyarak sınırlara sığdırır (büyütmez).</summary>
    private (int, int) Fit(int sw, int sh)
    {
        // E.g. with bounds 1280×720, a 2560×1440 source gives k = 0.5 and 1280×720, while 1000×500
        // keeps k = 1; results are rounded down to even numbers with a minimum of 2.
        sw = Math.Max(2, sw); sh = Math.Max(2, sh);
        double k = Math.Min(1.0, Math.Min((double)maxW / sw, (double)maxH / sh));
        return (Math.Max(2, (int)(sw * k) & ~1), Math.Max(2, (int)(sh * k) & ~1));
    }

    // ------------------------------------------------------------------- kare

    private void OnFrame(Direct3D11CaptureFramePool sender, object? args)
    {
        try
        {
            // Each callback takes one frame, and disposing it at scope end returns its texture to
            // the pool.
            using var frame = sender.TryGetNextFrame();
            if (frame == null || stop) return;
            var size = frame.ContentSize;
            using var tex = new ID3D11Texture2D(HdrVideoSource.TextureOf(frame.Surface));
            lock (gate)
            {
                var desc = tex.Description;
                // The content can be smaller than the pool texture while a resize is pending, so
                // it is clamped to the texture's size.
                uint cw = (uint)Math.Clamp(size.Width, 2, (int)desc.Width), ch = (uint)Math.Clamp(size.Height, 2, (int)desc.Height);
                if (latest == null || latest.Description.Width != cw || latest.Description.Height != ch)
                {
                    latestView?.Dispose(); latest?.Dispose();
                    // Havuzun dokusu kare iade edilince yeniden kullanılır; son kare kalıcı bir dokuda tutulur.
                    uint mips = (uint)Math.Floor(Math.Log2(Math.Max(cw, ch))) + 1;
                    // The mip count covers the full chain, e.g. floor(log2 1920) + 1 = 11 levels
                    // for 1920×1080; GenerateMips needs both ShaderResource and RenderTarget
                    // binding.
                    latest = device.CreateTexture2D(new Texture2DDescription(Format.R16G16B16A16_Float, cw, ch, 1, mips,
                        BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0,
                        ResourceOptionFlags.GenerateMips));
                    latestView = device.CreateShaderResourceView(latest);
                    var (ow, oh) = Fit((int)cw, (int)ch);
                    // The converter is rebuilt only when Fit's result changes, such as after a
                    // shared window is resized.
                    if (ow != outW || oh != outH) { conv?.Dispose(); outW = ow; outH = oh; conv = new HdrToSdr(device, ctx, outW, outH); }
                }
                // Only the content rectangle is copied, into mip 0.
                ctx.CopySubresourceRegion(latest, 0, 0, 0, 0, tex, 0,
                    new Vortice.Mathematics.Box(0, 0, 0, (int)cw, (int)ch, 1));
                // Setting the flag inside the lock lets Run see the new texture and the flag
                // together.
                fresh = true;
            }
            // The pool is recreated at the new content size so that later frames match the source.
            if (size.Width != poolSize.Width || size.Height != poolSize.Height)
            {
                poolSize = size;
                sender.Recreate(winrt, DirectXPixelFormat.R16G16B16A16Float, 3, size);
            }
        }
        catch (Exception e) when (!stop) { Log.Write("odalar", "yayın karesi alınamadı: " + e.Message); }
        catch { /* serbest bırakılırken gelen kare */ }
    }

    /// <summary>
    /// Paces at fps by comparing the count of ticks handled (due) against the ticks elapsed: at 30
    /// fps, 1.0 s gives target 31, and if due is already 31 the loop sleeps until 31/30 s.
    /// </summary>
    private void Run()
    {
        byte[] i420 = Array.Empty<byte>();
        var clock = Stopwatch.StartNew();
        long due = 0, lastSent = 0, stalled = -1;
        int shown = 0, lh = 0, sent = 0;
        bool fill = false;
        while (!stop)
        {
            long target = (long)(clock.Elapsed.TotalSeconds * fps) + 1;
            if (due >= target)
            {
                // The sleep is at least 1 ms, so a rounding to zero cannot spin the loop.
                Thread.Sleep(Math.Max(1, (int)((due / (double)fps - clock.Elapsed.TotalSeconds) * 1000)));
                continue;
            }
            due++;
            bool got = false;
            int w = 0, h = 0;
            try
            {
                lock (gate)
                {
                    if (conv == null) continue;
                    // A new frame is submitted only when the converter can accept it; Pull fills
                    // i420 and returns whether converted output was available.
                    if (fresh && latestView != null && conv.CanPush)
                    { conv.Push(latestView, (int)latest!.Description.Width, scale, white); fresh = false; }
                    // w and h are read under the lock because OnFrame can change outW/outH at any
                    // time.
                    w = outW; h = outH;
                    int len = w * h * 3 / 2;
                    // The staging array is reallocated only when the output size changes.
                    if (i420.Length != len) i420 = new byte[len];
                    got = conv.Pull(i420, false);
                }
            }
            catch (Exception e) { if (!stop) Log.Write("odalar", "yayın çevirisi: " + e.Message); Thread.Sleep(50); continue; }
            long ms = clock.ElapsedMilliseconds;
            // keepBeat retries a frame that was held back by a full ring, as long as the size is
            // unchanged.
            bool keepBeat = fill && shown == w && lh == h;
            // Nothing is sent before the first converted frame, and an old frame is never resent
            // at a stale size.
            if (!got && !keepBeat && (shown == 0 || ms - lastSent < 1000 || shown != w || lh != h)) continue; // yeni kare yoksa en çok saniyede bir yinelenir
            if (got) { shown = w; lh = h; }
            nint p = vptr;
            // Dispose zeroes vptr, and seeing zero here ends the loop.
            if (p == 0) break;
            int s0 = sent + 1;
            // E.g. with the reader at 4, sequence 11 would land in slot 11 % 6 = 5, which still
            // holds unread sequence 5, so the ring counts as full.
            if (s0 - Slots > Marshal.ReadInt32(p))
            {
                // Alıcı geride kalınca en çok 300 ms beklenir, sonra üzerine yazılır.
                if (stalled < 0) stalled = ms;
                // fill makes each later tick retry the same frame; once the stall passes 300 ms,
                // the slot is overwritten anyway.
                if (ms - stalled < 300) { fill = true; continue; }
            }
            else stalled = -1;
            fill = false;
            sent = s0;
            int idx = s0 % Slots;
            int cap = maxW * maxH * 3 / 2;
            // Only the used bytes are copied, while the slot stride stays the maximum cap; Fit
            // keeps shown × lh within maxW × maxH.
            try { Marshal.Copy(i420, 0, p + Hdr + idx * cap, shown * lh * 3 / 2); }
            catch (Exception e) { if (!stop) Log.Write("odalar", "yayın karesi yazılamadı: " + e.Message); break; }
            lastSent = ms;
            frames++;
            // The event tells the page the slot, sequence, size and byte length, and the page
            // reads the slot from the shared buffer.
            win.PushAsync($"{{\"type\":\"event\",\"name\":\"capFrame\",\"data\":{{\"i\":{idx},\"s\":{s0},\"w\":{shown},\"h\":{lh},\"len\":{shown * lh * 3 / 2}}}}}");
        }
    }

    // ----------------------------------------------------------------- ses

    private void AudioRun(int pid, bool excludeMine)
    {
        // On failure Open returns null with a reason; the audio thread then logs and exits while
        // video carries on.
        var cap = RecAudioSource.AppCapture.Open(pid, excludeMine, out var err);
        if (cap == null) { Log.Write("odalar", "yayın sesi alınamadı: " + err); return; }
        try
        {
            var mix = new float[AFrames * 2];
            long n = 0;
            while (!stop)
            {
                cap.Pull();
                // Only whole AFrames blocks are taken; the mix is cleared before each one.
                while (cap.Available >= AFrames && !stop)
                {
                    Array.Clear(mix);
                    cap.MixInto(mix, AFrames);
                    nint p = aptr;
                    if (p == 0) return;
                    // The audio ring has no read counter, so block 64 wraps to slot 0 regardless
                    // of the reader.
                    int slot = (int)(n++ % ASlots);
                    Marshal.Copy(mix, 0, p + slot * AFrames * 2 * 4, mix.Length);
                    win.PushAsync($"{{\"type\":\"event\",\"name\":\"capAudio\",\"data\":{{\"i\":{slot},\"n\":{AFrames}}}}}");
                }
                // Waits 8 ms between pulls once the available whole blocks are drained.
                Thread.Sleep(8);
            }
        }
        catch (Exception e) { if (!stop) Log.Write("odalar", "yayın sesi kesildi: " + e.Message); }
        finally { cap.Dispose(); }
    }

    public void Dispose()
    {
        // stop is set first, so a second call returns at once and the loops and callbacks wind
        // down.
        if (stop) return;
        stop = true;
        // Session and pool are disposed first so no new frames arrive, then each worker thread
        // gets up to 1.5 s to finish.
        try { session?.Dispose(); } catch { }
        try { pool?.Dispose(); } catch { }
        thread?.Join(1500);
        athread?.Join(1500);
        // GPU objects are freed under gate so an OnFrame or Run step inside the lock never sees
        // them half-released.
        lock (gate)
        {
            conv?.Dispose(); latestView?.Dispose(); latest?.Dispose();
            conv = null; latestView = null; latest = null;
        }
        // The pointers are zeroed before the buffers are disposed, so the loops' p == 0 checks
        // stop further writes.
        vptr = aptr = 0;
        try { vbuf?.Dispose(); } catch { }
        try { abuf?.Dispose(); } catch { }
        vbuf = null!; abuf = null!;
        // The context and device go last, after every object created from them.
        ctx?.Dispose(); device?.Dispose();
        if (boosted) { boosted = false; GpuPriority.Leave(); }
        double secs = ran.Elapsed.TotalSeconds;
        // E.g. 9000 frames over 300 s logs 30.0/sn.
        if (frames > 0) Log.Write("odalar", $"yayın bitti: {frames} kare ({(secs > 0 ? frames / secs : 0):0.0}/sn)");
    }
}
