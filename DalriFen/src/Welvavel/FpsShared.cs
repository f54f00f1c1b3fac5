/*
 * Defines the shared-memory layout that the FPS producer writes and readers poll, plus a log-scale
 * FPS histogram bucketing. The header holds magic, version, a Unix-ms timestamp at 8, the row
 * count at 16 and the status at 20, followed by 8-byte pid/fps rows from offset 24. Histograms
 * start at 1024 and per-row frame rings at 66560, giving a Size of 132096 bytes. Write and Read
 * coordinate through the counter at SeqOffset.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Welvavel;

// Süreç başına FPS, kare süresi histogramı ve son karelerin süreleri paylaşımlı bellekte yayınlanır.
static class FpsShared
{
    public const int Magic = 0x46564144, Version = 3, MaxEntries = 64, Buckets = 256;
    public const int SeqOffset = 1016, HistOffset = 1024; // kayıt: pid, fps; ardından kayıt başına 256 int histogram
    public const int Ring = 256, FramesOffset = 65536 + 1024; // kayıt başına 1024 bayt: sayaç, ardından 256 kare süresi (ms × 100)
    /// <summary>
    /// 64 histograms of 256 ints take exactly 65536 bytes and end where FramesOffset begins. Each
    /// frame slot holds a count int, padding to offset 8, then 256 shorts.
    /// </summary>
    public const int FramesStride = 1024, Size = FramesOffset + MaxEntries * FramesStride;

    static readonly double LogMax = Math.Log(2000);
    /// <summary>
    /// Maps fps to 0..255 on a log scale up to 2000 fps. For 60 fps, ln60/ln2000×255 ≈ 137.4,
    /// giving bucket 137. Values of 1 fps or less go to 0, and anything above 2000 is clamped to
    /// 255.
    /// </summary>
    public static int Bucket(double fps) => fps <= 1 ? 0 : Math.Min(Buckets - 1, (int)(Math.Log(fps) / LogMax * (Buckets - 1)));
    /// <summary>
    /// Inverse of Bucket at the bucket midpoint, so bucket 137 maps back to about 60.3 fps.
    /// </summary>
    public static double BucketFps(int b) => Math.Exp((b + 0.5) * LogMax / (Buckets - 1));

    // Sıra sayacı yazım sürerken tek, bitince çift kalır; okuyucu yarım yazımı böyle ayırt eder.
    public static void Write(nint view, IReadOnlyList<Row> rows, int status = 0)
    {
        // OR with 1 turns the previous even value odd, e.g. 8 becomes 9, and the final write of
        // seq+1 makes it 10.
        var seq = Marshal.ReadInt32(view, SeqOffset) | 1;
        Marshal.WriteInt32(view, SeqOffset, seq);
        Marshal.WriteInt32(view, 0, Magic);
        Marshal.WriteInt32(view, 4, Version);
        var n = Math.Min(rows.Count, MaxEntries);
        for (var i = 0; i < n; i++)
        {
            Marshal.WriteInt32(view, 24 + i * 8, rows[i].Pid);
            Marshal.WriteInt32(view, 28 + i * 8, (int)Math.Round(rows[i].Fps));
            Marshal.Copy(rows[i].Hist, 0, view + HistOffset + i * Buckets * 4, Buckets);
            Marshal.WriteInt32(view, FramesOffset + i * FramesStride, rows[i].FrameCount);
            Marshal.Copy(rows[i].Frames, 0, view + FramesOffset + i * FramesStride + 8, Ring);
        }
        Marshal.WriteInt32(view, 16, n);
        Marshal.WriteInt32(view, 20, status);
        // The timestamp is written just before the counter is closed. Read treats data older than
        // 2500 ms as absent.
        Marshal.WriteInt64(view, 8, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Marshal.WriteInt32(view, SeqOffset, seq + 1);
    }

    public sealed record Row(int Pid, double Fps, int[] Hist, short[] Frames, int FrameCount);

    public static Sample? Read(string name, int pid)
    {
        try
        {
            using var map = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
            using var v = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            // A wrong magic, data older than 2.5 s or a nonzero status all give null before any
            // row is read.
            if (v.ReadInt32(0) != Magic || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - v.ReadInt64(8) > 2500 || v.ReadInt32(20) != 0) return null;
            var ver = v.ReadInt32(4);
            for (var tries = 0; tries < 4; tries++)
            {
                var s1 = ver >= 2 ? v.ReadInt32(SeqOffset) : 0;
                // An odd counter means a write is in progress. If four tries never see a stable
                // even counter, the method falls through to null.
                if ((s1 & 1) != 0) { Thread.Sleep(1); continue; }
                var n = Math.Min(MaxEntries, v.ReadInt32(16));
                var slot = -1;
                for (var i = 0; i < n; i++) if (v.ReadInt32(24 + i * 8) == pid) { slot = i; break; }
                // A pid missing from the table gives fps 0 with null histogram and frames, not a
                // null Sample.
                var fps = slot >= 0 ? v.ReadInt32(28 + slot * 8) : 0;
                int[]? hist = null;
                if (slot >= 0 && ver >= 2)
                {
                    hist = new int[Buckets];
                    v.ReadArray(HistOffset + slot * Buckets * 4, hist, 0, Buckets);
                }
                float[]? frames = null;
                if (slot >= 0 && ver >= 3)
                {
                    var c = v.ReadInt32(FramesOffset + slot * FramesStride);
                    var raw = new short[Ring];
                    v.ReadArray(FramesOffset + slot * FramesStride + 8, raw, 0, Ring);
                    var m = Math.Min(c, Ring);
                    frames = new float[m];
                    // Unrolls the ring oldest first. With c = 300 and m = 256, reading starts at
                    // slot (300−256)%256 = 44 and ends at slot 43. The ushort cast restores values
                    // above 32767, and /100 turns them back into milliseconds.
                    for (var i = 0; i < m; i++) frames[i] = (ushort)raw[((c - m + i) % Ring + Ring) % Ring] / 100f;
                }
                // Version 1 data has no counter, so its first pass is accepted unchecked.
                if (ver < 2 || v.ReadInt32(SeqOffset) == s1) return new Sample(fps, hist, frames);
            }
        }
        catch { } // EN: map may not exist yet. TR: map henüz yok
        return null;
    }

    public sealed record Sample(double Fps, int[]? Hist, float[]? Frames);
}
