using System.Text.Json;
using System.Windows.Forms;

namespace Welvavel.Tests;

/// <summary>
/// The room window's chains on the shared program: each test plays its page from a WELVAVEL_PAGE_ROOMS file
/// in a room window made anew (the stand-in plays a file once, for the first rooms view that navigates), and
/// reads the window's replies and events ({type, …}) from the program's WELVAVEL_PAGE_LOG.
/// </summary>
[Collection("program")]
public class RoomsTests(DockApp fx)
{
    int mark;

    static string NewRid() => Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The page's lines for the next room window; the one standing is closed first.</summary>
    void Page(params string[] lines)
    {
        // The dock's page boots first: the room window the program then makes itself may not take this page.
        if (!fx.App.Dock.WebReady.IsCompleted) fx.Send("ready");
        fx.OnUi(() => { RoomWindow.Current?.Dispose(); return 0; });
        var page = Path.Combine(Path.GetTempPath(), "welvavel-rooms-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(page, lines);
        mark = Lines().Count();
        Environment.SetEnvironmentVariable("WELVAVEL_PAGE_ROOMS", page);
    }

    static RoomWindow Open(DockApp fx) => fx.OnUi(() => RoomWindow.Ensure(fx.App));

    IEnumerable<JsonElement> Lines()
    {
        var log = Environment.GetEnvironmentVariable("WELVAVEL_PAGE_LOG")!;
        if (!File.Exists(log)) return [];
        using var r = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        var all = new List<JsonElement>();
        foreach (var line in r.ReadToEnd().Split('\n').Where(l => l.Length > 1))
            try { all.Add(JsonDocument.Parse(line).RootElement.Clone()); }
            catch (JsonException) { all.Add(default); }   // a line still being written
        return all;
    }

    JsonElement Until(Func<JsonElement, bool> match)
    {
        for (var t = DateTime.UtcNow; ; Thread.Sleep(50))
        {
            foreach (var m in Lines().Skip(mark))
                if (match(m)) return m;
            Assert.True(DateTime.UtcNow - t < TimeSpan.FromSeconds(30), "timed out");
        }
    }

    JsonElement Reply(int id) => Until(m => m.Str("type") == "reply" && m.Num("id") == id);
    JsonElement Event(string name) => Until(m => m.Str("type") == "event" && m.Str("name") == name).Obj("data");

    [Fact]
    public void A_room_page_message_reaches_the_room_store_and_is_answered()
    {
        var rid = NewRid();
        Page("""{"id":1,"cmd":"ready"}""",
            $$$"""{"id":2,"cmd":"roomAppend","args":{"rid":"{{{rid}}}","msgs":[{"id":"x1","t":"selam"}]}}""",
            $$$"""{"id":3,"cmd":"roomMessages","args":{"rid":"{{{rid}}}"}}""");
        Open(fx);
        var boot = Reply(1);
        Assert.True(boot.Bool("ok"), boot.Str("error"));
        Assert.Equal(Flavor.RoomRelay, boot.Obj("data").Str("relay"));
        Assert.Equal("selam", Reply(3).Obj("data")[0].Str("t"));
        Assert.Equal("x1", RoomStore.Messages(rid).Single().Str("id"));
    }

    [Fact]
    public void The_room_window_the_dock_page_opens_plays_its_own_page()
    {
        Page("""{"id":1,"cmd":"ready"}""", """{"id":2,"cmd":"roomMessages","args":{"rid":"AAAAAAAAAAAAAAAAAAAAAA"}}""");
        Assert.True(fx.Send("rooms").Bool("ok"));   // from the dock's own page (WELVAVEL_PAGE)
        Assert.True(Reply(2).Bool("ok"), Reply(2).Str("error"));
    }

    [Fact]
    public void An_invite_link_given_to_the_running_program_opens_the_room_window_with_that_room()
    {
        var code = "Zq" + NewRid();
        Page("""{"id":1,"cmd":"ready"}""");
        SettingsStore.Update(s => s.RoomPinned = true);
        try
        {
            // What a second start hands on (InviteLink.Take on the show signal) goes to OpenLink.
            fx.OnUi(() => { fx.App.OpenLink("heydave://r/" + code); return 0; });
            Assert.True(fx.OnUi(() => RoomWindow.Current is { IsShown: true }));
            Assert.Equal(code, Reply(1).Obj("data").Str("invite"));
            // Once the page is up, the next link reaches it at once.
            fx.OnUi(() => { fx.App.OpenLink("heydave://r/" + code + "2"); return 0; });
            Assert.Equal(code + "2", Event("invite").Str("code"));
        }
        finally { SettingsStore.Update(s => s.RoomPinned = false); }
    }

    [Fact]
    public void A_watch_together_window_opens_for_the_page_and_reports_back_to_the_room()
    {
        Page("""{"id":1,"cmd":"ready"}""", """{"id":2,"cmd":"watchOpen","args":{"url":"http://127.0.0.1:9/film"}}""");
        Open(fx);
        Assert.True(Reply(2).Bool("ok"), Reply(2).Str("error"));
        Assert.True(fx.OnUi(() => Application.OpenForms.OfType<RoomWatchForm>().Single().Visible));
        Assert.Equal("http://127.0.0.1:9/film", Event("watchNav").Str("url"));
        fx.OnUi(() => { Application.OpenForms.OfType<RoomWatchForm>().Single().Close(); return 0; });
        Event("watchClosed");
    }

    [Fact]
    public void The_pop_out_form_takes_the_room_view()
    {
        var rid = NewRid();
        Page("""{"id":1,"cmd":"ready"}""", $$$"""{"id":2,"cmd":"popOpen","args":{"rid":"{{{rid}}}"}}""");
        Open(fx);
        Assert.True(Reply(2).Bool("ok"), Reply(2).Str("error"));
        var source = fx.OnUi(() => Application.OpenForms.OfType<RoomPopForm>().Single() is { Visible: true } p ? p.Core.Source : "");
        Assert.StartsWith("https://welvavel.app/rooms.html?", source);
        Assert.EndsWith("&view=pop&room=" + rid, source);
        fx.OnUi(() => { Application.OpenForms.OfType<RoomPopForm>().Single().Close(); return 0; });
        Assert.Equal(rid, Event("popClosed").Str("room"));
    }

    [Fact]
    public void A_screen_share_lists_the_screens_and_reports_that_it_could_not_start_without_direct3d()
    {
        Page("""{"id":1,"cmd":"ready"}""", """{"id":2,"cmd":"capSources"}""",
            """{"id":3,"cmd":"capStart","args":{"id":"m:0","w":1280,"h":720,"fps":30}}""");
        Open(fx);
        // The screens to choose from, each with a picture of it, come through GDI.
        var screen = Reply(2).Obj("data")[0];
        Assert.Equal(("m:0", "screen"), (screen.Str("id"), screen.Str("type")));
        Assert.StartsWith("data:image/jpeg;base64,", screen.Str("thumb"));
        var r = Reply(3);
        Assert.False(r.Bool("ok"));
        Assert.Contains("DXGI_ERROR_UNSUPPORTED", r.Str("error"));
    }
}
