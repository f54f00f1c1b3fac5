/*
 * Keeps a local cache of events read from subscribed iCalendar address feeds, refreshes it in the
 * background and raises reminders shortly before timed events begin. A thread-pool timer calls
 * TickCore every 30 seconds. TickCore starts RefreshAsync at most once every ten minutes, and
 * RefreshAsync fills the shared feeds dictionary through FetchAsync and Parse. Readers such as
 * Events, Day, ContextForAi and Snapshot query that dictionary under the same lock. The list of
 * subscriptions lives in SettingsStore, and the cache follows it: RefreshAsync drops any cached
 * feed that no longer has a subscription there.
 */
using System.Text;
using System.Text.RegularExpressions;
using Ical.Net;
using Ical.Net.Evaluation;
using Ical.Net.CalendarComponents;

namespace Welvavel;

/// <summary>
/// ICS takvim aboneliği: herhangi bir sağlayıcının "gizli iCal adresi"
/// (https://.../basic.ics) — Procore, Google, Outlook — periyodik çekilip okunur, yerelde
/// tutulur. Welvavel etkinlikleri okur ve AI bağlamına verir;
/// yaklaşan bir etkinlik için haber verir (Upcoming). Sadece okur — etkinlik
/// oluşturmaz, silmez.
/// </summary>
sealed class CalendarHub : IDisposable
{
    /// <summary>
    /// Raised once per feed, event id and start time, from the timer thread, so handlers do not run
    /// on a UI thread.
    /// </summary>
    public event Action<CalEvent>? Upcoming;
    public event Action? Changed;

    /// <summary>
    /// Cached events keyed by feed id, with the last error text and the fetch time; it is read and
    /// written only under lock(feeds).
    /// </summary>
    private readonly Dictionary<string, (List<CalEvent> events, string? error, DateTime fetched)> feeds = new();
    private readonly System.Threading.Timer timer;
    /// <summary>
    /// Reminder keys already raised, so each occurrence is announced once even though a 30-second
    /// tick sees it several times.
    /// </summary>
    private readonly HashSet<string> told = new();
    private DateTime lastFetch = DateTime.MinValue;
    /// <summary>
    /// A 0/1 flag set with Interlocked.Exchange so only one RefreshAsync runs at a time.
    /// </summary>
    private int fetching;

    public CalendarHub()
    {
        // The first tick comes after 5 seconds, then every 30 seconds; when Flavor.Rooms is true
        // the due time is infinite, so the timer never fires.
        timer = new System.Threading.Timer(_ => Tick(), null, Flavor.Rooms ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
    }

    public bool HasFeeds => SettingsStore.Current.Calendars.Count > 0;

    private void Tick()
    {
        // Catches exceptions so a failure is logged and the next tick still runs.
        try { TickCore(); } catch (Exception e) { Log.Write("takvim", "zamanlayıcı: " + e.Message); }
    }

    private void TickCore()
    {
        // Not awaited; the fetch runs on its own while reminders are computed from whatever is
        // cached.
        if (DateTime.Now - lastFetch > TimeSpan.FromMinutes(10)) _ = RefreshAsync();
        // A negative CalendarRemindMinutes turns reminders off; other values are clamped to 0..120
        // minutes.
        if (SettingsStore.Current.CalendarRemindMinutes < 0) return;
        var window = TimeSpan.FromMinutes(Math.Clamp(SettingsStore.Current.CalendarRemindMinutes, 0, 120));
        var now = DateTime.Now;
        // With 10 minutes set and the time at 14:00:00, the query covers 13:59 to 14:10:30, so an
        // event at 14:08 is announced now.
        foreach (var e in Events(now.AddMinutes(-1), now + window + TimeSpan.FromSeconds(30)))
        {
            // Events returns anything overlapping the range, including events already in progress;
            // this keeps only starts from one minute ago onward.
            if (e.AllDay || e.Start < now.AddMinutes(-1)) continue;
            var key = $"{e.Feed}|{e.Uid}|{e.Start:O}";
            lock (told) { if (!told.Add(key)) continue; }
            Upcoming?.Invoke(e);
        }
    }

    /// <summary>Tüm abonelikleri yeniden okur.</summary>
    public async Task RefreshAsync()
    {
        // A second caller returns at once instead of waiting for the refresh already running.
        if (Interlocked.Exchange(ref fetching, 1) == 1) return;
        try
        {
            // Set before fetching, so a failing feed is also retried only after the next ten
            // minutes.
            lastFetch = DateTime.Now;
            var subs = SettingsStore.Current.Calendars.ToList();
            lock (feeds)
                foreach (var id in feeds.Keys.Where(id => subs.All(f => f.Id != id)).ToList()) feeds.Remove(id);
            foreach (var f in subs)
            {
                try
                {
                    var events = await FetchAsync(f);
                    lock (feeds) feeds[f.Id] = (events, null, DateTime.Now);
                }
                catch (Exception e)
                {
                    Log.Write("takvim", $"{f.Name}: {e.Message}");
                    // On failure the previous events stay visible, and only the error text is
                    // replaced.
                    lock (feeds) feeds[f.Id] = (feeds.TryGetValue(f.Id, out var old) ? old.events : [], Friendly(e), DateTime.Now);
                }
            }
            // Fires once after every subscription has been tried, whether or not any of them
            // succeeded.
            Changed?.Invoke();
        }
        finally { Volatile.Write(ref fetching, 0); }
    }

    /// <summary>Teknik hataları (HttpRequestException dahil) ham "Response status code does not indicate
    /// success" yerine anlaşılır, devam ettirebilecek metne çevirir.</summary>
    private static string Friendly(Exception e) => e switch
    {
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound }
            => L.T("Adres artık geçerli değil (takvimin gizli adresi sıfırlanmış olabilir).",
                   "The address is no longer valid (the calendar's secret address may have been reset)."),
        HttpRequestException => L.T("Takvime ulaşılamadı; internet bağlantısını kontrol et.", "Couldn't reach the calendar; check your internet connection."),
        TaskCanceledException => L.T("Takvim zamanında cevap vermedi.", "The calendar didn't respond in time."),
        _ => L.T("Takvim okunamadı: ", "Couldn't read the calendar: ") + e.Message,
    };

    private static async Task<List<CalEvent>> FetchAsync(CalendarFeed f)
    {
        // A stored address that cannot be unprotected fails this feed with a message rather than a
        // null URL.
        var url = Secret.Unprotect(f.Url) ?? throw new InvalidOperationException(L.T("adres okunamadı", "couldn't read the address"));
        // After 30 seconds the request is cancelled, and Friendly reports the resulting
        // TaskCanceledException as a timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var text = await AiCatalog.Http.GetStringAsync(url, cts.Token);
        return Parse(f.Id, text);
    }

    private static List<CalEvent> Parse(string feed, string text)
    {
        // Only events from yesterday's midnight up to 21 days after today's midnight are kept.
        var cal = Ical.Net.Calendar.Load(text) ?? throw new InvalidOperationException(L.T("geçerli bir takvim değil", "not a valid calendar"));
        var from = DateTime.Now.Date.AddDays(-1);
        var until = DateTime.Now.Date.AddDays(21);
        var list = new List<CalEvent>();
        // Ical.Net tekrarlayanları (FREQ/INTERVAL/UNTIL/COUNT, günlük/haftalık/aylık/yıllık) kendisi
        // genişletir.
        foreach (var occ in cal.GetOccurrences(new Ical.Net.DataTypes.CalDateTime(from.ToUniversalTime(), true)).TakeWhile(o => Local(o.Period.StartTime) < until))
        {
            // Occurrences from non-event components and cancelled events are skipped.
            if (occ.Source is not CalendarEvent ev || ev.Status == "CANCELLED") continue;
            bool allDay = !occ.Period.StartTime.HasTime;
            var start = allDay ? occ.Period.StartTime.Value.Date : Local(occ.Period.StartTime);
            // When no end is given, an all-day event lasts 24 hours and a timed event lasts one
            // hour.
            var end = occ.Period.EffectiveEndTime is { } endDt ? (allDay ? endDt.Value.Date : Local(endDt)) : start.AddHours(allDay ? 24 : 1);
            list.Add(new CalEvent(feed, ev.Uid ?? "", Clean(ev.Summary, L.T("(adsız etkinlik)", "(untitled event)")), Clean(ev.Location, ""), start, end, allDay));
            // The break comes after the 2001st entry is added, which caps the list for very dense
            // feeds.
            if (list.Count > 2000) break;
        }
        return list;
    }

    /// <summary>
    /// Timed values go through UTC to local time, and date-only values keep their date without any
    /// shift.
    /// </summary>
    private static DateTime Local(Ical.Net.DataTypes.CalDateTime d) => d.HasTime ? d.AsUtc.ToLocalTime() : d.Value.Date;
    /// <summary>
    /// Runs of whitespace collapse to a single space, so "  Team \n sync " becomes "Team sync".
    /// </summary>
    private static string Clean(string? s, string empty) => string.IsNullOrWhiteSpace(s) ? empty : Regex.Replace(s, @"\s+", " ").Trim();

    /// <summary>[from, to) aralığındaki etkinlikler (tekilleştirilmiş, başlangıca göre), tüm gün etkinlikler en önde.</summary>
    public List<CalEvent> Events(DateTime from, DateTime to)
    {
        // Nesting is safe because the lock is reentrant; Snapshot calls this while it already
        // holds lock(feeds).
        lock (feeds)
            return feeds.Values.SelectMany(f => f.events).Where(e => e.Start < to && e.End > from)
                .GroupBy(e => (e.Uid, e.Start)).Select(g => g.First())
                .OrderBy(e => e.AllDay ? 0 : 1).ThenBy(e => e.Start).ToList();
    }

    /// <summary>
    /// Covers local midnight up to the next midnight, so events that carry over from the previous
    /// day are included.
    /// </summary>
    public List<CalEvent> Day(DateTime day) => Events(day.Date, day.Date.AddDays(1));

    /// <summary>Etkinliğin konuşmada okunacak tek satırı.</summary>
    public static string Line(CalEvent e) => (e.AllDay ? L.T("Tüm gün: ", "All day: ") : e.Start.ToString(L.En ? "t" : "HH:mm", L.Culture) + " ") +
        e.Title + (e.Location.Length > 0 ? " (" + e.Location + ")" : "");

    /// <summary>Welvavel'in ilgilenmesi için: bugün/yarın etkinlikleri.</summary>
    public string ContextForAi()
    {
        if (!HasFeeds) return "";
        var sb = new StringBuilder();
        foreach (var (label, day) in new[] { ("Bugün", DateTime.Today), ("Yarın", DateTime.Today.AddDays(1)) })
        {
            var events = Day(day);
            // Produces one line per day, using Turkish labels and a Turkish long date; events are
            // joined with "; " and a fixed phrase is used when there are none.
            sb.AppendLine($"[Takvim — {label}, {day.ToString("d MMMM dddd", Tr)}] " + (events.Count == 0 ? "etkinlik yok" : string.Join("; ", events.Select(Line))));
        }
        return sb.ToString();
    }

    /// <summary>Takvim panosu: aboneliklerin durumu ve bugünün etkinlikleri.</summary>
    public object Snapshot()
    {
        // Iterates the subscriptions in settings rather than the cache, so a feed that has not
        // been fetched yet shows with events null, upcoming 0 and ok false.
        var s = SettingsStore.Current;
        lock (feeds)
            return new
            {
                feeds = s.Calendars.Select(f =>
                {
                    feeds.TryGetValue(f.Id, out var d);
                    // upcoming counts events from today's midnight onward, so events earlier today
                    // that have already passed are included.
                    return new { id = f.Id, name = f.Name, upcoming = d.events?.Count(e => e.Start >= DateTime.Today) ?? 0, error = d.error, ok = d.events != null };
                }).ToList(),
                today = Day(DateTime.Today).Select(e => new { title = e.Title, place = e.Location, time = e.Start.ToString(L.En ? "t" : "HH:mm", L.Culture), allDay = e.AllDay }).ToList()
            };
    }

    /// <summary>Yeni abonelik: URL doğrulanır (webcal:// → https://), ilk okuma hemen yapılır.</summary>
    public async Task<CalendarFeed> AddAsync(string url, string name)
    {
        url = url.Trim();
        if (url.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase)) url = "https://" + url[9..];
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException(L.T("Bu bir takvim adresine benzemiyor (https:// ya da webcal:// ile başlamalı).", "That doesn't look like a calendar address (it should start with https:// or webcal://)."));
        var feed = new CalendarFeed { Name = name.Trim(), Url = Secret.Protect(url) };
        List<CalEvent> events;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The first read uses the plain address, while only the protected form is stored in
            // the feed.
            var text = await AiCatalog.Http.GetStringAsync(url, cts.Token);
            if (!text.Contains("BEGIN:VCALENDAR"))
                throw new InvalidOperationException(L.T("Bu adres bir takvim değil. Takvimin \"gizli iCal adresi\"ni (…/basic.ics) kopyala.", "This address isn't a calendar. Copy the calendar's \"secret address in iCal format\" (…/basic.ics)."));
            events = Parse(feed.Id, text);
            if (feed.Name.Length == 0)
                feed.Name = Regex.Match(text, @"X-WR-CALNAME:(.+)") is { Success: true } m ? m.Groups[1].Value.Trim() : u.Host;
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception e) { throw new InvalidOperationException(Friendly(e)); }
        // A subscription is saved only after its first read has succeeded, so a failed add leaves
        // the settings untouched.
        SettingsStore.Update(s => s.Calendars.Add(feed));
        lock (feeds) feeds[feed.Id] = (events, null, DateTime.Now);
        Log.Write("takvim", $"eklendi: {feed.Name} ({events.Count} etkinlik)");
        Changed?.Invoke();
        return feed;
    }

    public void Remove(string id)
    {
        // Settings change first and then the cache, so a refresh running at the same time also
        // prunes this id on its next pass.
        SettingsStore.Update(s => s.Calendars.RemoveAll(f => f.Id == id));
        lock (feeds) feeds.Remove(id);
        Changed?.Invoke();
    }

    public void Dispose() => timer.Dispose();
    /// <summary>
    /// Culture used for the date labels in ContextForAi.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = new("tr-TR");
}
