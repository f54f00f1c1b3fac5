using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>Thin todo list. Added by chat / command bar: "ödeme faturası al pazartesi 14:00".</summary>
static class Todos
{
    const string File = "yapilacaklar.json";
    static readonly object Gate = new();
    static List<TodoItem>? all;
    /// <summary>
    /// The first access loads the file and drops entries with an empty Id. Every shown use is
    /// inside a lock on Gate, so the load happens once.
    /// </summary>
    static List<TodoItem> All => all ??= Store.Load<List<TodoItem>>(File).Where(t => t.Id.Length > 0).ToList();

    /// <summary>
    /// Raised by Save after every write, while Gate is still held.
    /// </summary>
    public static event Action? Changed;
    static void Save()
    {
        // Time.Now and DoneAt are Unix seconds (ForAi reads DoneAt with FromUnixTimeSeconds), so
        // 30 * 86400 = 2,592,000 seconds. Pruning on each save keeps the done list to the last
        // month.
        long cutoff = Time.Now - 30 * 86400;  // done for a month → gone
        All.RemoveAll(t => t.Done && t.DoneAt < cutoff);
        Store.Save(File, All, false); Changed?.Invoke();
    }
    /// <summary>Done but not yet cleared — dock's little counter.</summary>
    public static int DoneCount { get { lock (Gate) return All.Count(t => t.Done); } }
    public static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Open items sort before done ones because false &lt; true. Undated items sort last via
    /// "9999", untimed ones last via "99", and remaining ties go by creation time.
    /// </summary>
    public static object Snapshot() { lock (Gate) return new
    {
        today = Today,
        items = All.OrderBy(t => t.Done).ThenBy(t => t.Due ?? "9999").ThenBy(t => t.At ?? "99").ThenBy(t => t.Created)
            .Select(t => new { t.Id, t.Text, t.Due, t.At, t.Done, t.DoneAt }).ToList()
    }; }

    /// <summary>
    /// Index i matches DayOfWeek (Sunday = 0); the weekday loop in Parse relies on this.
    /// </summary>
    static readonly string[] TrDays = ["pazar", "pazartesi", "salı", "çarşamba", "perşembe", "cuma", "cumartesi"];
    static readonly string[] TrMonths = ["ocak", "şubat", "mart", "nisan", "mayıs", "haziran", "temmuz", "ağustos", "eylül", "ekim", "kasım", "aralık"];
    static readonly string[] EnMonths = ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];
    /// <summary>TR dative/locative/ablative joined to a day name: pazartesine, cumaya, pazarda.</summary>
    const string TrSuffix = @"(?:'?(?:ya|ye|a|e|da|de|ta|te|ki|dan|den)|\s+günü(?:ne)?)?";

    public static TodoItem Add(string text, string? due, string? at)
    {
        text = text.Trim();
        if (text.Length == 0) throw new InvalidOperationException(L.T("Ne yapılacağını yaz.", "Write what needs doing."));
        if (text.Length > 200) text = text[..200];
        // The Id is the first 10 hex characters of a new GUID. An invalid or missing date becomes
        // null.
        var t = new TodoItem { Id = Guid.NewGuid().ToString("N")[..10], Text = text, Due = ValidDate(due), Created = Time.Now };
        // A time is kept only when there is a valid date, so every timed item also has a date.
        t.At = t.Due != null ? ValidTime(at) : null;
        lock (Gate) { All.Add(t); Save(); }
        Log.Write("yapılacak", "eklendi (" + (t.Due ?? "tarihsiz") + (t.At != null ? " " + t.At : "") + ")");
        return t;
    }
    /// <summary>Edit text/date/time in place. Date null+dueSet → made timeless. New due re-arms the reminder.</summary>
    public static void Edit(string id, string? text, string? due, string? at, bool dueSet)
    {
        lock (Gate)
        {
            // An unknown id is silently ignored and nothing is saved.
            var t = All.FirstOrDefault(x => x.Id == id); if (t == null) return;
            var tx = text?.Trim();
            // Empty or whitespace-only text leaves the existing text unchanged; longer text is
            // capped at 200 characters as in Add.
            if (!string.IsNullOrEmpty(tx)) t.Text = tx.Length > 200 ? tx[..200] : tx;
            // When dueSet is false, due and at are ignored. Clearing Reminded lets TakeDueNow
            // return the item again.
            if (dueSet) { t.Due = ValidDate(due); t.At = t.Due != null ? ValidTime(at) : null; t.Reminded = false; }
            Save();
        }
    }
    public static void SetDone(string id, bool done)
    {
        // Reopening sets DoneAt to 0, so DoneSince and the 30-day prune no longer see the old
        // finish time.
        lock (Gate) { var t = All.FirstOrDefault(x => x.Id == id); if (t == null) return; t.Done = done; t.DoneAt = done ? Time.Now : 0; Save(); }
    }
    /// <summary>Push a reminded task an hour forward so it pops again.</summary>
    public static void Snooze(string id, int minutes = 60)
    {
        lock (Gate)
        {
            var t = All.FirstOrDefault(x => x.Id == id); if (t == null) return;
            // This uses local time, so the date can roll over: at 23:30 with 60 minutes the item
            // becomes tomorrow at 00:30.
            var d = DateTime.Now.AddMinutes(minutes);
            t.Due = d.ToString("yyyy-MM-dd"); t.At = d.ToString("HH:mm"); t.Reminded = false;
            Save();
        }
    }
    /// <summary>How many tasks were finished at or after the given time.</summary>
    public static int DoneSince(long since) { lock (Gate) return All.Count(t => t.Done && t.DoneAt >= since); }

    /// <summary>Short block for the shared context — so "yapılacaklarım ne" gets Welvavel's own list, not guesses.</summary>
    public static string ForAi(int max)
    {
        lock (Gate)
        {
            // Same order as the open part of Snapshot, so the assistant sees the list as the UI
            // shows it.
            var open = All.Where(t => !t.Done).OrderBy(t => t.Due ?? "9999").ThenBy(t => t.At ?? "99").ThenBy(t => t.Created).ToList();
            var done = All.Where(t => t.Done).OrderByDescending(t => t.DoneAt).ToList();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Yapılacaklar (dock → Yapılacaklar; bugün {Today}): {open.Count} bekleyen, son 30 günde {done.Count} biten.");
            foreach (var t in open.Take(max))
                sb.AppendLine($"- {t.Text}" + (t.Due != null ? $" ({t.Due}{(t.At != null ? " " + t.At : "")}{(string.CompareOrdinal(t.Due, Today) < 0 ? ", gecikti" : "")})" : ""));
            if (open.Count > max) sb.AppendLine($"… ve {open.Count - max} iş daha");
            if (done.Count > 0)
                sb.AppendLine("Son bitenler: " + string.Join("; ", done.Take(5).Select(t => $"{t.Text} ({DateTimeOffset.FromUnixTimeSeconds(t.DoneAt).LocalDateTime:yyyy-MM-dd})")));
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// Save, and so Changed, runs only when something was actually removed.
    /// </summary>
    public static void Delete(string id) { lock (Gate) { if (All.RemoveAll(x => x.Id == id) > 0) Save(); } }
    public static void ClearDone() { lock (Gate) { if (All.RemoveAll(x => x.Done) > 0) Save(); } }

    /// <summary>Dated tasks due today + overdue, for the day-agenda brief.</summary>
    public static List<TodoItem> DueToday()
    {
        string today = Today;
        // Undated items are excluded. Overdue and today's items are ordered by date, with untimed
        // ones last within a day.
        lock (Gate) return All.Where(t => !t.Done && t.Due != null && string.CompareOrdinal(t.Due, today) <= 0)
                              .OrderBy(t => t.Due).ThenBy(t => t.At ?? "99").ToList();
    }
    /// <summary>Tasks whose date+time has arrived — returns them once each (marks Reminded).</summary>
    public static List<TodoItem> TakeDueNow()
    {
        // Today and now are captured once, so every item is compared against the same instant.
        string today = Today, now = DateTime.Now.ToString("HH:mm");
        lock (Gate)
        {
            // An item needs both a date and a time. An earlier date fires whatever its time;
            // today's date fires once At <= now as "HH:mm" strings.
            var due = All.Where(t => !t.Done && !t.Reminded && t.At != null && t.Due != null
                        && (string.CompareOrdinal(t.Due, today) < 0 || (t.Due == today && string.CompareOrdinal(t.At, now) <= 0))).ToList();
            // Returning early avoids a needless save and Changed event.
            if (due.Count == 0) return due;
            // Each item is returned once until Edit or Snooze clears Reminded.
            foreach (var t in due) t.Reminded = true;
            Save();
            return due;
        }
    }

    /// <summary>
    /// A null or malformed value yields null; a valid one is re-emitted in the same ISO form.
    /// </summary>
    static string? ValidDate(string? d) => DateTime.TryParseExact(d, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var dt) ? dt.ToString("yyyy-MM-dd") : null;
    /// <summary>
    /// This accepts two-digit hours and minutes such as "09:05" and re-pads the result, so stored
    /// times stay five characters.
    /// </summary>
    static string? ValidTime(string? t) => TimeSpan.TryParseExact(t, @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var ts) && ts < TimeSpan.FromDays(1)
        ? $"{ts.Hours:00}:{ts.Minutes:00}" : null;

    /// <summary>Human "when" for the list: "bugün", "yarın", "3 haz", then the time.</summary>
    public static string When(TodoItem t)
    {
        if (t.Due == null) return "";
        var d = DateTime.ParseExact(t.Due, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Any past date shows as overdue; dates two or more days ahead are formatted by language.
        int diff = (d - DateTime.Today).Days;
        string w = diff switch { < 0 => L.T("gecikti", "overdue"), 0 => L.T("bugün", "today"), 1 => L.T("yarın", "tomorrow"),
                                 _ => d.ToString(L.Code == "tr" ? "d MMMM ddd" : "ddd, MMM d", L.Culture) };
        // English converts the stored 24-hour time to the culture's short time pattern; other
        // languages show "HH:mm" as stored.
        return t.At == null ? w : w + " " + (L.Code == "en" ? DateTime.Today.Add(TimeSpan.Parse(t.At)).ToString("t", L.Culture) : t.At);
    }

    /// <summary>Pull "(task text, ISO date?, HH:mm?)" out of a free line. TR main, EN alongside.
    /// Pure date/time words with no task ("yarın 14:00") still yield an empty text — caller decides.</summary>
    public static (string Text, string? Due, string? At) Parse(string raw)
    {
        // Padding with spaces lets every pattern require \s before and (?=\s) after, so phrases
        // match as whole words even at the ends.
        string t = " " + raw.Trim() + " ";
        // Replacing a match with a space keeps the neighbouring words apart; whatever is never cut
        // becomes the text.
        string Cut(Match r) { t = t.Substring(0, r.Index) + " " + t.Substring(r.Index + r.Length); return r.Value; }
        DateTime? due = null; string? at = null;
        // The tr-TR culture is used for lowercasing, so "İ" and "I" map to Turkish i and ı before
        // the day and month lookups.
        var tr = new System.Globalization.CultureInfo("tr-TR"); Match m;
        const RegexOptions R = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        // relative offsets first, since they can carry a date and time together
        if ((m = Regex.Match(t, @"\s(?<n>\d{1,3})\s+(?<u>saat|dakika|dk)\s+sonra(?=\s)|\sin\s+(?<n>\d{1,3})\s+(?<u>hours?|minutes?|mins?)(?=\s)", R)).Success)
        {
            // A unit starting with "s" (saat) or "h" (hours) counts hours, anything else minutes.
            // At 13:10, "2 saat sonra" gives 15:10 today; past midnight the date moves forward.
            int n = int.Parse(m.Groups["n"].Value);
            var when = DateTime.Now.AddMinutes(m.Groups["u"].Value.StartsWith("s", StringComparison.OrdinalIgnoreCase) || m.Groups["u"].Value.StartsWith("h", StringComparison.OrdinalIgnoreCase) ? n * 60 : n);
            Cut(m); due = when.Date; at = when.ToString("HH:mm");
        }
        // A candidate counts as a time only with a colon, "saat", a part-of-day word, or a
        // te/ta/de/da suffix. With a dot, the minutes must exceed 12: "9.30'da" is a time, while
        // "26.06'da" is left for the DD.MM date rule.
        Match tm = at is not null ? Match.Empty
            : Regex.Matches(t, @"\s(?:at\s+)?(?:(?<part>sabah|öğlen|öğleden sonra|akşam|gece)\s+)?(?<saat>saat\s+)?(?<h>\d{1,2})(?:(?<sep>[:.])(?<m>\d{2}))?(?<suf>'?(?:te|ta|de|da|e|a|ye|ya))?(?=\s)", R)
               .FirstOrDefault(x => x.Groups["sep"].Value == ":" || x.Groups["saat"].Success || x.Groups["part"].Success
                                    || (Regex.IsMatch(x.Groups["suf"].Value, @"^'?(te|ta|de|da)$") && (x.Groups["sep"].Value != "." || int.Parse(x.Groups["m"].Value) > 12)))
               ?? Match.Empty;
        if (tm.Success)
        {
            int h = int.Parse(tm.Groups["h"].Value);
            int mn = tm.Groups["m"].Success ? int.Parse(tm.Groups["m"].Value) : 0;
            string part = tm.Groups["part"].Value.ToLower(tr);
            // Evening words move hours below 12 forward, so "akşam 7" becomes 19:00. "gece" shifts
            // only 7–11, so "gece 2" stays 02:00; "öğlen 1" becomes 13:00. A bare hour 1–6 with no
            // minutes and no part word becomes afternoon, so "3'te" gives 15:00.
            if (part is "akşam" or "öğleden sonra" && h < 12 || part == "gece" && h is >= 7 and < 12 || part == "öğlen" && h < 5) h += 12;
            else if (part.Length == 0 && !tm.Groups["m"].Success && h is >= 1 and <= 6) h += 12;
            // An out-of-range value such as 25:00 leaves at null and the words in the text; the
            // English branch is not tried then.
            if (h < 24 && mn < 60) { at = $"{h:00}:{mn:00}"; Cut(tm); }
        }
        else if (at == null)
        {
            // English forms are tried only when no Turkish-style time candidate matched.
            if ((m = Regex.Match(t, @"\s(?:at\s+)?(?<w>noon|midnight)(?=\s)", R)).Success)
            { at = m.Groups["w"].Value.ToLowerInvariant() == "noon" ? "12:00" : "00:00"; Cut(m); }
            // 4pm · 4 p.m. · 10:30 am · at 6 — maps to the same "HH:mm" the reminder wants
            else if ((m = Regex.Match(t, @"\s(?:at\s+)?(?<h>\d{1,2})(?::(?<m>\d{2}))?\s*(?<ap>am|pm|a\.m\.|p\.m\.)(?=\s)|\sat\s+(?<h>\d{1,2})(?::(?<m>\d{2}))?(?=\s)", R)).Success)
            {
                int h = int.Parse(m.Groups["h"].Value);
                int mn = m.Groups["m"].Success ? int.Parse(m.Groups["m"].Value) : 0;
                string ap = m.Groups["ap"].Value.ToLowerInvariant();
                // "4pm" gives 16:00 and "12 am" gives 00:00. A bare "at 6" gives 18:00, while "at
                // 6:00" stays 06:00.
                if (ap.StartsWith('p') && h < 12) h += 12;
                if (ap.StartsWith('a') && h == 12) h = 0;
                if (ap.Length == 0 && !m.Groups["m"].Success && h is >= 1 and <= 6) h += 12;
                if (h < 24 && mn < 60) { at = $"{h:00}:{mn:00}"; Cut(m); }
            }
        }
        // "öbür gün" or "day after tomorrow" overrides even a date set by a relative offset.
        if ((m = Regex.Match(t, @"\s(?:öbür gün|ertesi gün|day after tomorrow)(?=\s)", R)).Success) { due = DateTime.Today.AddDays(2); Cut(m); }
        else if (due == null)
        {
            if ((m = Regex.Match(t, @"\s(?:bugün|today|tonight|bu akşam)(?=\s)", R)).Success)
            {
                due = DateTime.Today; Cut(m);
                // "tonight at 7" first yields "07:00", which is moved to "19:00"; tonight with no
                // time defaults to 20:00.
                if (m.Value.Contains("ak") || m.Value.Contains("night"))
                    at = at is { } hh && int.Parse(hh[..2]) < 12 ? $"{int.Parse(hh[..2]) + 12:00}{hh[2..]}" : at ?? "20:00";
            }
            else if ((m = Regex.Match(t, @"\s(?:yarın|tomorrow)(?=\s)", R)).Success) { due = DateTime.Today.AddDays(1); Cut(m); }
            else if ((m = Regex.Match(t, @"\s(?:haftaya|gelecek hafta|önümüzdeki hafta|next week)\s+(?<wd>" + string.Join('|', Enumerable.Reverse(TrDays)) + "|sunday|monday|tuesday|wednesday|thursday|friday|saturday)" + TrSuffix + @"(?=\s)", R)).Success)
            {
                // The alternation lists days in reverse so "pazartesi" and "cumartesi" are tried
                // before their prefixes "pazar" and "cuma".
                string w = m.Groups["wd"].Value.ToLower(tr);
                int target = Array.IndexOf(TrDays, w);
                // An English day name falls back to a case-insensitive DayOfWeek parse.
                if (target < 0) target = (int)Enum.Parse<DayOfWeek>(w, true);
                // (DayOfWeek + 6) % 7 counts days from Monday, so the anchor is next week's
                // Monday. On a Wednesday the anchor is 5 days out, and "haftaya cuma" adds (5 + 6)
                // % 7 = 4, giving 9 days.
                var anchor = DateTime.Today.AddDays(7 - (((int)DateTime.Today.DayOfWeek + 6) % 7));
                due = anchor.AddDays((target + 6) % 7);
                Cut(m);
            }
            else if ((m = Regex.Match(t, @"\s(?:haftaya|gelecek hafta|önümüzdeki hafta|next week)(?=\s)", R)).Success) { due = DateTime.Today.AddDays(7); Cut(m); }
            else if ((m = Regex.Match(t, @"\sayın\s+(?<d>\d{1,2})(?:'?\p{L}*)?(?=\s)|\s(?:on\s+)?the\s+(?<d>\d{1,2})(?:st|nd|rd|th)(?:\s+of\s+the\s+month)?(?=\s)", R)).Success && int.Parse(m.Groups["d"].Value) is >= 1 and <= 31)
            {
                int day = int.Parse(m.Groups["d"].Value);
                var firstOf = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                // A day already past this month rolls to next month; today's day number stays in
                // this month.
                if (day < DateTime.Today.Day) firstOf = firstOf.AddMonths(1);
                // The day is clamped to the month's length, so "the 31st" in a 30-day month gives
                // the 30th.
                due = firstOf.AddDays(Math.Min(day, DateTime.DaysInMonth(firstOf.Year, firstOf.Month)) - 1);
                Cut(m);
            }
            else if ((m = Regex.Match(t, @"\s(?<n>\d{1,2})\s+gün\s+sonra(?=\s)|\sin\s+(?<n>\d{1,2})\s+days?(?=\s)", R)).Success) { due = DateTime.Today.AddDays(int.Parse(m.Groups["n"].Value)); Cut(m); }
            else if ((m = Regex.Match(t, @"\s(?<d>\d{1,2})\s+(?<mon>" + string.Join('|', TrMonths) + @")(?:'?(?:ya|ye|a|e|da|de|ta|te|ki|dan|den)|\s+günü(?:ne)?)?(?=\s)", R)).Success)
            { due = DateFor(int.Parse(m.Groups["d"].Value), Array.IndexOf(TrMonths, m.Groups["mon"].Value.ToLower(tr)) + 1, ""); if (due != null) Cut(m); }
            else if ((m = Regex.Match(t, @"\s(?:on\s+)?(?:(?<mon>" + string.Join('|', EnMonths) + @")[a-z]*\.?\s+(?<d>\d{1,2})(?:st|nd|rd|th)?|(?<d>\d{1,2})(?:st|nd|rd|th)?\s+(?:of\s+)?(?<mon>" + string.Join('|', EnMonths) + @")[a-z]*)(?=\s)", R)).Success)
            { due = DateFor(int.Parse(m.Groups["d"].Value), Array.IndexOf(EnMonths, m.Groups["mon"].Value.ToLowerInvariant()) + 1, ""); if (due != null) Cut(m); }
            // 26.06 · 26.06.2026 — DD.MM, never MM/DD
            else if ((m = Regex.Match(t, @"\s(?<d>\d{1,2})[./](?<mon>\d{1,2})(?:[./](?<y>\d{2,4}))?(?:'?(?:de|da|te|ta|e|a|ye|ya))?(?=\s)", R)).Success
                     && int.Parse(m.Groups["mon"].Value) is >= 1 and <= 12)
            { due = DateFor(int.Parse(m.Groups["d"].Value), int.Parse(m.Groups["mon"].Value), ""); if (due != null) Cut(m); }
            else
                for (int i = 0; i < 7 && due == null; i++)
                {
                    // Days are tried Sunday to Saturday, and the loop stops at the first match.
                    string en = ((DayOfWeek)i).ToString();
                    // Sunday accepts only the "günü" forms, not the joined suffixes. The trailing
                    // (?=\s) keeps "pazar" from matching inside "pazartesi".
                    if ((m = Regex.Match(t, @"\s(?:(?:bu|gelecek|önümüzdeki)\s+)?" + TrDays[i] + (i == 0 ? @"(?:\s+günü(?:ne)?)?" : TrSuffix) + @"(?=\s)|\s(?:on\s+|this\s+|next\s+)?" + en + @"(?=\s)", R)).Success)
                    {
                        // The result is 0–6 days ahead; on a Thursday, "salı" gives (2 - 4 + 7) %
                        // 7 = 5.
                        int diff = (i - (int)DateTime.Today.DayOfWeek + 7) % 7;
                        if (Regex.IsMatch(m.Value, @"gelecek|önümüzdeki|next", R) && diff == 0) diff = 7; // next <today> = a week out
                        due = DateTime.Today.AddDays(diff); Cut(m);
                    }
                }
        }
        // a bare time means today, or tomorrow if it has already passed
        if (at != null && due is null) due = string.CompareOrdinal(at, DateTime.Now.ToString("HH:mm")) <= 0 ? DateTime.Today.AddDays(1) : DateTime.Today;
        // This collapses the gaps left by cuts and strips punctuation that stood next to removed
        // phrases.
        string text = Regex.Replace(t, @"\s+", " ").Trim().Trim(',', '.', ':', ';', '-', ' ');
        // Turkish casing is used when the UI is Turkish or the text has Turkish letters, so a
        // leading "i" becomes "İ".
        if (text.Length > 0) text = char.ToUpper(text[0], L.Code == "tr" || Regex.IsMatch(text, "[çğıöşüÇĞİÖŞÜ]") ? tr : System.Globalization.CultureInfo.InvariantCulture) + text[1..];
        return (text, due?.ToString("yyyy-MM-dd"), at);
    }
    /// <summary>"3 haziran" → that day; if it already passed this year, next year.</summary>
    static DateTime? DateFor(int d, int mon, string a)
    {
        // Days are checked against this year's month lengths, so "29 şubat" in a non-leap year
        // returns null and the phrase stays in the text.
        if (mon < 1 || mon > 12 || d < 1 || d > DateTime.DaysInMonth(DateTime.Today.Year, mon)) return null;
        var date = new DateTime(DateTime.Today.Year, mon, d);
        // Yesterday still counts as this year; a date two or more days back moves to next year.
        return date < DateTime.Today.AddDays(-1) ? date.AddYears(1) : date;
    }
}
