/*
 * Defines the shared-memory layout that FpsHelper.Run fills through Write and FpsHelper.Sample
 * reads through Read. An odd or changed counter at SeqOffset tells the reader to retry. The header
 * holds magic at 0, version at 4, time at 8, count at 16 and status at 20, followed by 8-byte pid
 * and fps pairs from 24. Histograms start at 1024 and frame rings at 66560 (1024 + 64·256·4),
 * which gives 66560 + 64·1024 = 132096, equal to Size.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace Welvavel;

/// <summary>
/// Yardımcı kayıtçı süreciyle paylaşılan FPS bellek düzeni.
/// 64 süreç × 256 kovalı histogram.
/// </summary>
internal static class FpsShared
{
    public const int Magic = 0x46564144;
    public const int Version = 3;
    public const int MaxEntries = 64;
    public const int Buckets = 256;
    public const int SeqOffset = 1016;   // tutarlılık sayacı: yazarken tek, bitince çift
    public const int HistOffset = 1024;
    public const int Ring = 256;
    // v3: süreç başına kare süresi halkası.
    public const int FramesOffset = HistOffset + MaxEntries * Buckets * 4;
    public const int FramesStride = 1024; // sayaç, +8'den itibaren 256 short
    public const int Size = 132096;

    // Kovalar logaritmik olarak 1–2000 fps'i kaplar.
    static readonly double LogMax = Math.Log(2000.0);

    /// <summary>
    /// Maps fps to 0–255 on a log scale: 60 fps gives ln60/ln2000·255 ≈ 137.4, so bucket 137;
    /// values of 2000 or more go to 255 and values of 1 or less go to 0.
    /// </summary>
    public static int Bucket(double fps) => fps <= 1 ? 0 : Math.Min(255, (int)(Math.Log(fps) / LogMax * 255));
    /// <summary>
    /// Returns the bucket's midpoint: bucket 137 maps back to about 60.3 fps.
    /// </summary>
    public static double BucketFps(int b) => Math.Exp((b + 0.5) * LogMax / 255);

    /// <summary>
    /// Hist needs at least Buckets items and Frames at least Ring items, or Marshal.Copy in Write
    /// throws.
    /// </summary>
    public sealed record Row(int Pid, double Fps, int[] Hist, short[] Frames, int FrameCount);

    /// <summary>Seqlock ile yazım.</summary>
    public static void Write(nint view, IReadOnlyList<Row> rows, int status = 0)
    {
        // The counter is made odd before writing: 4 becomes 5 and ends at 6, while a leftover 5
        // stays 5 and still ends at 6.
        var seq = Marshal.ReadInt32(view, SeqOffset) | 1;
        Marshal.WriteInt32(view, SeqOffset, seq);
        Marshal.WriteInt32(view, 0, Magic);
        Marshal.WriteInt32(view, 4, Version);
        var n = Math.Min(rows.Count, MaxEntries);
        for (var i = 0; i < n; i++)
        {
            // Entry i takes 8 bytes at 24 + 8i: the pid, then the fps rounded to an int.
            Marshal.WriteInt32(view, 24 + i * 8, rows[i].Pid);
            Marshal.WriteInt32(view, 28 + i * 8, (int)Math.Round(rows[i].Fps));
            Marshal.Copy(rows[i].Hist, 0, view + HistOffset + i * Buckets * 4, Buckets);
            Marshal.WriteInt32(view, FramesOffset + i * FramesStride, rows[i].FrameCount);
            // Each ring uses the first 512 bytes after the 8-byte count slot inside its 1024-byte
            // stride.
            Marshal.Copy(rows[i].Frames, 0, view + FramesOffset + i * FramesStride + 8, Ring);
        }
        // Count, status and time are written last, just before the counter becomes even again.
        Marshal.WriteInt32(view, 16, n);
        Marshal.WriteInt32(view, 20, status);
        Marshal.WriteInt64(view, 8, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Marshal.WriteInt32(view, SeqOffset, seq + 1);
    }

    /// <summary>Başlık geçersizse, veri 2,5 sn'den eskiyse veya durum hatalıysa null.</summary>
    public static Sample? Read(string name, int pid)
    {
        try
        {
            using var mmf = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
            using var view = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            // A missing map throws and returns null; a wrong magic, nonzero status or data older
            // than 2500 ms also give null.
            if (view.ReadInt32(0) != Magic
                || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - view.ReadInt64(8) > 2500
                || view.ReadInt32(20) != 0) return null; // üretici durdu
            var version = view.ReadInt32(4);
            // Up to four attempts are made: an odd counter waits 1 ms, a counter that changes
            // during the read retries, and four failures return null.
            for (var g = 0; g < 4; g++)
            {
                var s1 = version >= 2 ? view.ReadInt32(SeqOffset) : 0;
                if ((s1 & 1) != 0) { Thread.Sleep(1); continue; }
                var n = Math.Min(MaxEntries, view.ReadInt32(16));
                var idx = -1;
                for (var i = 0; i < n; i++)
                    if (view.ReadInt32(24 + i * 8) == pid) { idx = i; break; }
                // A pid not found gives fps 0 with a null histogram and null frames.
                var fps = idx < 0 ? 0 : view.ReadInt32(28 + idx * 8);
                int[]? hist = null;
                if (idx >= 0 && version >= 2)
                {
                    hist = new int[Buckets];
                    view.ReadArray(HistOffset + idx * Buckets * 4, hist, 0, Buckets);
                }
                float[]? frames = null;
                if (idx >= 0 && version >= 3)
                {
                    var fc = view.ReadInt32(FramesOffset + idx * FramesStride);
                    var raw = new short[Ring];
                    view.ReadArray(FramesOffset + idx * FramesStride + 8, raw, 0, Ring);
                    // Halkayı eskiden yeniye sırala; değerler 0,01 birimli.
                    var cnt = Math.Min(fc, Ring);
                    frames = new float[cnt];
                    for (var k = 0; k < cnt; k++)
                        frames[k] = (ushort)raw[((fc - cnt + k) % Ring + Ring) % Ring] / 100f;
                }
                if (version < 2 || view.ReadInt32(SeqOffset) == s1) return new Sample(fps, hist, frames);
            }
        }
        catch { }
        return null;
    }

    /// <summary>Bir sürecin fps'i, histogramı ve (v3) kare süreleri; süreç yoksa fps 0.</summary>
    public sealed record Sample(double Fps, int[]? Hist, float[]? Frames);
}
