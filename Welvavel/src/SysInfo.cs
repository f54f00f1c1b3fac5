using Microsoft.Win32;

namespace Welvavel;

// Donanımın kendisi: işlemci ve ekran kartlarının adları, çekirdekler, bellek, Windows sürümü.
// Anlık yükler SysMon'da; bu değerler süreç boyunca değişmez, bir kez okunur.
static class SysInfo
{
    // İşlemci adı Windows'un donanım açıklamasından; okunamazsa null.
    static readonly Lazy<string?> cpuName = new(() =>
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (k?.GetValue("ProcessorNameString") as string)?.Trim() is { Length: > 0 } n ? n : null;
        }
        catch { return null; }
    });

    /// <summary>
    /// Display adapters from the display class key, with their memory; the numbered subkeys only
    /// ("0000", "0001", …), the same card listed twice kept once. Empty when none can be read.
    /// </summary>
    static readonly Lazy<List<(string Name, double? MemoryGb, string? Driver)>> gpus = new(() =>
    {
        var list = new List<(string Name, double? MemoryGb, string? Driver)>();
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (string sub in root?.GetSubKeyNames() ?? [])
            {
                if (!sub.All(char.IsDigit)) continue;
                using var k = root!.OpenSubKey(sub);
                if (k?.GetValue("DriverDesc") is not string desc || list.Any(g => g.Name == desc)) continue;
                long memory = k.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long v => v,
                    byte[] v when v.Length >= 8 => BitConverter.ToInt64(v, 0),
                    _ => 0,
                };
                list.Add((desc, memory > 0 ? Math.Round(memory / 1073741824d, 1) : null, k.GetValue("DriverVersion") as string));
            }
        }
        catch { }
        return list;
    });

    /// <summary>
    /// CPU and GPU names for a benchmark run. With several adapters the first one with its own
    /// memory is the game's card (an integrated GPU reports none); null when nothing is known.
    /// </summary>
    public static (string? cpu, string? gpu) Names()
    {
        var g = gpus.Value;
        return (cpuName.Value, (g.FirstOrDefault(x => x.MemoryGb > 0).Name ?? g.FirstOrDefault().Name));
    }

    /// <summary>Donanım özeti (sohbetin bağlamına ve sistem bilgisine).</summary>
    public static object Read()
    {
        string? os = null;
        try
        {
            using var nt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (nt?.GetValue("ProductName") is string name)
            {
                int build = int.TryParse(nt.GetValue("CurrentBuild") as string, out var b) ? b : Environment.OSVersion.Version.Build;
                // Windows 11 still calls itself "Windows 10"; the build number tells them apart.
                os = $"{name.Replace("Windows 10", build >= 22000 ? "Windows 11" : "Windows 10")} {nt.GetValue("DisplayVersion")} ({build})".Replace("  ", " ");
            }
        }
        catch { }
        return new
        {
            cpu = cpuName.Value,
            threads = Environment.ProcessorCount,
            gpus = gpus.Value.Select(g => new { name = g.Name, memoryGb = g.MemoryGb, driver = g.Driver }),
            ramGb = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824d, 1),
            os = os ?? Environment.OSVersion.VersionString,
            is64 = Environment.Is64BitOperatingSystem,
        };
    }
}
