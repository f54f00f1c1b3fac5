using System.Text.Json;
using System.Windows.Forms;

namespace Welvavel.Tests;

/// <summary>The running program with its UI thread; the room window's page is played from WELVAVEL_PAGE.</summary>
public sealed class RoomsApp : IDisposable
{
    private WindowsFormsSynchronizationContext ui = null!;
    internal WelvavelContext App { get; private set; } = null!;

    public RoomsApp()
    {
        var started = new ManualResetEventSlim();
        Exception? failed = null;
        var thread = new Thread(() =>
        {
            ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            Ui.Init();
            try { App = new WelvavelContext(devTools: false, demo: false) { StartInTray = true }; }
            catch (Exception e) { failed = e; started.Set(); return; }
            started.Set();
            Application.Run(App);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        Assert.True(started.Wait(TimeSpan.FromSeconds(60)));
        if (failed != null) throw failed;
        Run(() => Task.Delay(1000));   // the dock navigates its own page first; the room page comes after
    }

    /// <summary>Runs the work on the program's UI thread and waits for it.</summary>
    public void Run(Func<Task> work)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ui.Post(async _ =>
        {
            try { await work(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(120)), "timed out");
    }

    public void Dispose() => ui.Post(_ => App.ExitApp(), null);
}

[Collection("rooms")]
public class RoomsTests : IClassFixture<RoomsApp>
{
    private readonly RoomsApp app;
    public RoomsTests(RoomsApp app) => this.app = app;

    static string NewRid() => Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The page's lines for the next view that navigates; returns where its replies and events go.</summary>
    static string Page(params string[] lines)
    {
        var dir = Path.Combine(Path.GetTempPath(), "wv-rooms-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "page.txt"), lines);
        Environment.SetEnvironmentVariable("WELVAVEL_PAGE", Path.Combine(dir, "page.txt"));
        Environment.SetEnvironmentVariable("WELVAVEL_PAGE_LOG", Path.Combine(dir, "log.txt"));
        return Path.Combine(dir, "log.txt");
    }

    static IEnumerable<JsonElement> Lines(string log)
    {
        if (!File.Exists(log)) yield break;
        foreach (var line in File.ReadAllLines(log))
            if (line.Length > 1) yield return JsonDocument.Parse(line).RootElement.Clone();
    }

    static async Task Until(Func<bool> ok)
    {
        for (var t = DateTime.UtcNow; !ok(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow - t < TimeSpan.FromSeconds(30), "timed out");
    }

    static async Task<JsonElement> Reply(string log, int id)
    {
        JsonElement found = default;
        await Until(() => Lines(log).Any(m => (found = m).Str("type") == "reply" && m.Num("id") == id));
        return found;
    }

    static async Task<JsonElement> Event(string log, string name)
    {
        JsonElement found = default;
        await Until(() => Lines(log).Any(m => (found = m).Str("type") == "event" && m.Str("name") == name));
        return found.GetProperty("data");
    }

    [Fact]
    public void A_room_page_message_reaches_the_room_store_and_is_answered()
    {
        var rid = NewRid();
        var log = Page("""{"id":1,"cmd":"ready"}""",
            $$$"""{"id":2,"cmd":"roomAppend","args":{"rid":"{{{rid}}}","msgs":[{"id":"x1","t":"selam"}]}}""",
            $$$"""{"id":3,"cmd":"roomMessages","args":{"rid":"{{{rid}}}"}}""");
        app.Run(async () =>
        {
            var w = RoomWindow.Ensure(app.App);
            try
            {
                var boot = await Reply(log, 1);
                Assert.True(boot.Bool("ok"));
                Assert.Equal(Flavor.RoomRelay, boot.GetProperty("data").Str("relay"));
                var r = await Reply(log, 3);
                Assert.Equal("selam", r.GetProperty("data")[0].Str("t"));
                Assert.Equal("x1", RoomStore.Messages(rid).Single().Str("id"));
            }
            finally { w.Dispose(); }
        });
    }

    [Fact]
    public void An_invite_link_given_to_the_running_program_opens_the_room_window_with_that_room()
    {
        var code = "Zq" + NewRid();
        var log = Page("""{"id":1,"cmd":"ready"}""");
        SettingsStore.Update(s => s.RoomPinned = true);
        app.Run(async () =>
        {
            try
            {
                // A second start leaves the link; the running program takes it on its show signal.
                InviteLink.Leave("heydave://r/" + code);
                app.App.OpenLink(InviteLink.Take()!);
                Assert.True(RoomWindow.Current is { IsShown: true });
                Assert.Equal(code, (await Reply(log, 1)).GetProperty("data").Str("invite"));
                // Once the page is up, the next link reaches it at once.
                app.App.OpenLink("heydave://r/" + code + "2");
                Assert.Equal(code + "2", (await Event(log, "invite")).Str("code"));
            }
            finally
            {
                RoomWindow.Current?.Dispose();
                SettingsStore.Update(s => s.RoomPinned = false);
            }
        });
    }

    [Fact]
    public void A_watch_together_window_opens_for_the_page_and_reports_back_to_the_room()
    {
        var log = Page("""{"id":1,"cmd":"ready"}""", """{"id":2,"cmd":"watchOpen","args":{"url":"http://127.0.0.1:9/film"}}""");
        app.Run(async () =>
        {
            var w = RoomWindow.Ensure(app.App);
            try
            {
                Assert.True((await Reply(log, 2)).Bool("ok"));
                var watch = Application.OpenForms.OfType<RoomWatchForm>().Single();
                Assert.True(watch.Visible);
                Assert.Equal("http://127.0.0.1:9/film", (await Event(log, "watchNav")).Str("url"));
                watch.Close();
                await Event(log, "watchClosed");
            }
            finally { w.Dispose(); }
        });
    }

    [Fact]
    public void The_pop_out_form_takes_the_room_view()
    {
        var rid = NewRid();
        var log = Page("""{"id":1,"cmd":"ready"}""", $$$"""{"id":2,"cmd":"popOpen","args":{"rid":"{{{rid}}}"}}""");
        app.Run(async () =>
        {
            var w = RoomWindow.Ensure(app.App);
            try
            {
                Assert.True((await Reply(log, 2)).Bool("ok"));
                var pop = Application.OpenForms.OfType<RoomPopForm>().Single();
                Assert.True(pop.Visible);
                await Until(() => pop.Core.Source.StartsWith("https://welvavel.app/rooms.html?") && pop.Core.Source.EndsWith("&view=pop&room=" + rid));
                pop.Close();
                Assert.Equal(rid, (await Event(log, "popClosed")).Str("room"));
            }
            finally { w.Dispose(); }
        });
    }

    [Fact]
    public void A_screen_share_lists_the_screens_and_reports_that_it_could_not_start_without_direct3d()
    {
        var log = Page("""{"id":1,"cmd":"ready"}""", """{"id":2,"cmd":"capSources"}""",
            """{"id":3,"cmd":"capStart","args":{"id":"m:0","w":1280,"h":720,"fps":30}}""");
        app.Run(async () =>
        {
            var w = RoomWindow.Ensure(app.App);
            try
            {
                // The screens to choose from, each with a picture of it, come through GDI.
                var screen = (await Reply(log, 2)).GetProperty("data")[0];
                Assert.Equal(("m:0", "screen"), (screen.Str("id"), screen.Str("type")));
                Assert.StartsWith("data:image/jpeg;base64,", screen.Str("thumb"));
                var r = await Reply(log, 3);
                Assert.False(r.Bool("ok"));
                Assert.Contains("DXGI_ERROR_UNSUPPORTED", r.Str("error"));
            }
            finally { w.Dispose(); }
        });
    }
}
