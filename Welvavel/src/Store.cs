using System.Text.Json;

namespace Welvavel;

/// <summary>Veri klasöründeki JSON dosyaları. Bozuk dosya açılışı engellemesin: kopyası
/// alınır, varsayılanla devam edilir.</summary>
static class Store
{
    public static T Load<T>(string name) where T : new()
    {
        // A missing or corrupt file both give a fresh default. Use TryLoad to tell these cases
        // from a real load.
        return TryLoad<T>(name, out var v) ? v : new T();
    }

    /// <summary>Yok ya da bozuksa false döner ve değer varsayılan olur; bozuk dosyanın
    /// tarihli bir kopyası alınır.</summary>
    public static bool TryLoad<T>(string name, out T value) where T : new()
    {
        value = new T();
        var path = Paths.Of(name);
        if (!File.Exists(path)) return false;
        try
        {
            // A file containing the JSON literal null is treated as corrupt.
            value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json.Options) ?? throw new JsonException("boş");
            return true;
        }
        catch (Exception e)
        {
            Log.Write("store", $"{name} okunamadı: {e.Message}");
            // The corrupt original stays in place. Each later load fails again and makes another
            // timestamped copy.
            try { File.Copy(path, $"{path}.bozuk-{DateTime.Now:yyyyMMdd-HHmmss}", true); } catch { }
            return false;
        }
    }

    /// <summary>Önce .tmp'ye yazılır, sonra yerine taşınır; istenirse eski dosyanın
    /// .bak.json yedeği alınır.</summary>
    public static void Save<T>(string name, T value, bool backup = false)
    {
        try
        {
            var path = Paths.Of(name);
            var tmp = path + ".tmp";
            // The tmp write means a crash mid-write leaves the previous file intact.
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json.Options));
            if (backup && File.Exists(path))
            {
                // One backup is kept per file and overwritten each time. For example,
                // "ayarlar.json" is backed up to "ayarlar.bak.json".
                var daily = Path.Combine(Paths.Data, Path.GetFileNameWithoutExtension(name) + ".bak.json");
                File.Copy(path, daily, true);
            }
            File.Move(tmp, path, true);
            // Sync is notified only after the move succeeds. Errors are logged and never thrown to
            // the caller.
            CloudSync.Touched(name);
        }
        catch (Exception e) { Log.Write("store", $"{name} yazılamadı: {e.Message}"); }
    }
}
