/*
 * Captures an HDR monitor with Windows Graphics Capture as 16-bit float frames, converts them to
 * SDR with HdrToSdr on the GPU, and streams NV12 frames to ffmpeg over a named pipe; Grab takes
 * one converted snapshot in the same way. Open probes the monitor through DXGI and the display
 * configuration API, then Start builds a D3D11 device, a free-threaded frame pool and session, the
 * pipe and a writer thread. OnFrame runs on capture threads and keeps the newest frame in one
 * shared texture under gate. Run paces itself to Fps, feeds that texture to the converter and
 * writes NV12 bytes to the pipe. Dispose stops both sides before releasing the GPU objects they
 * share. The static helpers call WinRT capture interfaces through raw COM vtable slots.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Welvavel;

/// HDR ekranda gdigrab görüntüyü soluk alır. Bunun yerine ekranın 16 bit karesi
/// Windows Graphics Capture ile alınıp shader'la SDR'ye çevrilir ve ffmpeg'e kendi boru hattı üzerinden verilir.
internal sealed partial class HdrVideoSource : IDisposable
{
    /// <summary>
    /// Monitor handle (HMONITOR) this instance captures; it is matched against DXGI output
    /// descriptions and passed to the capture-item factory.
    /// </summary>
    private readonly nint monitor;
    /// <summary>
    /// Guards conv, latest, latestView and fresh, which OnFrame on capture threads and Run on the
    /// writer thread both touch.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Cancelled by Dispose so that Run stops waiting for ffmpeg to connect to the pipe.
    /// </summary>
    private readonly CancellationTokenSource cts = new();
    private readonly bool cursor;
    /// <summary>
    /// Started when ffmpeg connects; frame n is due at n / Fps seconds on this clock, and Dispose
    /// uses it for the average frame rate.
    /// </summary>
    private readonly Stopwatch ran = new();
    #region Yakalama

    private ID3D11Device? device;
    private ID3D11DeviceContext? ctx;
    private HdrToSdr? conv;
    /// <summary>
    /// Newest captured frame, copied out of the pool so the pool buffer can be returned at once; it
    /// is recreated at a new size with a full mip chain.
    /// </summary>
    private ID3D11Texture2D? latest;
    private ID3D11ShaderResourceView? latestView;
    /// <summary>
    /// True when latest holds a frame that Run has not yet pushed to the converter.
    /// </summary>
    private bool fresh;
    /// <summary>
    /// Counters for the closing log: converted frames, repeated frames, and turns where the
    /// converter could not take a frame.
    /// </summary>
    private long frames, dupes, waited;
    /// <summary>
    /// Stopwatch timestamp of the last copy into latest, used by OnFrame to drop frames that come
    /// too close together.
    /// </summary>
    private long lastCopy;
    private GraphicsCaptureItem? item;
    private Direct3D11CaptureFramePool? pool;
    private GraphicsCaptureSession? session;
    private IDirect3DDevice? winrtDevice;
    /// <summary>
    /// Size the pool was last created with; OnFrame recreates the pool when the frame content size
    /// changes.
    /// </summary>
    private SizeInt32 poolSize;
    private NamedPipeServerStream? pipe;
    private Thread? thread;
    /// <summary>
    /// Volatile because Run and OnFrame poll it on other threads while Dispose sets it.
    /// </summary>
    private volatile bool stop;
    /// <summary>
    /// Lowest exposure reported by the converter, read just before it is disposed so it can be
    /// logged afterwards.
    /// </summary>
    private float minExposure = 1f;
    /// <summary>
    /// Tracks whether GpuPriority.Enter was called, so Dispose calls Leave at most once.
    /// </summary>
    private bool boosted;
    #endregion

    #region Win32
    /// <summary>
    /// Native timer, display configuration and WinRT activation entry points used by the capture
    /// code below.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern IntPtr CreateWaitableTimerExW(IntPtr attributes, IntPtr name, uint flags, uint access);
    [DllImport("kernel32.dll")]
    static extern bool SetWaitableTimer(IntPtr timer, in long due, int period, IntPtr completion, IntPtr arg, bool resume);
    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(IntPtr handle, uint ms);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr handle);
    [DllImport("d3d11.dll")]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(string source, int length, out IntPtr hstring);
    [DllImport("combase.dll")]
    static extern int WindowsDeleteString(IntPtr hstring);
    [DllImport("combase.dll")]
    static extern int RoGetActivationFactory(IntPtr classId, in Guid iid, out IntPtr factory);

    /// <summary>
    /// Layout of the Win32 MONITORINFOEX; szDevice is the GDI device name that SdrWhiteNits matches
    /// against display paths.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int l, t, r, b;
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetMonitorInfo(IntPtr hmon, ref MONITORINFOEX mi);

    [DllImport("user32.dll")]
    static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPaths, out uint numModes);
    [DllImport("user32.dll")]
    static extern int QueryDisplayConfig(uint flags, ref uint numPaths, [Out] DISPLAYCONFIG_PATH_INFO[] paths, ref uint numModes, [Out] DISPLAYCONFIG_MODE_INFO[] modes, IntPtr topology);
    [DllImport("user32.dll")]
    static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME info);
    [DllImport("user32.dll")]
    static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SDR_WHITE_LEVEL info);
    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint lo;
        public int hi;
    }
    /// <summary>
    /// Common header of display configuration requests: the request type, the struct size, and the
    /// adapter and source or target id it is about.
    /// </summary>
    private struct DISPLAYCONFIG_HEADER
    {
        public uint type, size;
        public LUID adapterId;
        public uint id;
    }
    private struct DISPLAYCONFIG_PATH_INFO
    {
        public LUID sourceAdapterId;
        public uint sourceId, sourceModeIdx, sourceFlags;
        public LUID targetAdapterId;
        public uint targetId, targetModeIdx, outputTechnology, rotation, scaling;
        public uint refreshN, refreshD, scanline;
        public int available;
        public uint targetFlags, flags;
    }
    /// <summary>
    /// Only infoType is declared, but the fixed 64-byte size keeps the array stride equal to the
    /// native mode record so QueryDisplayConfig can fill it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct DISPLAYCONFIG_MODE_INFO
    {
        public uint infoType;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;
    }
    private struct DISPLAYCONFIG_SDR_WHITE_LEVEL
    {
        public DISPLAYCONFIG_HEADER header;
        public uint level;
    }

    /// Ekranın HDR modda olup olmadığını, SDR beyazını ve tepe parlaklığını (nit) döndürür.
    public static (bool hdr, float sdrWhite, float peak) Probe(nint monitor)
    {
        // Walks every adapter and every output until one belongs to the monitor; IDXGIOutput6
        // supplies the color space and maximum luminance.
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
            {
                using (adapter)
                    for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                    {
                        using (output)
                        {
                            if (output.Description.Monitor != monitor) continue;
                            using var o6 = output.QueryInterfaceOrNull<IDXGIOutput6>();
                            // Without IDXGIOutput6 the output is treated as SDR with 80-nit white
                            // and peak.
                            if (o6 is null) return (false, 80, 80);
                            var d = o6.Description1;
                            // HDR means the output is in the PQ (ST 2084) BT.2020 color space; a
                            // reported peak of 80 nits or less is replaced with 400, so the
                            // converter gets a usable peak.
                            return (d.ColorSpace == ColorSpaceType.RgbFullG2084NoneP2020, SdrWhiteNits(monitor), d.MaxLuminance > 80 ? d.MaxLuminance : 400);
                        }
                    }
            }
        }
        catch (Exception ex) { Log.Write("yakala", "ekranın HDR durumu okunamadı: " + ex.Message); }
        // Reached when no output matches the monitor or probing throws.
        return (false, 80, 80);
    }

    /// Ayarlar → Sistem → Ekran → HDR → SDR içerik parlaklığı, nit olarak
    /// (1000 değeri 80 nit'e denk gelir). Okunamazsa 80 nit.
    private static float SdrWhiteNits(nint monitor)
    {
        // Finds the display path whose source GDI name equals the monitor's device name, then asks
        // that path's target for its SDR white level; every failure yields 80 nits.
        try
        {
            var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (!GetMonitorInfo(monitor, ref mi)) return 80;
            // Sizes the path and mode arrays first; the same flags are passed to
            // QueryDisplayConfig so the counts agree.
            if (GetDisplayConfigBufferSizes(2, out var np, out var nm) != 0) return 80;
            var paths = new DISPLAYCONFIG_PATH_INFO[np];
            var modes = new DISPLAYCONFIG_MODE_INFO[nm];
            if (QueryDisplayConfig(2, ref np, paths, ref nm, modes, IntPtr.Zero) != 0) return 80;
            for (var i = 0; i < np; i++)
            {
                var src = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
                {
                    header = new DISPLAYCONFIG_HEADER
                    {
                        type = 1 /*GET_SOURCE_NAME*/,
                        size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                        adapterId = paths[i].sourceAdapterId,
                        id = paths[i].sourceId,
                    },
                };
                // The source-name request uses the source adapter and id, while the white-level
                // request below uses the target side of the same path.
                if (DisplayConfigGetDeviceInfo(ref src) != 0 || src.viewGdiDeviceName != mi.szDevice) continue;
                var wl = new DISPLAYCONFIG_SDR_WHITE_LEVEL
                {
                    header = new DISPLAYCONFIG_HEADER
                    {
                        type = 11 /*GET_SDR_WHITE_LEVEL*/,
                        size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SDR_WHITE_LEVEL>(),
                        adapterId = paths[i].targetAdapterId,
                        id = paths[i].targetId,
                    },
                };
                // The level is scaled so 1000 equals 80 nits: a level of 2500 gives 2500 / 1000 ×
                // 80 = 200 nits; the result is clamped to 80–1000.
                if (DisplayConfigGetDeviceInfo(ref wl) == 0 && wl.level > 0)
                    return Math.Clamp((float)wl.level / 1000 * 80, 80, 1000);
            }
        }
        catch { }
        return 80;
    }

    /// <summary>
    /// Signatures of COM vtable methods that are called through raw function pointers; each takes
    /// the interface pointer as its first argument and returns an HRESULT.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int GetInterfaceFn(nint self, in Guid iid, out nint result);    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int PutBool(nint self, byte value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int PutTicks(nint self, long ticks);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int CreateForMonitorFn(nint self, nint monitor, in Guid iid, out nint result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int RequestAccessFn(nint self, int kind, out nint operation);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int GetIntFn(nint self, out int value);
    #endregion

    public int Width { get; }
    public int Height { get; }
    public int Fps { get; }
    public float SdrWhite { get; }
    public float Peak { get; }
    public string Pipe { get; private set; } = "";

    // HDR ekran görüntüsü için ayrılmış cihaz; art arda alımlarda yeniden
    // kurulmasın diye bir süre tutulur.
    private static readonly object grabGate = new();
    /// <summary>
    /// Fires once, ten minutes after the last Grab, and releases the cached snapshot device under
    /// grabGate.
    /// </summary>
    private static readonly System.Threading.Timer grabIdle = new(_ => { lock (grabGate) DropGrabDevice(); });
    private static ID3D11Device? grabDevice;
    private static ID3D11DeviceContext? grabCtx;
    private static IDirect3DDevice? grabWinrt;

    /// <summary>
    /// Disposes the WinRT wrapper first, then the context and device it was built on, and clears
    /// the fields so the next Grab creates them again.
    /// </summary>
    private static void DropGrabDevice()
    {
        grabWinrt?.Dispose();
        grabCtx?.Dispose();
        grabDevice?.Dispose();
        grabWinrt = null;
        grabCtx = null;
        grabDevice = null;
    }

    private HdrVideoSource(nint monitor, int w, int h, int fps, bool cursor, float sdrWhite, float peak)
    {
        this.monitor = monitor;
        this.cursor = cursor;
        // Rounds each dimension down to even, because NV12 and yuv420p need it; a 1365-pixel width
        // becomes 1364.
        Width = w & ~1;
        Height = h & ~1; // yuv420p çift boyut istiyor
        Fps = fps;
        SdrWhite = sdrWhite;
        Peak = peak;
    }

    /// ffmpeg ham NV12 karelerini borudan okur.
    public IEnumerable<string> InputArgs() => new[]
    {
        "-f", "rawvideo", "-pix_fmt", "nv12", "-video_size", $"{Width}x{Height}",
        "-framerate", Fps.ToString(), "-thread_queue_size", "64", "-i", Pipe,
    };

    /// Ekran HDR moddaysa WGC ile yakalar; değilse ya da açılamazsa null döner
    /// ve ffmpeg'in kendi yakalaması kullanılır.
    public static HdrVideoSource? Open(nint monitor, int w, int h, int fps, bool cursor)
    {
        // Only an HDR monitor gets this source; SDR monitors return null before any device is
        // created.
        var (supported, sdrWhite, peak) = HdrVideoSource.Probe(monitor);
        if (!supported) return null;
        var s = new HdrVideoSource(monitor, w, h, fps, cursor, sdrWhite, peak);
        // If Start throws partway through, Dispose releases whatever it had already built.
        try { s.Start(); return s; }
        catch (Exception ex)
        {
            Log.Write("yakala", "HDR yakalama açılamadı, ffmpeg'in yakalamasıyla devam: " + ex.Message);
            s.Dispose();
            return null;
        }
    }

    /// O an HDR ekranın SDR'ye çevrilmiş görüntüsü. Ekran HDR değilse ya da
    /// bir hata olursa <see langword="null"/>; o zaman GDI ile alınır.
    public static Bitmap? Grab(nint monitor)
    {
        // Probe runs before the lock, so SDR monitors return null without waiting for another
        // snapshot.
        var (hdr, sdrWhite, peak) = HdrVideoSource.Probe(monitor);
        if (!hdr) return null;
        lock (grabGate)
        {
            ID3D11Texture2D? copy = null;
            var done = false;
            try
            {
                // The cached device is reused unless it is missing or has been removed, for
                // example after a driver reset.
                if (grabDevice is null || grabDevice.DeviceRemovedReason.Failure)
                {
                    DropGrabDevice();
                    D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                        [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out grabDevice, out var level,
                        out grabCtx).CheckError();
                    grabWinrt = WinRtDevice(grabDevice);
                }
                var device = grabDevice;
                var ctx = grabCtx;
                // Each snapshot uses a fresh capture item, a one-buffer pool and a session that
                // live only for this call.
                var item = ItemForMonitor(monitor);
                using var got = new ManualResetEventSlim();
                using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(grabWinrt!,
                    DirectXPixelFormat.R16G16B16A16Float, 1, item.Size);
                pool.FrameArrived += (p, _) =>
                {
                    try
                    {
                        using var frame = p.TryGetNextFrame();
                        // done and got.IsSet make later frames return without work, so copy is
                        // written at most once and never after the wait has ended.
                        if (frame is null || Volatile.Read(ref done) || got.IsSet) return;
                        using var tex = new ID3D11Texture2D(TextureOf(frame.Surface));
                        var td = tex.Description;
                        // Full mip chain length: for 3840×2160, floor(log2 3840) = 11, plus 1
                        // gives 12 levels.
                        var mips = (uint)Math.Floor(Math.Log2(Math.Max(td.Width, td.Height))) + 1;
                        var desc = new Texture2DDescription(Format.R16G16B16A16_Float,
                            td.Width, td.Height, 1, mips, BindFlags.RenderTarget | BindFlags.ShaderResource,
                            ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.GenerateMips);
                        copy = device.CreateTexture2D(ref desc);
                        // Copies mip 0 out of the pool surface so the frame can be returned to the
                        // pool when this handler ends.
                        ctx.CopySubresourceRegion(copy, 0, 0, 0, 0, tex);
                        got.Set();
                    }
                    catch (Exception ex) { Log.Write("yakala", "HDR ekran görüntüsü karesi alınamadı: " + ex.Message); }
                };
                using var session = pool.CreateCaptureSession(item);
                session.IsCursorCaptureEnabled = false;
                NoBorder(session);
                session.StartCapture();
                // Waits up to two seconds for the first frame; a timeout or a failed copy throws
                // and ends in the null return below.
                var ok = got.Wait(2000);
                Volatile.Write(ref done, true);
                if (!ok || copy is null) throw new TimeoutException("kare gelmedi");
                using var view = device.CreateShaderResourceView(copy);
                // Fills the lower mip levels from the copied frame before the view is handed to
                // the converter.
                ctx.GenerateMips(view);
                var td2 = copy.Description;
                var bmp = HdrToSdr.Snapshot(device, ctx, view, (int)td2.Width, (int)td2.Height,
                    80f / sdrWhite, Math.Clamp(peak / sdrWhite, 2f, 16f), out var exposure);
                Log.Write("yakala", $"HDR ekran görüntüsü: {td2.Width}×{td2.Height}, SDR'ye çevrildi (pozlama {exposure:0.00})");
                return bmp;
            }
            catch (Exception ex)
            {
                // The device is dropped on any failure, so a broken device is not reused on the
                // next call.
                DropGrabDevice();
                Log.Write("yakala", "HDR ekran görüntüsü alınamadı, GDI ile alınıyor: " + ex.Message);
                return null;
            }
            finally
            {
                // Set again here because an exception can skip the earlier write; the copy is
                // disposed whether or not the snapshot succeeded.
                Volatile.Write(ref done, true);
                copy?.Dispose();
                // Cihaz art arda alımlar için tutulur; 10 dk kullanılmazsa bırakılır.
                grabIdle.Change(10 * 60 * 1000, Timeout.Infinite);
            }
        }
    }

    private void Start()
    {
        // A private device and context for this recording; conv, the frame pool and the latest
        // texture are all created on it.
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out device, out _, out ctx).CheckError();
        conv = new HdrToSdr(device, ctx!, Width, Height);
        using (var dxgi = device.QueryInterface<IDXGIDevice>())
        {
            if (dxgi.SetGPUThreadPriority(7).Failure) // en yüksek
                Log.Write("yakala", "ekran kartı iş önceliği yükseltilemedi");
            // Wraps the DXGI device as a WinRT IDirect3DDevice for the frame pool; the raw
            // reference from the out parameter is released once the wrapper holds it.
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var wp));
            winrtDevice = WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(wp);
            Marshal.Release(wp);
        }
        // Kayıt boyunca ekran kartı önceliği yükseltilir; Dispose'da Leave ile geri alınır.
        GpuPriority.Enter();
        boosted = true;

        // The pool is sized to the capture item's current size; OnFrame recreates it if the
        // content size later changes.
        item = ItemForMonitor(monitor);
        poolSize = item.Size;
        // Havuzda 3 kare tutulur.
        pool = Direct3D11CaptureFramePool.CreateFreeThreaded(winrtDevice!,
            DirectXPixelFormat.R16G16B16A16Float, 3, poolSize);
        // The handler is attached before StartCapture, so no frame arrives unhandled.
        pool.FrameArrived += OnFrame;
        session = pool.CreateCaptureSession(item);
        session.IsCursorCaptureEnabled = cursor;
        // Yakalama çerçevesi kapatılır; kareler en fazla kayıt hızının iki katında gelir
        // (süre 100 ns birimlerinde).
        NoBorder(session);
        // At 30 FPS the interval is 10,000,000 / 60 = 166,666 ticks, about 16.7 ms.
        MinUpdate(session, TimeSpan.FromTicks(10_000_000 / (2 * Fps)));
        session.StartCapture();

        // Process id and tick count make the pipe name unique per process and per call.
        var name = $"welvavel-kayit-hdr-{Environment.ProcessId}-{Environment.TickCount64}";
        // Single-instance, write-only byte pipe with a 4 MiB (4 << 20) output buffer; Pipe holds
        // the full path that InputArgs passes to ffmpeg.
        pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 4 << 20);
        Pipe = @"\\.\pipe\" + name;

        // The writer thread is started last, after every object that Run touches exists.
        thread = new Thread(Run) { IsBackground = true, Name = "kayıt-hdr", Priority = ThreadPriority.Highest };
        thread.Start();
        Log.Write("yakala", $"HDR ekran: SDR beyazı {SdrWhite:0} nit, tepe {Peak:0} nit; görüntü 16 bit alınıp SDR'ye çevriliyor ({Width}×{Height} {Fps} FPS)");
    }

    /// ffmpeg boruya bağlanınca her 1/Fps saniyede bir NV12 kare yazar: yeni kare yoksa sonuncusu
    /// yinelenir, böylece ffmpeg sabit kare hızını duvar saatiyle aynı tutar.
    private void Run()
    {
        // If the high-resolution timer cannot be created the handle stays zero and Wait falls back
        // to Thread.Sleep.
        var timer = IntPtr.Zero;
        // 2 = CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, 0x1F0003 = TIMER_ALL_ACCESS; yoksa Wait uyur.
        try { timer = CreateWaitableTimerExW(IntPtr.Zero, IntPtr.Zero, 2, 0x1F0003); } catch { }
        try
        {
            // Blocks until ffmpeg opens the pipe; Dispose cancels this through cts.
            pipe!.WaitForConnectionAsync(cts.Token).GetAwaiter().GetResult();
            ran.Start();
            // NV12 needs 1.5 bytes per pixel: 1920×1080 gives 3,110,400 bytes.
            var buf = new byte[Width * Height * 3 / 2];
            // Grab'deki gibi: 80 nitlik SDR beyazı doğrusal 1'e, tepe parlaklık beyaz noktasına.
            float scale = 80f / SdrWhite, white = Math.Clamp(Peak / SdrWhite, 2f, 16f);
            bool have = false;
            for (long n = 0; !stop; n++)
            {
                // The deadline is absolute, so a late turn makes the next waits shorter instead of
                // drifting: at 30 FPS frame 45 is due at 1.5 s, and if 1.49 s have passed it waits
                // 10 ms; when behind, it does not wait.
                Wait(timer, n / (double)Fps - ran.Elapsed.TotalSeconds);
                bool got;
                lock (gate)
                {
                    // Dispose sets conv to null under gate, which ends the loop here.
                    if (conv is null) break;
                    if (fresh && latestView is not null)
                    {
                        // Halka doluysa ekran kartı geride kalmıştır; kare bir sonraki tura kalır.
                        if (conv.CanPush) { conv.Push(latestView, (int)latest!.Description.Width, scale, white); fresh = false; }
                        else waited++;
                    }
                    // Pull returns true only when it filled buf with a newly converted frame;
                    // otherwise buf keeps the previous frame's bytes.
                    got = conv.Pull(buf);
                }
                if (got) { frames++; have = true; }
                else if (have) dupes++;
                else continue;   // ilk kare gelene dek boruya bir şey yazılmaz
                pipe.Write(buf, 0, buf.Length);
            }
        }
        catch (Exception ex) when (!stop) { Log.Write("yakala", "HDR kayıt akışı durdu: " + ex.Message); }
        catch { }
        finally { if (timer != IntPtr.Zero) CloseHandle(timer); }
    }

    /// <summary>
    /// Runs on a capture thread for each pooled frame; the frame is returned to the pool when it is
    /// disposed at the end.
    /// </summary>
    private void OnFrame(Direct3D11CaptureFramePool sender, object args)
    {
        try
        {
            // Yalnızca en son kare tek bir dokuda tutulur; kayıt hızının iki katından
            // sık gelen kareler kopyalanmaz.
            using var frame = sender.TryGetNextFrame();
            if (frame is null || stop) return;
            var size = frame.ContentSize;
            var now = Stopwatch.GetTimestamp();
            // Skips a frame when the previous copy is still unconsumed and less than half a frame
            // interval old; at 30 FPS that is Frequency / 60, about 16.7 ms.
            if (Volatile.Read(ref fresh) && now - Interlocked.Read(ref lastCopy) < Stopwatch.Frequency / (2 * Fps))
                return;
            using var tex = new ID3D11Texture2D(TextureOf(frame.Surface));
            lock (gate)
            {
                Interlocked.Exchange(ref lastCopy, now);
                var td = tex.Description;
                // The texture and its view are rebuilt only when the frame size changes; otherwise
                // the copy reuses them.
                if (latest is null || latest.Description.Width != td.Width || latest.Description.Height != td.Height)
                {
                    latestView?.Dispose();
                    latest?.Dispose();
                    var mips = (uint)Math.Floor(Math.Log2(Math.Max(td.Width, td.Height))) + 1;
                    var desc = new Texture2DDescription(Format.R16G16B16A16_Float,
                        td.Width, td.Height, 1, mips, BindFlags.RenderTarget | BindFlags.ShaderResource,
                        ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.GenerateMips);
                    latest = device!.CreateTexture2D(ref desc);
                    latestView = device.CreateShaderResourceView(latest);
                }
                ctx!.CopySubresourceRegion(latest, 0, 0, 0, 0, tex);
                fresh = true;
            }
            // ContentSize differs from the pool size after a resolution change, so the pool is
            // recreated with three buffers at the new size.
            if (size.Width != poolSize.Width || size.Height != poolSize.Height)
            {
                poolSize = size;
                sender.Recreate(winrtDevice!, DirectXPixelFormat.R16G16B16A16Float, 3, size);
            }
        }
        catch (Exception ex) when (!stop) { Log.Write("yakala", "HDR karesi alınamadı: " + ex.Message); }
        catch { }
    }

    /// <summary>
    /// Sleeps for the given number of seconds; zero or negative returns at once.
    /// </summary>
    private static void Wait(IntPtr timer, double seconds)
    {
        if (seconds <= 0) return;
        // A negative due time is relative, in 100 ns units: 10.5 ms gives -105,000.
        var due = -(long)(seconds * 10_000_000);
        if (timer != IntPtr.Zero && SetWaitableTimer(timer, in due, 0, IntPtr.Zero, IntPtr.Zero, false))
        {
            // The wait is capped at one second.
            WaitForSingleObject(timer, 1000);
            return;
        }
        // Fallback sleep of at least 1 ms; sub-millisecond waits are rounded up to it.
        Thread.Sleep(Math.Max(1, (int)(seconds * 1000)));
    }

    public void Dispose()
    {
        // stop and the cancellation come first so that Run and OnFrame treat the errors caused by
        // the teardown below as expected.
        stop = true;
        try { cts.Cancel(); } catch { }
        // Closing the session and pool stops new OnFrame calls before the textures they write to
        // are released.
        try { session?.Dispose(); } catch { }
        try { pool?.Dispose(); } catch { }
        // Waits up to two seconds for Run to leave its loop before its pipe and converter are
        // disposed.
        thread?.Join(2000);
        try { pipe?.Dispose(); } catch { }
        // Under gate, so nothing is released while Run or an OnFrame call is still inside its
        // locked block.
        lock (gate)
        {
            minExposure = conv?.MinExposure ?? 1;
            conv?.Dispose();
            latestView?.Dispose();
            latest?.Dispose();
            conv = null;
            latestView = null;
            latest = null;
        }
        ctx?.Dispose();
        device?.Dispose();
        // Undoes the GPU priority raised in Start, only if Start got that far.
        if (boosted) { boosted = false; GpuPriority.Leave(); }
        var seconds = ran.Elapsed.TotalSeconds;
        // The summary is logged only when at least one frame was written.
        if (frames + dupes > 0)
            Log.Write("yakala", $"HDR yakalama bitti: {frames} yeni kare, {dupes} yinelenen (ortalama {(seconds > 0 ? frames / seconds : 0):0.0} yeni kare/sn, " +
                $"ekran kartı {waited} kez geride kaldı); pozlama en düşük {minExposure:0.00}");
    }

    /// Ekran için bir WGC yakalama öğesi oluşturur (IGraphicsCaptureItemInterop.CreateForMonitor).
    internal static GraphicsCaptureItem ItemForMonitor(nint monitor)
    {
        // Activation factory of GraphicsCaptureItem queried for its interop interface; the
        // HSTRING, factory and result references are each released in finally blocks.
        const string cls = "Windows.Graphics.Capture.GraphicsCaptureItem";
        var iid = new Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"); // IGraphicsCaptureItemInterop
        Marshal.ThrowExceptionForHR(WindowsCreateString(cls, cls.Length, out var hstr));
        try
        {
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(hstr, in iid, out var factory));
            try
            {
                // Slot 4 of an IUnknown-derived interface is its second own method, after
                // QueryInterface, AddRef and Release.
                var vt = Marshal.ReadIntPtr(Marshal.ReadIntPtr(factory), 4 * IntPtr.Size); // CreateForMonitor
                var createForMonitor = Marshal.GetDelegateForFunctionPointer<CreateForMonitorFn>(vt);
                // IGraphicsCaptureItem
                var capture = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
                Marshal.ThrowExceptionForHR(createForMonitor(factory, monitor, in capture, out var result));
                // The WinRT wrapper is made from the raw pointer, and the out-parameter reference
                // is released afterwards.
                try { return GraphicsCaptureItem.FromAbi(result); }
                finally { Marshal.Release(result); }
            }
            finally { Marshal.Release(factory); }
        }
        finally { WindowsDeleteString(hstr); }
    }

    /// Pencere için bir WGC yakalama öğesi oluşturur (IGraphicsCaptureItemInterop.CreateForWindow).
    internal static GraphicsCaptureItem ItemForWindow(nint hwnd)
    {
        const string cls = "Windows.Graphics.Capture.GraphicsCaptureItem";
        var iid = new Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
        Marshal.ThrowExceptionForHR(WindowsCreateString(cls, cls.Length, out var hstr));
        try
        {
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(hstr, in iid, out var factory));
            try
            {
                // Slot 3, the first method after the three IUnknown slots; otherwise this follows
                // ItemForMonitor and reuses its delegate type for the window handle.
                var vt = Marshal.ReadIntPtr(Marshal.ReadIntPtr(factory), 3 * IntPtr.Size); // CreateForWindow
                var createForWindow = Marshal.GetDelegateForFunctionPointer<CreateForMonitorFn>(vt);
                var capture = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
                Marshal.ThrowExceptionForHR(createForWindow(factory, hwnd, in capture, out var result));
                try { return GraphicsCaptureItem.FromAbi(result); }
                finally { Marshal.Release(result); }
            }
            finally { Marshal.Release(factory); }
        }
        finally { WindowsDeleteString(hstr); }
    }

    /// WinRT yüzeyinin arkasındaki D3D11 dokusunu IDirect3DDxgiInterfaceAccess ile alır.
    internal static IntPtr TextureOf(IDirect3DSurface surface)
    {
        // Queries the surface for the DXGI access interface and calls its first method (slot 3) to
        // get the ID3D11Texture2D behind it.
        var access = new Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
        var d3d11 = typeof(ID3D11Texture2D).GUID;
        var sp = WinRT.MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        try
        {
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(sp, in access, out var ap));
            try
            {
                var vt = Marshal.ReadIntPtr(Marshal.ReadIntPtr(ap), 3 * IntPtr.Size);
                var getInterface = Marshal.GetDelegateForFunctionPointer<GetInterfaceFn>(vt);
                Marshal.ThrowExceptionForHR(getInterface(ap, in d3d11, out var texture));
                // The returned pointer carries the reference taken by GetInterface; the callers
                // wrap it in an ID3D11Texture2D inside a using.
                return texture;
            }
            finally { Marshal.Release(ap); }
        }
        finally { Marshal.Release(sp); }
    }

    /// Direct3D 11 aygıtını bir WinRT IDirect3DDevice'a sarar.
    internal static IDirect3DDevice WinRtDevice(ID3D11Device device)
    {
        // Same wrapping as in Start, for devices that Grab creates.
        using var dxgi = device.QueryInterface<IDXGIDevice>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var wp));
        try { return WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(wp); }
        finally { Marshal.Release(wp); }
    }

    /// Yakalama çerçevesini kapatır; desteklenmezse sessizce geçer.
    internal static void NoBorder(GraphicsCaptureSession session)
    {
        var iaSession = new Guid("F2CDD966-22AE-5EA1-9596-3A289344C3BE"); // IGraphicsCaptureSession3
        var obj = WinRT.MarshalInspectable<object>.FromManaged(session);
        try
        {
            // A nonzero HRESULT means the interface is not there, and the method returns without
            // change.
            if (Marshal.QueryInterface(obj, in iaSession, out var set) != 0) return;
            try
            {
                // Slot 7 is the second own method after the six IUnknown and IInspectable slots;
                // the 0 passed to it is false.
                var vt = Marshal.ReadIntPtr(Marshal.ReadIntPtr(set), 7 * IntPtr.Size);
                var setBool = Marshal.GetDelegateForFunctionPointer<PutBool>(vt);
                setBool(set, 0);
            }
            finally { Marshal.Release(set); }
        }
        catch { }
        finally { Marshal.Release(obj); }
    }

    /// İki kare arasındaki en kısa süreyi ayarlar; desteklenmezse eski davranış kalır.
    internal static void MinUpdate(GraphicsCaptureSession session, TimeSpan interval)
    {
        // Same pattern as NoBorder, on another session interface; the TimeSpan ticks are in 100 ns
        // units.
        var iaSession = new Guid("67C0EA62-1F85-5061-925A-239BE0AC09CB");
        var obj = WinRT.MarshalInspectable<object>.FromManaged(session);
        try
        {
            if (Marshal.QueryInterface(obj, in iaSession, out var set) != 0) return;
            try
            {
                var vt = Marshal.ReadIntPtr(Marshal.ReadIntPtr(set), 7 * IntPtr.Size);
                var put = Marshal.GetDelegateForFunctionPointer<PutTicks>(vt);
                put(set, interval.Ticks);
            }
            finally { Marshal.Release(set); }
        }
        catch { }
        finally { Marshal.Release(obj); }
    }

    /// Paketli çalışırken çerçevesiz yakalama iznini bir kez ister
    /// (Windows.Graphics.Capture.GraphicsCaptureAccess).
    private static Task? borderless;

    /// <summary>
    /// The request runs once per process: the task is cached, and unpackaged runs skip it.
    /// </summary>
    public static Task BorderlessAsync() =>
        AppPackage.IsPackaged ? borderless ??= Task.Run(RequestBorderless) : Task.CompletedTask;

    private static void RequestBorderless()
    {
        const string cls = "Windows.Graphics.Capture.GraphicsCaptureAccess";
        var iid = new Guid("743ED370-06EC-5040-A58A-901F0F757095"); // static interface
        var asyncInfo = new Guid("00000036-0000-0000-C000-000000000046"); // IAsyncInfo
        var hstr = IntPtr.Zero;
        var factory = IntPtr.Zero;
        var op = IntPtr.Zero;
        var asyncInfoPtr = IntPtr.Zero;
        try
        {
            // If the string or factory cannot be created, the method returns without logging.
            if (WindowsCreateString(cls, cls.Length, out hstr) != 0 ||
                RoGetActivationFactory(hstr, in iid, out factory) != 0) return;
            var request = Marshal.GetDelegateForFunctionPointer<RequestAccessFn>(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(factory), 6 * IntPtr.Size));
            // Slot 6 is the first method of the static interface; it starts an async operation
            // whose pointer is released in finally.
            Marshal.ThrowExceptionForHR(request(factory, 0 /*Borderless*/, out op));
            // IAsyncInfo.Status ile bitmesi beklenir, sonuç işlemin GetResults'undan okunur
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(op, in asyncInfo, out asyncInfoPtr));
            // IAsyncInfo slot 7 is Status; 0 means still running and 1 means completed.
            var getStatus = Marshal.GetDelegateForFunctionPointer<GetIntFn>(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(asyncInfoPtr), 7 * IntPtr.Size));
            var deadline = DateTime.UtcNow.AddMinutes(2);
            int status = 0;
            // Polls every 100 ms for up to two minutes, stopping early if Status fails or the
            // operation leaves the started state.
            while (getStatus(asyncInfoPtr, out status) == 0 && status == 0 && DateTime.UtcNow < deadline)
                Thread.Sleep(100);
            var access = -1;
            if (status == 1 /*Completed*/)
            {
                var getResults = Marshal.GetDelegateForFunctionPointer<GetIntFn>(
                    Marshal.ReadIntPtr(Marshal.ReadIntPtr(op), 8 * IntPtr.Size));
                getResults(op, out access);
            }
            // Turns the returned access status into a log message; -1 means no result was read.
            var result = access switch
            {
                4 => "var",
                2 => "kullanıcı vermedi (kayıtta sarı çerçeve görünür)",
                0 => "sistem vermedi",
                1 => "manifestte yok",
                -1 => "cevap gelmedi",
                _ => access.ToString(),
            };
            Log.Write("yakala", "çerçevesiz yakalama izni: " + result);
        }
        catch (Exception ex) { Log.Write("yakala", "çerçevesiz yakalama izni istenemedi: " + ex.Message); }
        finally
        {
            // Releases in reverse order of acquisition; each pointer is released only if it was
            // obtained.
            if (asyncInfoPtr != IntPtr.Zero) Marshal.Release(asyncInfoPtr);
            if (op != IntPtr.Zero) Marshal.Release(op);
            if (factory != IntPtr.Zero) Marshal.Release(factory);
            if (hstr != IntPtr.Zero) WindowsDeleteString(hstr);
        }
    }
}
