/*
 * Runs a real-time trace session for the Dxgi and D3d9 providers in a separate helper process and
 * hands present-rate summaries to the parent through the shared map. Run is the helper side: it
 * starts the session, replacing a stale one of the same name, and enables both providers. It pumps
 * events on a background thread into OnEvent, which filters them into `rate`, and every 250 ms
 * writes the top rows until the parent exits. The parent calls Ensure, which relaunches the
 * executable with "--fps <pid>" and turns the child's stdout lines into State; Sample reads the
 * map only while State is "ok".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using static Welvavel.FpsShared;

namespace Welvavel;

/// <summary>
/// Yönetici olmadan FPS: DXGI/D3D9 Present olaylarını ayrı bir kullanıcı süreciyle dinler.
/// Gerçek zamanlı izleme oturumunu Performance Log Users üyeleri açabilir.
/// Süreçler arası yalnız paylaşılan bellekteki özet aktarılır.
/// </summary>
internal static class FpsHelper
{
    /// <summary>
    /// Start, the stale-session retry in Run and Stop all find the session by this name, so a
    /// session left by a crashed helper is stopped and replaced.
    /// </summary>
    const string SessionName = "Welvavel FPS";

    /// <summary>Süreçler arası paylaşım için yerel bellek eşlemesi.</summary>
    const string LocalMap = @"Local\WelvavelFps";

    /// <summary>
    /// Win32 results from StartTraceW that Run tells apart; any other nonzero result is reported as
    /// "error &lt;code&gt;".
    /// </summary>
    const uint ERROR_ALREADY_EXISTS = 183, ERROR_ACCESS_DENIED = 5;
    /// <summary>
    /// Run enables exactly these two providers, and OnEvent compares each record's provider against
    /// them.
    /// </summary>
    static readonly Guid Dxgi = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9"),
        D3d9 = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");

    /// <summary>
    /// Sequential layout follows the native field order, so fields must not be reordered or
    /// resized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WNODE_HEADER
    {
        public uint BufferSize, ProviderId;
        public ulong HistoricalContext;
        public long TimeStamp;
        public Guid Guid;
        public uint ClientContext, Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct EVENT_TRACE_PROPERTIES
    {
        public WNODE_HEADER Wnode;
        public uint BufferSize, MinimumBuffers, MaximumBuffers, MaximumFileSize, LogFileMode, FlushTimer, EnableFlags;
        public int AgeLimit;
        public uint NumberOfBuffers, FreeBuffers, EventsLost, BuffersWritten, LogBuffersLost, RealTimeBuffersLost;
        public nint LoggerThreadId;
        public uint LogFileNameOffset, LoggerNameOffset;
    }

    // Yalnız kullandığımız alanlar.
    [StructLayout(LayoutKind.Explicit, Size = 448)]
    struct EVENT_TRACE_LOGFILE
    {
        /// <summary>
        /// Only these fields are set and all other bytes stay zero; Size fixes the total struct
        /// size passed to OpenTraceW.
        /// </summary>
        [FieldOffset(0)] public nint LogFileName;
        [FieldOffset(8)] public nint LoggerName;
        [FieldOffset(28)] public uint ProcessTraceMode;
        [FieldOffset(424)] public nint EventRecordCallback;
        [FieldOffset(440)] public nint Context;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern uint StartTraceW(out ulong handle, string name, nint props);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern uint ControlTraceW(ulong handle, string name, nint props, uint code);

    [DllImport("advapi32.dll")]
    static extern uint EnableTraceEx2(ulong handle, ref Guid provider, uint control, byte level, ulong anyKeyword, ulong allKeyword, uint timeout, nint parameters);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern ulong OpenTraceW(ref EVENT_TRACE_LOGFILE logfile);


    [DllImport("advapi32.dll")]
    static extern uint ProcessTrace(ulong[] handles, uint count, nint start, nint end);

    [DllImport("advapi32.dll")]
    static extern uint CloseTrace(ulong handle);

    static readonly int PropsSize = Marshal.SizeOf<EVENT_TRACE_PROPERTIES>();

    /// <summary>
    /// The buffer is zeroed first because StructureToPtr writes only the struct, and the 1024 spare
    /// bytes after it hold the logger name at LoggerNameOffset. Wnode.BufferSize covers the whole
    /// allocation, and the caller must free the pointer with FreeHGlobal.
    /// </summary>
    static nint NewProps()
    {
        var size = PropsSize + 1024; // ad için ek alan
        var p = Marshal.AllocHGlobal(size);
        Marshal.Copy(new byte[size], 0, p, size);
        Marshal.StructureToPtr(new EVENT_TRACE_PROPERTIES
        {
            Wnode = new WNODE_HEADER
            {
                BufferSize = (uint)size,
                Flags = 0x00020000, // WNODE_FLAG_TRACED_GUID
                ClientContext = 1,  // QPC saat
            },
            BufferSize = 64,        // KB
            MinimumBuffers = 4, MaximumBuffers = 32,
            LogFileMode = 0x00000110, // gerçek-zaman + ms cinsinden boşaltma zamanlayıcısı
            FlushTimer = 100,
            LoggerNameOffset = (uint)PropsSize,
        }, p, false);
        return p;
    }

    /// <summary>
    /// Stops by name with a zero handle and ignores the result, so calling it when no session
    /// exists does no harm.
    /// </summary>
    static void Stop()
    {
        var p = NewProps();
        try { ControlTraceW(0, SessionName, p, 1 /*STOP*/); }
        finally { Marshal.FreeHGlobal(p); }
    }

    public static int Run(string? parentPid)
    {
        // If parsing fails, parent stays 0 and the loop below never checks for a parent, so the
        // helper runs until it is killed.
        int.TryParse(parentPid, out var parent);
        // Yedeklenmiş konsol kanalı kalmasın; yalnız stdout.
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        stdout.AutoFlush = true;

        var p = NewProps();
        uint rc;
        ulong session;
        try
        {
            rc = StartTraceW(out session, SessionName, p);
            // A session with this name is still running; it is stopped and the start is retried
            // once with the same props.
            if (rc == ERROR_ALREADY_EXISTS)
            {
                Stop();
                rc = StartTraceW(out session, SessionName, p);
            }
        }
        finally { Marshal.FreeHGlobal(p); }

        // Exit codes are 5 for access denied, 2 for a start failure, 3 for an open failure and 0
        // when the parent is gone.
        if (rc == ERROR_ACCESS_DENIED) { stdout.WriteLine("denied"); return 5; }
        if (rc != 0) { stdout.WriteLine("error " + rc); return 2; }

        try
        {
            var dxgi = Dxgi; var d3d = D3d9;
            // Control 1 enables the provider at level 4 with every keyword bit set in the
            // any-mask; the return values are not checked.
            EnableTraceEx2(session, ref dxgi, 1, 4, ulong.MaxValue, 0, 0, nint.Zero);
            EnableTraceEx2(session, ref d3d, 1, 4, ulong.MaxValue, 0, 0, nint.Zero);

            // The static field keeps the delegate reachable while native code holds the pointer
            // made from it.
            callback = OnEvent;
            var name = Marshal.StringToHGlobalUni(SessionName);
            var log = new EVENT_TRACE_LOGFILE
            {
                LoggerName = name,
                ProcessTraceMode = 0x10000100, // REAL_TIME | EVENT_RECORD
                EventRecordCallback = Marshal.GetFunctionPointerForDelegate(callback),
            };
            var trace = OpenTraceW(ref log);
            // OpenTraceW signals failure with ulong.MaxValue; returning here still runs the
            // finally block, which stops the session.
            if (trace == ulong.MaxValue) { stdout.WriteLine("error open " + Marshal.GetLastWin32Error()); return 3; }
            // ProcessTrace blocks while events arrive, so it runs on a background thread that
            // cannot keep the process alive.
            var t = new Thread(() => ProcessTrace([trace], 1, nint.Zero, nint.Zero)) { IsBackground = true };
            t.Start();

            // CreateOrOpen reuses a map of this name if it already exists, so reader and writer
            // share the same memory.
            using var mmf = MemoryMappedFile.CreateOrOpen(LocalMap, FpsShared.Size);
            using var view = mmf.CreateViewAccessor(0, FpsShared.Size);
            // The raw view pointer is adjusted by PointerOffset so that basePtr points at byte 0
            // of the requested view.
            var basePtr = view.SafeMemoryMappedViewHandle.DangerousGetHandle() + (nint)view.PointerOffset;
            // "ok" is sent only after the map is ready, so the parent does not read before the
            // first write can happen.
            stdout.WriteLine("ok");

            while (true)
            {
                // Read rejects data older than 2500 ms, so this 250 ms write interval leaves room
                // for about ten missed writes.
                Thread.Sleep(250);
                if (parent != 0)
                {
                    try
                    {
                        // A lookup that throws, for example when the pid no longer exists, also
                        // ends the loop.
                        if (Process.GetProcessById(parent).HasExited) break;
                    }
                    catch { break; }
                }
                // Rows are sorted by fps so that the busiest processes survive the cut to
                // MaxEntries.
                var rows = rate.Rates().OrderByDescending(r => r.Fps).Take(MaxEntries).ToList();
                FpsShared.Write(basePtr, rows);
            }
            // Closing the trace lets ProcessTrace return on the background thread.
            CloseTrace(trace);
        }
        finally
        {
            // Çift kayıtçı durumunda gidecek kanal kalmasın.
            Stop();
        }
        return 0;
    }

    /// <summary>ProcessTrace iş parçacığında her olay için çağrılır.</summary>
    static void OnEvent(nint rec)
    {
        try
        {
            // Reads the 16-bit field at byte 40 of the record and the provider GUID at byte 24;
            // only values 42 or 55 from Dxgi and 1 from D3d9 reach rate.
            var opcode = (ushort)Marshal.ReadInt16(rec, 40);
            var provider = Marshal.PtrToStructure<Guid>(rec + 24);
            var dxgiEvent = provider == Dxgi && (opcode == 42 || opcode == 55);
            if (!dxgiEvent && !(provider == D3d9 && opcode == 1)) return;
            // Called on the ProcessTrace thread, while the main loop reads rate.Rates() on its own
            // thread.
            rate.Add(rec);
        }
        catch
        {
            // Geri çağrıdan çıkan her istisna işlemi öldürür.
        }
    }

    /// <summary>
    /// Parent-side state: the child process and the time and count used by Ensure's restart limit.
    /// </summary>
    static Process? helper;
    static long startedAt;
    static int restarts;
    /// <summary>
    /// Takes the values "off", "starting", "ok", "error" and "denied", set by Ensure, its reader
    /// task, Shutdown and Retry.
    /// </summary>
    public static string State { get; private set; } = "off";

    /// <summary>FPS açıkken yardımcı süreci başlatır, kapalıyken sonlandırır.</summary>
    public static void Ensure(bool on)
    {
        if (!on) { Shutdown(); return; }
        // "denied" blocks relaunching until Retry clears it.
        if (helper is { HasExited: false } || State == "denied") return;
        // 10 dakika içinde en fazla 3 yeniden başlatma.
        if (restarts >= 3 && Time.NowMs - startedAt < 600_000) return;
        // The window counts from the last start. For example, starts at minutes 0, 1 and 2 give
        // restarts 3, so a call at minute 5 returns early, while a call at minute 13 (more than
        // 600000 ms after the last start) resets the count to 1.
        restarts = Time.NowMs - startedAt > 600_000 ? 1 : restarts + 1;
        startedAt = Time.NowMs;
        try
        {
            // Passes this process id after "--fps", the kind of parent pid Run parses for its exit
            // check.
            helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--fps " + Environment.ProcessId)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            });
            if (helper == null) { State = "error"; return; }
            State = "starting";
            var h = helper;
            // The reader task maps the child's stdout lines to State until the stream ends, which
            // happens when the child exits.
            _ = Task.Run(() =>
            {
                try
                {
                    string? line;
                    while ((line = h.StandardOutput.ReadLine()) != null)
                    {
                        if (line == "denied") { State = "denied"; Log.Write("oyun", "FPS: izin yok (Performance Log Users)"); }
                        else if (line.StartsWith("error")) { State = "error"; Log.Write("oyun", "FPS: " + line); }
                        else if (line == "ok") State = "ok";
                    }
                }
                catch { }
                // If the child ends without having reported a failure, State becomes "error", so a
                // later Ensure can relaunch within the restart limit.
                if (State is "ok" or "starting") State = "error";
            });
        }
        catch (Exception e)
        {
            State = "error";
            Log.Write("oyun", "FPS başlatılamadı: " + e.Message);
        }
    }

    /// <summary>Yardımcı çalışıyorsa paylaşılan bellekten okur.</summary>
    public static FpsShared.Sample? Sample(int pid) => State == "ok" ? FpsShared.Read(LocalMap, pid) : null;

    /// <summary>
    /// Kill errors are ignored. "denied" is kept so that turning FPS off and on again does not loop
    /// on a known refusal.
    /// </summary>
    public static void Shutdown()
    {
        try { if (helper is { HasExited: false }) helper.Kill(); } catch { }
        helper = null;
        if (State != "denied") State = "off";
    }

    /// <summary>
    /// Lets the next Ensure call start the helper at once, even if the restart limit had been
    /// reached.
    /// </summary>
    public static void Retry()
    {
        if (State == "denied") State = "off";
        restarts = 0;
    }

    /// <summary>
    /// Kullanıcıyı yönetici onayıyla Performance Log Users grubuna ekler.
    /// </summary>
    public static bool RequestPermission()
    {
        try
        {
            // Single quotes are doubled so that the name stays inside the single-quoted PowerShell
            // string.
            var user = System.Security.Principal.WindowsIdentity.GetCurrent().Name.Replace("'", "''");
            var script = "Add-LocalGroupMember -SID 'S-1-5-32-559' -Member '" + user + "' -ErrorAction SilentlyContinue";
            // The runas verb requests elevation and needs UseShellExecute; if the user declines,
            // Process.Start throws and the catch returns false.
            var psi = new ProcessStartInfo("powershell.exe")
            {
                Arguments = "-NoProfile -WindowStyle Hidden -Command \"" + script + "\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = Process.Start(psi);
            // If the process is still running after 30 s, reading ExitCode throws and the catch
            // returns false.
            p?.WaitForExit(30_000);
            Log.Write("oyun", "FPS izni istendi (çıkış " + (p?.ExitCode.ToString() ?? "?") + ")");
            return p?.ExitCode == 0;
        }
        catch (Exception e)
        {
            Log.Write("oyun", "FPS izni verilmedi: " + e.Message);
            return false;
        }
    }

    /// <summary>Grup üyeliği eklenmiş ama oturum belirtecine henüz yansımamış mı:
    /// yerel grup listesine bakar.</summary>
    public static bool Pending()
    {
        // A group already present in the token means nothing is pending.
        if (InGroup()) return false;
        try
        {
            var gad = new System.Security.Principal.SecurityIdentifier("S-1-5-32-559")
                .Translate(typeof(System.Security.Principal.NTAccount)).Value;
            // Drops the domain part of the translated name, because the local group list holds
            // bare names.
            var local = gad[(gad.LastIndexOf('\\') + 1)..]; // "BUILTIN\Performance Log Users"
            var user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            // Level 0 returns an array of name pointers, flag 1 includes indirect memberships and
            // prefMax -1 asks for the whole list; any failure counts as not pending.
            if (NetUserGetLocalGroups(null, user, 0, 1, out var buf, -1, out var n, out _) != 0) return false;
            try
            {
                for (int i = 0; i < n; i++)
                    if (string.Equals(Marshal.PtrToStringUni(Marshal.ReadIntPtr(buf, i * nint.Size)), local, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            finally { _ = NetApiBufferFree(buf); }
        }
        catch { }
        return false;
    }

    /// <summary>Kullanıcının oturum belirtecinde Performance Log Users grubu var mı.</summary>
    public static bool InGroup()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            // A null group list counts as not being a member.
            return id.Groups?.Any(g => g.Value == "S-1-5-32-559") == true;
        }
        catch { return false; }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetUserGetLocalGroups(string? server, string user, int level, int flags, out nint buf, int prefMax, out int read, out int total);

    [DllImport("netapi32.dll")]
    static extern int NetApiBufferFree(nint buf);

    /// <summary>
    /// The callback thread feeds this object and the Run loop reads it.
    /// </summary>
    static readonly PresentRate rate = new PresentRate();

    // Geri çağrı temsilcisi ProcessTrace boyunca canlı kalsın.
    static EventRecordCallback? callback;

    /// <summary>
    /// The calling convention must match what the native side uses to call the record callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void EventRecordCallback(nint record);
}
