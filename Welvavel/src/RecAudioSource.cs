using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Welvavel.CoreAudio;

namespace Welvavel;

/// <summary>
/// Kayıt ve tanıma için ses kaynağı (Windows Core Audio / WASAPI): mikrofon, bilgisayarın sesi (loopback)
/// ya da uygulamaların sesi (Welvavel'in kendi sesi hariç, süreç loopback'i).
/// ffmpeg'e ham PCM'i yerel bir TCP bağlantısından verir (InputArgs); OpenPcm ile açılan kaynak ise
/// sesi 16 kHz tek kanal float'a çevirip bir çağrıya verir (altyazı, toplantı notları, sesli komut).
/// </summary>
internal sealed class RecAudioSource : IDisposable
{
    readonly Capture cap;
    readonly TcpListener? listener;
    Socket? ffmpeg;
    readonly Action<float[]>? sink;
    readonly Pcm16k? pcm;
    volatile bool closed;

    /// <summary>Bilgisayarın sesi mi (mikrofon değil)?</summary>
    public bool Loopback { get; }
    /// <summary>Uygulamaların sesi: süreç loopback'i Welvavel'i dışarıda bırakarak açıldı.</summary>
    public bool Apps { get; }
    public int Rate => cap.Rate;
    public int Channels => cap.Channels;
    /// <summary>ffmpeg'in ham örnek biçimi (paylaşımlı kipte Windows karışımı 32 bit float'tır).</summary>
    public string Format => cap.Float ? "f32le" : "s" + cap.Bits + "le";

    RecAudioSource(Capture cap, bool loopback, bool apps, Action<float[]>? sink)
    {
        this.cap = cap; Loopback = loopback; Apps = apps; this.sink = sink;
        if (sink != null) pcm = new Pcm16k(cap.Rate, cap.Channels);
        else
        {
            // ffmpeg bağlanana dek gelen ses atılır: kayıt, ffmpeg'in açıldığı anda başlar
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = AcceptAsync();
        }
        cap.Data += OnData;
        cap.Stopped += e => Log.Write("ses", $"{(loopback ? "bilgisayarın sesi" : "mikrofon")} kesildi: {e?.Message}");
        cap.Start();
    }

    /// <summary>Bilgisayarın sesi ya da (kimliği verilen, boşsa varsayılan) mikrofon; açılamazsa null.</summary>
    public static RecAudioSource? Open(bool computer, string device) => Open(computer, device, null);

    /// <summary>
    /// Uygulamaların sesi, Welvavel'inki hariç (süreç loopback'i: Windows 10 2004 ve sonrası). Açılamazsa
    /// bilgisayarın bütün sesi; o da yoksa null.
    /// </summary>
    public static RecAudioSource? OpenApps() => OpenApps(null);

    /// <summary>16 kHz tek kanal float örnekleri <paramref name="sink"/>'e veren kaynak; açılamazsa null.
    /// Bilgisayarın sesinde Welvavel'in kendi sesi dışarıda kalır; mikrofon sesli komut mikrofonudur.</summary>
    public static RecAudioSource? OpenPcm(bool computer, Action<float[]> sink) =>
        computer ? OpenApps(sink) : Open(false, SettingsStore.Current.VoiceMic, sink);

    static RecAudioSource? OpenApps(Action<float[]>? sink)
    {
        try { return new RecAudioSource(Capture.OpenProcess(Environment.ProcessId, false, 48000, 2), true, true, sink); }
        catch (Exception e) { Log.Write("ses", "uygulama sesi açılamadı, bilgisayarın sesi alınıyor: " + e.Message); }
        return Open(true, "", sink);
    }

    static RecAudioSource? Open(bool computer, string device, Action<float[]>? sink)
    {
        try
        {
            var ep = computer ? Devices.Speakers()
                : Devices.Microphones() is var mics && mics.FirstOrDefault(m => m.Id == device) is { } chosen ? chosen
                : mics.FirstOrDefault(m => m.Default) ?? mics.FirstOrDefault();
            if (ep == null) { Log.Write("ses", computer ? "hoparlör yok" : "mikrofon yok"); return null; }
            return new RecAudioSource(Capture.Open(ep, computer), computer, false, sink);
        }
        catch (Exception e)
        {
            Log.Write("ses", (computer ? "bilgisayarın sesi" : "mikrofon") + " açılamadı: " + e.Message);
            return null;
        }
    }

    /// <summary>ffmpeg girişi: ham PCM, bu kaynağın yerel TCP adresinden.</summary>
    public IEnumerable<string> InputArgs() =>
    [
        "-f", Format, "-ar", Rate.ToString(), "-ac", Channels.ToString(), "-thread_queue_size", "1024",
        "-i", $"tcp://127.0.0.1:{((IPEndPoint)listener!.LocalEndpoint).Port}",
    ];

    async Task AcceptAsync()
    {
        try
        {
            var s = await listener!.AcceptSocketAsync();
            if (closed) { s.Close(); return; }
            s.NoDelay = true;
            ffmpeg = s;
        }
        catch (Exception) when (closed) { }
        catch (Exception e) { Log.Write("ses", "ffmpeg bağlanamadı: " + e.Message); }
    }

    void OnData(byte[] buf, int n)
    {
        if (closed) return;
        if (pcm != null) { if (pcm.Convert(buf, n, cap.Bits, cap.Float) is { Length: > 0 } x) sink!(x); return; }
        if (ffmpeg is not { } s) return;
        try { s.Send(buf, 0, n, SocketFlags.None); }
        catch (Exception e) { Log.Write("ses", "ffmpeg'e ses yazılamadı: " + e.Message); ffmpeg = null; try { s.Close(); } catch { } }
    }

    public void Dispose()
    {
        if (closed) return;
        closed = true;
        cap.Dispose();
        // Bağlantının kapanması ffmpeg için bu girişin sonudur
        try { ffmpeg?.Shutdown(SocketShutdown.Both); } catch { }
        try { ffmpeg?.Close(); } catch { }
        try { listener?.Stop(); } catch { }
    }

    /// <summary>
    /// Bir pencerenin ya da ekranın sesi (Odalar'da yayın): süreç loopback'i, 48 kHz iki kanal float.
    /// Yakalanan paketler Pull ile sıraya alınır, MixInto ile karışıma eklenir.
    /// </summary>
    internal sealed class AppCapture : IDisposable
    {
        readonly Capture cap;
        readonly ConcurrentQueue<float[]> incoming = new();
        readonly List<float> ready = [];

        AppCapture(Capture cap)
        {
            this.cap = cap;
            cap.Data += (buf, n) => { var x = new float[n / 4]; Buffer.BlockCopy(buf, 0, x, 0, n); incoming.Enqueue(x); };
            cap.Start();
        }

        /// <summary>pid'in süreç ağacının sesi; <paramref name="excludeMine"/> açıkken bunun yerine o ağaç
        /// (Welvavel) dışındaki bütün ses. Açılamazsa null ve nedeni.</summary>
        public static AppCapture? Open(int pid, bool excludeMine, out string err)
        {
            err = "";
            try { return new AppCapture(Capture.OpenProcess(pid, !excludeMine, 48000, 2)); }
            catch (Exception e) { err = e.Message; return null; }
        }

        /// <summary>Hazır kare sayısı (iki kanal).</summary>
        public int Available => ready.Count / 2;

        public void Pull()
        {
            while (incoming.TryDequeue(out var x)) ready.AddRange(x);
            // Okuyan geride kalırsa en çok 1 sn tutulur: yayın gecikmesin
            if (ready.Count > 96000) ready.RemoveRange(0, ready.Count - 96000);
        }

        /// <summary>İlk <paramref name="frames"/> kareyi karışıma ekler ve sıradan düşer.</summary>
        public void MixInto(float[] mix, int frames)
        {
            var n = Math.Min(frames * 2, ready.Count);
            for (var i = 0; i < n; i++) mix[i] += ready[i];
            ready.RemoveRange(0, n);
        }

        public void Dispose() => cap.Dispose();
    }

    /// <summary>Paketleri 16 kHz tek kanal float'a çevirir: kanallar ortalanır, pencereli sinc ile (7,2 kHz'de
    /// kesen alçak geçiren süzgeç) yeniden örneklenir; süzgeçsiz seyreltme konuşmayı bozar.</summary>
    sealed class Pcm16k(int rate, int channels)
    {
        readonly double step = rate / 16000.0;
        readonly double fc = Math.Min(1.0, 16000.0 / rate) * 0.9;
        readonly int half = (int)Math.Ceiling(8 / Math.Min(1.0, 16000.0 / rate));   // süzgecin yarı genişliği (giriş örneği)
        readonly List<float> hist = [];   // henüz tümüyle kullanılmamış giriş örnekleri
        double pos;                        // sıradaki çıkış örneğinin hist içindeki yeri

        public float[] Convert(byte[] buf, int n, int bits, bool isFloat)
        {
            var width = bits / 8;
            var frames = n / (width * channels);
            for (var f = 0; f < frames; f++)
            {
                float sum = 0;
                for (var c = 0; c < channels; c++)
                {
                    var o = (f * channels + c) * width;
                    sum += isFloat ? BitConverter.ToSingle(buf, o) : bits == 16 ? BitConverter.ToInt16(buf, o) / 32768f : BitConverter.ToInt32(buf, o) / 2147483648f;
                }
                hist.Add(sum / channels);
            }
            var outp = new List<float>(frames * 16000 / Math.Max(1, rate) + 2);
            while (pos + half < hist.Count)
            {
                var c = (int)Math.Floor(pos);
                double sum = 0;
                for (var k = Math.Max(0, c - half + 1); k <= c + half; k++) sum += hist[k] * Kernel(pos - k);
                outp.Add((float)sum);
                pos += step;
            }
            var drop = Math.Max(0, (int)Math.Floor(pos) - half);
            hist.RemoveRange(0, drop);
            pos -= drop;
            return outp.ToArray();
        }

        double Kernel(double t)
        {
            if (Math.Abs(t) >= half) return 0;
            var x = Math.PI * t * fc;
            return fc * (x == 0 ? 1 : Math.Sin(x) / x) * (0.5 + 0.5 * Math.Cos(Math.PI * t / half));
        }
    }
}
