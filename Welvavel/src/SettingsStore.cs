/*
 * Holds the one shared settings object. Load reads settings.json, then the backup file, then
 * defaults. Update applies a change to Current under the same lock and saves it, but saves nothing
 * until Load has run.
 */
namespace Welvavel;

static class SettingsStore
{
    const string File = "settings.json";
    static readonly object updateGate = new();
    public static WelvavelSettings Current { get; private set; } = new();
    static bool loaded;

    public static void Load()
    {
        lock (updateGate)
        {
            loaded = true;
            if (Store.TryLoad<WelvavelSettings>(File, out var s))
            { Current = s; return; }

            // Ana dosya okunamazsa yedeğe düşülür.
            if (Store.TryLoad<WelvavelSettings>("settings.bak.json", out var yedek))
            {
                Current = yedek;
                Log.Write("ayarlar", "yedekten yüklendi");
                return;
            }

            // Neither file loaded, so start from defaults.
            Current = new WelvavelSettings();
        }
    }

    public static void Update(Action<WelvavelSettings> change)
    {
        lock (updateGate)
        {
            change(Current);
            if (!loaded) return;
            Store.Save(File, Current, true);
        }
    }
}
