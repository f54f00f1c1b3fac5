/*
 * Watches global mouse and keyboard input through low-level hooks on a dedicated thread, and turns
 * certain combinations into app actions: a draw request, a zoom request on left Alt plus wheel-up,
 * an Alt+right-click menu, a spotlight on a left-Alt double tap, and dragging other top-level
 * windows. Refresh reads settings and game state, decides which hooks are wanted, and either
 * starts the hook thread or posts it a sync message. The thread's message loop installs, renews
 * and removes hooks and runs posted side effects. Callbacks decide quickly and swallow events by
 * returning 1. UI work goes to Ui.Post, and window positioning goes to a mover thread woken by an
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Welvavel;

/// <summary>
/// Fare ve klavyeyi düşük düzeyli Win32 kancalarıyla izler: çizim kısayolu, Alt + tekerlekle
/// yakınlaşma, Alt + sağ tık menüsü, sol Alt çift dokunuşla spot ışığı ve kısayolla
/// pencere taşıma. Kancalar kendi mesaj döngüsü olan ayrı bir iş parçacığında çalışır.
/// Yavaş işler (pencere taşıma, arayüz) başka iş parçacıklarına bırakılır; böylece kanca hızlı döner.
/// Oyun sırasında yalnızca çizim kısayolu açık kalabilir.
/// </summary>
static class InputHooks
{
    /// <summary>true iken (ör. oyun çalışırken) kısayollar kapanır; yalnızca çizim açık kalabilir.</summary>
    public static Func<bool> Blocked;

    /// <summary>Alt + sağ tık menüsü; tıklanan nokta ve altındaki pencere.</summary>
    public static Action<System.Drawing.Point, IntPtr> AltMenu;

    /// <summary>Spot ışığı açılsın (true) ya da kapansın (false).</summary>
    public static Action<bool> Spotlight;

    /// <summary>Çizim ("draw") ya da yakınlaşma ("zoom") istendi; ikinci değer isteğin anı.</summary>
    public static Action<string, long> Zoom;

    /// <summary>Çizim/yakınlaşma ekranı şu anda açık mı.</summary>
    public static Func<bool> ZoomOpen;

    /// <summary>Hile koruması olan bir program çalışıyor mu; öyleyse oyunda çizim kancası kurulmaz.</summary>
    public static Func<bool> AntiCheat;

    /// <summary>
    /// Set by Refresh from Blocked. While true, OnMouse stops after the draw gesture and passes
    /// every other mouse event on. It is volatile because the hook thread reads it while Refresh's
    /// caller writes it.
    /// </summary>
    static volatile bool gameOnly;

    /// <summary>
    /// Null means the gesture is off. The mods bit set is read by ModsMatch: bit 1 is left Alt, bit
    /// 2 Ctrl, bit 4 Shift. Button numbers match those computed in DrawGesture and MoveGesture.
    /// </summary>
    static (string key, uint mods, int button)? draw, move;   // button: 0 sol, 1 orta, 4/5 yan düğmeler
    /// <summary>
    /// Non-null means Refresh only posts sync messages. Stop clears it so that a later Refresh
    /// starts a fresh thread.
    /// </summary>
    static Thread thread;
    /// <summary>
    /// Win32 id of the hook thread, set first thing in Loop. It is the target of every
    /// PostThreadMessage here.
    /// </summary>
    static uint threadId;
    /// <summary>
    /// Zero when the hook is not installed.
    /// </summary>
    static IntPtr mouseHook, keyHook;
    /// <summary>
    /// Held in static fields so the garbage collector keeps the delegates alive while native code
    /// holds their function pointers.
    /// </summary>
    static HookProc mouseProc, keyProc;
    /// <summary>
    /// Desired hook state, written by Refresh and read by Sync on the hook thread.
    /// </summary>
    static volatile bool wantMouse, wantKeys;

    // İş parçacığının mesajları.
    const int WM_APP_SYNC = 0x8001;
    /// <summary>
    /// Like WM_APP_SYNC, these sit in the WM_APP range (0x8000 and up) that Windows leaves to
    /// applications; Loop's switch handles them.
    /// </summary>
    const int WM_APP_RDOWN = 0x8003;     // yutulan sağ basışı geri ver
    const int WM_APP_MASK = 0x8004;      // Alt ile menüyü önle
    const int WM_APP_FRONT = 0x8005;     // taşınan pencereyi öne getir

    /// <summary>
    /// Non-zero while a drag is active. The hook thread writes it and the mover thread reads it;
    /// button release, the 120 s timeout or an exception in OnMouse clears it.
    /// </summary>
    static IntPtr drag;                  // taşınan pencere
    static long dragAt;                  // taşımanın başladığı an
    static long zoomAt;                  // son yakınlaşma isteğinin anı
    static Thread mover;
    /// <summary>
    /// Only the first SetWindowPos of each drag is traced.
    /// </summary>
    static bool dragTraced;
    /// <summary>
    /// dragOff is the cursor's offset from the window's top-left corner, and dragTo the latest
    /// cursor position. MoveNow places the window at dragTo minus dragOff.
    /// </summary>
    static POINT dragOff, dragTo;
    static bool mPending;                // çizim düğmesinin basışı yutuldu; bırakışı da yutulacak
    static bool rPending;                // Alt + sağ basış yutuldu, henüz sürüklenmedi (menü noktası)
    static POINT rAt;
    /// <summary>
    /// A release ends the drag only if it comes from this same button.
    /// </summary>
    static int dragButton;               // taşımayı başlatan düğme

    // Spot ışığı: sol Alt'a kısa dokunup hemen yeniden basınca açılır, bırakınca kapanır
    // (ikinci basış kısaysa bir sn daha açık kalır). Araya başka tuş ya da tıklama girerse sayılmaz.
    static bool altHeld, cleanTap, spotOn;
    /// <summary>
    /// Goes 0 to 1 when a clean short tap is released, and 1 to 2 when left Alt is pressed again
    /// within 450 ms.
    /// </summary>
    static int stage;                        // 0 boş, 1 ilk dokunuş, 2 açık
    static long altDownAt, tapUpAt, secondAt;
    static volatile int spotSeq;             // gecikmeli kapatmayı geçersiz kılmak için sayaç

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", SetLastError = true)]
    static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr mod, uint thread);
    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
    static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
    static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle")]
    static extern IntPtr GetModuleHandle(string name);
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    static extern uint GetCurrentThreadId();
    /// <summary>
    /// Returns int because GetMessage can return -1 on error as well as 0 on WM_QUIT.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetMessage")]
    static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll", EntryPoint = "PeekMessage")]
    static extern bool PeekMessage(out MSG msg, IntPtr hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll", EntryPoint = "PostThreadMessage")]
    static extern bool PostThreadMessage(uint thread, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "SetTimer")]
    static extern IntPtr SetTimer(IntPtr hwnd, IntPtr id, uint ms, IntPtr fn);
    [DllImport("user32.dll", EntryPoint = "KillTimer")]
    static extern bool KillTimer(IntPtr hwnd, IntPtr id);
    [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
    static extern IntPtr WindowFromPoint(POINT pt);
    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "IsZoomed")]
    static extern bool IsZoomed(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")]
    static extern bool GetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT wp);
    [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
    static extern bool ShowWindowAsync(IntPtr hwnd, int cmd);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
    static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "SendInput")]
    static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr hwnd, System.Text.StringBuilder name, int max);
    [DllImport("kernel32.dll", EntryPoint = "OpenProcess")]
    static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    static extern bool CloseHandle(IntPtr h);
    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
    static extern bool GetTokenInformation(IntPtr token, int cls, IntPtr info, int len, out int needed);
    [DllImport("advapi32.dll", EntryPoint = "GetSidSubAuthorityCount")]
    static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);
    [DllImport("advapi32.dll", EntryPoint = "GetSidSubAuthority")]
    static extern IntPtr GetSidSubAuthority(IntPtr sid, uint index);

    // Kendi gönderdiğimiz olaylar kancaya geri gelir; bu işaretle tanınıp geçilir.
    static readonly IntPtr Mark = new(0x44415645);
    /// <summary>
    /// Read once when the type initializes. When set, injected input is processed and Trace writes
    /// to the log.
    /// </summary>
    static readonly bool TestInput = Environment.GetEnvironmentVariable("WELVAVEL_INPUT_TEST") == "1";
    /// <summary>
    /// Auto-reset, so several moves between wakeups collapse into one MoveNow that uses the latest
    /// dragTo.
    /// </summary>
    static readonly AutoResetEvent moveSignal = new(false);

    // Masaüstü, görev çubuğu, menüler gibi taşınmaması gereken kabuk pencereleri.
    static readonly HashSet<string> ShellClasses = new(StringComparer.Ordinal)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "#32768",
        "Windows.UI.Core.CoreWindow", "XamlExplorerHostIslandWindow",
        "TopLevelWindowForOverflowXamlIsland", "NotifyIconOverflowWindow",
    };

    /// <summary>
    /// Keyed by process id and stamped with TickCount64. Elevated treats entries older than 30 s as
    /// stale and empties the whole map once it passes 200 entries.
    /// </summary>
    static readonly Dictionary<uint, (bool high, long at)> elevated = new();   // süreç → bizden yüksek mi, ne zaman bakıldı
    /// <summary>
    /// Stays -1 until the first Elevated call reads this process's own integrity level.
    /// </summary>
    static int ownLevel = -1;

    /// <summary>Ayarlara ve oyun durumuna göre hangi kancaların gerektiğini belirler;
    /// kanca iş parçacığını açar, eşitler ya da durdurur.</summary>
    public static void Refresh()
    {
        var cfg = SettingsStore.Current;
        bool blocked = Blocked?.Invoke() ?? false;
        // Takes the first candidate binding of the "draw" shortcut. First throws if Hotkeys.All
        // has no such key, and [0] needs at least one candidate.
        draw = cfg.HotkeyDrawOn ? Hotkeys.ParseMouse(Hotkeys.Candidates(cfg, Hotkeys.All.First(d => d.Key == "draw"))[0]) : null;
        move = cfg.AltDrag ? Hotkeys.ParseMouse(Hotkeys.Candidates(cfg, Hotkeys.All.First(d => d.Key == "move"))[0]) : null;
        // Oyunda yalnızca çizim kısayolu; hile koruması varsa o da yok.
        bool oGame  = blocked && draw != null && cfg.DrawInGames && AntiCheat?.Invoke() != true;
        // Because && binds tighter than ||, !blocked gates only the feature group. Example:
        // blocked, draw set, DrawInGames on, AntiCheat false gives oGame true, so wm is true even
        // with every other feature off.
        bool wm = ((move != null) || cfg.AltMenu || cfg.HotkeyZoomOn || (draw != null) || cfg.Spotlight) && !blocked || oGame;
        // The keyboard hook serves only the spotlight, which never runs while blocked.
        bool wk = cfg.Spotlight && !blocked;

        // The previous game state is kept so a change can be logged even when the hook set stays
        // the same.
        bool wasGame = gameOnly;
        gameOnly = blocked;

        // Nothing needs posting when the thread is running and the wanted hooks are unchanged.
        // gameOnly is already updated, and OnMouse reads it on the next event without a sync.
        if (thread != null && wm == wantMouse && wk == wantKeys) { if (wasGame != gameOnly && wm) Log.Write("kanca", gameOnly ? "oyunda: yalnızca çizim kısayolu" : "oyun bitti: bütün kısayollar"); return; }
        wantMouse = wm; wantKeys = wk;
        // Dropping the keyboard hook ends any spotlight, since no Alt release would reach this
        // code to turn it off.
        if (!wk) SpotEnd();

        if (wantMouse || wantKeys)
        {
            // A new thread is started, and Refresh waits up to 2 s for Loop to finish its first
            // Sync. If that wait times out, the log line can report hooks as absent even though
            // they are installed later.
            if (thread == null)
            {
                // Kancalar kurulana dek bekle, sonra durumu günlüğe yaz.
                using var ready = new ManualResetEventSlim();
                thread = new Thread(() => Loop(ready)) { IsBackground = true, Name = "Welvavel fare ve klavye" };
                thread.Start();
                ready.Wait(2000);
                Log.Write("kanca", $"açık (fare: {(mouseHook != IntPtr.Zero ? "evet" : "hayır")}, klavye: {(keyHook != IntPtr.Zero ? "evet" : "hayır")}{(gameOnly ? "; oyunda: yalnızca çizim kısayolu" : "")})");
            }
            else PostThreadMessage(threadId, WM_APP_SYNC, IntPtr.Zero, IntPtr.Zero);
        }
        else Stop();
    }

    /// <summary>
    /// Clears thread before posting quit. WM_QUIT makes GetMessage return 0, so Loop leaves its
    /// loop and unhooks. Join waits at most 1 s.
    /// </summary>
    public static void Stop()
    {
        var t = thread;
        if (t == null) return;
        thread = null;
        PostThreadMessage(threadId, 0x0012 /*WM_QUIT*/, IntPtr.Zero, IntPtr.Zero);
        t.Join(1000);
        Log.Write("kanca", "kapalı");
    }

    // --- Kanca iş parçacığı --------------------------------------------------

    static void Loop(ManualResetEventSlim ready)
    {
        // Stored before anything else so messages posted later reach this thread.
        threadId = GetCurrentThreadId();
        // Peeking forces Windows to create this thread's message queue; without a queue,
        // PostThreadMessage to the thread fails.
        PeekMessage(out _, IntPtr.Zero, 0, 0, 0);

        // Assigned before Sync, which passes them to SetWindowsHookEx.
        mouseProc = OnMouse;
        keyProc = OnKey;
        // Low-level hooks are called on the thread that installed them, and that thread must pump
        // messages, hence the GetMessage loop below.
        Sync(false);
        // Signalled only after the first Sync, so Refresh logs the real hook handles.
        ready.Set();

        var tid = SetTimer(IntPtr.Zero, IntPtr.Zero, 60000, IntPtr.Zero);   // Windows yavaş kalan kancayı sessizce kaldırabilir; dakikada bir yeniden kur
        // Exits on WM_QUIT (0) or on error (-1).
        while (GetMessage(out var m, IntPtr.Zero, 0, 0) > 0)
        {
            switch (m.message)
            {
                // With a null window, WM_TIMER lands in this thread's queue. Each tick reinstalls
                // every wanted hook through renew.
                case 0x0113: Sync(true); continue;                         // WM_TIMER
                case WM_APP_SYNC: Sync(false); continue;
                // The replayed press carries Mark, so OnMouse passes it. The real release then
                // follows normally and the target sees an ordinary right-drag.
                case WM_APP_RDOWN: SendMouse(0x8); continue;               // yutulan sağ basışı geri ver (MOUSEEVENTF_RIGHTDOWN)
                case WM_APP_MASK: MaskAlt(); continue;                     // Alt ile menü açılmasın
                // Runs on this thread after the callback has returned. It does nothing if the drag
                // has already ended.
                case WM_APP_FRONT: if (drag != IntPtr.Zero) SetForegroundWindow(drag); continue;
            }
        }
        // Cleanup after the loop exits. Drag and the pending right press are reset so a restarted
        // thread does not continue a stale gesture.
        KillTimer(IntPtr.Zero, tid);
        if (mouseHook != IntPtr.Zero) UnhookWindowsHookEx(mouseHook);
        if (keyHook != IntPtr.Zero) UnhookWindowsHookEx(keyHook);
        mouseHook = keyHook = IntPtr.Zero;
        drag = IntPtr.Zero; rPending = false;
    }

    /// <summary>
    /// renew is true only from the timer tick.
    /// </summary>
    static void Sync(bool renew)
    {
        SyncHook(ref mouseHook, wantMouse, 14 /*WH_MOUSE_LL*/, mouseProc, renew);
        SyncHook(ref keyHook, wantKeys, 13 /*WH_KEYBOARD_LL*/, keyProc, renew);
    }

    /// <summary>Kancayı gerekiyorsa kurar (renew ile yeniden), gerekmiyorsa kaldırır.
    /// Yeni kanca kurulamazsa eskisi yerinde kalır.</summary>
    static void SyncHook(ref IntPtr hook, bool want, int id, HookProc proc, bool renew)
    {
        // If wanted and missing, install. If wanted with renew, install a new hook, then remove
        // the old one. If unwanted and present, remove. Otherwise do nothing.
        // GetModuleHandle(null) is the executable's module, and thread 0 makes the hook global.
        if (want && (hook == IntPtr.Zero || renew))
        {
            var h = SetWindowsHookEx(id, proc, GetModuleHandle(null), 0);
            if (h != IntPtr.Zero)
            {
                // The old hook is removed only after the new one succeeds, so a failed renew never
                // leaves input unwatched.
                if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
                hook = h;
            }
        }
        else if (!want && hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }
    }

    // --- Fare ----------------------------------------------------------------

    static nint OnMouse(int code, nint wParam, nint lParam)
    {
        try
        {
            // A negative code must be passed on unprocessed.
            if (code < 0) return CallNextHookEx(mouseHook, code, wParam, lParam);
            var m = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            // Bit 0 of flags is LLMHF_INJECTED. Software-generated clicks are ignored unless
            // WELVAVEL_INPUT_TEST=1, so test tools can drive the gestures.
            if ((m.flags & 1) != 0 && !TestInput) return CallNextHookEx(mouseHook, code, wParam, lParam);    // yazılımla üretilen
            // Skips events this code injected itself, such as the replayed right press, so they
            // are never swallowed a second time.
            if (m.extra == Mark) return CallNextHookEx(mouseHook, code, wParam, lParam);
            var s = SettingsStore.Current;

            switch ((int)wParam)
            {
                // Any button press or wheel turn cancels a pending Alt tap, because cleanTap false
                // means the Alt release will not count. Example: Alt down, click, Alt up does not
                // reach stage 1. A wheel turn leaves a lit spotlight on; other presses end it.
                case 0x0201: case 0x0204: case 0x0207: case 0x020A /*tekerlek*/: case 0x020B /*yan düğme*/:
                    cleanTap = false;
                    if (stage == 1) stage = 0;
                    if (spotOn && (int)wParam != 0x020A) SpotEnd();
                    break;
            }

            // Checked before gameOnly so drawing still works in games. Returning 1 keeps the event
            // from the target window and from later hooks.
            if (DrawGesture((int)wParam, m)) return 1;
            if (gameOnly) return CallNextHookEx(mouseHook, code, wParam, lParam);           // oyunda yalnızca çizim kısayolu
            if (MoveGesture((int)wParam, m)) return 1;

            switch ((int)wParam)
            {
                // During a drag, each move records the cursor and wakes the mover. The move event
                // itself still passes on.
                case 0x0200:                                            // hareket
                    if (drag != IntPtr.Zero)
                    {
                        dragTo = m.pt;
                        moveSignal.Set();
                    }
                    else if (rPending && (Math.Abs(m.pt.X - rAt.X) > 6 || Math.Abs(m.pt.Y - rAt.Y) > 6))
                    {
                        // Moving more than 6 px on either axis turns a pending Alt+right press
                        // into a normal right-drag. Example: a press at (100,100) and a move to
                        // (107,100) gives 7 > 6, so the press is replayed.
                        rPending = false;
                        PostThreadMessage(threadId, WM_APP_RDOWN, IntPtr.Zero, IntPtr.Zero);
                    }
                    break;
                case 0x0204:                                            // sağ tık
                    // A right press with only left Alt held, over a foreign window, is swallowed
                    // and kept pending. WM_APP_MASK keeps the Alt release from opening a menu bar.
                    if (s.AltMenu && OnlyLeftAlt() && !Ours(WindowFromPoint(m.pt)))
                    {
                        rPending = true; rAt = m.pt;
                        PostThreadMessage(threadId, WM_APP_MASK, IntPtr.Zero, IntPtr.Zero);
                        return 1;
                    }
                    break;
                case 0x0205:                                            // sağ bırakıldı
                    // A release while still pending opens the menu at the release point for the
                    // window under it. The release is swallowed too, so the target never sees
                    // either half.
                    if (rPending)
                    {
                        rPending = false;
                        var p = m.pt; var under = WindowFromPoint(p);
                        Ui.Post(() => AltMenu?.Invoke(new(p.X, p.Y), under));
                        return 1;
                    }
                    break;
                case 0x020A:   // tekerlek: yalnız sol Alt + yukarı yakınlaştırır
                    // The high word of mouseData is the signed wheel delta, and positive means
                    // wheel-up. Nothing happens while the zoom screen is open or over this
                    // process's own windows.
                    if (s.HotkeyZoomOn && (short)(m.mouseData >> 16) > 0 && OnlyLeftAlt()
                        && ZoomOpen?.Invoke() != true
                        && !Ours(WindowFromPoint(m.pt)))
                    {
                        // Art arda kaydırmada tek istek.
                        if (Environment.TickCount64 - zoomAt > 800)
                        {
                            // Throttled to one request per 800 ms. Example: zoomAt 1000 and a tick
                            // at 1500 gives no new request, while a tick at 1900 sends one. The
                            // scroll is swallowed either way.
                            var at = zoomAt = Environment.TickCount64;
                            Ui.Post(() => Zoom?.Invoke("zoom", at));
                        }
                        PostThreadMessage(threadId, WM_APP_MASK, IntPtr.Zero, IntPtr.Zero);
                        return 1;
                    }
                    break;
            }
        }
        catch { rPending = false; mPending = false; drag = IntPtr.Zero; }

        // Reached for every event not swallowed, including after an exception. The catch clears
        // the pending right press, the draw release and the drag, so later events are not
        // swallowed on stale state.
        return CallNextHookEx(mouseHook, code, wParam, lParam);
    }

    /// <summary>Çizim kısayolu (değiştirici + orta ya da yan düğme): basışta çizimi ister ve
    /// olayı yutar; aynı düğmenin bırakışı da yutulur.</summary>
    static bool DrawGesture(int msg, MSLLHOOKSTRUCT m)
    {
        if (draw is not { } d) return false;
        var (_, drawMods, drawBtn) = d;
        // Middle maps to 1. An X button maps to 4 when the high word of mouseData is 1 (XBUTTON1),
        // otherwise 5. Left, right and wheel map to 0, which is never a draw button.
        int b = msg switch
        {
            0x0207 or 0x0208 => 1,                                   // orta
            0x020B or 0x020C => m.mouseData >> 16 == 1 ? 4 : 5,      // yan düğmeler
            _ => 0
        };
        if (b == 0 || b != drawBtn) return false;
        if (msg is 0x0207 or 0x020B)
        {
            // Refused when modifiers differ, or when the click lands on this process's window
            // while the zoom screen is closed. With the screen open, clicks on it still count.
            if (!ModsMatch(drawMods) || (ZoomOpen?.Invoke() != true && Ours(WindowFromPoint(m.pt)))) return false;
            // Marks the matching release to be swallowed as well, so the target never sees a
            // release without its press.
            mPending = true;
            // Alt is masked only when the shortcut includes Alt (bit 1).
            if ((drawMods & 1) != 0) PostThreadMessage(threadId, WM_APP_MASK, IntPtr.Zero, IntPtr.Zero);
            long at = Environment.TickCount64;
            Ui.Post(() => Zoom?.Invoke("draw", at));
            return true;
        }
        // A release is swallowed only if its press was. Matching is by button number alone.
        if (!mPending) return false;
        mPending = false;
        return true;
    }

    static bool MoveGesture(int msg, MSLLHOOKSTRUCT m)
    {
        // Same mapping as DrawGesture, plus left as 0. Right and wheel map to -1 and are ignored.
        int b = msg switch
        {
            0x0201 or 0x0202 => 0,                                   // sol
            0x0207 or 0x0208 => 1,                                   // orta
            0x020B or 0x020C => m.mouseData >> 16 == 1 ? 4 : 5,      // yan düğmeler
            _ => -1
        };
        if (b < 0) return false;
        if (msg is 0x0202 or 0x0208 or 0x020C)
        {
            // Only the button that started the drag ends it. Its release is swallowed because its
            // press was.
            if (drag == IntPtr.Zero || b != dragButton) return false;
            drag = IntPtr.Zero;
            return true;
        }
        if (move is not { } mv || b != mv.button) return false;
        // Diagnostic only, in test mode while Alt (VK_MENU, 0x12) reads as down.
        if (TestInput && Native.Down(0x12))
            Trace($"taşıma tuşu ({mv.key}), Alt: sol {Native.Down(0xA4)} sağ {Native.Down(0xA5)}");
        // The press is swallowed only when BeginDrag accepts the window.
        if (!ModsMatch(mv.mods) || !BeginDrag(m.pt)) return false;
        dragButton = b;
        return true;
    }

    static bool ModsMatch(uint mods)
    {
        // If mods bit 1 is set, left Alt must be down and right Alt up; otherwise no Alt may be
        // down. Ctrl and Shift must match bits 2 and 4 exactly. Example: mods 3 means left Alt
        // plus Ctrl, with no Shift and no Win.
        if (Native.Down(0x5B) || Native.Down(0x5C)) return false;   // Win basılıyken hiçbiri
        if ((mods & 1) != 0 ? !Native.Down(0xA4) || Native.Down(0xA5) : Native.Down(0x12)) return false;
        return Native.Down(0x11) == ((mods & 2) != 0) && Native.Down(0x10) == ((mods & 4) != 0);
    }

    /// <summary>Yalnız sol Alt basılı; Ctrl, Shift, Win ve sağ Alt değil.</summary>
    static bool OnlyLeftAlt() => Native.Down(0xA4) && !Native.Down(0xA5) && !Native.Down(0x11) && !Native.Down(0x10) && !Native.Down(0x5B) && !Native.Down(0x5C);

    static bool Ours(IntPtr hwnd)
    {
        // Flag 2 is GA_ROOT. Without a root, the window itself is used. The result is true when
        // its owning process id equals this process's id.
        var root = GetAncestor(hwnd, 2);
        GetWindowThreadProcessId(root == IntPtr.Zero ? hwnd : root, out var pid);
        return (int)pid == Environment.ProcessId;
    }

    static void Trace(string text)
    {
        // Posted to the UI thread, so logging never runs inside the hook callback.
        if (TestInput) Ui.Post(() => Log.Write("kanca", text));
    }

    // --- Pencere taşıma ------------------------------------------------------

    /// <summary>Tıklanan üst pencereyi taşımaya başlar. Kabuk pencereleri, ekranı kaplayanlar ve
    /// bizden yüksek bütünlükteki (yönetici) süreçlerin pencereleri atlanır. Büyütülmüş pencere
    /// önce eski boyutuna getirilir; imleç başlıkta aynı oranda kalır.</summary>
    static bool BeginDrag(POINT pt)
    {
        var hwnd = GetAncestor(WindowFromPoint(pt), 2);   // GA_ROOT
        if (hwnd == IntPtr.Zero || Ours(hwnd) || IsIconic(hwnd) || !IsWindowVisible(hwnd))
        { Trace("taşıma: pencere yok ya da Welvavel'in"); return false; }
        // ClassOf returns "" on failure, which is not in ShellClasses, so an unreadable class does
        // not block the drag.
        if (ShellClasses.Contains(ClassOf(hwnd))) { Trace("taşıma: kabuk penceresi " + ClassOf(hwnd)); return false; }
        if (!GetWindowRect(hwnd, out var r)) return false;
        // A window that covers its whole monitor without being maximized counts as full-screen and
        // is refused. Maximized windows pass and are restored below.
        var screen = System.Windows.Forms.Screen.FromHandle(hwnd).Bounds;
        if (!IsZoomed(hwnd) && r.Left <= screen.Left && r.Top <= screen.Top && r.Right >= screen.Right && r.Bottom >= screen.Bottom)
        { Trace("taşıma: ekranı kaplıyor"); return false; }

        // Yüksek bütünlükteki pencereler bizden gelen taşımayı kabul etmez.
        GetWindowThreadProcessId(hwnd, out var pid);
        if (Elevated(pid)) { Trace($"taşıma: yönetici ya da okunamadı (bütünlük {Integrity(pid)}, Welvavel {ownLevel})"); return false; }

        // Example: a maximized window spans 0 to 1920 and the click is at x=960, so fx is 0.5.
        // With a normal width of 800, dragOff.X is 400. Y is capped at 16 so the cursor stays near
        // the restored title bar. ShowWindowAsync does not wait.
        if (IsZoomed(hwnd))
        {
            var wp = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
            GetWindowPlacement(hwnd, ref wp);
            var width = wp.rcNormalPosition.Right - wp.rcNormalPosition.Left;
            double fx = (pt.X - r.Left) / (double)Math.Max(1, r.Right - r.Left);
            ShowWindowAsync(hwnd, 9 /*SW_RESTORE*/);
            dragOff = new POINT { X = (int)(width * fx), Y = Math.Min(pt.Y - r.Top, 16) };
        }
        else dragOff = new POINT { X = pt.X - r.Left, Y = pt.Y - r.Top };

        // The mover thread is created on the first drag and reused afterwards.
        EnsureMover();
        drag = hwnd;
        dragTo = pt;
        // Start time for the 120 s timeout in MoveNow.
        dragAt = Environment.TickCount64;
        dragTraced = false;
        Trace("taşıma başladı: " + ClassOf(hwnd));
        // Both side effects run on the hook thread after this callback has returned.
        PostThreadMessage(threadId, WM_APP_MASK, IntPtr.Zero, IntPtr.Zero);
        PostThreadMessage(threadId, WM_APP_FRONT, IntPtr.Zero, IntPtr.Zero);
        return true;
    }

    // Pencere konumu kanca iş parçacığında değil, ayrı bir iş parçacığında değişir; kanca hızlı döner.
    static void EnsureMover()
    {
        if (mover != null) return;
        // The catch keeps one failing move from ending the thread, which lives as long as the
        // process.
        mover = new Thread(() => { while (true) { moveSignal.WaitOne(); try { MoveNow(); } catch { } } })
        { IsBackground = true, Name = "Welvavel pencere taşıma" };
        mover.Start();
    }

    static void MoveNow()
    {
        // drag is read once, so a clear from the hook thread mid-call does not change the handle
        // being moved.
        var h = drag;
        if (h == IntPtr.Zero) return;
        // Example: a drag that started at tick 10,000 is dropped at any move after 130,000.
        if (Environment.TickCount64 - dragAt > 120_000) { drag = IntPtr.Zero; return; }   // bırakma olayı düşmüş
        var p = dragTo;
        // The flags keep size and z-order and do not activate, so the zero width and height are
        // ignored.
        bool ok = SetWindowPos(h, IntPtr.Zero, p.X - dragOff.X, p.Y - dragOff.Y, 0, 0, 0x0001 /*SWP_NOSIZE*/ | 0x0004 /*SWP_NOZORDER*/ | 0x0010 /*SWP_NOACTIVATE*/ | 0x0200 /*SWP_NOOWNERZORDER*/);
        if (!dragTraced)
        {
            dragTraced = true;
            // GetLastWin32Error is meaningful because SetWindowPos is declared with SetLastError =
            // true.
            Trace($"taşıma: ilk adım {p.X - dragOff.X},{p.Y - dragOff.Y} sonuç {ok} ({Marshal.GetLastWin32Error()})");
        }
    }

    /// <summary>Alt bırakılınca menü çubuğu açılmasın diye atanmamış bir tuşa (0xE8) bas-bırak gönderir.</summary>
    static void MaskAlt()
    {
        // Builds one key down and one key up.
        var inputs = new INPUT[2];
        inputs[0].type = inputs[1].type = 1;                     // INPUT_KEYBOARD
        inputs[0].u.ki.wVk = inputs[1].u.ki.wVk = 0xE8;
        inputs[1].u.ki.dwFlags = 2;                              // KEYEVENTF_KEYUP
        // Marked, so OnKey skips them and they do not end the spotlight or break an Alt tap.
        inputs[0].u.ki.extra = inputs[1].u.ki.extra = Mark;
        SendInput(2, inputs, Marshal.SizeOf<INPUT>());
    }

    static void SendMouse(uint flags)
    {
        // With zero dx/dy and no move flag, the button event acts at the current cursor position.
        var inputs = new INPUT[1];
        inputs[0].type = 0;                                      // INPUT_MOUSE
        inputs[0].u.mi.dwFlags = flags;
        inputs[0].u.mi.extra = Mark;
        // Marked, so OnMouse passes it instead of treating it as a new gesture.
        SendInput(1, inputs, Marshal.SizeOf<INPUT>());
    }

    static string ClassOf(IntPtr hwnd)
    {
        // The buffer holds up to 128 characters.
        var sb = new System.Text.StringBuilder(128);
        if (GetClassName(hwnd, sb, sb.Capacity) <= 0) return "";
        return sb.ToString();
    }

    /// <summary>Süreç bizden yüksek bütünlükte mi (ya da okunamıyor mu); sonuç 30 sn saklanır.</summary>
    static bool Elevated(uint pid)
    {
        long now = Environment.TickCount64;
        // A cached answer younger than 30 s is reused without opening the process.
        if (elevated.TryGetValue(pid, out var hit) && now - hit.at < 30_000) return hit.high;
        if (ownLevel < 0) ownLevel = Integrity((uint)Environment.ProcessId);
        int level = Integrity(pid);
        // An unreadable level (-1) counts as high, so the window is refused. An equal level is
        // allowed.
        bool high = level < 0 || level > ownLevel;
        if (elevated.Count > 200) elevated.Clear();
        elevated[pid] = (high, now);
        return high;
    }

    /// <summary>Sürecin bütünlük düzeyi (TokenIntegrityLevel RID'i); okunamazsa -1.</summary>
    static int Integrity(uint pid)
    {
        // Limited query rights suffice for reading the token.
        var proc = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, pid);
        if (proc == IntPtr.Zero) return -1;
        try
        {
            if (!OpenProcessToken(proc, 0x8 /*TOKEN_QUERY*/, out var token)) return -1;
            try
            {
                // This call only learns the buffer size; its failure is expected.
                GetTokenInformation(token, 25 /*TokenIntegrityLevel*/, IntPtr.Zero, 0, out int size);
                var buf = Marshal.AllocHGlobal(size);
                try
                {
                    if (!GetTokenInformation(token, 25, buf, size, out _)) return -1;
                    // The TOKEN_MANDATORY_LABEL buffer starts with a SID pointer. The last
                    // subauthority of that SID is the integrity RID, such as 0x2000 for medium and
                    // 0x3000 for high.
                    var sid = Marshal.ReadIntPtr(buf);
                    byte count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                    // With count 1, index 0 is read.
                    return Marshal.ReadInt32(GetSidSubAuthority(sid, count - 1u));
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(proc); }
    }

    // --- Klavye --------------------------------------------------------------

    static nint OnKey(int code, nint wParam, nint lParam)
    {
        try
        {
            // Negative codes are passed on untouched.
            if (code >= 0)
            {
                var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                // Injected keys are skipped unless in test mode; marked keys are always skipped.
                if (((k.flags & 0x10) == 0 || TestInput) && k.extra != Mark)   // 0x10: LLKHF_INJECTED
                {
                    // Alt presses arrive as WM_SYSKEYDOWN. Releases come as WM_KEYUP or
                    // WM_SYSKEYUP and are both treated as not down.
                    bool down = wParam == 0x0100 || wParam == 0x0104;          // WM_KEYDOWN, WM_SYSKEYDOWN
                    long now = Environment.TickCount64;
                    if (k.vkCode == 0xA4)                                      // sol Alt
                    {
                        // altHeld ignores auto-repeat downs while Alt stays held.
                        if (down && !altHeld)
                        {
                            altHeld = true;
                            // Example: a tap released at 1000 and a press at 1300 gives 300 < 450,
                            // so the spotlight turns on. A press at 1500 gives 500 and starts over
                            // as a new tap.
                            if (stage == 1 && now - tapUpAt < 450)
                            {
                                stage = 2;
                                secondAt = now;
                                // Bumping spotSeq cancels any delayed close still pending from an
                                // earlier use.
                                spotSeq++;
                                PostThreadMessage(threadId, WM_APP_MASK, IntPtr.Zero, IntPtr.Zero);
                                if (!spotOn)
                                {
                                    spotOn = true;
                                    Ui.Post(() => Spotlight?.Invoke(true));
                                }
                            }
                            else
                            {
                                // A press that is not a double tap ends any spotlight and starts a
                                // possible new tap.
                                if (stage == 2) SpotEnd();
                                stage = 0;
                                altDownAt = now;
                                cleanTap = true;
                            }
                        }
                        else if (!down)
                        {
                            altHeld = false;
                            if (stage == 2)
                            {
                                stage = 0;
                                // Example: a second press at 2000 released at 2300 gives 300 <
                                // 400, so the spotlight stays one more second. A release at 2500
                                // ends it now.
                                if (now - secondAt < 400)
                                {
                                    // Kısa ikinci basış: ışık bir sn daha açık kalsın.
                                    int seq = ++spotSeq;
                                    // The delayed close runs only if nothing bumped spotSeq in
                                    // between. Any new press or SpotEnd call increments it and
                                    // cancels the close.
                                    Ui.Post(async () =>
                                    {
                                        await Task.Delay(1000);
                                        if (seq == spotSeq) SpotEnd();
                                    });
                                }
                                else SpotEnd();
                            }
                            else if (cleanTap && now - altDownAt < 400)
                            {
                                // Clean means no other key or click came between, and Alt was held
                                // under 400 ms.
                                stage = 1;
                                tapUpAt = now;
                            }
                            else stage = 0;
                        }
                    }
                    else if (down)
                    {
                        // Any other key press spoils the tap and ends the spotlight.
                        cleanTap = false;
                        if (stage != 0 || spotOn) SpotEnd();
                    }
                }
            }
        }
        catch { stage = 0; }
        // Every keyboard event is passed on; only mouse events are ever swallowed.
        return CallNextHookEx(keyHook, code, wParam, lParam);
    }

    static void SpotEnd()
    {
        // While Alt is still held, stage is kept for the release handler.
        if (!altHeld) stage = 0;
        // Always bumped, so even a call while the spotlight is off cancels a pending delayed
        // close.
        spotSeq++;
        if (!spotOn) return;
        spotOn = false;
        Ui.Post(() => Spotlight?.Invoke(false));
    }

    // --- Win32 yapıları -------------------------------------------------------

    delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Layout must match the native INPUT struct, because SendInput checks the size passed in.
    /// </summary>
    struct INPUT
    {
        public uint type;
        public INPUTUNION u;
    }

    /// <summary>
    /// Both members share offset 0. The union takes the size of the larger MOUSEINPUT, which keeps
    /// Marshal.SizeOf&lt;INPUT&gt; equal to the native size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct INPUTUNION
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    /// <summary>
    /// Field order matches the native struct that lParam points to in OnKey.
    /// </summary>
    struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public IntPtr extra;
    }

    struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr extra;
    }

    struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr extra;
    }

    struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public POINT pt;
    }

    /// <summary>
    /// The high word of mouseData holds the wheel delta or the X button number.
    /// </summary>
    struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        public uint mouseData;
        public uint flags;
        public uint time;
        public IntPtr extra;
    }

    struct POINT
    {
        public int X;
        public int Y;
    }

    struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// length must be set before GetWindowPlacement, as BeginDrag does.
    /// </summary>
    struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT min;
        public POINT max;
        public RECT rcNormalPosition;
    }
}
