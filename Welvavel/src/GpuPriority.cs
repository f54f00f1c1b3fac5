using System.Runtime.InteropServices;

namespace Welvavel;

/// <summary>
/// Ekran yakalama sürerken bu işlemin ekran kartı zamanlama önceliğini yükseltir;
/// son kullanıcı bıraktığında önceliği Normal'e geri çeker.
/// </summary>
static class GpuPriority
{
    const int Normal = 2, High = 4;
    /// <summary>
    /// -1 is the Win32 pseudo-handle for the current process.
    /// </summary>
    static readonly IntPtr Self = new(-1);
    static int users;

    [DllImport("gdi32.dll")]
    static extern int D3DKMTSetProcessSchedulingPriorityClass(IntPtr process, int priority);

    public static void Enter()
    {
        // Reference count: only the first concurrent Enter raises the priority, so nested or
        // overlapping captures share one raise and one restore.
        if (Interlocked.Increment(ref users) == 1) Set(Self, High, "Welvavel");
    }

    public static void Leave()
    {
        // Only the last Leave restores Normal; an unmatched Leave drives the count below zero and
        // no later Enter will raise again.
        if (Interlocked.Decrement(ref users) == 0) Set(Self, Normal, null);
    }

    /// <summary>
    /// Harici ffmpeg işleminin ekran kartı önceliğini yükseltmeyi birkaç saniye boyunca dener.
    /// </summary>
    public static void Raise(System.Diagnostics.Process p)
    {
        Task.Run(async () =>
        {
            for (int i = 0; i < 8; i++)
            {
                await Task.Delay(i == 0 ? 300 : 1000);
                // A zero return means success and ends the retries; an exception also stops them
                // without logging.
                try { if (p.HasExited || D3DKMTSetProcessSchedulingPriorityClass(p.Handle, High) == 0) return; }
                catch { return; }
            }
            Log.Write("yakala", "ffmpeg için ekran kartı önceliği yükseltilemedi");
        });
    }

    static void Set(IntPtr process, int cls, string who)
    {
        try
        {
            int r = D3DKMTSetProcessSchedulingPriorityClass(process, cls);
            // A null who means a restore, whose failures are not logged.
            if (r != 0 && who != null) Log.Write("yakala", $"{who} için ekran kartı önceliği yükseltilemedi (0x{r:X8})");
        }
        catch (Exception e) { if (who != null) Log.Write("yakala", "ekran kartı önceliği: " + e.Message); }
    }
}
