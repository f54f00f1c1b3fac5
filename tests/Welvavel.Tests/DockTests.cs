using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Welvavel.Stubs;

namespace Welvavel.Tests;

/// <summary>
/// The program as Main starts it: the context on an STA WinForms thread with its dock, signed in to
/// the cloud stand-in (a test's own SetPlan gives Premium), Ollama's stand-in on its port. Page
/// messages go through the dock's web view: each Send reloads the page with a WELVAVEL_PAGE file of
/// "ready" and the command, and reads the reply and the pushed events from WELVAVEL_PAGE_LOG.
/// </summary>
public sealed class DockApp : IDisposable
{
    readonly CloudServer cloud = new();
    readonly OllamaStandIn ollama = new(11434, "gemma3:4b");
    readonly string log = Path.Combine(Path.GetTempPath(), "welvavel-page-" + Guid.NewGuid().ToString("N") + ".log");
    readonly Thread ui;
    readonly string uid;
    // Ids of their own, apart from any other page file a test plays in this process.
    int nextId = 700_000, mark;
    internal WelvavelContext App = null!;

    public DockApp()
    {
        Environment.SetEnvironmentVariable("WELVAVEL_PAGE", null);   // the dock's first page plays nothing
        Environment.SetEnvironmentVariable("WELVAVEL_PAGE_LOG", log);
        Environment.SetEnvironmentVariable("WELVAVEL_AUTH_URL", cloud.Url);
        // The AI addresses AiHosts gives (read once, into statics, by whichever test starts the services first).
        Environment.SetEnvironmentVariable("WELVAVEL_OPENAI_URL", "http://127.0.0.1:11435");
        Environment.SetEnvironmentVariable("WELVAVEL_GEMINI_URL", "http://127.0.0.1:11435");
        Environment.SetEnvironmentVariable("WELVAVEL_SEARCH_URL", "http://127.0.0.1:11435/html/");
        Environment.SetEnvironmentVariable("WELVAVEL_FIRESTORE_URL", cloud.Url + "v1/");
        SettingsStore.Load();   // as Main does: from here on the settings are saved to the data folder
        var u = cloud.SignIn("dock@example.test");
        uid = u.Uid;
        SettingsStore.Update(s =>
        {
            s.AccountId = u.Uid; s.AccountEmail = u.Email; s.AccountProvider = "password"; s.AccountRefresh = u.Refresh; s.AccountVerified = true;
            s.Language = "en"; s.AiModels["ollama"] = "gemma3:4b";
        });
        global::Welvavel.Premium.TrustLocalAuth = true;
        Exception? error = null;
        var started = new ManualResetEventSlim();
        ui = new Thread(() =>
        {
            try
            {
                // Mono's WindowsFormsSynchronizationContext posts through one static control, made on the
                // first thread that used one (maybe an earlier test's, gone): this thread posts through its own.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                var pump = new Control();
                pump.CreateControl();
                SynchronizationContext.SetSynchronizationContext(new ControlContext(pump));
                Ui.Init();
                App = new WelvavelContext(devTools: false, demo: false);
            }
            catch (Exception e) { error = e; }
            started.Set();
            if (error == null) Application.Run(App);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        started.Wait();
        if (error != null) throw error;
    }

    sealed class ControlContext(Control pump) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => pump.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => pump.Invoke(d, state);
        public override SynchronizationContext CreateCopy() => this;
    }

    public T OnUi<T>(Func<T> f) => (T)App.Dock.Invoke(f);

    /// <summary>Sends one page message and returns its reply (ok, data, error); twice: the same message goes first without an id, so the two run together.</summary>
    public JsonElement Send(string cmd, object? args = null, bool twice = false)
    {
        int ready = ++nextId, id = ++nextId;
        var page = Path.Combine(Path.GetTempPath(), "welvavel-page-" + Guid.NewGuid().ToString("N") + ".txt");
        var first = twice ? new[] { JsonSerializer.Serialize(new { cmd, args = args ?? new { } }) } : [];
        File.WriteAllLines(page, [JsonSerializer.Serialize(new { id = ready, cmd = "ready" }), .. first, JsonSerializer.Serialize(new { id, cmd, args = args ?? new { } })]);
        mark = Lines().Count;
        Environment.SetEnvironmentVariable("WELVAVEL_PAGE", page);
        OnUi(() => { App.Dock.ReloadUi(); return 0; });
        return Wait(e => Json.Str(e, "event") == "reply" && Json.Num(e, "id") == id, 60) ?? throw new TimeoutException(cmd);
    }

    /// <summary>An event the program pushed since the last Send.</summary>
    public JsonElement? Pushed(string name, Func<JsonElement, bool>? match = null, int seconds = 10)
        => Wait(e => Json.Str(e, "event") == "event" && Json.Str(e, "name") == name && (match == null || match(Json.Obj(e, "data"))), seconds);

    /// <summary>A window message to the dock, as Windows sends it (hotkey, clipboard change).</summary>
    public void WindowMessage(int msg, int wParam) => OnUi(() =>
    {
        var m = Message.Create(App.Dock.Handle, msg, (IntPtr)wParam, IntPtr.Zero);
        typeof(DockForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(App.Dock, [m]);
        return 0;
    });

    public void Premium(bool on)
    {
        cloud.SetPlan(uid, on ? "yearly" : "none");
        global::Welvavel.Premium.RefreshAsync(true).GetAwaiter().GetResult();
        Assert.Equal(on, global::Welvavel.Premium.Active);
    }

    JsonElement? Wait(Func<JsonElement, bool> match, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        do
        {
            foreach (var line in Lines().Skip(mark))
            {
                JsonElement e;
                try { e = JsonDocument.Parse(line).RootElement; } catch (JsonException) { continue; }   // a line still being written
                if (match(e)) return e.Clone();
            }
            Thread.Sleep(100);
        } while (DateTime.UtcNow < until);
        return null;
    }

    List<string> Lines()
    {
        if (!File.Exists(log)) return [];
        // Shared for writing: the web view stand-in appends while this reads.
        using var r = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return r.ReadToEnd().Split('\n').Where(l => l.Length > 0).ToList();
    }

    public void Dispose()
    {
        Premium(false);
        OnUi(() => { App.ExitApp(); return 0; });
        ui.Join(TimeSpan.FromSeconds(20));
        WindowsFormsSynchronizationContext.AutoInstall = true;
        SettingsStore.Update(s => { s.AccountId = null; s.AccountRefresh = null; });
        global::Welvavel.Premium.TrustLocalAuth = false;
        foreach (var v in new[] { "WELVAVEL_PAGE", "WELVAVEL_PAGE_LOG", "WELVAVEL_AUTH_URL", "WELVAVEL_FIRESTORE_URL" }) Environment.SetEnvironmentVariable(v, null);
        // The program's handlers on static events outlive it in this process (a real exit ends the process).
        typeof(ScreenFilter).GetField("Changed", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);
        ollama.Dispose();
        cloud.Dispose();
    }
}

/// <summary>One program for every test that drives it: a second WelvavelContext in the process would share its statics.</summary>
[CollectionDefinition("program")]
public class ProgramCollection : ICollectionFixture<DockApp> { }

/// <summary>Each page-driven job once, through the dock's web view and Handle, and the dispatcher's rules.</summary>
[Collection("program")]
public class DockTests(DockApp fx)
{
    static string Temp(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-dock-" + Guid.NewGuid().ToString("N"))).FullName, name);
    static JsonElement Ok(JsonElement reply) { Assert.True(Json.Bool(reply, "ok"), Json.Str(reply, "error")); return Json.Obj(reply, "data"); }

    /// <summary>A local server on a free loopback port answering each request with the text for its path.</summary>
    static HttpListener Serve(Func<string, string> answer, out string url)
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/"; l.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var c = await http.GetContextAsync();
                var b = System.Text.Encoding.UTF8.GetBytes(answer(c.Request.Url!.AbsolutePath));
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        });
        return http;
    }

    [Fact]
    public void Settings_from_the_page_are_stored_and_answered()
    {
        var data = Ok(fx.Send("settings", new { dnd = true, volume = 40, restReminder = false, restMinutes = 5, nickname = "Ayse", roomSize = "l", replayOn = true }));
        Assert.True(Json.Bool(data, "dnd"));
        Assert.Equal(20, Json.Num(data, "restMinutes"));   // clamped to the chat's 20-600
        SettingsStore.Load();   // read again from disk
        var s = SettingsStore.Current;
        Assert.Equal((40, false, 20, "Ayse", "l", true), (s.Volume, s.RestReminder, s.RestMinutes, s.Nickname, s.RoomSize, s.ReplayOn));
        fx.Send("settings", new { restReminder = true, replayOn = false });
        fx.Send("dnd", new { on = false });
        Assert.False(SettingsStore.Current.Dnd);
    }

    [Fact]
    public void The_chat_changes_a_setting_and_the_language_and_a_shortcut_takes_only_a_usable_combo()
    {
        fx.Premium(false);
        Ok(fx.Send("chatSend", new { text = "[[ayar|restMinutes|45]]" }));
        Assert.NotNull(fx.Pushed("claude", d => Json.Str(d, "type") == "done" && JsonSerializer.Serialize(d).Contains("45"), 60));
        Assert.Equal(45, SettingsStore.Current.RestMinutes);

        Ok(fx.Send("chatSend", new { text = "change your language to German" }));
        Assert.NotNull(fx.Pushed("chatLang", d => Json.Str(d, "code") == "de"));

        // "move" takes mouse combos only.
        Assert.False(Json.Bool(fx.Send("hotkeySet", new { key = "move", combo = "Ctrl+J" }), "ok"));
        Assert.DoesNotContain("move", SettingsStore.Current.HotkeyCombos.Keys);
    }

    [Fact]
    public void Chat_goes_to_the_chosen_provider_and_local_commands_answer_first()
    {
        fx.Premium(false);
        Assert.Equal("ollama", Json.Str(Ok(fx.Send("chatSend", new { text = "Explain photosynthesis in one sentence" })), "provider"));
        Assert.NotNull(fx.Pushed("claude", d => Json.Str(d, "type") == "done" && Json.Str(d, "text").Contains("photosynthesis"), 60));

        Assert.True(Json.Bool(Ok(fx.Send("chatSend", new { text = "what time is it" })), "local"));
        Assert.NotNull(fx.Pushed("claude", d => Json.Bool(d, "local") && Json.Str(d, "text").Length > 0));
    }

    [Fact]
    public void Todos_are_added_listed_and_pushed()
    {
        Ok(fx.Send("todoAdd", new { text = "Pay the electricity bill" }));
        Assert.NotNull(fx.Pushed("todoChanged", d => JsonSerializer.Serialize(d).Contains("Pay the electricity bill")));
        Assert.Contains("Pay the electricity bill", JsonSerializer.Serialize(Ok(fx.Send("todoList"))));
    }

    [Fact]
    public void A_note_is_saved_with_its_attachment()
    {
        var id = Json.Str(Ok(fx.Send("noteNew")), "id");
        Ok(fx.Send("noteSave", new { id, html = "<p>shopping</p>" }));
        var file = Temp("list.txt");
        File.WriteAllText(file, "milk");
        Assert.Contains("list.txt", JsonSerializer.Serialize(Ok(fx.Send("noteAttach", new { id, paths = new[] { file } }))));
        Assert.Contains("shopping", NoteStore.Get(id)!.Html);
    }

    [Fact]
    public void A_calendar_feed_is_read_and_its_events_listed_for_the_page()
    {
        fx.Premium(true);
        var start = DateTime.Today.AddHours(15).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'");
        var ics = $"BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:d1\r\nDTSTART:{start}\r\nSUMMARY:Dentist\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        using var http = Serve(_ => ics, out var url);
        // calendarAdd takes https/webcal addresses only: the loopback feed is put in the settings as CalendarTests do.
        var feed = new CalendarFeed { Name = "test", Url = Secret.Protect(url + "cal.ics") };
        SettingsStore.Update(s => s.Calendars.Add(feed));
        try
        {
            Ok(fx.Send("calendarRefresh"));
            Assert.Contains("Dentist", JsonSerializer.Serialize(Ok(fx.Send("calendarEvents", new { from = DateTime.Today.ToString("yyyy-MM-dd") }))));
        }
        finally { fx.Send("calendarRemove", new { id = feed.Id }); }
    }

    [Fact]
    public void The_weather_in_a_city_is_read_from_the_weather_services()
    {
        // The geocoder's and the forecast's answers, in the shapes GeocodeAsync and WeatherAskAsync read.
        using var http = Serve(path => path == "/v1/search" ? """{"results":[{"name":"Ankara","latitude":39.93,"longitude":32.86}]}"""
            : """{"current":{"temperature_2m":7,"weather_code":3},"daily":{"weather_code":[3,3],"temperature_2m_max":[11,12],"temperature_2m_min":[2,3],"precipitation_probability_max":[10,20]}}""", out var url);
        Environment.SetEnvironmentVariable("WELVAVEL_WEATHER_URL", url);
        try
        {
            Assert.True(Json.Bool(Ok(fx.Send("chatSend", new { text = "weather in Ankara" })), "local"));
            Assert.NotNull(fx.Pushed("claude", d => Json.Str(d, "text").StartsWith("It's 7°C in Ankara right now, cloudy.")));
        }
        finally { Environment.SetEnvironmentVariable("WELVAVEL_WEATHER_URL", null); }
    }

    [Fact]
    public void Money_added_from_the_page_is_kept()
    {
        Ok(fx.Send("finAdd", new { type = "out", amount = 12.5, cat = "market", note = "bread", date = DateTime.Today.ToString("yyyy-MM-dd") }));
        Assert.Contains(Finance.Data.Items, m => m.Note == "bread" && m.Amount == 12.5m);
        // An amount as typed, with the decimal comma.
        Ok(fx.Send("finAdd", new { type = "out", amount = "12,50", cat = "market", note = "milk", date = DateTime.Today.ToString("yyyy-MM-dd") }));
        Assert.Contains(Finance.Data.Items, m => m.Note == "milk" && m.Amount == 12.5m);
    }

    [Fact]
    public void A_copy_reaches_the_clipboard_history_the_page_lists()
    {
        fx.OnUi(() => { Clipboard.SetText("copied from the dock test"); return 0; });
        fx.WindowMessage(Native.WM_CLIPBOARDUPDATE, 0);
        Assert.NotNull(fx.Pushed("clipsChanged"));
        Assert.Contains("copied from the dock test", JsonSerializer.Serialize(Ok(fx.Send("clipsList"))));
    }

    [Fact]
    public void An_image_is_converted_from_the_page()
    {
        fx.Premium(true);
        var src = Temp("pic.png");
        using (var b = new Bitmap(20, 10)) b.Save(src, System.Drawing.Imaging.ImageFormat.Png);
        var dst = Path.ChangeExtension(src, ".jpg");
        Ok(fx.Send("convert", new { src, mode = "convert", to = "jpg", dst }));
        using var img = Image.FromFile(dst);
        Assert.Equal(20, img.Width);
    }

    static string Tool(string exe, string args)
    {
        var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o;
    }

    [Fact]
    public void A_video_is_converted_from_the_page()
    {
        fx.Premium(true);
        var src = Temp("clip.mkv");
        Tool("ffmpeg", $"-v error -f lavfi -i testsrc=duration=2:size=160x120:rate=10 \"{src}\"");
        var dst = Path.ChangeExtension(src, ".mp4");
        Ok(fx.Send("convert", new { src, mode = "convert", to = "mp4", dst }));
        Assert.Equal("h264,160,120\n2.000000\n", Tool("ffprobe", $"-v error -show_entries stream=codec_name,width,height:format=duration -of csv=p=0 \"{dst}\""));
    }

    [Fact]
    public void A_pdf_is_converted_to_pictures_of_its_pages()
    {
        fx.Premium(true);
        var src = Temp("doc.pdf");
        using (Bitmap a = new(400, 200), b = new(200, 400))   // 96 DPI: 300×150 and 150×300 pt
            typeof(WelvavelContext).GetMethod("ConvWritePdf", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [new[] { a, b }, src]);
        var data = Ok(fx.Send("convert", new { src, mode = "convert", to = "png", dst = Path.ChangeExtension(src, ".png") }));
        // 150 DPI
        Assert.Equal(["625x313", "312x624"], Json.Obj(data, "outputs").EnumerateArray().Select(p => { using var i = Image.FromFile(p.GetString()!); return $"{i.Width}x{i.Height}"; }));
    }

    [Fact]
    public void The_bench_hotkey_answers_on_the_page()
    {
        fx.Send("benchState");
        fx.WindowMessage(Native.WM_HOTKEY, Hotkeys.All.First(d => d.Key == "bench").Id);
        Assert.NotNull(fx.Pushed("hotkeyDown", d => Json.Str(d, "key") == "bench"));
        Assert.NotNull(fx.Pushed("bench"));
    }

    [Fact]
    public void Downloads_are_tidied_into_folders_and_back()
    {
        var dir = Path.GetDirectoryName(Temp("x"))!;
        File.WriteAllText(Path.Combine(dir, "report.pdf"), "pdf");
        Environment.SetEnvironmentVariable("WELVAVEL_DOWNLOADS_DIR", dir);
        try
        {
            var kinds = Json.Obj(Ok(fx.Send("tidyScan")), "orderable").EnumerateArray().Select(k => Json.Str(k, "kind")).ToArray();
            Assert.NotEmpty(kinds);
            Assert.Equal(1, Ok(fx.Send("tidyOrganize", new { kinds })).GetInt32());
            Assert.False(File.Exists(Path.Combine(dir, "report.pdf")));
            Ok(fx.Send("tidyUndo"));
            Assert.True(File.Exists(Path.Combine(dir, "report.pdf")));
        }
        finally { Environment.SetEnvironmentVariable("WELVAVEL_DOWNLOADS_DIR", null); }
    }

    [Fact]
    public void A_git_repository_is_added_and_committed_to()
    {
        fx.Premium(true);
        var repo = Path.GetDirectoryName(Temp("x"))!;
        foreach (var a in new[] { "init -q", "config user.email t@example.test", "config user.name T" })
            Process.Start(new ProcessStartInfo("git", a) { WorkingDirectory = repo, UseShellExecute = false })!.WaitForExit();
        File.WriteAllText(Path.Combine(repo, "a.txt"), "one");
        Assert.Equal(repo, Json.Str(Ok(fx.Send("gitAdd", new { path = repo })), "current"));
        Assert.Contains("first commit", JsonSerializer.Serialize(Ok(fx.Send("gitCommit", new { message = "first commit" }))));
        string Git(string a)
        {
            var p = Process.Start(new ProcessStartInfo("git", a) { WorkingDirectory = repo, UseShellExecute = false, RedirectStandardOutput = true })!;
            var o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o;
        }
        // An empty message is refused before anything is staged.
        File.WriteAllText(Path.Combine(repo, "a.txt"), "two");
        Assert.False(Json.Bool(fx.Send("gitCommit", new { message = " " }), "ok"));
        Assert.Equal("", Git("diff --cached --name-only"));
        // A staged change is discarded too.
        Git("add a.txt");
        Ok(fx.Send("gitDiscard", new { file = "a.txt" }));
        Assert.Equal("one", File.ReadAllText(Path.Combine(repo, "a.txt")));
        Assert.Equal("", Git("status --porcelain"));
    }

    [Fact]
    public void Routines_run_from_their_phrase_and_achievements_are_counted()
    {
        fx.Premium(true);
        var steps = new object[] { new { type = "dnd", arg = "on" }, new { type = "timer", num = 5, text = "Sleep" }, new { type = "say", text = "Sweet dreams" } };
        Assert.Contains("good night", JsonSerializer.Serialize(Ok(fx.Send("routineSave", new { name = "Night", phrases = new[] { "good night" }, steps }))));
        Assert.True(Json.Bool(Ok(fx.Send("chatSend", new { text = "Good night" })), "local"));
        Assert.NotNull(fx.Pushed("claude", d => JsonSerializer.Serialize(d).Contains("reminder in 5 minutes")));
        Assert.NotNull(fx.Pushed("claude", d => Json.Str(d, "text") == "Sweet dreams"));
        Assert.True(SettingsStore.Current.Dnd);
        Assert.True(Routines.AnyRun);
        fx.Send("dnd", new { on = false });

        // A finished focus round shows in the statistics, a todo done counts toward todo10.
        int tours = (int)Json.Num(Ok(fx.Send("statsGet", new { days = 1 })), "tours");
        fx.Send("focusDone", new { minutes = 25 });
        Assert.Equal(tours + 1, Json.Num(Ok(fx.Send("statsGet", new { days = 1 })), "tours"));
        int Todo10() => (int)Json.Num(Ok(fx.Send("achv")).EnumerateArray().First(a => Json.Str(a, "id") == "todo10"), "progress");
        int before = Todo10();
        var id = Json.Str(Json.Obj(Ok(fx.Send("todoAdd", new { text = "Water the plants" })), "items").EnumerateArray().First(t => Json.Str(t, "text") == "Water the plants"), "id");
        fx.Send("todoDone", new { id, done = true });
        Assert.Equal(Math.Min(10, before + 1), Todo10());

        fx.Send("achvHit", new { key = "tickle" });
        Assert.Contains(Ok(fx.Send("achv")).EnumerateArray(), a => Json.Str(a, "id") == "tickle" && Json.Num(a, "progress") == 1);
    }

    [Fact]
    public void A_panel_is_detached_into_its_own_window()
    {
        Ok(fx.Send("detach", new { panel = "notes", x = 10, y = 10, w = 400, h = 300 }));
        Assert.True(Detach.IsDetached("notes"));
        Assert.NotNull(fx.Pushed("detached", d => JsonSerializer.Serialize(d).Contains("notes")));
        fx.OnUi(() => { Detach.Attach(fx.App, "notes"); return 0; });
        Assert.False(Detach.IsDetached("notes"));
    }

    [Fact]
    public void The_dispatcher_refuses_premium_commands_unknown_ones_and_answers_errors()
    {
        fx.Premium(false);
        var refused = fx.Send("calendarRefresh");
        Assert.False(Json.Bool(refused, "ok"));
        Assert.Contains("Premium", Json.Str(refused, "error"));
        Assert.NotNull(fx.Pushed("premiumNeed", d => Json.Str(d, "feature") == "calendarRefresh"));

        Assert.Contains("nosuch", Json.Str(fx.Send("nosuch"), "error"));

        var bad = fx.Send("quitAppAdd", new { exe = "notes.txt" });
        Assert.False(Json.Bool(bad, "ok"));
        Assert.Equal("Choose a program (.exe).", Json.Str(bad, "error"));
    }
}
