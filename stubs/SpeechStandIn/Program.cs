// Stand-in: whisper.cpp's server (whisper-server.exe), the speech engine. It answers the calls Voice makes
// (GET /, POST /inference) and hands the audio to Debian's pocketsphinx (US English model) through sox.
//   whisper-server.exe -m MODEL [--host 127.0.0.1] [--port 8080] [-t N] [-ng]
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvavel.Stubs;

static class Program
{
    static readonly object engine = new();   // whisper.cpp da istekleri sırayla işler

    static int Main(string[] args)
    {
        string Arg(string name, string def) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : def; }
        var model = Arg("-m", Arg("--model", ""));
        var host = Arg("--host", "127.0.0.1");
        var port = Arg("--port", "8080");
        Console.Error.WriteLine($"whisper_init_from_file_with_params_no_state: loading model from '{model}'");
        if (!File.Exists(model)) { Console.Error.WriteLine("error: failed to load model"); return 1; }
        Console.Error.WriteLine("whisper_backend_init_gpu: no GPU found");
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{host}:{port}/");
        listener.Start();
        Console.Error.WriteLine($"whisper server listening at http://{host}:{port}");
        while (true)
        {
            var c = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(c));
        }
    }

    static void Serve(HttpListenerContext c)
    {
        try
        {
            var path = c.Request.Url!.AbsolutePath;
            if (c.Request.HttpMethod == "GET" && path == "/") { Send(c, 200, "text/html", "<html><body>whisper.cpp server</body></html>"); return; }
            if (c.Request.HttpMethod != "POST" || path != "/inference") { Send(c, 404, "text/plain", "Not Found"); return; }
            var form = Multipart(c.Request);
            if (!form.TryGetValue("file", out var file)) { Send(c, 400, "application/json", "{\"error\":\"no 'file' field in the request\"}"); return; }
            var format = form.TryGetValue("response_format", out var f) ? Encoding.UTF8.GetString(f) : "json";
            List<Segment> segs;
            lock (engine) segs = Transcribe(file);
            var text = string.Concat(segs.Select(s => s.Text));
            if (format == "text") { Send(c, 200, "text/plain", text + "\n"); return; }
            if (format != "verbose_json") { Send(c, 200, "application/json", "{\"text\":" + Str(text) + "}"); return; }
            var sb = new StringBuilder("{\"task\":\"transcribe\",\"language\":\"english\",\"duration\":")
                .Append(Num(segs.Count > 0 ? segs[^1].End : 0)).Append(",\"text\":").Append(Str(text)).Append(",\"segments\":[");
            for (var i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                sb.Append(i > 0 ? "," : "").Append("{\"id\":").Append(i).Append(",\"text\":").Append(Str(s.Text))
                  .Append(",\"start\":").Append(Num(s.Start)).Append(",\"end\":").Append(Num(s.End)).Append(",\"words\":[")
                  .Append(string.Join(",", s.Words.Select(w => $"{{\"word\":{Str(" " + w.Text)},\"start\":{Num(w.Start)},\"end\":{Num(w.End)},\"probability\":{Num(w.P)}}}")))
                  .Append("],\"temperature\":0.0,\"no_speech_prob\":0.0}");
            }
            sb.Append("],\"detected_language\":\"english\",\"detected_language_probability\":1.0,\"language_probabilities\":{\"english\":1.0}}");
            Send(c, 200, "application/json", sb.ToString());
        }
        catch (Exception e) { try { Send(c, 500, "application/json", "{\"error\":" + Str(e.Message) + "}"); } catch { } }
    }

    sealed class Word(string word, double start, double end, double p)
    {
        public string Text = word; public double Start = start, End = end, P = p;
    }
    sealed class Segment(string text, double start, double end, List<Word> words)
    {
        public string Text = text; public double Start = start, End = end; public List<Word> Words = words;
    }

    /// <summary>sox ile 16 kHz tek kanal 16 bit'e çevirip pocketsphinx_continuous'a yazdırır; her söz bir segment.</summary>
    static List<Segment> Transcribe(byte[] audio)
    {
        var dir = Path.Combine(Path.GetTempPath(), "whisper-standin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var src = Path.Combine(dir, "in.wav");
            var wav = Path.Combine(dir, "16k.wav");
            File.WriteAllBytes(src, audio);
            // Önce float'a: 16 bit'e inerken sox'un kattığı titreşim (dither) tam sıfır sessizliği bozar;
            // pocketsphinx sayısal sessizlikte (gerçek mikrofonda olmaz) sözü yanlış okuyor.
            // -R: titreşim sabit tohumla; aynı ses her seferinde aynı okunur
            var flt = Path.Combine(dir, "float.wav");
            Run("sox", [src, "-e", "floating-point", "-b", "32", flt]);
            Run("sox", ["-R", flt, "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", wav]);
            var lines = Run("pocketsphinx_continuous", ["-infile", wav, "-time", "yes", "-logfn", "/dev/null"])
                .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            var segs = new List<Segment>();
            string? text = null; var words = new List<Word>();
            void Flush()
            {
                if (text == null) return;
                var real = words.Where(w => !Regex.IsMatch(w.Text, @"^(<.*>|\[.*\])$")).ToList();
                var end = words.Count > 0 ? words[^1].End : 0;
                if (text.Length > 0) segs.Add(new Segment(" " + text, real.Count > 0 ? real[0].Start : 0, end, real));
                text = null; words = [];
            }
            foreach (var l in lines)
            {
                var p = l.Split(' ');
                if (p.Length == 4 && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                    && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                    words.Add(new Word(Regex.Replace(p[0], @"\(\d+\)$", ""), a, b, double.Parse(p[3], CultureInfo.InvariantCulture)));
                else { Flush(); text = l; }
            }
            Flush();
            return segs;
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    static string Run(string exe, string[] args)
    {
        var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var outText = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{exe}: {err.Result.Trim()}");
        return outText;
    }

    /// <summary>multipart/form-data gövdesinin alanları (ad → bayt).</summary>
    static Dictionary<string, byte[]> Multipart(HttpListenerRequest r)
    {
        var boundary = Regex.Match(r.ContentType ?? "", "boundary=\"?([^\";]+)\"?").Groups[1].Value;
        using var ms = new MemoryStream();
        r.InputStream.CopyTo(ms);
        var body = ms.ToArray();
        var sep = Encoding.ASCII.GetBytes("--" + boundary);
        var fields = new Dictionary<string, byte[]>();
        var at = IndexOf(body, sep, 0);
        while (at >= 0)
        {
            var start = at + sep.Length + 2;   // sınırdan sonraki satır sonu
            var next = IndexOf(body, sep, start);
            if (next < 0 || start >= body.Length) break;
            var headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
            if (headEnd < 0 || headEnd > next) break;
            var head = Encoding.UTF8.GetString(body, start, headEnd - start);
            var name = Regex.Match(head, "name=\"?([^\";\r\n]+)\"?").Groups[1].Value;
            var from = headEnd + 4;
            fields[name] = body.Skip(from).Take(next - 2 - from).ToArray();   // içerikten sonra \r\n
            at = next;
        }
        return fields;
    }

    static int IndexOf(byte[] hay, byte[] needle, int from)
    {
        for (var i = from; i <= hay.Length - needle.Length; i++)
        {
            var k = 0;
            while (k < needle.Length && hay[i + k] == needle[k]) k++;
            if (k == needle.Length) return i;
        }
        return -1;
    }

    static void Send(HttpListenerContext c, int status, string type, string body)
    {
        var b = Encoding.UTF8.GetBytes(body);
        c.Response.StatusCode = status;
        c.Response.ContentType = type + "; charset=utf-8";
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }

    static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    static string Str(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var ch in s)
            sb.Append(ch switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", < ' ' => $"\\u{(int)ch:x4}", _ => ch.ToString() });
        return sb.Append('"').ToString();
    }
}
