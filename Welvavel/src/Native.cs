/*
 * Wraps Win32 calls from user32, gdi32, shcore, shell32, dwmapi and kernel32 for a WinForms
 * program, and adds small helpers built on them. Most helpers read the current foreground window:
 * its title, process id, class, centre, client size, and whether it fills or is maximized
 * chromeless on a given screen. Others inject synthetic key presses through keybd_event or bring a
 * form to the front. ForegroundAfterAltAsync first calls WaitModifiersUp, which polls key state,
 * and then ForceForeground, which falls back to attaching to the foreground thread's input. No
 * state is kept between calls; each helper reads live system state.
 */
using System.Runtime.InteropServices;

namespace Welvavel;

static class Native
{
    // GDI bölgeleri (region) — pencere şekli/köşeleri.
    public const int RGN_OR = 2;
    /// <summary>
    /// CombineRgn writes its result into dst, and with RGN_OR that result is the union of a and b.
    /// A region passed to SetWindowRgn with success belongs to the system afterwards; other region
    /// handles need DeleteObject.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern nint CreateRectRgn(int x1, int y1, int x2, int y2);
    [DllImport("gdi32.dll")] public static extern nint CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
    [DllImport("gdi32.dll")] public static extern int CombineRgn(nint dst, nint a, nint b, int mode);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);
    [DllImport("user32.dll")] public static extern int SetWindowRgn(nint hwnd, nint rgn, [MarshalAs(UnmanagedType.Bool)] bool redraw);

    // Windows ekran kaydından gizle.
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    /// <summary>
    /// WDA_EXCLUDEFROMCAPTURE keeps the window visible on screen but leaves it out of captures;
    /// GetWindowDisplayAffinity reads back the current setting.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll")] public static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);

    public const int SW_HIDE = 0;
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    // DWM kompozisyonunun bitmesini bekler.
    [DllImport("dwmapi.dll")] public static extern int DwmFlush();


    /// <summary>RtlMoveMemory — bellek kopyası.</summary>
    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")] public static extern void CopyMemory(nint dst, nint src, nuint len);

    // Odak / ön plan pencere.
    public const int SW_SHOWNOACTIVATE = 4;
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsWindow(nint hwnd);

    // Alt maskesi: Windows tek başına bırakılan Alt'ta menü çubuğuna odaklanır. Alt bırakılmadan
    // önce atanmamış bir sanal tuşa (0xE8) basıp bırakmak bunu engeller — Alt kısayolları BOZULMAZ.
    public static void MaskAlt()
    {
        const byte VK_UNASSIGNED = 0xE8;
        const int MaskTag = 0x44415645;   // dwExtraInfo işareti
        // The press and the release carry the same MaskTag in dwExtraInfo, so code that inspects
        // keyboard events can tell these two apart from real input.
        keybd_event(VK_UNASSIGNED, 0, 0, MaskTag); keybd_event(VK_UNASSIGNED, 0, KEYEVENTF_KEYUP, MaskTag);
    }

    // Ctrl+tuş kısayolunu sentetik olarak gönderir.
    public static void SendCtrl(char key)
    {
        const byte VK_CONTROL = 0x11;
        // Upper-casing maps a letter or digit to its virtual-key code, which equals the upper-case
        // ASCII code; for example 'c' becomes 0x43, so SendCtrl('c') sends Ctrl+C.
        byte vk = (byte)char.ToUpperInvariant(key);
        // Ctrl goes down first and comes up last; releasing it before the key would deliver the
        // key without Ctrl.
        keybd_event(VK_CONTROL, 0, 0, 0);
        keybd_event(vk, 0, 0, 0);
        keybd_event(vk, 0, KEYEVENTF_KEYUP, 0);
        keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, 0);
    }

    // Panel gösterilirken Windows Alt menü odağına (File/Edit/View) geçebiliyordu: öne getirmeden önce
    // değiştirici tuşların bırakılmasını BEKLE, sonra öne getir.
    public static async Task ForegroundAfterAltAsync(System.Windows.Forms.Form f, Action? focus = null)
    {
        // Waits at most 1.5 s. The result is ignored, so the form is still brought forward if a
        // modifier is held when time runs out.
        await WaitModifiersUp(1500);
        // Checked after the await because the form may have been closed or hidden during the wait,
        // and reading Handle on a disposed form throws.
        if (f.IsDisposed || !f.Visible) return;
        ForceForeground(f.Handle);
        // The optional focus callback runs only once the form is in front, so focus on a control
        // lands inside the active window.
        focus?.Invoke();
    }

    public static void ForceForeground(nint hwnd)
    {
        // If the window is already in front, nothing is done and no synthetic Alt is sent.
        if (GetForegroundWindow() == hwnd) return;
        if (SetForegroundWindow(hwnd)) return;   // sorunsuz — hızlı yol
        // Reddedildiyse: ön plan iş parçacığına bağlan, Alt vuruşuyla odak kilidini aç, yeniden dene.
        uint pid;
        // Attaching this thread's input to the foreground window's thread shares input state,
        // which lets the retry succeed where the first call was refused; attaching a thread to
        // itself is skipped.
        uint fg = GetWindowThreadProcessId(GetForegroundWindow(), out pid);
        uint self = GetCurrentThreadId();
        if (fg != self) AttachThreadInput(self, fg, true);
        // Presses and releases VK_MENU before the retry. The attach is undone afterwards whether
        // or not the retry worked.
        keybd_event(VK_MENU, 0, 0, 0); keybd_event(VK_MENU, 0, KEYEVENTF_KEYUP, 0);
        SetForegroundWindow(hwnd);
        if (fg != self) AttachThreadInput(self, fg, false);
    }

    // SetWindowPos için en üst Z-sırası.
    public static readonly nint HWND_TOPMOST = (nint)(-1);


    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vKey);
    /// <summary>
    /// The high bit (0x8000) is set while the key is physically down; the low bit, which reflects
    /// earlier presses, is ignored.
    /// </summary>
    public static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
    public const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02, VK_MBUTTON = 0x04, VK_MENU = 0x12;

    /// <summary>Shift/Ctrl/Alt/Win basılıysa bırakılmasını bekle (en çok maxMs); süre dolarsa false.</summary>
    public static async Task<bool> WaitModifiersUp(int maxMs = 1000)
    {
        // TickCount64 does not wrap, so the deadline holds for any uptime. With maxMs 1000 the
        // loop polls about every 15 ms, roughly 67 times, before it gives up.
        long until = Environment.TickCount64 + maxMs;
        while (ModifiersDown()) { if (Environment.TickCount64 >= until) return false; await Task.Delay(15); }
        return true;
    }

    /// <summary>
    /// Checks Shift (0x10), Ctrl (0x11), Alt and both Windows keys (0x5B, 0x5C); any one of them
    /// held keeps WaitModifiersUp waiting.
    /// </summary>
    static bool ModifiersDown() => (Down(0x10) || Down(0x11) || Down(VK_MENU) || Down(0x5B) || Down(0x5C));

    // keybd_event (user32).
    const uint KEYEVENTF_KEYUP = 0x2;
    [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, nint extra);
    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize, dwTime; }

    /// <summary>
    /// Mirrors the Win32 layout field by field; cbSize must be set to the struct size before
    /// GetGUIThreadInfo, or the call fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct GUITHREADINFO
    {
        public int cbSize, flags;
        public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
        public RECT rcCaret;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    // SetForegroundWindow sessizce reddedilir (Win11 odak kilidi) → AttachThreadInput ile yeniden dene.

    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint a, uint b, bool attach);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint hwnd, System.Text.StringBuilder sb, int max);
    [DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO info);
    [DllImport("user32.dll")] static extern bool IsChild(nint parent, nint child);

    public static bool FocusWithin(nint root)
    {
        // Thread 0 asks for the foreground thread's GUI state, so this checks focus in whatever
        // window is active, not just in this process.
        var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        if (!GetGUIThreadInfo(0, ref info) || info.hwndFocus == nint.Zero) return false;
        // True when the focused window is root itself or any descendant of root; no focus at all
        // gives false.
        return info.hwndFocus == root || IsChild(root, info.hwndFocus);
    }
    public static bool MovingWindow()
    {
        const int KBF_MOVESIZELOOP = 2;   // kullanıcı pencere taşırken
        var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        uint pid;
        // Reads the GUI state of the foreground window's thread. Either the move/size-loop flag or
        // a non-zero hwndMoveSize counts as a drag in progress, and a failed call gives false.
        return GetGUIThreadInfo(GetWindowThreadProcessId(GetForegroundWindow(), out pid), ref info)
               && ((info.flags & KBF_MOVESIZELOOP) != 0 || info.hwndMoveSize != nint.Zero);
    }
    /// <summary>
    /// Taps one key: a press, then a release, where 0x2 is KEYEVENTF_KEYUP.
    /// </summary>
    public static void Key(byte vk) { keybd_event(vk, 0, 0, 0); keybd_event(vk, 0, 0x2, 0); }
    public static nint MonitorAt(Point p)
    {
        var pt = new POINT { X = p.X, Y = p.Y };
        // Nearest-monitor mode means a point between or outside monitors still gets a handle.
        return MonitorFromPoint(pt, 2); // MONITOR_DEFAULTTONEAREST
    }
    // Noktanın monitöründeki DPI ölçeği (1.0=%100, 1.25=%125…).
    public static double ScaleAt(Point p)
    {
        try
        {
            // The scale is effective DPI divided by 96; for example, 144 DPI gives 1.5. A failed
            // call, a zero DPI, or a missing shcore.dll (caught below) all fall back to 1.0.
            if (GetDpiForMonitor(MonitorAt(p), 0, out uint dx, out _) == 0 && dx > 0)
                return dx / 96.0;   // MDT_EFFECTIVE_DPI
        }
        catch { }
        return 1.0;
    }
    [DllImport("user32.dll")] static extern nint MonitorFromPoint(POINT pt, uint flags);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    // Tam ekran tespiti — SHQueryUserNotificationState API'si
    [DllImport("shell32.dll")]
    static extern int SHQueryUserNotificationState(out int state);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    static extern nint GetShellWindow();

    [DllImport("user32.dll")]
    static extern nint GetDesktopWindow();

    [DllImport("user32.dll")]
    static extern bool GetClientRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    static extern bool IsZoomed(nint hwnd);

    /// <summary>Ön plandaki pencere bu ekranı TAMAMEN kaplıyor mu — D3D tam ekran ve sunum modu da
    ///  sayılır; masaüstü, görev çubuğu ve başlıklı pencereler sayılmaz.</summary>
    public static bool FullscreenOn(Rectangle screenBounds, nint self)
    {
        try
        {
            // The shell-reported states 3 and 4 decide the answer at once, before any window
            // checks.
            if (SHQueryUserNotificationState(out int state) == 0 && (state is 3 or 4)) return true;   // D3D tam ekran / sunum modu
            nint fg = GetForegroundWindow();
            // The caller's own window, the shell window and the desktop never count as fullscreen
            // apps.
            if (fg == nint.Zero || fg == self || fg == GetShellWindow() || fg == GetDesktopWindow()) return false;
            if (!GetWindowRect(fg, out var rect)) return false;
            string cls = ClassName(fg);
            if (cls == "WorkerW" || cls == "Progman" || cls == "Shell_TrayWnd") return false;
            // Index -16 reads the window style. When both caption bits are set the window has a
            // title bar, so even a maximized ordinary window is rejected here.
            if ((GetWindowLong(fg, -16) & 0xC00000) == 0xC00000) return false;   // başlıklı/çerçeveli
            // The window must reach every edge of the screen, and overhanging is allowed; for
            // example, window (-8,-8,1928,1088) covers screen (0,0,1920,1080).
            return rect.Left <= screenBounds.Left && rect.Top <= screenBounds.Top
                && rect.Right >= screenBounds.Right && rect.Bottom >= screenBounds.Bottom;
        }
        catch { return false; }
    }

    /// <summary>Tam ekran Direct3D uygulaması çalışıyor mu (QUNS_RUNNING_D3D_FULL_SCREEN).</summary>
    public static bool D3DFullscreen
    { get { return SHQueryUserNotificationState(out int s) == 0 && s == 3; } }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(nint hwnd, System.Text.StringBuilder text, int max);

    /// <summary>Ön plan pencere başlığı (yoksa boş).</summary>
    public static string ForegroundTitle()
    {
        nint fg = GetForegroundWindow();
        if (fg == nint.Zero) return "";
        // Titles longer than the 512-character buffer are cut, and a zero length or a failed call
        // both give an empty string.
        var sb = new System.Text.StringBuilder(512);
        return GetWindowText(fg, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    /// <summary>Ön plan penceresinin süreç kimliği (yoksa 0).</summary>
    public static uint ForegroundPid()
    {
        nint fg = GetForegroundWindow();
        // GetWindowThreadProcessId returns 0 on failure; pid is then ignored and 0 is returned.
        return fg == nint.Zero ? 0 : GetWindowThreadProcessId(fg, out uint pid) != 0 ? pid : 0;
    }

    /// <summary>Maksimize VE başlıksız ön plan penceresi bu ekranda mı — çerçevesiz oyun/film penceresi.</summary>
    public static bool MaximizedChromeless(Rectangle screenBounds, nint self)
    {
        try
        {
            nint fg = GetForegroundWindow();
            // Needs a maximized foreground window, other than self, whose bounds can be read; any
            // failed test returns false at once.
            if (fg == nint.Zero || fg == self || !IsZoomed(fg) || !GetWindowRect(fg, out var rect))
                return false;
            if ((GetWindowLong(fg, -16) & 0xC00000) == 0xC00000) return false;   // başlıklı/çerçeveli
            string cls = ClassName(fg);      // pencere-masaüstü genelde maksimize + çerçevesiz
            if (cls == "WorkerW" || cls == "Progman" || cls == "Shell_TrayWnd") return false;
            // Tests the window's centre instead of full coverage, because a maximized window's
            // rect can overhang its monitor. For example, rect (1912,-8,3848,1088) has centre
            // (2880,540), which lies on a screen starting at x=1920.
            return screenBounds.Contains((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2);
        }
        catch { return false; }
    }

    [DllImport("user32.dll")] static extern int GetWindowLong(nint hwnd, int index);

    // Ön plan pencerenin merkezi ekran koordinatında.
    public static Point? ForegroundCenter()
    {
        nint fg = GetForegroundWindow();
        // Integer division rounds the centre toward zero. The result is null when there is no
        // foreground window or its rect can't be read.
        return fg != nint.Zero && GetWindowRect(fg, out var r) ? new Point((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2) : null;
    }

    // Ön plan pencerenin CLIENT boyutu.
    public static Size? ForegroundClientSize()
    {
        nint fg = GetForegroundWindow();
        // A client rect starts at (0,0), so Right and Bottom are the width and height. A zero
        // size, as for a minimized window, gives null.
        return fg != nint.Zero && GetClientRect(fg, out var r) && r.Right > 0 && r.Bottom > 0
            ? new Size(r.Right, r.Bottom) : null;
    }

    // Genel kısayollar ve pano dinleyicisi.
    public const int WM_HOTKEY = 0x0312, WM_CLIPBOARDUPDATE = 0x031D;
    // Pencere taşıma/boyutlandırma bitti.
    public const int WM_EXITSIZEMOVE = 0x0232;
    /// <summary>
    /// These flags are OR-ed together for RegisterHotKey. MOD_NOREPEAT stops auto-repeat from
    /// firing WM_HOTKEY again while the keys stay held.
    /// </summary>
    public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] public static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] public static extern bool RemoveClipboardFormatListener(nint hwnd);
    /// <summary>
    /// The number changes with each clipboard change, so comparing two readings shows whether the
    /// clipboard changed in between.
    /// </summary>
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();

    // Z-sırası / konum — odak almadan.
    public const uint SWP_NOMOVE = 0x2, SWP_NOSIZE = 0x1, SWP_NOACTIVATE = 0x10;
    /// <summary>
    /// With SWP_NOMOVE and SWP_NOSIZE the coordinates are ignored, and SWP_NOACTIVATE changes the
    /// Z-order without taking focus.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int w, int h, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);


    /// <summary>Son kullanıcı girdisinden beri geçen süre (GetLastInputInfo).</summary>
    public static TimeSpan IdleTime
    {
        get
        {
            // cbSize must be set before the call; if the call fails, idle time reads as zero.
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
            // Both counters are 32-bit millisecond ticks, and subtracting as int then casting to
            // uint gives the modulo difference. For example, dwTime 0xFFFFFFF0 (-16 as an int) and
            // TickCount 10 just after the wrap give 26 ms.
            uint ms = (uint)(Environment.TickCount - (int)info.dwTime);   // TickCount sarmasında bile doğru
            return TimeSpan.FromMilliseconds(ms);
        }
    }

    public static string ClassOf(nint hwnd) => ClassName(hwnd);

    static string ClassName(nint hwnd)
    {
        // Names longer than the 128-character buffer are cut. If the call fails, the builder stays
        // empty and an empty string is returned.
        var sb = new System.Text.StringBuilder(128);
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }
}
