using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>
/// whisper.cpp'nin sunucusu (whisper-server.exe): bir modeli yükler, 127.0.0.1'de boş bir portta
/// /inference isteklerini bekler (multipart: 16 kHz WAV ve seçenekler; cevap JSON).
/// </summary>
internal sealed class WhisperServer : IDisposable
{
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(3) };
    readonly Process proc;
    readonly StringBuilder log = new();
    readonly int port;

    /// <summary>Yüklü model ("small" ya da "big").</summary>
    public string Model { get; }
    /// <summary>Tanıma ekran kartında çalışıyor (sunucunun günlüğüne göre).</summary>
    public bool Gpu { get; private set; }
    public bool Alive { get { try { return !proc.HasExited; } catch { return false; } } }
    /// <summary>Günlükte (ya da hata metninde) ekran kartı hatası var: işlemciyle yeniden denenmeli.</summary>
    public static bool GpuFailure(string log) => Regex.IsMatch(log, @"CUDA error|cudaMalloc|ggml_cuda_|vk::|Vulkan error|ErrorOutOfDeviceMemory|failed to allocate .* buffer", RegexOptions.IgnoreCase);
    public string Log { get { lock (log) return log.ToString(); } }

    WhisperServer(Process proc, int port, string model) { this.proc = proc; this.port = port; Model = model; }

    /// <summary>Sunucuyu başlatır ve modeli yükleyip cevap verene dek bekler; olmazsa günlüğün sonuyla hata.</summary>
    public static async Task<WhisperServer> StartAsync(string exe, string modelPath, string model, bool cpuOnly)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe),
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        var threads = Math.Clamp(Environment.ProcessorCount / 2, 1, 8);
        foreach (var a in new[] { "-m", modelPath, "--host", "127.0.0.1", "--port", port.ToString(), "-t", threads.ToString() })
            psi.ArgumentList.Add(a);
        if (cpuOnly) psi.ArgumentList.Add("-ng");
        var p = Process.Start(psi) ?? throw new InvalidOperationException("whisper-server");
        ChildJob.Add(p);
        var s = new WhisperServer(p, port, model);
        p.OutputDataReceived += (_, e) => s.Note(e.Data);
        p.ErrorDataReceived += (_, e) => s.Note(e.Data);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Büyük model işlemcide yüklenirken bir dakikayı bulabilir
        for (var i = 0; i < 240; i++)
        {
            if (!s.Alive) break;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                using var res = await http.GetAsync($"http://127.0.0.1:{port}/", cts.Token);
                if (res.IsSuccessStatusCode) { global::Welvavel.Log.Write("ses", $"tanıma sunucusu hazır ({model}{(s.Gpu ? ", ekran kartı" : ", işlemci")})"); return s; }
            }
            catch (Exception) { }
            await Task.Delay(250);
        }
        var tail = s.Log;
        s.Dispose();
        throw new InvalidOperationException(L.T("Ses tanıma başlatılamadı: ", "Speech recognition couldn't start: ")
            + (tail.Length > 300 ? tail[^300..] : tail).Trim());
    }

    void Note(string? line)
    {
        if (line == null) return;
        lock (log) { log.AppendLine(line); if (log.Length > 20000) log.Remove(0, log.Length - 10000); }
        // whisper.cpp arka ucunu seçerken yazar: "using CUDA backend", "using Vulkan0 backend"…
        if (Regex.IsMatch(line, @"using (CUDA|Vulkan|Metal|SYCL|OpenCL)\S* backend", RegexOptions.IgnoreCase)) Gpu = true;
    }

    /// <summary>
    /// 16 kHz tek kanal örnekleri yazıya döker (verbose_json: metin, dil, söz grupları). lang "auto" ya da
    /// bir dil kodu; prompt Whisper'ın ilk bağlamı (yazılış ipucu).
    /// </summary>
    public async Task<JsonDocument> InferAsync(float[] pcm, string lang, string? prompt, CancellationToken ct)
    {
        using var form = new MultipartFormDataContent();
        var wav = new ByteArrayContent(Wav(pcm));
        wav.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
        form.Add(wav, "file", "ses.wav");
        form.Add(new StringContent("verbose_json"), "response_format");
        form.Add(new StringContent(lang.Length > 0 ? lang : "auto"), "language");
        form.Add(new StringContent("0.0"), "temperature");
        form.Add(new StringContent("0.2"), "temperature_inc");
        if (prompt is { Length: > 0 }) form.Add(new StringContent(prompt), "prompt");
        using var res = await http.PostAsync($"http://127.0.0.1:{port}/inference", form, ct);
        var body = await res.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(body);
        if (!res.IsSuccessStatusCode || Json.Str(doc.RootElement, "error") is { Length: > 0 })
        {
            var err = Json.Str(doc.RootElement, "error");
            doc.Dispose();
            throw new InvalidOperationException("whisper: " + (err.Length > 0 ? err : ((int)res.StatusCode).ToString(CultureInfo.InvariantCulture)));
        }
        return doc;
    }

    /// <summary>16 kHz, tek kanal, 16 bit PCM WAV.</summary>
    static byte[] Wav(float[] pcm)
    {
        using var ms = new MemoryStream(44 + pcm.Length * 2);
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcm.Length * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(pcm.Length * 2);
        foreach (var v in pcm) w.Write((short)Math.Round(Math.Clamp(v, -1f, 1f) * 32767));
        w.Flush();
        return ms.ToArray();
    }

    public void Dispose()
    {
        try { if (!proc.HasExited) proc.Kill(); } catch { }
        proc.Dispose();
    }
}
