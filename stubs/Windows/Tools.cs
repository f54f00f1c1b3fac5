// Runs the Debian command-line tools that the stand-ins hand their work on to (tesseract for Windows.Media.Ocr,
// poppler-utils for Windows.Data.Pdf, ffmpeg/ffprobe for Windows.Media.Transcoding): the plain programs on PATH.
using System.Diagnostics;
using System.Text;

namespace Windows
{
    static class Tools
    {
        /// <summary>Programı argümanlarla çalıştırır, standart çıktısını döndürür (satır satır da verir);
        /// sıfırdan farklı çıkış kodunda hata mesajı aracın standart hatasıdır.</summary>
        internal static string Run(string exe, IEnumerable<string> args, Action<string>? line = null, Action<Process>? started = null)
        {
            // Mono komut satırını kabuk gibi böler: her argüman çift tırnakta, \ ve " kaçırılmış.
            var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            using var p = Process.Start(psi)!;
            started?.Invoke(p);
            var err = p.StandardError.ReadToEndAsync();
            var output = new StringBuilder();
            for (string? l; (l = p.StandardOutput.ReadLine()) != null;)
            {
                output.Append(l).Append('\n');
                line?.Invoke(l);
            }
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception($"{exe}: {err.Result.Trim()}");
            return output.ToString();
        }
    }
}
