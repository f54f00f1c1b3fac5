using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

namespace Welvavel.Tests;

/// <summary>CalendarHub, ICS beslemesi loopback'ten okunarak (Ical.Net yerine stubs/Ical.Net).</summary>
public class CalendarTests : IDisposable
{
    readonly HttpListener http = new();
    readonly string url;
    readonly CalendarHub hub = new();
    readonly CalendarFeed feed;
    string body = "";
    int status = 200;

    public CalendarTests()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        url = $"http://127.0.0.1:{port}/basic.ics";
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var c = await http.GetContextAsync();
                c.Response.StatusCode = status;
                var b = System.Text.Encoding.UTF8.GetBytes(body);
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        });
        feed = new CalendarFeed { Name = "test", Url = Secret.Protect(url) };
        SettingsStore.Update(s => s.Calendars.Add(feed));
    }

    public void Dispose()
    {
        hub.Dispose();
        SettingsStore.Update(s => s.Calendars.RemoveAll(f => f.Id == feed.Id));
        http.Close();
    }

    static readonly DateTime Today = DateTime.Today;
    static string Utc(DateTime local) => local.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'");
    static string Day(DateTime d) => d.ToString("yyyyMMdd");
    static string Floating(DateTime local) => local.ToString("yyyyMMdd'T'HHmmss");
    static string Ev(string uid, params string[] lines) => $"BEGIN:VEVENT\r\nUID:{uid}\r\n{string.Join("\r\n", lines)}\r\nEND:VEVENT\r\n";

    async Task<List<CalEvent>> Serve(params string[] events)
    {
        body = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\n" + string.Concat(events) + "END:VCALENDAR\r\n";
        await hub.RefreshAsync();
        return hub.Events(DateTime.MinValue, DateTime.MaxValue);
    }

    static List<DateTime> Starts(List<CalEvent> events, string uid) => events.Where(e => e.Uid == uid).Select(e => e.Start).ToList();

    [Fact]
    public async Task Feed_gives_the_days_events_all_day_first_within_the_window()
    {
        var all = await Serve(
            Ev("meet", $"DTSTART:{Utc(Today.AddHours(10))}", $"DTEND:{Utc(Today.AddHours(11))}", "SUMMARY:Plan\\, review", "  with  team", "LOCATION:Oda\\; 2"),
            Ev("day", $"DTSTART;VALUE=DATE:{Day(Today)}", $"DTEND;VALUE=DATE:{Day(Today.AddDays(1))}", "SUMMARY:Bayram"),
            Ev("late", $"DTSTART:{Utc(Today.AddDays(25).AddHours(9))}", "SUMMARY:Later"),
            Ev("old", $"DTSTART:{Utc(Today.AddDays(-3).AddHours(9))}", $"DTEND:{Utc(Today.AddDays(-3).AddHours(10))}", "SUMMARY:Past"));
        Assert.Equal(["day", "meet"], all.Select(e => e.Uid));        // pencere: dünden 21 gün sonrasına
        var today = hub.Day(Today);
        Assert.Equal(["day", "meet"], today.Select(e => e.Uid));
        var m = today[1];
        Assert.Equal(("Plan, review with team", "Oda; 2", Today.AddHours(10), Today.AddHours(11), false), (m.Title, m.Location, m.Start, m.End, m.AllDay));
        Assert.Equal(feed.Id, m.Feed);
        using var snap = JsonDocument.Parse(JsonSerializer.Serialize(hub.Snapshot()));
        var f = snap.RootElement.GetProperty("feeds")[0];
        Assert.True(f.GetProperty("ok").GetBoolean());
        Assert.Equal(2, f.GetProperty("upcoming").GetInt32());
        Assert.Equal(2, snap.RootElement.GetProperty("today").GetArrayLength());
    }

    [Fact]
    public async Task Recurrences_expand_by_their_rule_inside_the_window()
    {
        var nine = Today.AddDays(-1).AddHours(9);
        // 1..10 gün sonrasından ayın 28'ini geçmeyen ilk gün: aylık/yıllık kural o güne düşer.
        var anchor = Enumerable.Range(1, 10).Select(i => Today.AddDays(i)).First(d => d.Day <= 28).AddHours(8);
        var all = await Serve(
            Ev("daily", $"DTSTART:{Floating(nine)}", $"DTEND:{Floating(nine.AddMinutes(30))}", "RRULE:FREQ=DAILY;COUNT=4", $"EXDATE:{Floating(nine.AddDays(2))}"),
            Ev("every3", $"DTSTART:{Floating(nine)}", $"RRULE:FREQ=DAILY;INTERVAL=3;UNTIL={Utc(nine.AddDays(9))}"),
            Ev("weekly", $"DTSTART:{Floating(nine)}", $"RRULE:FREQ=WEEKLY;INTERVAL=2;BYDAY={Wd(nine)},{Wd(nine.AddDays(1))};WKST={Wd(nine)}"),
            Ev("monthly", $"DTSTART:{Floating(anchor.AddMonths(-2))}", "RRULE:FREQ=MONTHLY"),
            Ev("yearly", $"DTSTART:{Floating(anchor.AddYears(-3))}", "RRULE:FREQ=YEARLY"));
        // COUNT, DTSTART'ı da sayar; EXDATE sayımdan sonra düşer.
        Assert.Equal([nine, nine.AddDays(1), nine.AddDays(3)], Starts(all, "daily"));
        Assert.All(all.Where(e => e.Uid == "daily"), e => Assert.Equal(TimeSpan.FromMinutes(30), e.End - e.Start));
        Assert.Equal([nine, nine.AddDays(3), nine.AddDays(6), nine.AddDays(9)], Starts(all, "every3"));   // UNTIL dahil
        Assert.Equal([nine, nine.AddDays(1), nine.AddDays(14), nine.AddDays(15)], Starts(all, "weekly"));
        Assert.Equal([anchor], Starts(all, "monthly"));
        Assert.Equal([anchor], Starts(all, "yearly"));
        // Başlangıca göre sıralı, bir saat süre varsayılır.
        Assert.Equal(all.OrderBy(e => e.Start).Select(e => e.Start), all.Select(e => e.Start));
        Assert.Equal(anchor.AddHours(1), all.First(e => e.Uid == "monthly").End);
    }

    static string Wd(DateTime d) => d.DayOfWeek.ToString().Substring(0, 2).ToUpperInvariant();

    [Fact]
    public async Task All_day_events_keep_their_local_dates()
    {
        var all = await Serve(
            Ev("one", $"DTSTART;VALUE=DATE:{Day(Today.AddDays(1))}", "SUMMARY:Tatil"),
            Ev("span", $"DTSTART;VALUE=DATE:{Day(Today.AddDays(-1))}", $"DTEND;VALUE=DATE:{Day(Today.AddDays(2))}"),
            Ev("weekly", $"DTSTART;VALUE=DATE:{Day(Today)}", "RRULE:FREQ=WEEKLY;COUNT=2"));
        Assert.All(all, e => Assert.True(e.AllDay));
        var one = all.Single(e => e.Uid == "one");
        Assert.Equal((Today.AddDays(1), Today.AddDays(2)), (one.Start, one.End));   // DTEND yoksa bir gün
        var span = all.Single(e => e.Uid == "span");
        Assert.Equal((Today.AddDays(-1), Today.AddDays(2)), (span.Start, span.End));
        Assert.Equal([Today, Today.AddDays(7)], Starts(all, "weekly"));
        Assert.Equal(["span", "weekly"], hub.Day(Today).Select(e => e.Uid));
        Assert.Equal(["span", "one"], hub.Day(Today.AddDays(1)).Select(e => e.Uid));
    }

    [Fact]
    public async Task Cancelled_events_and_cancelled_occurrences_are_left_out()
    {
        var nine = Today.AddDays(1).AddHours(9);
        var all = await Serve(
            Ev("gone", $"DTSTART:{Utc(nine)}", "STATUS:CANCELLED"),
            Ev("kept", $"DTSTART:{Utc(nine)}", "STATUS:CONFIRMED"),
            Ev("series", $"DTSTART:{Floating(nine)}", "RRULE:FREQ=DAILY;COUNT=4", "SUMMARY:Standup"),
            Ev("series", $"RECURRENCE-ID:{Floating(nine.AddDays(1))}", $"DTSTART:{Floating(nine.AddDays(1))}", "STATUS:CANCELLED"),
            Ev("series", $"RECURRENCE-ID:{Floating(nine.AddDays(2))}", $"DTSTART:{Floating(nine.AddDays(2).AddHours(2))}", "SUMMARY:Standup moved"));
        Assert.DoesNotContain(all, e => e.Uid == "gone");
        Assert.Single(all, e => e.Uid == "kept");
        Assert.Equal([nine, nine.AddDays(2).AddHours(2), nine.AddDays(3)], Starts(all, "series"));
        Assert.Equal("Standup moved", all.Single(e => e.Start == nine.AddDays(2).AddHours(2)).Title);
    }

    [Fact]
    public async Task A_failed_refresh_keeps_the_last_events_and_shows_an_error()
    {
        await Serve(Ev("a", $"DTSTART:{Utc(Today.AddDays(1).AddHours(9))}"));
        status = 404;
        var afterMissing = await Serve(Ev("b", $"DTSTART:{Utc(Today.AddDays(1).AddHours(9))}"));
        Assert.Equal(["a"], afterMissing.Select(e => e.Uid));
        Assert.Contains(L.T("geçerli değil", "no longer valid"), Error());
        status = 200;
        body = "<html>giriş yap</html>";
        await hub.RefreshAsync();
        Assert.Equal(["a"], hub.Events(DateTime.MinValue, DateTime.MaxValue).Select(e => e.Uid));
        Assert.Contains(L.T("geçerli bir takvim değil", "not a valid calendar"), Error());
    }

    string? Error()
    {
        using var snap = JsonDocument.Parse(JsonSerializer.Serialize(hub.Snapshot()));
        var f = snap.RootElement.GetProperty("feeds")[0];
        Assert.True(f.GetProperty("ok").GetBoolean());
        return f.GetProperty("error").GetString();
    }

    [Fact]
    public async Task Upcoming_announces_an_event_about_to_start_once()
    {
        var now = DateTime.Now;
        var told = new List<CalEvent>();
        var first = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.Upcoming += e => { lock (told) told.Add(e); first.TrySetResult(true); };
        await Serve(
            Ev("soon", $"DTSTART:{Utc(now.AddMinutes(5))}"),
            Ev("running", $"DTSTART:{Utc(now.AddMinutes(-10))}", $"DTEND:{Utc(now.AddMinutes(20))}"),
            Ev("allday", $"DTSTART;VALUE=DATE:{Day(Today)}"),
            Ev("later", $"DTSTART:{Utc(now.AddHours(3))}"));
        // İlk tık 5 sn sonra gelir; ikinci tık aynı etkinliği yeniden duyurmaz.
        Assert.Same(first.Task, await Task.WhenAny(first.Task, Task.Delay(15000)));
        typeof(CalendarHub).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(hub, null);
        lock (told) Assert.Equal(["soon"], told.Select(e => e.Uid));
    }

    [Fact]
    public async Task Adding_a_feed_saves_nothing_unless_it_can_be_read()
    {
        int before = SettingsStore.Current.Calendars.Count;
        await Assert.ThrowsAsync<InvalidOperationException>(() => hub.AddAsync("http://127.0.0.1/basic.ics", ""));
        // webcal:// https:// olur; loopback'teki düz HTTP sunucusu TLS konuşmaz, okuma düşer.
        await Assert.ThrowsAsync<InvalidOperationException>(() => hub.AddAsync(url.Replace("http://", "webcal://"), ""));
        Assert.Equal(before, SettingsStore.Current.Calendars.Count);
    }
}
