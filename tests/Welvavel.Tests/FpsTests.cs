using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Welvavel.Tests;

public class FpsTests
{
    static readonly long F = System.Diagnostics.Stopwatch.Frequency;

    /// <summary>ETW EVENT_RECORD'un PresentRate'in okuduğu alanları: pid, zaman, bayraklar, yük.</summary>
    static void Present(PresentRate r, int pid, long ts, long chain)
    {
        var rec = Marshal.AllocHGlobal(128);
        var data = Marshal.AllocHGlobal(8);
        try
        {
            for (var i = 0; i < 128; i++) Marshal.WriteByte(rec, i, 0);
            Marshal.WriteInt32(rec, 12, pid);
            Marshal.WriteInt64(rec, 16, ts);
            Marshal.WriteInt16(rec, 86, 8);
            Marshal.WriteInt64(data, chain);
            Marshal.WriteIntPtr(rec, 96, data);
            r.Add(rec);
        }
        finally { Marshal.FreeHGlobal(rec); Marshal.FreeHGlobal(data); }
    }

    [Fact]
    public void Rates_take_the_fastest_chain_of_each_process_over_the_last_half_second()
    {
        var r = new PresentRate();
        for (var i = 0; i <= 60; i++) Present(r, 7, F + i * F / 60, chain: 1);   // 60 fps, 1 s
        for (var i = 0; i <= 30; i++) Present(r, 7, F + i * F / 30, chain: 2);   // 30 fps, same pid
        for (var i = 0; i <= 2; i++) Present(r, 9, 2 * F - i * F / 100, chain: 1); // 20 ms: too short
        var rows = r.Rates();
        var row = Assert.Single(rows);
        Assert.Equal(7, row.Pid);
        Assert.Equal(60, row.Fps, 1);
        Assert.Equal(60, row.FrameCount);
        Assert.Equal(60, row.Hist[FpsShared.Bucket(60)]);
        Assert.Equal((short)((F / 60) * 100000 / F), row.Frames[0]);  // 16,66 ms, yüzde bir ms biriminde
    }

    [Fact]
    public void Shared_map_round_trip_orders_the_frame_ring_and_rejects_a_stopped_writer()
    {
        var name = "WelvavelFpsTest" + System.Diagnostics.Process.GetCurrentProcess().Id;
        using var mmf = MemoryMappedFile.CreateNew(name, FpsShared.Size);
        using var acc = mmf.CreateViewAccessor();
        var hist = new int[FpsShared.Buckets];
        hist[FpsShared.Bucket(144)] = 5;
        var frames = new short[FpsShared.Ring];
        for (var i = 0; i < frames.Length; i++) frames[i] = (short)(i < 44 ? 40000 + i : 694);
        unsafe
        {
            byte* p = null;
            acc.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
            try
            {
                FpsShared.Write((nint)p, [new FpsShared.Row(42, 143.6, hist, frames, 300)]);
                var s = FpsShared.Read(name, 42);
                Assert.NotNull(s);
                Assert.Equal(144, s!.Fps);
                Assert.Equal(5, s.Hist![FpsShared.Bucket(144)]);
                Assert.Equal(256, s.Frames!.Length);
                Assert.Equal(6.94f, s.Frames[0], 3);              // en eski: yuva 44
                Assert.Equal(400.43f, s.Frames[^1], 2);           // en yeni: yuva 43, ushort olarak
                Assert.Equal(0, FpsShared.Read(name, 1)!.Fps);    // bilinmeyen süreç
                FpsShared.Write((nint)p, [], status: 2);
                Assert.Null(FpsShared.Read(name, 42));            // üretici hata bildirdi
            }
            finally { acc.SafeMemoryMappedViewHandle.ReleasePointer(); }
        }
    }
}
