using System.Diagnostics;
using System.Text.Json;

namespace Welvavel.Tests;

/// <summary>
/// Job 1: Welvavel.exe started as a user starts it (Main under Mono and Xvfb): it answers the page,
/// and a second start hands its invite link to the first and ends.
/// </summary>
public class ProgramStartTests
{
    /// <summary>The program as built, beside its .exe.config and the native stand-in.</summary>
    static string Exe
    {
        get
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Welvavel", "bin", "Debug", "net48", "Welvavel.exe")))
                    return Path.Combine(d.FullName, "Welvavel", "bin", "Debug", "net48", "Welvavel.exe");
            throw new FileNotFoundException("Welvavel.exe");
        }
    }

    static Process Start(string data, string page, string log, string args)
    {
        var psi = new ProcessStartInfo("mono", $"\"{Exe}\" {args}")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["WELVAVEL_DATA_DIR"] = data;
        psi.EnvironmentVariables["WELVAVEL_PAGE"] = page;
        psi.EnvironmentVariables["WELVAVEL_PAGE_LOG"] = log;
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, _) => { }; p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        return p;
    }

    static JsonElement? Logged(string log, Func<JsonElement, bool> match, int seconds)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(200))
        {
            if (!File.Exists(log)) continue;
            using var r = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            foreach (var line in r.ReadToEnd().Split('\n'))
            {
                JsonElement e;
                try { e = JsonDocument.Parse(line).RootElement; } catch (JsonException) { continue; }
                if (match(e)) return e.Clone();
            }
        }
        return null;
    }

    [Fact]
    public void Main_answers_the_page_and_a_second_start_hands_its_invite_to_the_first()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-start-" + Guid.NewGuid().ToString("N"))).FullName;
        string data = Path.Combine(dir, "data"), page = Path.Combine(dir, "page.txt"), log = Path.Combine(dir, "page.log");
        File.WriteAllLines(page, ["""{"id":1,"cmd":"ready"}""", """{"id":2,"cmd":"todoAdd","args":{"text":"milk"}}"""]);
        using var first = Start(data, page, log, "--tray");
        try
        {
            var added = Logged(log, e => Json.Str(e, "event") == "reply" && Json.Num(e, "id") == 2, 90);
            Assert.NotNull(added);
            Assert.Contains("milk", added.Value.GetRawText());
            Assert.Contains("milk", File.ReadAllText(Path.Combine(data, "yapilacaklar.json")));

            using var second = Start(data, page, log, "heydave://r/AAAAAAAAAAAAAAAAAAAAAA");
            Assert.True(second.WaitForExit(30_000), "the second start did not end");
            Assert.False(first.HasExited);
            // The first takes the link and opens the rooms panel on the dock.
            Assert.NotNull(Logged(log, e => Json.Str(e, "name") == "open" && Json.Str(Json.Obj(e, "data"), "panel") == "rooms", 30));
            Assert.False(File.Exists(Path.Combine(data, "open-link.txt")));
        }
        finally { if (!first.HasExited) first.Kill(); }
    }
}
