using System.Diagnostics;
using System.Text;
using Welvavel.CoreAudio;

namespace Welvavel;

/// <summary>
/// Ses kaydedici (Ayarlar → Ses kaydı): mikrofonu WASAPI ile yakalayıp WAV'a yazar. WAV seçiliyse
/// aygıtın kendi biçiminde (genelde 32 bit float), MP3 için 16 bit geçici WAV; MP3'e çeviri ffmpeg'le.
/// </summary>
internal sealed class AudioRecorder : IDisposable
{
    public sealed record Mic(string Id, string Name, int Bits, int Rate, int Channels, bool Float, bool Default);

    readonly Capture cap;
    readonly FileStream file;
    readonly object gate = new();
    long data;          // yazılan ses baytı
    float peak;
    bool closed;

    /// <summary>Aygıt kendiliğinden durunca (mikrofon çıkarıldı) nedeniyle gelir.</summary>
    public event Action<string>? Ended;
    public string Path { get; }
    public string MicName { get; }
    public int Rate => cap.Rate;
    public int Channels => cap.Channels;
    /// <summary>Dosyaya yazılan biçim.</summary>
    public int Bits { get; }
    public bool Float { get; }
    /// <summary>Duraklatılmışken gelen ses atılır.</summary>
    public bool Paused { get; set; }
    /// <summary>Kaydedilen süre (duraklamalar hariç).</summary>
    public TimeSpan Elapsed { get { lock (gate) return TimeSpan.FromSeconds((double)data / (Rate * Channels * (Bits / 8))); } }

    public static List<Mic> Mics()
    {
        try { return Devices.Microphones().Select(m => new Mic(m.Id, m.Name, m.Bits, m.Rate, m.Channels, m.Float, m.Default)).ToList(); }
        catch (Exception e) { Log.Write("ses kaydı", "mikrofonlar okunamadı: " + e.Message); return []; }
    }

    AudioRecorder(Capture cap, string name, string path, bool mp3)
    {
        this.cap = cap; MicName = name; Path = path;
        Float = cap.Float && !mp3;
        Bits = mp3 ? 16 : cap.Bits;
        file = File.Create(path);
        WriteHeader();
        cap.Data += OnData;
        cap.Stopped += e => { Log.Write("ses kaydı", "mikrofon kesildi: " + e?.Message); Ended?.Invoke(L.T("Mikrofon bağlantısı kesildi; kayıt bitirildi.", "The microphone was disconnected; the recording was finished.")); };
        cap.Start();
    }

    /// <summary>Seçili (boşsa varsayılan) mikrofonla kaydı başlatır; mikrofon yoksa hata.</summary>
    public static AudioRecorder Start(string micId, string path, bool mp3)
    {
        var mics = Devices.Microphones();
        var ep = mics.FirstOrDefault(m => m.Id == micId) ?? mics.FirstOrDefault(m => m.Default) ?? mics.FirstOrDefault()
            ?? throw new InvalidOperationException(L.T("Mikrofon bulunamadı.", "No microphone found."));
        var r = new AudioRecorder(Capture.Open(ep, false), ep.Name, path, mp3);
        Log.Write("ses kaydı", $"başladı: {ep.Name} ({r.Rate} Hz, {r.Channels} kanal, {r.Bits} bit{(r.Float ? " float" : "")})");
        return r;
    }

    void OnData(byte[] buf, int n)
    {
        var width = cap.Bits / 8;
        var count = n / width;
        var local = 0f;
        byte[] outBuf = buf; int outN = n;
        if (Bits == 16 && cap.Float) { outBuf = new byte[count * 2]; outN = outBuf.Length; }
        for (var i = 0; i < count; i++)
        {
            var v = cap.Float ? BitConverter.ToSingle(buf, i * width) : BitConverter.ToInt16(buf, i * width) / 32768f;
            local = Math.Max(local, Math.Abs(v));
            if (outBuf != buf) { var s = (short)Math.Round(Math.Clamp(v, -1f, 1f) * 32767); outBuf[i * 2] = (byte)s; outBuf[i * 2 + 1] = (byte)(s >> 8); }
        }
        lock (gate)
        {
            if (closed) return;
            peak = Math.Max(peak, local);
            if (Paused) return;
            file.Write(outBuf, 0, outN);
            data += outN;
        }
    }

    /// <summary>Son çağrıdan bu yana en yüksek seviye (0-1); seviye göstergesi için.</summary>
    public float TakePeak() { lock (gate) { var p = peak; peak = 0; return p; } }

    void WriteHeader()
    {
        var w = new BinaryWriter(file, Encoding.ASCII, true);
        var block = Channels * Bits / 8;
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write((uint)(36 + data)); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)(Float ? 3 : 1)); w.Write((short)Channels); w.Write(Rate); w.Write(Rate * block);
        w.Write((short)block); w.Write((short)Bits);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write((uint)data);
        w.Flush();
    }

    public void Dispose()
    {
        lock (gate) { if (closed) return; closed = true; }
        cap.Dispose();
        lock (gate)
        {
            // Başlıktaki boyutlar kayıt bitince yazılır
            file.Position = 0;
            WriteHeader();
            file.Dispose();
        }
    }

    static readonly int[] Mp3Rates = [48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000];

    /// <summary>MP3'ün alabildiği örnekleme hızı: 48 kHz üstü 48 (44,1'in katları 44,1) kHz'e, aradakiler
    /// bir alttakine iner.</summary>
    public static int Mp3Rate(int rate) =>
        rate > 48000 ? (rate % 44100 == 0 ? 44100 : 48000) : Mp3Rates.FirstOrDefault(r => r <= rate) is > 0 and var r2 ? r2 : 8000;

    /// <summary>Kayıt aracının (ffmpeg) yeri; ekran kaydı onu buraya kurar (WelvavelContext.FfmpegExe).</summary>
    static string FfmpegExe => System.IO.Path.Combine(Paths.Tools, "ffmpeg", "bin", "ffmpeg.exe");

    /// <summary>WAV'ı MP3'e çevirir (192 kbps, en çok iki kanal); çıkan dosyanın yolunu verir.</summary>
    public static async Task<string> ToMp3Async(string wav, string outPath, int rate, int channels)
    {
        if (!File.Exists(FfmpegExe)) throw new InvalidOperationException(L.T("MP3 için kayıt aracı (ffmpeg) kurulu değil.", "The recording tool (ffmpeg) for MP3 isn't installed."));
        var psi = new ProcessStartInfo(FfmpegExe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-i", wav, "-c:a", "libmp3lame", "-b:a", "192k",
                     "-ar", Mp3Rate(rate).ToString(), "-ac", Math.Min(channels, 2).ToString(), "-y", outPath })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg");
        ChildJob.Add(p);
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0 || !File.Exists(outPath)) throw new InvalidOperationException("ffmpeg: " + err.Trim());
        return outPath;
    }
}
