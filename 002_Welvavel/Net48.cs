using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Welvavel
{
    /// <summary>net48'de olmayan, Polyfill'in de getirmediği birkaç üye (Mono'da çalışmak için).</summary>
    static class Net48
    {
        extension(Environment)
        {
            /// <summary>Açılıştan beri geçen milisaniye, 64 bit (taşmaz).</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(CompressionLevel)
        {
            public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
        }

        extension(MatchCollection m)
        {
            public Match? FirstOrDefault(Func<Match, bool> f) => m.Cast<Match>().FirstOrDefault(f);
        }

        extension(Math)
        {
            /// <summary>İkinin tam kuvvetlerinde tam sonuç verir (mip sayısı Floor ile alınır).</summary>
            public static double Log2(double x)
            {
                var r = Math.Log(x) / Math.Log(2);
                var n = Math.Round(r);
                return Math.Pow(2, n) == x ? n : r;
            }
        }

        extension(float)
        {
            public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        }

        extension(System.Runtime.InteropServices.Marshal)
        {
            public static int QueryInterface(nint pUnk, in Guid iid, out nint ppv)
            {
                var g = iid;
                return System.Runtime.InteropServices.Marshal.QueryInterface(pUnk, ref g, out ppv);
            }
        }

        extension(nint n)
        {
            public long ToInt64() => ((IntPtr)n).ToInt64();
        }

        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(System.Net.HttpStatusCode)
        {
            public static System.Net.HttpStatusCode TooManyRequests => (System.Net.HttpStatusCode)429;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Dizi aralıkları (<c>a[i..j]</c>) için derleyicinin istediği üye; net48'de yok.</summary>
    static class RuntimeHelpers
    {
        // Bu sınıf çerçevedekini gölgeler; `fixed (char* p = s)` için gereken değer oradan okunur.
        static readonly int offset = (int)typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!
            .GetProperty("OffsetToStringData")!.GetValue(null)!;
        public static int OffsetToStringData => offset;

        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (start, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, start, result, 0, length);
            return result;
        }
    }
}

namespace System
{
    /// <summary>IEEE 754 yarım duyarlıklı sayı (16 bit); net48'de yok. Dönüşüm en yakına, eşitlikte çifte yuvarlar.</summary>
    readonly struct Half
    {
        readonly ushort bits;
        Half(int b) => bits = (ushort)b;

        public static explicit operator float(Half h)
        {
            int sign = (h.bits & 0x8000) << 16, e = (h.bits >> 10) & 0x1F, m = h.bits & 0x3FF;
            if (e == 0x1F) return BitConverter.Int32BitsToSingle(sign | 0x7F800000 | (m << 13));     // sonsuz / NaN
            if (e == 0) return (sign != 0 ? -m : m) / 16777216f;                                       // alt normal: m·2⁻²⁴
            return BitConverter.Int32BitsToSingle(sign | ((e + 112) << 23) | (m << 13));
        }

        public static explicit operator Half(float f)
        {
            int x = BitConverter.SingleToInt32Bits(f);
            int sign = (x >> 16) & 0x8000, e = (x >> 23) & 0xFF, m = x & 0x7FFFFF;
            if (e == 0xFF) return new(sign | 0x7C00 | (m != 0 ? 0x200 : 0));
            int he = e - 112;                                                                           // 127 - 15
            if (he >= 0x1F) return new(sign | 0x7C00);                                                  // taşma: sonsuz
            int shift = he <= 0 ? 14 - he : 13;
            if (shift > 24) return new(sign);                                                           // sıfıra yuvarlanır
            if (he <= 0) m |= 0x800000;
            int q = m >> shift, rest = m & ((1 << shift) - 1), half = 1 << (shift - 1);
            if (rest > half || (rest == half && (q & 1) != 0)) q++;                                     // taşan elde üsse geçer
            return new(sign | (he <= 0 ? q : (he << 10) + q));
        }
    }
}
