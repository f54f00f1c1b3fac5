/*
 * Runs a real-time ETW session for the two present providers, passes matching events to a shared
 * PresentRate, and every 250 ms publishes per-process rates into a named shared-memory view
 * through FpsShared.Write. Run owns the whole lifecycle. A global mutex admits one owner, then the
 * session is started, or restarted if a leftover exists. A background thread pumps ProcessTrace
 * into OnEvent while the main thread polls until no Welvavel process has been seen for about 15
 * seconds. Once the session has started, Run's finally block stops it by name.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Welvavel;

namespace DalriFen;

// DXGI ve D3D9 present olaylarını gerçek zamanlı bir ETW oturumundan okuyup paylaşımlı belleğe yayınlar.
static class Fps
{
    const string SessionName = "DalriFen FPS", MapName = @"Global\WelvavelFps";
    const uint ERROR_ALREADY_EXISTS = 183;
    static readonly Guid Dxgi = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    static readonly Guid D3d9 = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");
    static readonly int PropsSize = Marshal.SizeOf<EVENT_TRACE_PROPERTIES>();
    static readonly Welvavel.PresentRate rate = new();
    /// <summary>
    /// Kept in a static field so the delegate behind the native function pointer stays reachable
    /// while ProcessTrace may still call it.
    /// </summary>
    static EventRecordCallback callback = null!;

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

    /// <summary>
    /// Allocates an unmanaged EVENT_TRACE_PROPERTIES block with 1024 extra bytes after the struct,
    /// where LoggerNameOffset points for the logger name. The caller owns the memory and must free
    /// it with FreeHGlobal.
    /// </summary>
    static nint NewProps()
    {
        var size = PropsSize + 1024; // logger name buffer
        var p = Marshal.AllocHGlobal(size);
        // AllocHGlobal does not zero memory, so a zero buffer is copied over it first, and
        // StructureToPtr then fills only the struct part.
        Marshal.Copy(new byte[size], 0, p, size);
        Marshal.StructureToPtr(new EVENT_TRACE_PROPERTIES
        {
            Wnode = new WNODE_HEADER { BufferSize = (uint)size, Flags = 0x00020000, ClientContext = 1 },
            BufferSize = 64,
            MinimumBuffers = 4,
            MaximumBuffers = 32,
            LogFileMode = 0x110,
            FlushTimer = 100,
            LoggerNameOffset = (uint)PropsSize
        }, p, false);
        return p;
    }

    /// <summary>
    /// Stops the session by name (handle 0, control code 1) using a throwaway properties block. It
    /// clears a leftover session before a restart and also serves as final cleanup.
    /// </summary>
    static void Stop()
    {
        var p = NewProps();
        try { ControlTraceW(0, SessionName, p, 1); } finally { Marshal.FreeHGlobal(p); }
    }

    // EVENT_RECORD düzeni: +12 ProcessId, +16 TimeStamp (QPC tiki), +24 sağlayıcı GUID'i, +40 Id.
    static void OnEvent(nint rec)
    {
        try
        {
            var id = (ushort)Marshal.ReadInt16(rec, 40);
            var provider = Marshal.PtrToStructure<Guid>(rec + 24);
            // Only DXGI event ids 42 or 55 and D3D9 event id 1 pass. Every other event returns
            // before touching the shared counters.
            var isDxgi = provider == Dxgi && (id == 42 || id == 55);
            if (!isDxgi && !(provider == D3d9 && id == 1)) return;
            rate.Add(rec);
        }
        catch { } // EN: One malformed event must not kill the trace thread. TR: Hatalı tek olay iz iş parçacığını öldürmemeli.
    }

    public static int Run()
    {
        // The mutex name is global, so only one process on the machine owns the session; any later
        // caller returns 0 at once.
        using var mutex = new Mutex(true, @"Global\WelvavelFpsRun", out var first);
        if (!first) return 0; // zaten oturum sahibi var
        var view = Program.SharedView(MapName, FpsShared.Size);
        if (view == 0) return 3; // paylaşımlı bölge açılamadı

        // TR: Oturum oluşturmak yönetici ister.
        var props = NewProps();
        uint status;
        ulong session;
        try
        {
            status = StartTraceW(out session, SessionName, props);
            // A same-named session left from an earlier run makes StartTraceW return 183. That
            // session is stopped and the start is retried once.
            if (status == ERROR_ALREADY_EXISTS) // zaten var (önceki oturum)
            {
                Stop();
                status = StartTraceW(out session, SessionName, props);
            }
        }
        finally { Marshal.FreeHGlobal(props); }
        // Failure is also published as zero rows with status 2, so Read, which drops any nonzero
        // status, returns null instead of old data.
        if (status != 0)
        {
            Program.Log("FPS izlemesi başlatılamadı: " + status);
            FpsShared.Write(view, Array.Empty<FpsShared.Row>(), 2);
            return 2;
        }
        try
        {
            var dxgi = Dxgi;
            var d3d9 = D3d9;
            // Both providers are enabled with control code 1, level 4 and every keyword bit set.
            EnableTraceEx2(session, ref dxgi, 1, 4, ulong.MaxValue, 0, 0, 0);
            EnableTraceEx2(session, ref d3d9, 1, 4, ulong.MaxValue, 0, 0, 0);

            callback = OnEvent;
            var log = new EVENT_TRACE_LOGFILE
            {
                LoggerName = Marshal.StringToHGlobalUni(SessionName),
                ProcessTraceMode = 0x10000100,
                EventRecordCallback = Marshal.GetFunctionPointerForDelegate(callback)
            };
            var trace = OpenTraceW(ref log);
            // OpenTraceW signals failure with an all-ones handle. Returning here still runs the
            // finally, which stops the session.
            if (trace == ulong.MaxValue)
            {
                Program.Log("FPS izlemesi açılamadı: " + Marshal.GetLastWin32Error());
                return 3;
            }
            // ProcessTrace blocks and calls OnEvent on this thread. Making it a background thread
            // keeps it from holding the process open.
            var thread = new Thread(() => ProcessTrace([trace], 1, 0, 0)) { IsBackground = true };
            thread.Start();
            Program.Log("FPS okuma başladı");

            var welvavel = 0;
            // Every 4th tick, about once a second, the loop checks for a Welvavel process. A
            // sighting resets the miss count, and 15 misses in a row (about 15 s) end the loop.
            for (var tick = 0; ; tick++)
            {
                Thread.Sleep(250);
                // Welvavel kapandıktan sonra oturum açık kalmasın.
                if (tick % 4 == 0)
                {
                    if (Process.GetProcessesByName("Welvavel").Length == 0) { if (++welvavel >= 15) break; }
                    else welvavel = 0;
                }
                // Each tick publishes at most MaxEntries processes, fastest first, so the slowest
                // are dropped when more are active.
                FpsShared.Write(view, [.. rate.Rates().OrderByDescending(r => r.Fps).Take(FpsShared.MaxEntries)]);
            }
            // Closing the consumer handle lets the blocked ProcessTrace call return on the
            // background thread.
            CloseTrace(trace);
            Program.Log("FPS okuma bitti (Welvavel kapalı)");
            return 0;
        }
        finally { Stop(); }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void EventRecordCallback(nint record);

    // SDK layouts, field order preserved (64-bit: EVENT_TRACE_LOGFILE 448, EVENT_TRACE_PROPERTIES 120).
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

    /// <summary>
    /// Only the fields this code sets are mapped. The explicit offsets and 448-byte size follow the
    /// 64-bit layout, and everything else stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 448)]
    struct EVENT_TRACE_LOGFILE
    {
        [FieldOffset(0)] public nint LogFileName;
        [FieldOffset(8)] public nint LoggerName;
        [FieldOffset(28)] public uint ProcessTraceMode;
        [FieldOffset(424)] public nint EventRecordCallback;
        [FieldOffset(440)] public nint Context;
    }
}
