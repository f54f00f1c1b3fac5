extern alias DalriFen;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Welvavel.Tests;

// Inside the namespace, so that DalriFen's Program wins over Welvavel's (Program.cs).
using Installer = DalriFen::DalriFen.Installer;
using Program = DalriFen::DalriFen.Program;

public class DalriFenTests
{
    [Fact]
    public void Each_setup_failure_code_gets_its_own_message_and_any_other_shows_the_code()
    {
        // Installer picks its language once, from the UI culture of its first use.
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        Assert.Equal("Administrator approval is required.", Installer.Failure(5));
        Assert.Equal("Couldn't download PawnIO; check your internet connection.", Installer.Failure(20));
        Assert.Equal("The downloaded file couldn't be verified, so it wasn't installed.", Installer.Failure(21));
        Assert.Equal("Couldn't install PawnIO.", Installer.Failure(22));
        Assert.Equal("Couldn't add it to Task Scheduler.", Installer.Failure(30));
        Assert.Equal("Error code: 32", Installer.Failure(32));
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void Setup_stops_at_a_failed_download_and_at_an_unsigned_installer()
    {
        if (!Program.Elevated()) { Assert.Equal(5, Program.Setup()); return; }
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // İlk istek 404, ikincisi imzasız bir dosya alır.
        var serving = Task.Run(() =>
        {
            for (var i = 0; i < 2; i++)
            {
                var c = server.GetContext();
                c.Response.StatusCode = i == 0 ? 404 : 200;
                if (i == 1) c.Response.OutputStream.Write([(byte)'M', (byte)'Z', 0, 0], 0, 4);
                c.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("DALRIFEN_PAWNIO_URL", $"http://127.0.0.1:{port}/PawnIO_setup.exe");
        try
        {
            Assert.Equal(20, Program.Setup());
            Assert.Equal(21, Program.Setup());
            Assert.True(serving.Wait(5000));
        }
        finally { Environment.SetEnvironmentVariable("DALRIFEN_PAWNIO_URL", null); }
    }

    /// <summary>
    /// Job 26: DalriFen.exe started without arguments, as Welvavel starts its installer. The task
    /// dialogs (the native stand-in) are answered on standard input.
    /// </summary>
    static (int code, string output) RunInstaller(string input, string url)
    {
        var exe = "";
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null && exe == ""; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "DalriFen", "bin", "Debug", "net48", "DalriFen.exe")))
                exe = Path.Combine(d.FullName, "DalriFen", "bin", "Debug", "net48", "DalriFen.exe");
        var psi = new ProcessStartInfo("mono", $"\"{exe}\"")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.EnvironmentVariables["LANG"] = "en_US.UTF-8";
        psi.EnvironmentVariables["DALRIFEN_PAWNIO_URL"] = url;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(60_000), "the installer did not end");
        return (p.ExitCode, output.Result);
    }

    [Fact]
    public void The_installer_runs_the_setup_when_Install_is_pressed_and_shows_its_failure()
    {
        Assert.Equal(1, RunInstaller("", "http://127.0.0.1:9/x").code);
        if (!Program.Elevated()) return;
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var serving = Task.Run(() =>
        {
            var c = server.GetContext();
            var junk = new byte[4096];
            new Random().NextBytes(junk);
            c.Response.OutputStream.Write(junk, 0, junk.Length);
            c.Response.Close();
        });
        var (code, output) = RunInstaller("Install\n", $"http://127.0.0.1:{port}/setup.exe");
        Assert.Equal(21, code);
        Assert.True(serving.Wait(5000));
        // The install dialog, the progress dialog closed by its callback, the failure with e21's text.
        var install = output.IndexOf("[100] Install  [2] Cancel\n-> Install", StringComparison.Ordinal);
        var progress = output.IndexOf("Installing…", StringComparison.Ordinal);
        var closed = output.IndexOf("[8] Close", StringComparison.Ordinal);
        var failure = output.IndexOf("Couldn't install it\nThe downloaded file couldn't be verified, so it wasn't installed.\n[1] OK", StringComparison.Ordinal);
        Assert.True(install >= 0 && progress > install && closed > progress && failure > closed, output);
        Assert.Contains("-> Close", output);
    }
}
