/*
 * Runs the Store update flow for the packaged app. FindAsync must run first: it fills the shared
 * update list that Next, DownloadAsync and InstallAsync read. Ctx creates a single StoreContext on
 * first use and binds it to Owner at that moment. InstallAsync registers a Windows restart, then
 * installs silently or through the Store UI and reports progress in whole percents. On success it
 * schedules a relaunch through the shell, then calls exit.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;
using Windows.Services.Store;
using WinRT.Interop;

namespace Welvavel;

/// <summary>
/// Microsoft Store güncelleme akışı (paketli sürüm).
/// Sessiz kurulum mümkünse o kullanılır, değilse interaktif akışa düşülür.
/// </summary>
static class StoreUpdate
{
    /// <summary>Store pencerelerinin bağlanacağı sahip pencere tutamacı.</summary>
    public static nint Owner;
    /// <summary>
    /// Created lazily by Ctx and reused by every later call.
    /// </summary>
    private static StoreContext? ctx;
    /// <summary>
    /// Stays null until FindAsync runs; a later FindAsync replaces it.
    /// </summary>
    private static IReadOnlyList<StorePackageUpdate>? updates;

    /// <summary>
    /// Called with a null command line and flags 0, it asks Windows to restart the app with no
    /// arguments. Every path that does not end in "restarting" undoes it.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string? commandLine, int flags);
    [DllImport("kernel32.dll")]
    private static extern int UnregisterApplicationRestart();

    /// <summary>True when the last silent download completed.</summary>
    public static bool Downloaded { get; private set; }
    /// <summary>Version of the first available update, or null.</summary>
    public static string? Next => updates is { Count: > 0 } ? Ver(updates[0].Package.Id.Version) : null;

    private static string Ver(PackageVersion v) => $"{v.Major}.{v.Minor}.{v.Build}";

    private static StoreContext Ctx
    {
        get
        {
            if (ctx is not null) return ctx;
            ctx = StoreContext.GetDefault();
            // Owner is read only here, on first creation, so setting it after the first Store call
            // has no effect.
            if (Owner != 0) InitializeWithWindow.Initialize(ctx, Owner);
            return ctx;
        }
    }

    /// <summary>Queries the Store; fills <see cref="updates"/> with what's available.</summary>
    public static async Task<bool> FindAsync()
    {
        updates = await Ctx.GetAppAndOptionalStorePackageUpdatesAsync();
        // Downloaded is reset only when nothing is found; a non-empty result keeps the earlier
        // flag.
        if (updates.Count == 0) Downloaded = false;
        return updates.Count > 0;
    }

    /// <summary>
    /// Sessiz indirme (kurulum yapılmaz); yalnızca tamamlanırsa true.
    /// </summary>
    public static async Task<bool> DownloadAsync()
    {
        // Works on a local copy of the list reference, so reassigning updates does not change what
        // this call passes on.
        var u = updates;
        if (u is not { Count: > 0 } || !Ctx.CanSilentlyDownloadStorePackageUpdates) return false;

        var r = await Ctx.TrySilentDownloadStorePackageUpdatesAsync(u);
        Downloaded = r.OverallState == StorePackageUpdateState.Completed;
        if (!Downloaded)
            Log.Write("güncelleme", "Store sessiz indirme: " + r.OverallState);
        return Downloaded;
    }

    /// <summary>İndirip kurar; "latest", "canceled", "error" ya da "restarting" döner.</summary>
    public static async Task<string?> InstallAsync(Action<int> progress, Action exit)
    {
        var u = updates;
        if (u is not { Count: > 0 }) return "latest";

        ScreenTime.Flush();
        RegisterApplicationRestart(null, 0);
        try
        {
            var silent = Ctx.CanSilentlyDownloadStorePackageUpdates;
            var ops = silent
                ? Ctx.TrySilentDownloadAndInstallStorePackageUpdatesAsync(u)
                : Ctx.RequestDownloadAndInstallStorePackageUpdatesAsync(u);
            int last = -1;
            ops.Progress = (_, s) =>
            {
                // TotalDownloadProgress runs from 0 to 1 and is truncated, so 0.437 gives 43. The
                // callback fires only when the whole percent changes.
                int pct = (int)(s.TotalDownloadProgress * 100);
                if (pct != last) { last = pct; progress(pct); }
            };
            var r = await ops;
            Log.Write("güncelleme", "Store kurulumu: " + r.OverallState);
            if (r.OverallState != StorePackageUpdateState.Completed)
            {
                UnregisterApplicationRestart();
                return r.OverallState == StorePackageUpdateState.Canceled ? "canceled" : "error";
            }

            // This is fire-and-forget: the caller gets "restarting" at once. About five seconds
            // later the relaunch starts, then exit runs.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                Relaunch();
                exit();
            });
            return "restarting";
        }
        catch (Exception ex)
        {
            UnregisterApplicationRestart();
            Log.Write("güncelleme", "Store kurulumu yapılamadı: " + ex.Message);
            return "error";
        }
    }

    private static void Relaunch()
    {
        try
        {
            // AppsFolder üzerinden açılır; birkaç saniye bekleyip paketi yeniden başlatır.
            var aumid = Package.Current.Id.FamilyName + "!Welvavel";
            // Process.Start returns without waiting. The 3-second timeout inside cmd gives exit()
            // time to close this instance before the package starts again.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 3 /nobreak >nul & start \"\" \"shell:AppsFolder\\" + aumid + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
        }
        catch (Exception ex) { Log.Write("güncelleme", "yeniden açılamadı: " + ex.Message); }
    }
}
