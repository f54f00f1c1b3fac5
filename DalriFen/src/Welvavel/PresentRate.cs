/*
 * Collects present events per (process id, first payload pointer) key, one key per swap chain.
 * Each key keeps recent timestamps, a frame-interval histogram and a ring of the last 256 frame
 * times. Add runs on the trace thread and Rates on the publishing loop, and both take the same
 * lock. Rates reports, for each process, the chain with the highest rate over the half second
 * before the newest timestamp seen on any chain.
 */
using System.Runtime.InteropServices;

namespace Welvavel;

// Present olaylarını süreç ve takas zinciri başına sayar.
sealed class PresentRate
{
    static readonly long Freq = System.Diagnostics.Stopwatch.Frequency;
    readonly Dictionary<(int Pid, ulong Key), Chain> chains = new();
    readonly object gate = new();
    /// <summary>
    /// Largest timestamp seen across all chains. It is the reference point for the 500 ms window
    /// and the 60 s expiry in Rates.
    /// </summary>
    long latest;

    sealed class Chain
    {
        public long Last;
        public int FrameCount;
        public readonly Queue<long> Times = new();
        public readonly int[] Hist = new int[FpsShared.Buckets];
        public readonly short[] Frames = new short[FpsShared.Ring];
    }

    public void Add(nint rec)
    {
        var pid = Marshal.ReadInt32(rec, 12);
        var ts = Marshal.ReadInt64(rec, 16);
        var is32 = (Marshal.ReadInt16(rec, 4) & 0x20) != 0; // 32 bit başlık: yükteki işaretçi 4 bayt
        // Aynı süreçteki farklı takas zincirlerini ayırmak için yükün ilk işaretçisini anahtara katıyoruz.
        var cbSz = (ushort)Marshal.ReadInt16(rec, 86);
        // Offsets 86 and 96 are read as the payload length and payload pointer. The key is 0 when
        // the pointer is null or the payload is shorter than one pointer.
        nint data = Marshal.ReadIntPtr(rec, 96);
        var ctx = (ulong)(data == 0 ? 0 : is32
            ? (uint)(cbSz >= 4 ? Marshal.ReadInt32(data) : 0)
            : (cbSz >= 8 ? Marshal.ReadInt64(data) : 0));
        lock (gate)
        {
            if (!chains.TryGetValue((pid, ctx), out var c)) chains[(pid, ctx)] = c = new Chain();
            c.Times.Enqueue(ts);
            // Out-of-order or repeated timestamps are still queued for the rate, but they neither
            // record a frame nor move Last.
            if (ts > c.Last)
            {
                // Bir saniyeden uzun aralık kare sayılmaz
                if (c.Last > 0 && ts - c.Last <= Freq)
                {
                    c.Hist[FpsShared.Bucket((double)Freq / (ts - c.Last))]++;
                    // Stored in hundredths of a millisecond, so a 16.67 ms interval becomes 1667.
                    // Intervals above 655.35 ms saturate at 65535, kept as a short bit pattern
                    // that the reader restores with ushort.
                    c.Frames[c.FrameCount % FpsShared.Ring] = (short)Math.Min(65535, (ts - c.Last) * 100000 / Freq);
                    c.FrameCount++;
                }
                c.Last = ts;
            }
            if (ts > latest) latest = ts;
        }
    }

    // Süreç başına en hızlı zincirin son 500 ms'deki hızı.
    public List<FpsShared.Row> Rates()
    {
        var all = new Dictionary<int, (double Fps, Chain Chain)>();
        lock (gate)
        {
            // cut lies half a second of QPC ticks before latest.
            var cut = latest - Freq / 2;
            foreach (var (key, c) in chains.ToList())
            {
                while (c.Times.Count > 0 && c.Times.Peek() < cut) c.Times.Dequeue();
                if (c.Times.Count == 0)
                {
                    // A chain with no queued times is dropped once its last frame is more than 60
                    // s older than latest.
                    if (latest - c.Last > 60 * Freq) chains.Remove(key);
                    continue;
                }
                var span = c.Last - c.Times.Peek();
                // A rate needs at least two times spanning 100 ms. For example, 31 times over 0.5
                // s give 30 intervals and 60 fps.
                if (c.Times.Count < 2 || span < Freq / 10) continue;
                var r = (c.Times.Count - 1) * (double)Freq / span;
                if (!all.TryGetValue(key.Pid, out var best) || r > best.Fps) all[key.Pid] = (r, c);
            }
            // The arrays are cloned under the lock, so Write copies a snapshot that later Add
            // calls do not change.
            return all.Select(kv => new FpsShared.Row(kv.Key, kv.Value.Fps, (int[])kv.Value.Chain.Hist.Clone(), (short[])kv.Value.Chain.Frames.Clone(), kv.Value.Chain.FrameCount)).ToList();
        }
    }
}
