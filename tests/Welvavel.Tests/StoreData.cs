namespace Welvavel.Tests;

/// <summary>Store tests keep their files in one temp folder per run (Paths reads WELVAVEL_DATA_DIR once).</summary>
static class StoreData
{
    public static void Use()
    {
        if (Environment.GetEnvironmentVariable("WELVAVEL_DATA_DIR") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("WELVAVEL_DATA_DIR", Path.Combine(Path.GetTempPath(), "wv-data-" + Guid.NewGuid().ToString("N")[..8]));
    }
}
