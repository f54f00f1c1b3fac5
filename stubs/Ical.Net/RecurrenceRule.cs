// Stands in for Ical.Net's recurrence evaluation (Ical.Net.Evaluation): RRULE with FREQ=DAILY,
// WEEKLY, MONTHLY or YEARLY, INTERVAL, UNTIL, COUNT, and BYDAY/WKST for weekly rules. Other BY*
// parts are not read; other frequencies give DTSTART alone.
using Ical.Net.DataTypes;
using Ical.Net.Serialization;

namespace Ical.Net.Evaluation;

internal sealed class RecurrenceRule
{
    private string freq = "";
    private int interval = 1;
    private int? count;
    private string? until;
    private readonly List<DayOfWeek> byDay = [];
    private DayOfWeek weekStart = DayOfWeek.Monday;

    public static RecurrenceRule Parse(string value)
    {
        var r = new RecurrenceRule();
        foreach (var part in value.Split(';'))
        {
            var kv = part.Split(['='], 2);
            if (kv.Length < 2) continue;
            var v = kv[1].Trim();
            switch (kv[0].Trim().ToUpperInvariant())
            {
                case "FREQ": r.freq = v.ToUpperInvariant(); break;
                case "INTERVAL": r.interval = Math.Max(1, int.Parse(v)); break;
                case "COUNT": r.count = int.Parse(v); break;
                case "UNTIL": r.until = v; break;
                // "MO", "TU"… (an ordinal such as "2TU" only means something for monthly/yearly).
                case "BYDAY": r.byDay.AddRange(v.Split(',').Select(d => Day(d.Trim()))); break;
                case "WKST": r.weekStart = Day(v); break;
            }
        }
        return r;
    }

    private static readonly string[] Days = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];

    private static DayOfWeek Day(string d)
    {
        int i = d.Length < 2 ? -1 : Array.IndexOf(Days, d.Substring(d.Length - 2).ToUpperInvariant());
        return i >= 0 ? (DayOfWeek)i : throw new FormatException("BYDAY: " + d);
    }

    /// <summary>Occurrence starts in order: DTSTART always first (it counts towards COUNT), then the
    /// rule's dates after it, up to UNTIL (inclusive) or COUNT.</summary>
    public IEnumerable<CalDateTime> Expand(CalDateTime start)
    {
        // UNTIL without Z is read in DTSTART's zone.
        var end = until is null ? null : ContentLines.Date(until, start.TzId);
        int n = 0;
        foreach (var v in Candidates(start.Value).Prepend(start.Value))
        {
            if (n > 0 && v <= start.Value) continue;
            var occ = start.With(v);
            if (end != null && (end.HasTime ? occ.AsUtc > end.AsUtc : v.Date > end.Value)) yield break;
            yield return occ;
            if (++n == count) yield break;
        }
    }

    private IEnumerable<DateTime> Candidates(DateTime s)
    {
        var time = s.TimeOfDay;
        switch (freq)
        {
            case "DAILY":
                for (var d = s; Room(d, interval); ) yield return d = d.AddDays(interval);
                break;
            case "WEEKLY":
                // Each week of the rule runs from WKST; BYDAY picks days in it, else DTSTART's weekday.
                int Offset(DayOfWeek d) => (7 + (int)d - (int)weekStart) % 7;
                var offsets = (byDay.Count > 0 ? byDay : [s.DayOfWeek]).Select(Offset).Distinct().OrderBy(o => o).ToList();
                for (var w = s.Date.AddDays(-Offset(s.DayOfWeek)); Room(w, 7.0 * interval + 7); w = w.AddDays(7 * interval))
                    foreach (var o in offsets) yield return w.AddDays(o) + time;
                break;
            case "MONTHLY":
                // A month without DTSTART's day (the 31st, say) is skipped, not moved to its last day.
                for (long k = 1; ; k++)
                {
                    long m = s.Month - 1 + k * interval, y = s.Year + m / 12;
                    if (y > 9998) yield break;
                    int month = (int)(m % 12) + 1;
                    if (s.Day <= DateTime.DaysInMonth((int)y, month)) yield return new DateTime((int)y, month, s.Day) + time;
                }
            case "YEARLY":
                for (long y = s.Year + interval; y <= 9998; y += interval)
                    if (s.Month != 2 || s.Day != 29 || DateTime.IsLeapYear((int)y)) yield return new DateTime((int)y, s.Month, s.Day) + time;
                break;
        }
    }

    private static bool Room(DateTime d, double days) => (DateTime.MaxValue - d).TotalDays > days + 1;
}
