/*
 * Gathers one snapshot of machine load and temperatures for the panel, returned as a dictionary
 * keyed by the names in All. Read holds a lock and hands off to ReadCore, which builds PDH
 * counters on first use and collects a new sample before any CPU load, GPU load or CPU temperature
 * read. GPU temperature comes from querying each display adapter in turn, and RAM and disk are
 * read directly on every call. The PDH handles, the zone history and the fake-zone flag are static
 * state shared by every call, which is why reads are serialized.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Welvavel;

/// <summary>
/// Hardware readings for the panel: CPU and GPU load from PDH performance
/// counters, GPU temperature from D3DKMT adapter telemetry, CPU temperature from
/// the sensors or the thermal zones, RAM from GlobalMemoryStatusEx, disk from
/// DriveInfo.
/// </summary>
internal static class SysMon
{
    /// <summary>
    /// PDH_FMT_NOCAP100 lets percentages go above 100, so callers clamp where a 0..100 value is
    /// needed.
    /// </summary>
    private const uint PDH_FMT_DOUBLE = 0x200, PDH_FMT_NOCAP100 = 0x8000;
    /// <summary>
    /// The unchecked cast lets the PDH status code be compared with the int that the imports
    /// return.
    /// </summary>
    private const int PDH_MORE_DATA = unchecked((int)0x800007D2);
    private const int KMTQAITYPE_ADAPTERPERFDATA = 62;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhOpenQuery(string? source, nint user, out nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhAddEnglishCounter(nint query, string path, nint user, out nint counter);
    [DllImport("pdh.dll")]
    private static extern int PdhCollectQueryData(nint query);
    [DllImport("pdh.dll")]
    private static extern int PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out PdhValue value);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhGetFormattedCounterArray(nint counter, uint format, ref uint size, out uint count, nint buffer);
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTEnumAdapters2(ref EnumAdapters2 e);
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTQueryAdapterInfo(ref QueryInfo q);
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTCloseAdapter(ref CloseAdapter c);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemStatus m);

    [StructLayout(LayoutKind.Explicit)]
    private struct PdhValue
    {
        /// <summary>
        /// Status 0 or 1 means the value is usable; the readers treat anything higher as no data.
        /// </summary>
        [FieldOffset(0)] public uint Status;
        /// <summary>
        /// The double sits at offset 8, after the 4-byte status and its padding, so the managed
        /// struct lines up with the native counter value.
        /// </summary>
        [FieldOffset(8)] public double Value;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct MemStatus
    {
        /// <summary>
        /// Length must hold the struct size before GlobalMemoryStatusEx is called; ReadCore sets
        /// it.
        /// </summary>
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPage, AvailPage,
                     TotalVirtual, AvailVirtual, AvailExtended;
    }
    private struct AdapterInfo
    {
        public uint Handle;
        public uint LuidLow;
        public int LuidHigh;
        public uint Sources;
        public int Precise;
    }
    private struct CloseAdapter
    {
        public uint Handle;
    }
    private struct EnumAdapters2
    {
        public uint Count;
        public nint Adapters;
    }
    private struct PerfData
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency;
        public ulong MaxMemoryFrequency;
        public ulong MaxMemoryFrequencyOC;
        public ulong MemoryBandwidth;
        public ulong PCIEBandwidth;
        public uint FanRPM;
        public uint Power;
        public uint Temperature;
        public byte PowerStateOverride;
    }
    private struct QueryInfo
    {
        public uint Adapter;
        public int Type;
        public nint Data;
        public uint Size;
    }

    /// <summary>
    /// A zero handle means the query or counter could not be created, and Single and Array return
    /// null for it.
    /// </summary>
    private static nint query, cpuCounter, gpuCounter, zoneCounter;
    private static bool pdhTried;

    private static void InitPdh()
    {
        if (pdhTried) return;
        // The flag is set before anything is attempted, so a failed setup is never retried and
        // later reads just get null.
        pdhTried = true;
        if (PdhOpenQuery(null, nint.Zero, out query) != 0)
        {
            query = nint.Zero;
            return;
        }
        // The && means the second counter is tried only if the first fails; if both fail the CPU
        // counter stays zero.
        if (PdhAddEnglishCounter(query, @"\Processor Information(_Total)\% Processor Utility", nint.Zero, out cpuCounter) != 0
            && PdhAddEnglishCounter(query, @"\Processor(_Total)\% Processor Time", nint.Zero, out cpuCounter) != 0)
            cpuCounter = nint.Zero;
        if (PdhAddEnglishCounter(query, @"\GPU Engine(*engtype_3D)\Utilization Percentage", nint.Zero, out gpuCounter) != 0)
            gpuCounter = nint.Zero;
        if (PdhAddEnglishCounter(query, @"\Thermal Zone Information(*)\High Precision Temperature", nint.Zero, out zoneCounter) != 0)
            zoneCounter = nint.Zero;
        // Percentage counters need two samples, so this first collection gives the collection in
        // ReadCore a baseline to compare with.
        PdhCollectQueryData(query);
    }

    private static double? Single(nint counter)
    {
        // Returns null for a missing counter, a failed call, or a status above 1.
        if (counter == nint.Zero
            || PdhGetFormattedCounterValue(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, out _, out var value) != 0
            || value.Status > 1)
            return null;
        return value.Value;
    }

    private static List<(string name, double value)>? Array(nint counter)
    {
        // Returns null when the counter is missing or a call fails, and an empty list when PDH
        // reports no instances.
        if (counter == nint.Zero) return null;
        uint size = 0;
        // The first call passes a zero size and no buffer only to learn the required byte size,
        // which PDH reports with PDH_MORE_DATA.
        int status = PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out uint count, nint.Zero);
        if (status != PDH_MORE_DATA || size == 0)
            return status != 0 ? null : new List<(string name, double value)>();

        nint buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, buffer) != 0)
                return null;
            var items = new List<(string name, double value)>((int)count);
            // Each item is a name pointer followed by a value, so a 64-bit process steps 8 + 16 =
            // 24 bytes per instance.
            int stride = nint.Size + Marshal.SizeOf<PdhValue>();
            for (int i = 0; i < count; i++)
            {
                nint item = buffer + i * stride;
                string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item)) ?? "";
                var value = Marshal.PtrToStructure<PdhValue>(item + nint.Size);
                // Instances whose status is above 1 are dropped, so the list can be shorter than
                // count.
                if (value.Status <= 1) items.Add((name, value.Value));
            }
            return items;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>GPU temperature, from D3DKMT adapter telemetry. Walks every
    /// adapter, keeps readings in a plausible range, returns the highest.</summary>
    private static double? GpuTemperature()
    {
        try
        {
            var adapters = new EnumAdapters2();
            // The first enumeration has no buffer and only fills in Count, which sizes the
            // allocation for the second call.
            if (D3DKMTEnumAdapters2(ref adapters) != 0 || adapters.Count == 0) return null;
            int infoSize = Marshal.SizeOf<AdapterInfo>();
            adapters.Adapters = Marshal.AllocHGlobal(infoSize * (int)adapters.Count);
            try
            {
                if (D3DKMTEnumAdapters2(ref adapters) != 0) return null;
                double? best = null;
                for (int i = 0; i < adapters.Count; i++)
                {
                    var adapter = Marshal.PtrToStructure<AdapterInfo>(adapters.Adapters + i * infoSize);
                    var perf = new PerfData();
                    nint data = Marshal.AllocHGlobal(Marshal.SizeOf<PerfData>());
                    try
                    {
                        // The zeroed struct is copied into unmanaged memory so the driver writes
                        // into a buffer of exactly the size passed in Size.
                        Marshal.StructureToPtr(perf, data, false);
                        var info = new QueryInfo
                        {
                            Adapter = adapter.Handle,
                            Type = KMTQAITYPE_ADAPTERPERFDATA,
                            Data = data,
                            Size = (uint)Marshal.SizeOf<PerfData>()
                        };
                        if (D3DKMTQueryAdapterInfo(ref info) == 0)
                        {
                            perf = Marshal.PtrToStructure<PerfData>(data);
                            // tenths of a degree -> celsius
                            double t = perf.Temperature / 10.0;
                            // For example, a raw 655 becomes 65.5 and is kept if it is the hottest
                            // so far; readings of 5 or below or 130 or above are skipped.
                            if (t > 5 && t < 130 && (best == null || t > best)) best = t;
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(data);
                        var close = new CloseAdapter { Handle = adapter.Handle };
                        // Each opened adapter handle is closed in the finally, whether or not its
                        // query succeeded.
                        D3DKMTCloseAdapter(ref close);
                    }
                }
                return best;
            }
            finally
            {
                Marshal.FreeHGlobal(adapters.Adapters);
            }
        }
        catch
        {
            // Any exception while reading adapters makes the GPU temperature null and not an
            // error.
            return null;
        }
    }

    /// <summary>Where the last CPU temperature came from: the sensor's source,
    /// "Windows" for the thermal zone, or null when there was none.</summary>
    public static string? CpuTempSource { get; private set; }
    private static double? CpuTemperature()
    {
        // A value from Sensors wins over the thermal zone, and CpuTempSource records which one was
        // used.
        if (Sensors.CpuTemperature() is { } sensor)
        {
            CpuTempSource = Sensors.CpuSource;
            return sensor;
        }
        var zone = ZoneTemperature();
        CpuTempSource = zone != null ? "Windows" : null;
        return zone;
    }

    /// <summary>Temperature from the Thermal Zone Information counter, the
    /// hottest zone.</summary>

    // Set once the zone reading has stood still too long: the sensor isn't real.
    private static bool zoneFake;

    private static double? ZoneTemperature()
    {
        if (!zoneFake)
        {
            // While zoneFake is set the counter is never read again, so this method returns null
            // from then on.
            var cpu = Array(zoneCounter);
            if (cpu is { Count: > 0 })
            {
                // kelvin tenths -> celsius
                double k = cpu.Max(z => z.value / 10.0 - 273.15);
                zoneHistory.Enqueue(k);
                // The queue holds at most the latest 30 readings, including ones later rejected by
                // the range check.
                if (zoneHistory.Count > 30) zoneHistory.Dequeue();
                // 30 samples and not a single move by a hundredth of a degree
                // is not a cool CPU, it's a zone that isn't wired to anything.
                if (zoneHistory.Count >= 30 && zoneHistory.All(x => Math.Abs(x - k) < 0.01))
                    zoneFake = true;
                else if (k is >= 25 and <= 110) return k;
            }
        }
        return null;
    }

    /// <summary>
    /// Rolling window of the latest hottest-zone readings that ZoneTemperature uses to spot a zone
    /// that never changes.
    /// </summary>
    private static readonly Queue<double> zoneHistory = new();

    private static string AdapterKey(string name)
    {
        // For example, "pid_12_luid_0x0_0x1A2B_phys_0_eng_3_engtype_3D" becomes
        // "pid_12_luid_0x0_0x1A2B" and then "luid_0x0_0x1A2B"; a name without "luid_" is used up
        // to "_phys" as it is.
        string prefix = name.Split("_phys")[0];
        int i = prefix.IndexOf("luid_", StringComparison.Ordinal);
        return i >= 0 ? prefix.Substring(i) : prefix;
    }

    /// <summary>
    /// The keys that Read understands; other keys in the request are ignored, and only requested
    /// keys appear in the result.
    /// </summary>
    public static readonly string[] All = { "cpu", "cpuTemp", "gpu", "gpuTemp", "ram", "disk" };
    private static readonly object gate = new();

    /// <summary>
    /// The lock also guards the shared PDH handles and the zone state, which are not built for
    /// concurrent use.
    /// </summary>
    public static Dictionary<string, object?> Read(IEnumerable<string> want)
    {
        // One caller at a time; whoever comes second waits his turn.
        lock (gate) return ReadCore(want);
    }

    private static Dictionary<string, object?> ReadCore(IEnumerable<string> want)
    {
        // Turning the request into a set means a key asked for twice is handled once.
        var q = want.ToHashSet();
        var result = new Dictionary<string, object?>();

        // Collect a fresh PDH batch before reading - CPU and GPU load and the
        // zone temperature are all counters, so it's cheap and keeps values current.
        if (q.Overlaps(new[] { "cpu", "gpu", "cpuTemp" }))
        {
            InitPdh();
            if (query != nint.Zero) PdhCollectQueryData(query);
        }

        if (q.Contains("cpu"))
        {
            // The clamp matters because % Processor Utility is read without the 100 cap and can go
            // above 100.
            result["cpu"] = Single(cpuCounter) is { } c ? Math.Clamp(c, 0, 100) : null;
        }

        if (q.Contains("gpu"))
        {
            var gpu = Array(gpuCounter);
            // Sum the engines of each adapter (the "luid_" part of the instance name, before "_phys")
            // and report the busiest adapter.
            result["gpu"] = gpu == null ? null
                : Math.Clamp(gpu.GroupBy(x => AdapterKey(x.name))
                    .Select(g => g.Sum(x => x.value))
                    .DefaultIfEmpty(0).Max(), 0, 100);
        }

        if (q.Contains("cpuTemp")) result["cpuTemp"] = CpuTemperature();
        if (q.Contains("gpuTemp")) result["gpuTemp"] = GpuTemperature();

        if (q.Contains("ram"))
        {
            var m = new MemStatus { Length = (uint)Marshal.SizeOf<MemStatus>() };
            result["ram"] = GlobalMemoryStatusEx(ref m)
                ? new { load = (double)m.Load, used = (m.TotalPhys - m.AvailPhys) / 1073741824.0, total = m.TotalPhys / 1073741824.0 }
                : null;
        }

        if (q.Contains("disk"))
        {
            try
            {
                // The drive is the one that holds the system directory, with C:\ used if no root
                // can be found.
                var d = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\");
                // TrimEnd turns a name such as "C:\" into "C:".
                result["disk"] = new { free = d.AvailableFreeSpace / 1073741824.0, total = d.TotalSize / 1073741824.0, drive = d.Name.TrimEnd('\\') };
            }
            catch { result["disk"] = null; }
        }

        return result;
    }
}
