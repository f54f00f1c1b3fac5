namespace Welvavel;

/// <summary>Tek saat kaynağı: evrensel (UTC) Unix zamanı.</summary>
static class Time
{
    /// <summary>Evrensel Unix zamanı, saniye.</summary>
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Evrensel Unix zamanı, milisaniye (JS Date.now() karşılığı).</summary>
    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
