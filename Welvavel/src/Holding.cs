namespace Welvavel;

/// <summary>
/// A commodity holding, tracked as an amount of a named item.
/// </summary>
internal sealed class Holding
{
    /// <summary>
    /// Starts empty rather than null, so a new record has no identifier until one is assigned.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>Kind of commodity; defaults to "gold".</summary>
    public string Kind { get; set; } = "gold";
    /// <summary>Item code.</summary>
    public string Code { get; set; } = "";
    /// <summary>Amount held.</summary>
    public decimal Amount { get; set; }
}
