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
