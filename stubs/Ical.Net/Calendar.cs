// Stands in for Ical.Net's Calendar (Ical.Net): loads the VEVENTs of ICS text and enumerates
// their occurrences, recurrences expanded, in start order.
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;

namespace Ical.Net;

public sealed class Calendar
{
    private readonly List<CalendarEvent> events = [];

    /// <summary>The first VCALENDAR's events (components nested in a VEVENT, such as VALARM, are
    /// skipped); null when the text holds no VCALENDAR.</summary>
    public static Calendar? Load(string text)
    {
        Calendar? cal = null;
        CalendarEvent? ev = null;
        int depth = 0; // components open inside the current VEVENT
        foreach (var line in ContentLines.Read(text))
        {
            var what = line.Name is "BEGIN" or "END" ? line.Value.Trim().ToUpperInvariant() : "";
            if (line.Name == "BEGIN")
            {
                if (ev != null) depth++;
                else if (what == "VCALENDAR") cal ??= new Calendar();
                else if (what == "VEVENT" && cal != null) ev = new CalendarEvent();
            }
            else if (line.Name == "END" && ev != null)
            {
                if (depth > 0) depth--;
                else { cal!.events.Add(ev); ev = null; }
            }
            else if (line.Name == "END" && what == "VCALENDAR" && cal != null) break;
            else if (ev != null && depth == 0) ev.Set(line);
        }
        return cal;
    }

    /// <summary>Occurrences of all events that end after <paramref name="startTime"/> (or start at
    /// it), ordered by start. Lazy: an endless RRULE is expanded only as far as it is read.</summary>
    public IEnumerable<Occurrence> GetOccurrences(CalDateTime startTime)
    {
        var from = startTime.AsUtc;
        var replaced = events.Where(e => e.RecurrenceId != null).ToLookup(e => e.Uid, e => e.RecurrenceId!);
        var runs = events.Select(e => e.Occurrences(e.RecurrenceId == null ? replaced[e.Uid] : []).Where(o => After(o, from)).GetEnumerator()).ToList();
        try
        {
            runs.RemoveAll(r => !r.MoveNext());
            while (runs.Count > 0)
            {
                int k = 0;
                for (int i = 1; i < runs.Count; i++)
                    if (runs[i].Current.Period.StartTime.AsUtc < runs[k].Current.Period.StartTime.AsUtc) k = i;
                yield return runs[k].Current;
                if (!runs[k].MoveNext()) runs.RemoveAt(k);
            }
        }
        finally { foreach (var r in runs) r.Dispose(); }
    }

    // An all-day occurrence without an end lasts its day; a timed one is an instant.
    private static bool After(Occurrence o, DateTime from)
    {
        var p = o.Period;
        var end = p.EffectiveEndTime?.AsUtc ?? (p.StartTime.HasTime ? p.StartTime.AsUtc : p.StartTime.AsUtc.AddDays(1));
        return end > from || p.StartTime.AsUtc >= from;
    }
}
