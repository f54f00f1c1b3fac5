namespace Welvavel;

/// <summary>Bildirim kartı.</summary>
sealed class Note {
    /// <summary>
    /// 12 hex characters of a GUID, made anew for each card unless set.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Source { get; set; } = "Welvavel";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? Icon { get; set; }        // emoji
    public string? IconKey { get; set; }     // ikon atlası anahtarı — emoji DEĞİL
    /// <summary>
    /// Unix seconds from Welvavel.Time, written in full because the property named Time hides the
    /// class.
    /// </summary>
    public long Time { get; set; } = Welvavel.Time.Now;
    public string Kind { get; set; } = "welvavel";
    public string? ActionId { get; set; }
    public bool Seen { get; set; }
    public string? Version { get; set; }
    public string? Button { get; set; }
}
