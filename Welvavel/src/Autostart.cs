using Microsoft.Win32;

namespace Welvavel;

/// <summary>
/// Windows açılınca Welvavel'in tepside başlaması. Paketsiz kurulumda HKCU Run kaydı, paketli (Store)
/// kurulumda AppPackage'taki başlangıç görevi. Kullanıcının isteği ayarlarda (AutostartWanted) durur.
/// </summary>
static class Autostart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static string Name => Flavor.Rooms ? "Welvavel Rooms" : "Welvavel";
    static string Command => "\"" + Application.ExecutablePath + "\" --tray";

    public static bool IsOn
    {
        get
        {
            if (AppPackage.IsPackaged) return AppPackage.StartupOn;
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RunKey);
                return k?.GetValue(Name) is string v && v.Length > 0;
            }
            catch { return false; }
        }
    }

    public static void Set(bool on)
    {
        SettingsStore.Update(s => s.AutostartWanted = on);
        Apply(on);
    }

    /// <summary>
    /// At start: a recorded wish is applied again (so the entry follows this exe's path); with none
    /// recorded, today's state becomes the wish. In the packaged build the user's choice in Windows
    /// settings wins.
    /// </summary>
    public static void Refresh()
    {
        var on = IsOn;
        if (SettingsStore.Current.AutostartWanted is not { } want || AppPackage.IsPackaged)
        {
            if (SettingsStore.Current.AutostartWanted != on) SettingsStore.Update(s => s.AutostartWanted = on);
            return;
        }
        Apply(want);
    }

    static void Apply(bool on)
    {
        if (AppPackage.IsPackaged) { AppPackage.SetStartup(on); return; }
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (!on) k.DeleteValue(Name, false);
            else if (k.GetValue(Name) as string != Command) k.SetValue(Name, Command);
            Log.Write("açılış", on ? "başlangıçta açılır" : "başlangıçta açılmaz");
        }
        catch (Exception e) { Log.Write("açılış", "başlangıç kaydı yazılamadı: " + e.Message); }
    }
}
