using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Welvavel;

/// <summary>
/// Welvavel'in başlattığı yardımcı süreçler (ffmpeg, Ollama, Steam eşitlemesi…) programla birlikte
/// biter. Windows'ta hepsi "kapanınca öldür" ayarlı tek bir iş nesnesine (job object) girer: Welvavel
/// çökse bile sistem onları kapatır. İş nesnesi olmayan yerde liste tutulur ve çıkışta kapatılır.
/// </summary>
static class ChildJob
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateJobObject(nint attributes, string? name);

    [DllImport("kernel32.dll")]
    static extern bool SetInformationJobObject(nint job, int infoClass, ref ExtendedLimits info, int size);

    [DllImport("kernel32.dll")]
    static extern bool AssignProcessToJobObject(nint job, nint process);

    [StructLayout(LayoutKind.Sequential)]
    struct ExtendedLimits
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public int LimitFlags;
        public nuint MinimumWorkingSetSize, MaximumWorkingSetSize;
        public int ActiveProcessLimit;
        public nuint Affinity;
        public int PriorityClass, SchedulingClass;
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
        public nuint ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    const int ExtendedLimitInformation = 9;
    const int KillOnJobClose = 0x2000;

    static readonly object gate = new();
    static nint job;
    static bool noJob;
    static readonly List<Process> children = new();

    public static void Add(Process? p)
    {
        if (p is null) return;
        lock (gate)
        {
            if (!noJob)
                try
                {
                    if (job == 0)
                    {
                        job = CreateJobObject(0, null);
                        var info = new ExtendedLimits { LimitFlags = KillOnJobClose };
                        if (job == 0 || !SetInformationJobObject(job, ExtendedLimitInformation, ref info, Marshal.SizeOf<ExtendedLimits>()))
                            throw new InvalidOperationException("job object");
                    }
                    if (AssignProcessToJobObject(job, p.Handle)) return;
                }
                catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
                {
                    noJob = true;
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => KillAll();
                }
            children.RemoveAll(c => { try { return c.HasExited; } catch { return true; } });
            children.Add(p);
        }
    }

    static void KillAll()
    {
        lock (gate)
            foreach (var c in children)
                try { if (!c.HasExited) c.Kill(true); } catch { }
    }
}
