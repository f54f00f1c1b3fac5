using Velopack;

namespace Welvavel;

/// <summary>
/// Kendini güncelleme. Paketsiz kurulum Velopack ile sitedeki sürüm akışından iner, paketli kurulum
/// Microsoft Store'dan (StoreUpdate), Steam sürümünü Steam günceller. İnen sürüm hazır olunca Ready
/// gelir; kurulum ApplyPending ile, bilgisayar boşta kalınca ya da kullanıcı isteyince yapılır.
/// </summary>
static class Updater
{
    static readonly TimeSpan Every = TimeSpan.FromHours(4);
    static UpdateManager? velopack;
    static VelopackAsset? pending;
    static string? told;
    static bool started;

    /// <summary>Yeni sürüm indi (ya da Store'da hazır); sürüm numarasıyla.</summary>
    public static event Action<string>? Ready;

    public static string CurrentVersion => velopack?.CurrentVersion?.ToString() ?? Application.ProductVersion.Split('+')[0];

    public static bool HasPending => SteamApi.Build ? SteamApi.UpdatePending : AppPackage.IsPackaged ? StoreUpdate.Next != null : pending != null;

    public static void Start()
    {
        // The Steam build is updated by Steam itself; SteamApi notices it.
        if (started || Flavor.Test || SteamApi.Build) return;
        started = true;
        if (!AppPackage.IsPackaged)
        {
            try { velopack = new UpdateManager(WelvavelSite.Url + (Flavor.Rooms ? "/releases/rooms" : "/releases")); }
            catch (Exception e) { Log.Write("güncelleme", "Velopack açılamadı: " + e.Message); return; }
            if (!velopack.IsInstalled) { Log.Write("güncelleme", "kurulu bir kopya değil: güncelleme denetlenmiyor"); return; }
            // Önceki oturumda inmiş bir sürüm kurulmayı bekliyor olabilir.
            if (velopack.UpdatePendingRestart is { } waiting) Found(waiting);
        }
        _ = Task.Run(LoopAsync);
    }

    static async Task LoopAsync()
    {
        await Task.Delay(TimeSpan.FromMinutes(1));
        while (true)
        {
            try { await CheckAsync(); }
            catch (Exception e) { Log.Write("güncelleme", "denetlenemedi: " + e.Message); }
            await Task.Delay(Every);
        }
    }

    static async Task CheckAsync()
    {
        if (AppPackage.IsPackaged)
        {
            if (!await StoreUpdate.FindAsync()) return;
            // Store izin veriyorsa sessizce indirilir; vermiyorsa kurulum etkileşimli olur.
            await StoreUpdate.DownloadAsync();
            if (StoreUpdate.Next is { } v && v != told) { told = v; Ready?.Invoke(v); }
            return;
        }
        var info = await velopack!.CheckForUpdatesAsync();
        if (info == null || pending?.Version == info.TargetFullRelease.Version) return;
        await velopack.DownloadUpdatesAsync(info);
        Found(info.TargetFullRelease);
    }

    static void Found(VelopackAsset asset)
    {
        pending = asset;
        told = asset.Version.ToString();
        Log.Write("güncelleme", "yeni sürüm indi: " + told);
        Ready?.Invoke(told);
    }

    /// <summary>
    /// Installs the waiting version: exit is called and the update is applied once the app has quit,
    /// then Welvavel starts again with args. False when nothing waits or the install can't start.
    /// </summary>
    public static bool ApplyPending(Action exit, string[]? args)
    {
        if (SteamApi.Build) return SteamApi.RelaunchForUpdate(exit);
        if (AppPackage.IsPackaged)
        {
            if (StoreUpdate.Next == null) return false;
            _ = StoreUpdate.InstallAsync(_ => { }, exit);
            return true;
        }
        if (pending == null || velopack == null) return false;
        try
        {
            ScreenTime.Flush();
            velopack.WaitExitThenApplyUpdates(pending, true, true, args ?? []);
        }
        catch (Exception e)
        {
            Log.Write("güncelleme", "kurulamadı: " + e.Message);
            return false;
        }
        exit();
        return true;
    }
}
