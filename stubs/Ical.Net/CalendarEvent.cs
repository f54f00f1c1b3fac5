// Stands in for Ical.Net's CalendarEvent (Ical.Net.CalendarComponents): one VEVENT with the
// properties CalendarHub reads and those its occurrences are worked out from.
using Ical.Net.DataTypes;
using Ical.Net.Evaluation;
using Ical.Net.Serialization;

namespace Ical.Net.CalendarComponents;

public sealed class CalendarEvent
{
    public string? Uid { get; private set; }
    public string? Summary { get; private set; }
    public string? Location { get; private set; }
    /// <summary>TENTATIVE, CONFIRMED or CANCELLED (upper case), null when not given.</summary>
    public string? Status { get; private set; }

    internal CalDateTime? DtStart { get; private set; }
    internal CalDateTime? DtEnd { get; private set; }
    /// <summary>Set on a VEVENT that replaces one occurrence of the series with the same UID.</summary>
    internal CalDateTime? RecurrenceId { get; private set; }
    private RecurrenceRule? rule;
    private readonly List<CalDateTime> exDates = [];

    internal void Set(ContentLine p)
    {
        p.Parameters.TryGetValue("TZID", out var tz);
        switch (p.Name)
        {
            case "UID": Uid = ContentLines.Unescape(p.Value); break;
            case "SUMMARY": Summary = ContentLines.Unescape(p.Value); break;
            case "LOCATION": Location = ContentLines.Unescape(p.Value); break;
            case "STATUS": Status = p.Value.Trim().ToUpperInvariant(); break;
            case "DTSTART": DtStart = ContentLines.Date(p.Value, tz); break;
            case "DTEND": DtEnd = ContentLines.Date(p.Value, tz); break;
            case "RECURRENCE-ID": RecurrenceId = ContentLines.Date(p.Value, tz); break;
            case "RRULE": rule = RecurrenceRule.Parse(p.Value); break;
            case "EXDATE": exDates.AddRange(p.Value.Split(',').Select(v => ContentLines.Date(v, tz))); break;
        }
    }

    /// <summary>Occurrences in start order, without EXDATEs and the starts in <paramref name="replaced"/>
    /// (occurrences that a RECURRENCE-ID event stands for). Each lasts as long as DTSTART..DTEND.</summary>
    internal IEnumerable<Occurrence> Occurrences(IEnumerable<CalDateTime> replaced)
    {
        if (DtStart is not { } start) yield break;
        var skip = exDates.Concat(replaced).ToList();
        foreach (var s in rule?.Expand(start) ?? [start])
        {
            if (skip.Any(x => x.HasTime && s.HasTime ? x.AsUtc == s.AsUtc : x.Value.Date == s.Value.Date)) continue;
            yield return new Occurrence(new Period(s, DtEnd?.With(DtEnd.Value + (s.Value - start.Value))), this);
        }
    }
}
