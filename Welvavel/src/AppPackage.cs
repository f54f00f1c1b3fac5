using System.Runtime.InteropServices;
using Windows.ApplicationModel;

namespace Welvavel;

/// <summary>
/// Packaged (MSIX/Store) kurulumda başlangıç görevi, Registry Run yerine
/// Windows'un StartupTask yönetimiyle yürür.
/// </summary>
static class AppPackage
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int length, System.Text.StringBuilder? name);

    /// <summary>Bu süreç bir paket kimliğiyle mi çalışıyor?</summary>
    public static readonly bool IsPackaged = Check();

    static bool Check()
    {
        try
        {
            int n = 0;
            // 15700 = APPMODEL_ERROR_NO_PACKAGE: süreç paketli değil.
            return GetCurrentPackageFullName(ref n, null) != 15700;
        }
        catch { return false; }
    }

    /// <summary>
    /// Must match the StartupTask id declared in the package manifest.
    /// </summary>
    const string StartupTaskId = "WelvavelStartup";

    static StartupTask? Task()
    {
        // This blocks on the WinRT call; a null result makes every caller do nothing.
        try { return StartupTask.GetAsync(StartupTaskId).AsTask().GetAwaiter().GetResult(); }
        catch (Exception x) { Log.Write("autostart", "başlangıç görevi okunamadı: " + x.Message); return null; }
    }

    /// <summary>Windows şu an bizi başlangıçta çalıştıracak mı?</summary>
    public static bool StartupOn
    {
        get
        {
            var s = Task()?.State;
            // Disabled-by-user and disabled-by-policy states count as off.
            return s is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
        }
    }

    public static void SetStartup(bool on)
    {
        var t = Task(); if (t == null) return;
        try
        {
            // Turning it off needs no prompt. Turning it on may ask the user or be refused, so the
            // result can differ from the request.
            if (!on) { t.Disable(); return; }
            // Talebin sonuç durumu tanı için loglanır.
            var r = t.RequestEnableAsync().AsTask().GetAwaiter().GetResult();
            Log.Write("autostart", "başlangıç görevi: " + r);
        }
        catch (Exception x) { Log.Write("autostart", x.Message); }
    }
}
