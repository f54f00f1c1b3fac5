// Stands in for Ical.Net's data types (Ical.Net.DataTypes): CalDateTime, Period and Occurrence,
// with the members CalendarHub reads.
namespace Ical.Net.DataTypes;

/// <summary>An ICS date or date-time: the wall-clock value and the zone it is written in
/// ("UTC", a TZID, or none for floating local time).</summary>
public sealed class CalDateTime
{
    private readonly TimeZoneInfo zone;

    public CalDateTime(DateTime value, bool hasTime) : this(value, hasTime, value.Kind == DateTimeKind.Utc ? "UTC" : null) { }

    internal CalDateTime(DateTime value, bool hasTime, string? tzId)
    {
        HasTime = hasTime;
        TzId = hasTime ? tzId : null;
        Value = hasTime ? DateTime.SpecifyKind(value, TzId == "UTC" ? DateTimeKind.Utc : DateTimeKind.Unspecified) : value.Date;
        zone = TzId == "UTC" ? TimeZoneInfo.Utc : TzId is null ? TimeZoneInfo.Local : Find(TzId);
    }

    public DateTime Value { get; }
    public bool HasTime { get; }
    public string? TzId { get; }

    /// <summary>The same instant in UTC; a date is taken as local midnight.</summary>
    public DateTime AsUtc => DateTime.SpecifyKind(Value - zone.GetUtcOffset(DateTime.SpecifyKind(Value, DateTimeKind.Unspecified)), DateTimeKind.Utc);

    /// <summary>Another wall-clock value in the same zone.</summary>
    internal CalDateTime With(DateTime value) => new(value, HasTime, TzId);

    // A TZID the system does not know (e.g. a Windows name under Mono) is read as local time.
    private static TimeZoneInfo Find(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }

    public override string ToString() => HasTime ? Value.ToString("yyyyMMdd'T'HHmmss") + (TzId == "UTC" ? "Z" : "") : Value.ToString("yyyyMMdd");
}

public sealed class Period
{
    internal Period(CalDateTime start, CalDateTime? end) { StartTime = start; EffectiveEndTime = end; }

    public CalDateTime StartTime { get; }
    /// <summary>Null when the event has no DTEND.</summary>
    public CalDateTime? EffectiveEndTime { get; }
}

/// <summary>One occurrence of an event: its period and the component it comes from.</summary>
public sealed class Occurrence
{
    internal Occurrence(Period period, object source) { Period = period; Source = source; }

    public Period Period { get; }
    public object Source { get; }
}
