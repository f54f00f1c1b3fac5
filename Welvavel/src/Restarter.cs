using System.Diagnostics;

namespace Welvavel;

/// <summary>Uygulamayı yeniden başlatır: kısa bir gecikmeyle yeni süreç açılır.</summary>
static class Restarter
{
    public static void Relaunch(string why, bool tray = false)
    {
        // The reason is logged before the attempt, so it is recorded even when the launch throws.
        Log.Write("app", "yeniden başlatılıyor: " + why);
        try
        {
            // Küçük bir gecikmeyle (eski süreç çıksın diye) yeniden başlat. Packaged'da
            // aynı paket adıyla başka bir exe yolu açamayız (0x80073D1B), o yüzden AUMID
            // üzerinden açılır.
            string args = AppPackage.IsPackaged
                ? "start \"\" \"shell:AppsFolder\\" + Windows.ApplicationModel.Package.Current.Id.FamilyName + "!Welvavel\""
                : "start \"\" \"" + Environment.ProcessPath + "\" --restarted" + (tray ? " --tray" : "");
            // ping -n 4 against loopback waits about three seconds so the current process can exit
            // before the new one starts. Because the commands are joined with &, start runs even
            // if ping fails.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & " + args)
                { CreateNoWindow = true, UseShellExecute = false });
        }
        catch (Exception e) { Log.Write("app", "yeniden açılamadı: " + e.Message); }
    }
}
