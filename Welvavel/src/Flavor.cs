using System.Reflection;

namespace Welvavel;

/// <summary>Derleme çeşidi, derlemenin meta verisinden okunur. Test çeşidinin veri
/// klasörü gerçek kurulumunkinden ayrıdır.</summary>
static class Flavor
{
    /// <summary>
    /// A missing key yields "", so every flag below is false and the plain build is assumed.
    /// </summary>
    static string Meta(string key) => typeof(Flavor).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == key)?.Value ?? "";

    public static readonly bool Test = Meta("Flavor") == "test";
    /// <summary>Welvavel Rooms çeşidi.</summary>
    public static readonly bool Rooms = Meta("Flavor") == "rooms";
    /// <summary>Beta çeşidi.</summary>
    public static readonly bool Beta = Meta("Beta") == "true";
    /// <summary>Welvavel Rooms aktarma (relay) sunucusunun adresi; boş olabilir.</summary>
    public static readonly string RoomRelay = Meta("RoomRelay");

    /// <summary>Pencere başlığı ve Ayarlar ▸ Hakkında'daki ad+sürüm satırı, çeşide göre.</summary>
    public static string VersionText(string v) => (Rooms, Beta) switch
    {
        (true, true) => "Welvavel Rooms Beta - " + v,
        (true, false) => "Welvavel Rooms " + v,
        (false, true) => "Welvavel Beta - " + v,
        _ => "Welvavel " + v
    };

    /// <summary>Test çeşidinin kopya olarak açtığı Welvavel Test veri klasörlerini siler.</summary>
    public static void DeleteTestCopies()
    {
        // Only the test flavor deletes. The folder name is fixed as "Welvavel Test", so a
        // WELVAVEL_DATA_DIR folder is never removed here.
        if (!Test) return;
        foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            try
            {
                var p = Path.Combine(Environment.GetFolderPath(f), "Welvavel Test");
                // This is a recursive delete. Errors such as files in use are ignored, and the
                // other folder is still tried.
                if (Directory.Exists(p)) Directory.Delete(p, true);
            }
            catch { }
    }
}
