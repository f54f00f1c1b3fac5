// Stand-in (a device): the Windows Core Audio (WASAPI) layer: capture endpoints, shared-mode and loopback
// capture and process loopback. The microphone plays WELVAVEL_MIC_WAV, the speakers' loopback WELVAVEL_LOOPBACK_WAV.
using System.Diagnostics;

namespace Welvavel.CoreAudio;

/// <summary>Bir ses uç noktası ve paylaşımlı kipteki karışım biçimi (Windows'ta hep 32 bit float).</summary>
public sealed class Endpoint(string id, string name, int rate, int channels, int bits, bool isFloat, bool isDefault)
{
    public string Id => id;
    public string Name => name;
    public int Rate => rate;
    public int Channels => channels;
    public int Bits => bits;
    public bool Float => isFloat;
    public bool Default => isDefault;
}

public static class Devices
{
    static string? Wav(string variable) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } p && File.Exists(p) ? p : null;

    /// <summary>Kayıt uç noktaları (mikrofonlar): WELVAVEL_MIC_WAV varsa tek bir mikrofon.</summary>
    public static List<Endpoint> Microphones() =>
        Wav("WELVAVEL_MIC_WAV") is { } p ? [Of("mic", "Mikrofon (" + Path.GetFileNameWithoutExtension(p) + ")", p)] : [];

    /// <summary>Varsayılan çalma uç noktası (loopback kaynağı): WELVAVEL_LOOPBACK_WAV yoksa yok.</summary>
    public static Endpoint? Speakers() =>
        Wav("WELVAVEL_LOOPBACK_WAV") is { } p ? Of("speakers", "Hoparlör (" + Path.GetFileNameWithoutExtension(p) + ")", p) : null;

    /// <summary>Ses oturumu açık süreçler: WELVAVEL_AUDIO_APPS'te adı geçen ve çalışanlar.</summary>
    internal static List<(int Pid, string Name)> Sessions()
    {
        var list = new List<(int, string)>();
        foreach (var name in (Environment.GetEnvironmentVariable("WELVAVEL_AUDIO_APPS") ?? "").Split([','], StringSplitOptions.RemoveEmptyEntries))
            foreach (var p in Process.GetProcessesByName(name.Trim()))
                using (p) list.Add((p.Id, p.ProcessName));
        return list;
    }

    static Endpoint Of(string id, string name, string path)
    {
        var w = WavFile.Read(path);
        return new Endpoint(id, name, w.Rate, w.Channels, 32, true, true);
    }

    internal static string? PathOf(string id) => id switch
    {
        "mic" => Wav("WELVAVEL_MIC_WAV"),
        "speakers" => Wav("WELVAVEL_LOOPBACK_WAV"),
        _ => null,
    };
}

/// <summary>
/// Bir uç noktadan (ya da bir süreç ağacından) yakalama: paketler 10 ms'de bir, gerçek zamanlı gelir,
/// 32 bit float, iç içe kanallar. Dosya bitince sessizlik gelir; Dispose'a dek sürer.
/// </summary>
public sealed class Capture : IDisposable
{
    readonly float[] samples;   // biçimdeki kanallarla iç içe
    readonly CancellationTokenSource stop = new();
    Thread? thread;
    public int Rate { get; }
    public int Channels { get; }
    public int Bits => 32;
    public bool Float => true;

    /// <summary>(tampon, bayt sayısı): yakalama iş parçacığında.</summary>
    public event Action<byte[], int>? Data;
    /// <summary>Yakalama kendiliğinden durdu (aygıt çıkarıldı); Dispose'ta gelmez.</summary>
    public event Action<Exception?>? Stopped;

    Capture(float[] samples, int rate, int channels) { this.samples = samples; Rate = rate; Channels = channels; }

    /// <summary>Uç noktayı açar; loopback'te çalma ucunun sesi yakalanır. Aygıt yoksa hata.</summary>
    public static Capture Open(Endpoint device, bool loopback)
    {
        var path = Devices.PathOf(device.Id) ?? throw new InvalidOperationException("AUDCLNT_E_DEVICE_INVALIDATED");
        if (loopback != (device.Id == "speakers")) throw new InvalidOperationException("AUDCLNT_E_WRONG_ENDPOINT_TYPE");
        var w = WavFile.Read(path);
        return new Capture(w.Samples, w.Rate, w.Channels);
    }

    /// <summary>
    /// Süreç loopback'i (ActivateAudioInterfaceAsync, VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK): include açıkken
    /// yalnız pid'in süreç ağacının sesi, kapalıyken o ağaç dışındaki her şey; istenen biçimde float.
    /// </summary>
    public static Capture OpenProcess(int pid, bool include, int rate, int channels)
    {
        var path = Devices.PathOf("speakers") ?? throw new InvalidOperationException("E_NOTFOUND");
        var apps = Devices.Sessions();
        var plays = include ? apps.Any(a => a.Pid == pid) : apps.Any(a => a.Pid != pid);
        var w = WavFile.Read(path);
        return new Capture(plays ? WavFile.Convert(w, rate, channels) : [], rate, channels);
    }

    public void Start()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "ses-aygıtı" };
        thread.Start();
    }

    void Run()
    {
        var frames = Rate / 100;
        var buf = new byte[frames * Channels * 4];
        var clock = Stopwatch.StartNew();
        long sent = 0;   // gönderilen kare
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // Gerçek zaman: saatin geçtiği kadar paket
                while (sent * 1000 / Rate + 10 <= clock.ElapsedMilliseconds && !stop.IsCancellationRequested)
                {
                    var from = (int)Math.Min(sent * Channels, samples.Length);
                    var n = Math.Min(buf.Length / 4, samples.Length - from);
                    Array.Clear(buf, 0, buf.Length);
                    if (n > 0) Buffer.BlockCopy(samples, from * 4, buf, 0, n * 4);
                    sent += frames;
                    Data?.Invoke(buf, buf.Length);
                }
                stop.Token.WaitHandle.WaitOne(5);
            }
        }
        catch (Exception e) { Stopped?.Invoke(e); }
    }

    public void Dispose()
    {
        stop.Cancel();
        if (thread != null && thread != Thread.CurrentThread) thread.Join(1000);
    }
}

/// <summary>WAV okuyucu: PCM 8/16/24/32 bit ya da 32 bit float, float örneklere.</summary>
static class WavFile
{
    public sealed class Wav(float[] samples, int rate, int channels)
    {
        public float[] Samples => samples;
        public int Rate => rate;
        public int Channels => channels;
    }

    public static Wav Read(string path)
    {
        var b = File.ReadAllBytes(path);
        int rate = 0, ch = 0, bits = 0, tag = 0, i = 12;
        while (i + 8 <= b.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(b, i, 4);
            var size = BitConverter.ToInt32(b, i + 4);
            if (id == "fmt ")
            {
                tag = BitConverter.ToUInt16(b, i + 8); ch = BitConverter.ToUInt16(b, i + 10);
                rate = BitConverter.ToInt32(b, i + 12); bits = BitConverter.ToUInt16(b, i + 22);
                if (tag == 0xFFFE) tag = BitConverter.ToUInt16(b, i + 32);   // WAVE_FORMAT_EXTENSIBLE: alt biçim
            }
            if (id == "data")
            {
                // Boyutu yazılmamış (0 ya da taşan) veri dosyanın sonuna dek sayılır
                var len = size <= 0 || i + 8 + size > b.Length ? b.Length - i - 8 : size;
                var step = bits / 8;
                var s = new float[len / step];
                for (var k = 0; k < s.Length; k++)
                {
                    var o = i + 8 + k * step;
                    s[k] = tag == 3 ? BitConverter.ToSingle(b, o) : bits switch
                    {
                        8 => (b[o] - 128) / 128f,
                        16 => BitConverter.ToInt16(b, o) / 32768f,
                        24 => ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f,
                        _ => BitConverter.ToInt32(b, o) / 2147483648f,
                    };
                }
                return new Wav(s, rate, ch);
            }
            i += 8 + size + (size & 1);
        }
        throw new InvalidDataException("WAV: data yok");
    }

    /// <summary>Doğrusal yeniden örnekleme ve kanal eşleme (tek → iki kanal çoğaltılır, çok → ortalanır).</summary>
    public static float[] Convert(Wav w, int rate, int channels)
    {
        var frames = w.Samples.Length / w.Channels;
        var outFrames = (int)((long)frames * rate / w.Rate);
        var o = new float[outFrames * channels];
        for (var f = 0; f < outFrames; f++)
        {
            var pos = (double)f * w.Rate / rate;
            var a = (int)pos; var t = (float)(pos - a); var b = Math.Min(a + 1, frames - 1);
            for (var c = 0; c < channels; c++)
            {
                float At(int frame) => w.Channels == channels ? w.Samples[frame * w.Channels + c]
                    : w.Channels == 1 ? w.Samples[frame]
                    : (float)Enumerable.Range(0, w.Channels).Average(k => w.Samples[frame * w.Channels + k]);
                o[f * channels + c] = At(a) * (1 - t) + At(b) * t;
            }
        }
        return o;
    }
}
