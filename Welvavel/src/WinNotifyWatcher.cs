using Microsoft.Win32;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace Welvavel;

/// <summary>
/// Windows bildirimlerini okur (UserNotificationListener): başka uygulamaların yeni bildirimleri Arrived ile
/// gelir. Erişimi kullanıcı Windows ayarlarında verir; verilmediyse izleyici bir şey yapmaz.
/// </summary>
internal sealed class WinNotifyWatcher : IDisposable
{
    public event Action<WinToast>? Arrived;

    CancellationTokenSource? run;
    // Bu oturumda Windows'un bildirdiği uygulama adları (AUMID → ad)
    static readonly Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Windows lets Welvavel read the notifications (the API exists and access is allowed).</summary>
    public static bool Available
    {
        get
        {
            try { return UserNotificationListener.Current.GetAccessStatus() == UserNotificationListenerAccessStatus.Allowed; }
            catch { return false; }   // Windows 10 1709 öncesi: tür yok
        }
    }

    /// <summary>Windows' own switch for all notifications (Settings › System › Notifications).</summary>
    public static bool WindowsNotificationsOn
    {
        get
        {
            try { return Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled", 1) is not 0; }
            catch { return true; }
        }
    }

    /// <summary>The app's name as Windows last gave it, or null when no notification of it came in this session.</summary>
    public static string? SystemName(string aumid)
    {
        lock (names) return names.TryGetValue(aumid, out var n) ? n : null;
    }

    /// <summary>What a click on the card opens: the sending app's entry on the apps screen, when there is one.</summary>
    public static Task<string?> TargetAsync(WinToast t) => Task.Run(() =>
    {
        var launch = @"shell:AppsFolder\" + t.Aumid;
        return Apps.Search(t.App, 20).Any(a => a.launch.Equals(launch, StringComparison.OrdinalIgnoreCase)) ? launch : null;
    });

    public void Start()
    {
        if (run != null) return;
        var cts = run = new CancellationTokenSource();
        _ = Task.Run(() => WatchAsync(cts.Token));
    }

    public void Stop()
    {
        run?.Cancel();
        run = null;
    }

    public void Dispose() => Stop();

    async Task WatchAsync(CancellationToken ct)
    {
        try
        {
            var listener = UserNotificationListener.Current;
            var access = await listener.RequestAccessAsync();
            if (access != UserNotificationListenerAccessStatus.Allowed)
            {
                Log.Write("windows bildirimi", "erişim yok: " + access);
                return;
            }
            // Açılışta zaten duranlar yeni sayılmaz; sonra 1,5 sn'de bir yenileri okunur
            HashSet<uint>? seen = null;
            while (!ct.IsCancellationRequested)
            {
                var list = await listener.GetNotificationsAsync(NotificationKinds.Toast);
                var now = new HashSet<uint>(list.Select(n => n.Id));
                if (seen != null)
                    foreach (var n in list.Where(n => !seen.Contains(n.Id)))
                        if (Toast(n) is { } t) Arrived?.Invoke(t);
                seen = now;
                await Task.Delay(1500, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log.Write("windows bildirimi", "okunamadı: " + e.Message); }
    }

    static WinToast? Toast(UserNotification n)
    {
        try
        {
            string aumid = n.AppInfo.AppUserModelId, app = n.AppInfo.DisplayInfo.DisplayName;
            // Welvavel'in kendi bildirimleri geri okunmaz
            if (aumid.IndexOf("Welvavel", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            lock (names) names[aumid] = app;
            var texts = n.Notification.Visual.GetBinding(KnownNotificationBindings.ToastGeneric)?.GetTextElements().Select(x => x.Text).ToList() ?? [];
            return new WinToast(app, aumid, texts.FirstOrDefault() ?? "", string.Join("\n", texts.Skip(1)));
        }
        catch (Exception e) { Log.Write("windows bildirimi", "bildirim okunamadı: " + e.Message); return null; }
    }
}
