extern alias DalriFen;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Welvavel.Tests;

// Inside the namespace, so that DalriFen's Program wins over Welvavel's (Program.2.cs).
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

    [Fact]
    public void Setup_stops_at_a_failed_download_and_at_an_unsigned_installer()
    {
        if (!Program.Elevated()) { Assert.Equal(5, Program.Setup()); return; }
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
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
}
