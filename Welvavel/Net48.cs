using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Welvavel
{
    /// <summary>.NET 6+ WinForms'un ürettiği başlangıç ayarları; net48'de üreteç yok.</summary>
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>net48'de olmayan, Polyfill'in de getirmediği birkaç üye (Mono'da çalışmak için).</summary>
    static class Net48
    {
        extension(Environment)
        {
            /// <summary>Açılıştan beri geçen milisaniye, 64 bit (taşmaz).</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(nint n)
        {
            public static nint Zero => IntPtr.Zero;

            public long ToInt64() => ((IntPtr)n).ToInt64();

            public static int Size => IntPtr.Size;
        }

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(string s)
        {
            /// <summary>net48'in Split'i TrimEntries'i tanımaz: parçalar burada kırpılır (Polyfill'inkinden önce bulunur).</summary>
            public string[] Split(char separator, StringSplitOptions options)
            {
                var parts = s.Split([separator], options & StringSplitOptions.RemoveEmptyEntries);
                if ((options & StringSplitOptions.TrimEntries) == 0) return parts;
                var trimmed = parts.Select(p => p.Trim());
                return ((options & StringSplitOptions.RemoveEmptyEntries) != 0 ? trimmed.Where(p => p.Length > 0) : trimmed).ToArray();
            }

            /// <summary>Karşılaştırma kuralıyla her geçişi değiştirir; net48'de bu biçim yok.</summary>
            public string Replace(string oldValue, string? newValue, StringComparison comparison)
            {
                var sb = new System.Text.StringBuilder();
                int at = 0, i;
                while ((i = s.IndexOf(oldValue, at, comparison)) >= 0) { sb.Append(s, at, i - at).Append(newValue); at = i + oldValue.Length; }
                return at == 0 ? s : sb.Append(s, at, s.Length - at).ToString();
            }
        }

        extension(CompressionLevel)
        {
            public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
        }

        extension(MatchCollection m)
        {
            public Match? FirstOrDefault(Func<Match, bool> f) => m.Cast<Match>().FirstOrDefault(f);

            public IEnumerable<T> Select<T>(Func<Match, T> f) => m.Cast<Match>().Select(f);
        }

        extension(System.Net.Sockets.TcpListener l)
        {
            /// <summary>net48'in AcceptTcpClientAsync'i belirteç almaz: iptalde bekleyen kabul bırakılır
            /// (dinleyici durunca o da biter; gelen olursa kapatılır) ve OperationCanceledException atılır.</summary>
            public async ValueTask<System.Net.Sockets.TcpClient> AcceptTcpClientAsync(CancellationToken ct)
            {
                var accept = l.AcceptTcpClientAsync();
                if (await Task.WhenAny(accept, Task.Delay(Timeout.Infinite, ct)) != accept)
                {
                    _ = accept.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                    ct.ThrowIfCancellationRequested();
                }
                return await accept;
            }
        }

        extension(FileAttributes)
        {
            public static FileAttributes None => 0;
        }

        extension(BinaryWriter w)
        {
            public void Write(ReadOnlySpan<byte> b) => w.Write(b.ToArray());
        }

        extension(System.Security.Cryptography.HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source)
            {
                using var h = new System.Security.Cryptography.HMACSHA256(key);
                return h.ComputeHash(source);
            }
        }

        extension(HttpRequestException e)
        {
            /// <summary>net48'de yok: EnsureSuccessStatusCode'un iletisindeki "404 (Not Found)" kodu; yoksa null.</summary>
            public System.Net.HttpStatusCode? StatusCode => Regex.Match(e.Message, @"\b([1-5]\d\d) \(") is { Success: true } m ? (System.Net.HttpStatusCode)int.Parse(m.Groups[1].Value) : null;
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

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(System.Runtime.InteropServices.Marshal)
        {
            public static int QueryInterface(nint pUnk, in Guid iid, out nint ppv)
            {
                var g = iid;
                return System.Runtime.InteropServices.Marshal.QueryInterface(pUnk, ref g, out ppv);
            }

            /// <summary>Sıfırla biten UTF-8 metni okur; net48'de yok.</summary>
            public static string? PtrToStringUTF8(nint p)
            {
                if (p == 0) return null;
                int n = 0;
                while (System.Runtime.InteropServices.Marshal.ReadByte(p, n) != 0) n++;
                var b = new byte[n];
                System.Runtime.InteropServices.Marshal.Copy(p, b, 0, n);
                return System.Text.Encoding.UTF8.GetString(b);
            }
        }

        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(System.Net.HttpStatusCode)
        {
            public static System.Net.HttpStatusCode TooManyRequests => (System.Net.HttpStatusCode)429;
        }

        extension(GC)
        {
            /// <summary>Bilgisayarın toplam belleği (net48'de GC bunu bilmez); okunamazsa 0.</summary>
            public static (long TotalAvailableMemoryBytes, long HighMemoryLoadThresholdBytes) GetGCMemoryInfo()
            {
                long total = 0;
                try { total = (long)new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory; } catch { }
                return (total, total * 9 / 10);
            }
        }

        extension(System.Security.Cryptography.ECDsa ec)
        {
            /// <summary>P-256 açık anahtarının SubjectPublicKeyInfo (DER) biçimi; net48'de yok.</summary>
            public byte[] ExportSubjectPublicKeyInfo()
            {
                var q = ec.ExportParameters(false).Q;
                if (ec.KeySize != 256) throw new NotSupportedException("only P-256");
                // SEQUENCE { SEQUENCE { id-ecPublicKey, prime256v1 }, BIT STRING 04||X||Y }
                byte[] head = [0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01, 0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04];
                return [.. head, .. q.X!, .. q.Y!];
            }
        }

        extension(ProcessStartInfo psi)
        {
            /// <summary>net48'de yok: standart girişin kodlaması süreç başlamadan seçilemez (Mono'da UTF-8).</summary>
            public System.Text.Encoding? StandardInputEncoding { get => null; set { } }
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>Nesneleri kimliğiyle karşılaştırır; net48'de yok.</summary>
    sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object? o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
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
        public static int GetHashCode(object? o) => o == null ? 0 : identityHash(o);
        static readonly Func<object, int> identityHash = (Func<object, int>)Delegate.CreateDelegate(typeof(Func<object, int>),
            typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetMethod("GetHashCode", [typeof(object)])!);

        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (start, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, start, result, 0, length);
            return result;
        }
    }
}

namespace System.Runtime.InteropServices
{
    /// <summary>Yerel kitaplık yükleme (net48'de NativeLibrary yok): Windows'ta LoadLibrary/GetProcAddress.</summary>
    static class NativeLibrary
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern nint LoadLibrary(string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] static extern nint GetProcAddress(nint lib, string name);

        public static bool TryLoad(string path, out nint handle)
        {
            try { handle = File.Exists(path) ? LoadLibrary(path) : 0; }
            catch (DllNotFoundException) { handle = 0; }
            return handle != 0;
        }

        public static bool TryGetExport(nint handle, string name, out nint address)
        {
            try { address = handle != 0 ? GetProcAddress(handle, name) : 0; }
            catch (DllNotFoundException) { address = 0; }
            return address != 0;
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

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// net48'de <c>[GeneratedRegex]</c> ve kaynak üreteci yok: öznitelik yalnızca işaret olarak durur,
    /// yöntemin gövdesi dosyanın yanındaki parçada (ör. ClaudeService.Regex.cs) aynı desenle yazılır.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    sealed class GeneratedRegexAttribute(string pattern) : Attribute
    {
        public string Pattern { get; } = pattern;
    }
}
