using System.Security.Cryptography;
using global::System.Net.Http;
using Ical.Net;
using Ical.Net.Serialization;

namespace Welvavel;

/// <summary>Bir takvim beslemesinden okunan tek etkinlik.</summary>
internal sealed record CalEvent(string Feed, string Uid, string Title, string Location, DateTime Start, DateTime End, bool AllDay);

internal sealed class CalendarFeed
{
    /// <summary>
    /// Ten hex characters from a fresh Guid; existing feeds keep their stored Id when deserialised.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; } = "";
    /// <summary>
    /// Null when no feed address has been set.
    /// </summary>
    public string? Url { get; set; }
}

/// <summary>Takvimle ilgili açılış işleri.</summary>
internal static class Calendar
{
    /// <summary>
    /// Açılışta eski takvim arşivlerini temizlemek için çağrılır. Programda takvim arşivi yazan
    /// bir yer yok (beslemeler yalnızca bellekte ve calendars ayarında durur), yani silinecek bir
    /// şey de yok: iş hemen biter.
    /// </summary>
    public static Task PruneArchivesAsync() => Task.CompletedTask;
}
