/*
 * Reads the CPU temperature from whichever sensor tool is running, and RTSS's frame rate for a
 * process. CpuTemperature tries the built-in reader and then four tools in a fixed order, keeps
 * the first reading and names its source in CpuSource. Three of the tools, and RTSS, are read
 * through read-only memory-mapped views from Open. LibreHm instead queries a local JSON endpoint
 * and caches the answer. Each tool reader discards values that Sane rejects.
 */
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

// CPU sıcaklığı — yüklü bir sensör yazılımından okunur.
static class Sensors
{
    /// <summary>
    /// Null after a call that found no reading, and before the first call.
    /// </summary>
    public static string? CpuSource { get; private set; }

    public static double? CpuTemperature()
    {
        // Önce kendi okuyucumuz.
        if (SensorHelper.Read() is { } kendi) { CpuSource = "Welvavel"; return kendi; }
        // A later tool is consulted only when every earlier one returned null.
        if (HwInfo()       is { } t) { CpuSource = "HWiNFO"; return t; }
        if (CoreTemp()     is { } u) { CpuSource = "Core Temp"; return u; }
        if (Aida()         is { } v) { CpuSource = "AIDA64"; return v; }
        if (LibreHm()      is { } w) { CpuSource = "LibreHardwareMonitor"; return w; }
        CpuSource = null; return null;
    }

    // 5–125 °C dışındaki her okuma çöp.
    static bool Sane(double t) => t is > 5 and < 125;

    /// <summary>
    /// LibreHm waits on its request synchronously, so this timeout caps how long a temperature call
    /// can block.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromMilliseconds(600) };

    /// <summary>
    /// The exact, case-sensitive names HwInfo accepts, most preferred first.
    /// </summary>
    static readonly string[] HwPrefer =
    { "CPU Package", "CPU (Tctl/Tdie)", "CPU Die (average)", "Core Max", "CPU (Tdie)", "CPU (Tctl)", "CPU" };

    // HWiNFO Shared Memory düzeni:
    //   offset  boyut  alan
    //       0      4  imza "SiWH"
    //      32      4  bloğun dosyadaki adresi
    //      36      4  tek sensör kaydının boyutu
    //      40      4  kayıt sayısı
    //   kaydın içinde:
    //       0      4  tür (1 = sıcaklık)
    //      12    128  sensör adı (ASCII, NUL sonlu)
    //     284      8  güncel değer, çift duyarlık
    // İmza tutmazsa null — sıradaki kaynağa düşülür.
    static double? HwInfo()
    {
        using var v = Open("Global\\HWiNFO_SENS_SM2", "HWiNFO_SENS_SM2");
        if (v is null || v.ReadUInt32(0) != 0x53695748) return null;   // "SiWH"

        // A record needs at least 292 bytes to hold the 8-byte value at offset 284 (284 + 8 =
        // 292).
        uint at = v.ReadUInt32(32), sz = v.ReadUInt32(36), n = v.ReadUInt32(40);
        // Kayıt boyutu 292'den küçük bir blok olamaz, yirmi binden fazla sensör de.
        if (sz < 292 || n > 20_000) return null;

        var pick = new Dictionary<string, double>();
        for (uint i = 0; i < n; i++)
        {
            // Multiplying in long keeps a large index from wrapping in uint.
            long p = at + (long)i * sz;
            if (v.ReadUInt32(p) != 1) continue;                          // 1 = sıcaklık

            string name = Ascii(v, p + 12, 128);
            double t = v.ReadDouble(p + 284);
            if (Sane(t) && HwPrefer.Contains(name))
                // Aynı ad birden fazla kez geçerse ilk değer kalır.
                pick.TryAdd(name, t);
        }
        // HwPrefer sırasıyla ilk bulunan döner.
        foreach (string c in HwPrefer)
            if (pick.TryGetValue(c, out double t)) return t;
        return null;
    }

    static double? CoreTemp()
    {
        using var v = Open("CoreTempMappingObject");
        if (v is null) return null;

        uint cores = v.ReadUInt32(1536);
        uint mult  = v.ReadUInt32(1540);
        // Çekirdek başına slot 1544'ten başlar; çekirdek×çarpan 256'da kesilir.
        int count = (int)Math.Min(256, Math.Max(1, cores * Math.Max(1, mult)));
        if (cores == 0) return null;

        bool fahr = v.ReadByte(2684) != 0;
        bool isT  = v.ReadByte(2685) != 0;   // değer TjMax'a kalan mesafe

        double? best = null;
        for (int c = 0; c < count; c++)
        {
            double t = v.ReadSingle(1544 + c * 4);
            // Distance mode subtracts the reading from the 32-bit value at 1024 + (c / cores) * 4;
            // with 4 cores, slot 5 reads offset 1028.
            if (isT) t = v.ReadUInt32(1024 + c / (int)Math.Max(1, cores) * 4) - t;
            // For example, 203 °F becomes (203 - 32) * 5 / 9 = 95 °C.
            if (fahr) t = (t - 32) * 5.0 / 9.0;
            if (!Sane(t)) continue;
            // The hottest sane slot wins.
            if (best is null || t > best) best = t;
        }
        return best;
    }

    static double? Aida()
    {
        using var v = Open("AIDA64_SensorValues");
        if (v is null) return null;

        int len = (int)Math.Min(v.Capacity, 200_000);
        byte[] buf = new byte[len];
        v.ReadArray(0, buf, 0, len);
        // The text ends at the first NUL byte, or at the 200,000-byte cap if there is none.
        int nul = Array.IndexOf(buf, (byte)0);
        string xml = System.Text.Encoding.UTF8.GetString(buf, 0, nul < 0 ? len : nul);

        foreach (string id in new[] { "TCPUPKG", "TCPU", "TCPUDIO" })
        {
            // Ids are tried in array order, and a comma decimal such as 48,5 becomes 48.5 for
            // invariant parsing.
            var m = Regex.Match(xml, "<temp><id>" + id + "</id><label>[^<]*</label><value>([\\d.,]+)</value></temp>");
            if (m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                System.Globalization.CultureInfo.InvariantCulture, out double t) && Sane(t))
                return t;
        }
        return null;
    }

    static long lhmAt;
    static double? lhmLast;

    /// <summary>
    /// A lower rank wins; starting at 99 lets any ranked value replace the empty pick.
    /// </summary>
    struct LhmPick { public double? best; public int bestRank; }

    static double? LibreHm()
    {
        // Web sunucusu her ölçümde sorgulanmaz: değer yoksa 30 sn, varsa 2 sn beklenir.
        if (Time.NowMs - lhmAt < (lhmLast is null ? 30_000 : 2_000)) return lhmLast;
        // This is set before the request, so a failing request also waits out the full interval.
        lhmAt = Time.NowMs;
        try
        {
            string json = http.GetStringAsync("http://127.0.0.1:8085/data.json").GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(json);
            var s = new LhmPick { bestRank = 99 };
            Walk(doc.RootElement, false, ref s);
            // A null result, or any exception caught below, stores null and so sets the next wait
            // to 30 seconds.
            return lhmLast = s.best;
        }
        catch { return lhmLast = null; }
    }

    /// <summary>
    /// Walks the tree depth-first. Once a node's ImageURL contains cpu, that node and all its
    /// descendants count as CPU nodes, and only their °C values are ranked.
    /// </summary>
    static void Walk(JsonElement n, bool inCpu, ref LhmPick s)
    {
        string text = n.TryGetProperty("Text", out var t) ? (t.GetString() ?? "") : "";

        bool here = inCpu || (n.TryGetProperty("ImageURL", out var im) &&
                              (im.GetString() ?? "").Contains("cpu", StringComparison.OrdinalIgnoreCase));

        if (here && n.TryGetProperty("Value", out var v) && (v.GetString() ?? "").Contains("°C"))
        {
            // The rank must be strictly lower, so on a tie the first value in document order
            // stays; for example, Core Max at 71 followed by CPU Package at 65 ends at 65.
            int rank = text switch { "CPU Package" => 0, "Core (Tctl/Tdie)" => 1, "Core Max" => 2, "Core Average" => 3, _ => 9 };
            if (rank < s.bestRank &&
                double.TryParse(Regex.Match(v.GetString()!, @"[\d.,]+").Value.Replace(',', '.'),
                                System.Globalization.CultureInfo.InvariantCulture, out double d) && Sane(d))
            { s.best = d; s.bestRank = rank; }
        }
        if (n.TryGetProperty("Children", out var kids))
            foreach (var k in kids.EnumerateArray()) Walk(k, here, ref s);
    }

    /// <summary>RTSS calisiyor mu.</summary>
    public static bool RtssRunning
    {
        get { using var v = Open("RTSSSharedMemoryV2"); return v is not null; }
    }

    const uint RtssSig = 0x52545353; // "RTSS"

    /// <summary>Verilen PID için RTSS'in ölçtüğü FPS; RTSS açık değilse ya da kayıt yoksa null.</summary>
    public static double? RtssFps(uint pid)
    {
        using var v = Open("RTSSSharedMemoryV2");
        if (v is null || v.ReadUInt32(0) != RtssSig) return null;

        // The header gives the entry size, the first entry's offset and the entry count; 284 bytes
        // covers the counters read at offsets 268 to 279.
        uint ent = v.ReadUInt32(8), baz = v.ReadUInt32(12), cnt = v.ReadUInt32(16);
        if (ent < 284 || cnt > 1024) return null;

        const int time0 = 268, time1 = 272, frames = 276;

        for (uint i = 0; i < cnt; i++)
        {
            long p = baz + (long)i * ent;
            if (v.ReadUInt32(p) != pid) continue;

            uint b0 = v.ReadUInt32(p + time0), bs = v.ReadUInt32(p + time1), ky = v.ReadUInt32(p + frames);
            // For example, 120 frames with t0 at 1000 and t1 at 3000 gives 1000 × 120 / 2000 = 60.
            if (bs <= b0 || ky == 0) return null;
            // FPS = 1000 × kare / (t1 - t0)
            return 1000.0 * ky / (bs - b0);
        }
        return null;
    }

    /// <summary>
    /// Returns a whole read-only view of the first name that opens; a failure moves on to the next
    /// name, and null means none opened.
    /// </summary>
    static MemoryMappedViewAccessor? Open(params string[] names)
    {
        foreach (string n in names)
        {
            try
            {
                using var mm = MemoryMappedFile.OpenExisting(n, MemoryMappedFileRights.Read);
                return mm.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Reads exactly max bytes, cuts at the first NUL, decodes one byte per character and trims
    /// whitespace.
    /// </summary>
    static string Ascii(MemoryMappedViewAccessor v, long at, int max)
    {
        var b = new byte[max];
        v.ReadArray(at, b, 0, max);
        int nul = Array.IndexOf(b, (byte)0);
        return System.Text.Encoding.Latin1.GetString(b, 0, nul < 0 ? max : nul).Trim();
    }
}
