// Stand-in for ffmpeg.exe, the Windows build of ffmpeg that Welvavel downloads into Paths.Tools: its screen
// inputs (gdigrab, ddagrab, the gfxcapture source filter) become x11grab of the X display ($DISPLAY); every
// other argument goes as it is to Debian's ffmpeg, which then replaces this process (execv).
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Welvavel.Stubs;

static class Program
{
    [DllImport("libc", SetLastError = true)]
    static extern int execv(string path, string?[] argv);

    static int Main(string[] args)
    {
        var display = Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } d ? d : ":0";
        var ffmpeg = (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin").Split(':')
            .Select(dir => Path.Combine(dir, "ffmpeg")).FirstOrDefault(File.Exists);
        if (ffmpeg == null) { Console.Error.WriteLine("ffmpeg: Debian's ffmpeg is not installed"); return 127; }
        string?[] argv = [ffmpeg, .. Map(args, display), null];
        execv(ffmpeg, argv);
        Console.Error.WriteLine("ffmpeg: couldn't start " + ffmpeg + " (errno " + Marshal.GetLastWin32Error() + ")");
        return 126;
    }

    /// <summary>The arguments with each Windows screen input turned into an x11grab input.</summary>
    internal static List<string> Map(IReadOnlyList<string> args, string display)
    {
        var a = new List<string>(args);
        var inputs = 0;
        var lastInput = -1;   // the index just after the last "-i value" pair
        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] == "-i" && i + 1 < a.Count) { inputs++; lastInput = i + 2; i++; continue; }
            // -f gdigrab [options] -i desktop, and -f lavfi -i ddagrab=…
            if (a[i] != "-f" || i + 1 >= a.Count) continue;
            var end = a.IndexOf("-i", i);
            if (end < 0 || end + 1 >= a.Count) continue;
            Dictionary<string, string> o;
            if (a[i + 1] == "gdigrab")
                o = Options(a, i + 2, end);
            else if (a[i + 1] == "lavfi" && a[end + 1].StartsWith("ddagrab"))
                o = Filter(a[end + 1]);
            else continue;
            var grab = X11Grab(o, display);
            a.RemoveRange(i, end + 2 - i);
            a.InsertRange(i, grab);
            inputs++;
            i += grab.Count - 1;
            lastInput = i + 1;
        }
        // gfxcapture / ddagrab as the source of a -filter_complex chain: a new input, referenced as [N:v].
        var fc = a.IndexOf("-filter_complex");
        if (fc >= 0 && fc + 1 < a.Count && Regex.Match(a[fc + 1], @"(?<=^|;)(gfxcapture|ddagrab)=?(?<o>[^,\[;]*)") is { Success: true } m)
        {
            var o = Filter(m.Value);
            var source = $"[{inputs}:v]";
            if (o.TryGetValue("width", out var w) && o.TryGetValue("height", out var h))
                source += $"scale={w}:{h}:force_original_aspect_ratio=decrease,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2";
            // x11grab gives frames in memory already: hwdownload has nothing to download.
            var chain = a[fc + 1].Remove(m.Index, m.Length).Insert(m.Index, source).Replace(",hwdownload", "").Replace("hwdownload,", "");
            // "[N:v],next" loses its comma; with nothing after the source (NVENC takes it as it is) a null filter joins it to its label.
            a[fc + 1] = Regex.Replace(Regex.Replace(chain, @"\[(\d+:v)\],", "[$1]"), @"\[(\d+:v)\](?=\[|;|$)", "[$1]null");
            if (o.TryGetValue("max_framerate", out var f)) o["framerate"] = f;
            if (o.TryGetValue("capture_cursor", out var c)) o["draw_mouse"] = c;
            var grab = X11Grab(o, display);
            var at = lastInput < 0 ? Math.Max(0, a.IndexOf("-loglevel") + 2) : lastInput;
            a.InsertRange(at, grab);
        }
        return a;
    }

    /// <summary>"-name value" pairs between from and to, without the dash.</summary>
    static Dictionary<string, string> Options(List<string> a, int from, int to)
    {
        var o = new Dictionary<string, string>();
        for (var i = from; i + 1 < to; i += 2) o[a[i].TrimStart('-')] = a[i + 1];
        return o;
    }

    /// <summary>"name=k=v:k=v" of a filter.</summary>
    static Dictionary<string, string> Filter(string f) =>
        (f.Contains('=') ? f.Substring(f.IndexOf('=') + 1) : "").Split(':').Where(p => p.Contains('='))
            .ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => p.Substring(p.IndexOf('=') + 1));

    static List<string> X11Grab(Dictionary<string, string> o, string display)
    {
        var g = new List<string> { "-f", "x11grab" };
        if (o.TryGetValue("framerate", out var f)) g.AddRange(["-framerate", f]);
        if (o.TryGetValue("draw_mouse", out var m)) g.AddRange(["-draw_mouse", m]);
        if (o.TryGetValue("video_size", out var s)) g.AddRange(["-video_size", s]);
        int x = int.TryParse((o.TryGetValue("offset_x", out var sx) ? sx : "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ox) ? ox : 0;
        int y = int.TryParse((o.TryGetValue("offset_y", out var sy) ? sy : "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var oy) ? oy : 0;
        g.AddRange(["-i", x != 0 || y != 0 ? $"{display}+{x},{y}" : display]);
        return g;
    }
}
