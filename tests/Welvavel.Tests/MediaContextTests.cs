using System.Net;
using System.Text;
using System.Windows.Forms;

namespace Welvavel.Tests;

/// <summary>
/// The chain "song changes → the context looks up its lyrics → pushes them to the page", through WelvavelContext
/// (media.Changed → LookupLyrics → Lyrics.FindAsync → Dock.Push("lyrics")). Out of the build until WelvavelContext
/// compiles (see the test project).
/// </summary>
public class MediaContextTests
{
    [Fact]
    public void A_new_song_in_the_media_session_brings_its_lyrics_to_the_page()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wv-mctx-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        var log = Path.Combine(dir, "page.txt");
        var media = Path.Combine(dir, "media.json");
        using var http = new HttpListener();
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        http.Prefixes.Add($"http://127.0.0.1:{port}/"); http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
                try
                {
                    var c = await http.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes($$"""[{"duration":200,"syncedLyrics":"[00:03.00]{{c.Request.QueryString["track_name"]}} söz"}]""");
                    c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
                }
                catch { }
        });
        var title = "Gece " + Guid.NewGuid().ToString("N")[..6];
        File.WriteAllText(media, $$"""{"app":"Spotify.exe","title":"Önce","artist":"Biri","playing":true,"duration":200,"position":0}""");
        Environment.SetEnvironmentVariable("WELVAVEL_LYRICS_URL", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("WELVAVEL_MEDIA_FILE", media);
        Environment.SetEnvironmentVariable("WELVAVEL_PAGE_LOG", log);
        WelvavelContext? app = null;
        var ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Ui.Init();
            app = new WelvavelContext(devTools: false, demo: false) { StartInTray = true };
            Application.Run(app);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        try
        {
            Thread.Sleep(2000);
            File.WriteAllText(media, $$"""{"app":"Spotify.exe","title":"{{title}}","artist":"Biri","playing":true,"duration":200,"position":0}""");
            var until = DateTime.UtcNow.AddSeconds(30);
            bool Pushed() => File.Exists(log) && File.ReadLines(log).Any(x => x.Contains("lyrics") && x.Contains(title + " söz"));
            while (!Pushed() && DateTime.UtcNow < until) Thread.Sleep(200);
            Assert.True(Pushed());
        }
        finally
        {
            Ui.Post(() => app?.ExitThread());
            ui.Join(10000);
            http.Stop();
            foreach (var v in new[] { "WELVAVEL_LYRICS_URL", "WELVAVEL_MEDIA_FILE", "WELVAVEL_PAGE_LOG" }) Environment.SetEnvironmentVariable(v, null);
        }
    }
}
