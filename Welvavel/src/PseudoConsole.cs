/*
 * Runs a program under a Windows pseudo console connected by anonymous pipes and keeps its recent
 * output in memory. Start creates two pipe pairs, the pseudo console, an attribute list that
 * carries it, and the child process, and the private constructor then starts a background thread
 * that decodes the output pipe as UTF-8 into a shared buffer. Text takes a locked snapshot of that
 * buffer with terminal escape sequences stripped, and Write sends UTF-8 bytes to the child's
 * input. Dispose kills the process tree and releases the handles and unmanaged memory.
 */
namespace Welvavel;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

/// <summary>Windows ConPTY: the selected agent runs inside Welvavel with a real
/// terminal, so redraws work, its Ctrl+C and tags are the agent's own, and
/// everything it outputs stays in Welvavel instead of the user's screen.</summary>
sealed partial class PseudoConsole : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    struct COORD { public short X, Y; }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern int CreatePseudoConsole(COORD size, SafeFileHandle hInput, SafeFileHandle hOutput, uint flags, out nint hPC);

    [DllImport("kernel32.dll")]
    static extern void ClosePseudoConsole(nint hPC);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, nint attr, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool UpdateProcThreadAttribute(
        nint list, uint flags, nint attr, nint value, nint size, nint prev, nint retSize);

    [DllImport("kernel32.dll")]
    static extern void DeleteProcThreadAttributeList(nint list);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars,
            dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    struct STARTUPINFOEX
    {
        public STARTUPINFO StartupInfo;
        public nint lpAttributeList;
    }

    struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcess(
        string? app, StringBuilder cmd, nint pa, nint ta, bool inherit,
        uint flags, nint env, string? cwd, ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);

    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(nint h, uint ms);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint h);

    const uint ExtendedStartupInfoPresent = 0x00080000;
    /// <summary>
    /// The process-thread attribute key that attaches a pseudo console to a new process.
    /// </summary>
    static readonly nint PseudoConsoleAttribute = 0x00020016;

    /// <summary>
    /// Shared by the reader thread, Text and Clear, and only touched under lock(screen).
    /// </summary>
    private readonly StringBuilder screen = new();

    private PseudoConsole(nint hpc, nint attrs, PROCESS_INFORMATION pi, FileStream input, SafeFileHandle outRead)
    {
        this.hpc = hpc; this.attrs = attrs; this.pi = pi; this.input = input; this.outRead = outRead;
        // A background thread doesn't keep the app alive if the child never closes its output.
        new Thread(ReadLoop) { IsBackground = true, Name = "görünmez terminal" }.Start();
    }

    /// <summary>Starts exe in hidden pseudo-console of columns x rows.</summary>
    public static PseudoConsole Start(string exe, string cwd, string args = "", short columns = 2000, short rows = 60)
    {
        // The first pair carries input (the console reads ptyIn, we write inWrite), and the second
        // carries output (the console writes ptyOut, we read outRead).
        if (!CreatePipe(out var ptyIn, out var inWrite, 0, 0) || !CreatePipe(out var outRead, out var ptyOut, 0, 0))
            throw new InvalidOperationException(L.T("Terminal açılamadı.", "Couldn't open a terminal."));
        // CreatePseudoConsole returns an HRESULT, so any value other than 0 is a failure.
        if (CreatePseudoConsole(new COORD { X = columns, Y = rows }, ptyIn, ptyOut, 0, out var hpc) != 0)
            throw new InvalidOperationException(L.T("Terminal açılamadı (ConPTY).", "Couldn't open a terminal (ConPTY)."));

        nint size = 0;
        // Called with no list only to learn the required size; its false return here is expected
        // and not checked.
        InitializeProcThreadAttributeList(0, 1, 0, ref size);
        var attrs = Marshal.AllocHGlobal(size);
        if (!InitializeProcThreadAttributeList(attrs, 1, 0, ref size)
            || !UpdateProcThreadAttribute(attrs, 0, PseudoConsoleAttribute, hpc, nint.Size, 0, 0))
            throw new InvalidOperationException(L.T("Terminal ayarlanamadı.", "Couldn't set up the terminal."));

        var si = new STARTUPINFOEX();
        // cb is set to the extended struct's size, and together with ExtendedStartupInfoPresent
        // this makes CreateProcess read lpAttributeList.
        si.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();
        si.lpAttributeList = attrs;
        // The command line is the quoted exe followed by args, and TrimEnd drops the trailing
        // space when args is empty, so x.exe with no args becomes "x.exe" in quotes. The command
        // line is passed as a StringBuilder because CreateProcess needs a writable buffer.
        if (!CreateProcess(null, new StringBuilder($"\"{exe}\" {args}".TrimEnd()), 0, 0, false,
                ExtendedStartupInfoPresent, 0, cwd, ref si, out var pi))
        {
            ClosePseudoConsole(hpc);
            throw new InvalidOperationException(L.T("Araç başlatılamadı: ", "Couldn't start the tool: ") + Marshal.GetLastWin32Error());
        }
        ptyIn.Dispose();
        // The console keeps its own copies of these ends, so closing ours lets reads on outRead
        // end once the console closes.
        ptyOut.Dispose();
        return new PseudoConsole(hpc, attrs, pi, new FileStream(inWrite, FileAccess.Write), outRead);
    }

    void ReadLoop()
    {
        try
        {
            using var output = new FileStream(outRead, FileAccess.Read);
            var buffer = new byte[8192];
            var decoder = Encoding.UTF8.GetDecoder();
            var chars = new char[8192];
            int read;
            // A read of 0 bytes at the end of the pipe ends the loop, and any exception ends the
            // thread silently.
            while ((read = output.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The decoder holds back a partial multibyte sequence, so a character split across
                // two reads still decodes correctly.
                var count = decoder.GetChars(buffer, 0, read, chars, 0);
                lock (screen)
                {
                    screen.Append(chars, 0, count);
                    // Keeps the buffer bounded: at 200,500 characters it removes the first 100,500
                    // and keeps the newest 100,000.
                    if (screen.Length > 200000) screen.Remove(0, screen.Length - 100000);
                }
            }
        }
        catch { }
    }

    /// <summary>What the agent drew, with formatting removed. Welvavel can read
    /// the tags and reply codes it writes.</summary>
    public string Text
    {
        get
        {
            string raw;
            lock (screen) raw = screen.ToString();
            // The regex runs on the copy outside the lock, so the reader thread isn't blocked
            // while it runs.
            return ControlRun().Replace(raw, "");
        }
    }

    public void Clear()
    {
        // Lets a caller drop earlier output so the next Text shows only what came after.
        lock (screen) screen.Clear();
    }

    public void Write(string text)
    {
        // After Dispose the input stream is closed, so writes are ignored.
        if (disposed) return;
        var bytes = Encoding.UTF8.GetBytes(text);
        input.Write(bytes, 0, bytes.Length);
        input.Flush();
    }

    /// <summary>
    /// With a zero timeout, a result of 0 (signaled) means the process has exited, and any other
    /// result means it is still running.
    /// </summary>
    public bool HasExited => WaitForSingleObject(pi.hProcess, 0) == 0;

    private readonly nint hpc;
    private readonly nint attrs;
    private readonly PROCESS_INFORMATION pi;
    private readonly FileStream input;
    private readonly SafeFileHandle outRead;
    private bool disposed;

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The process tree is killed before the console and handles are closed.
        try { Process.GetProcessById(pi.dwProcessId).Kill(entireProcessTree: true); } catch { }
        try { input.Dispose(); } catch { }
        ClosePseudoConsole(hpc);
        CloseHandle(pi.hThread);
        CloseHandle(pi.hProcess);
        // The attribute list is deleted before its memory is freed, because the delete works on
        // that same memory.
        DeleteProcThreadAttributeList(attrs);
        Marshal.FreeHGlobal(attrs);
    }

    /// <summary>
    /// Matches CSI sequences (ESC [, parameters, intermediates and a final byte), OSC strings ended
    /// by BEL or ESC \, character-set selection with ESC ( or ) and one character, and the
    /// single-character ESC =, &gt;, 7 and 8.
    /// </summary>
    [GeneratedRegex(@"\x1b\[[0-9;?<>=]*[ -/]*[@-~]|\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)|\x1b[()][0-9A-Za-z]|\x1b[=>78]")]
    private static partial Regex ControlRun();
}
