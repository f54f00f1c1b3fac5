using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Services.Store;

namespace Welvavel;

/// <summary>
/// Welvavel Premium: aylık ya da yıllık abonelik (deneme süreli) veya ömür boyu satın alma. Hak üç
/// yerden gelir: hesabın arka ucu (planı kimlik belirtecine koyar), Microsoft Store eklentisi
/// (paketli sürüm) ve Steam DLC'si (Steam sürümü). Etkin olup olmadığı yalnızca bu oturumda alınan
/// yanıtlardan çıkar; ayarlardaki accountPremium* alanları son yanıtın kaydıdır, Premium açmaz.
/// </summary>
static class Premium
{
    static bool account, store, started;
    /// <summary>
    /// Belirteçteki plan imzası denetlenmeden okunur; belirteç yerel bir adresten (WELVAVEL_AUTH_URL)
    /// geldiyse plan sayılmaz. Yalnızca testler (InternalsVisibleTo) yerel sunucunun planına güvenir.
    /// </summary>
    internal static bool TrustLocalAuth;
    static long checkedAt;
    static readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>Her yoklamadan sonra (değişmese de) ve Steam sahipliği değişince; arayüz iş parçacığında.</summary>
    public static event Action? Changed;

    public static bool Active => account || store || SteamApi.PremiumOwned;

    /// <summary>Ücretsizde yalnızca yerel yapay zekâ (Ollama) ve standart kişilik kullanılır.</summary>
    public static string Provider => Active ? SettingsStore.Current.AiProvider : "ollama";
    public static string Personality => Active ? SettingsStore.Current.Personality : "standart";

    /// <summary>Seçilen sağlayıcı Premium'da ve biliniyorsa kendisi, değilse Ollama.</summary>
    public static string AiOrFallback(string provider) => Active && AiCatalog.Providers.Contains(provider) ? provider : "ollama";

    public static void Start()
    {
        if (started) return;
        started = true;
        Account.Changed += () => _ = RefreshQuietAsync(true);
        SteamApi.Changed += () => Ui.Post(() => Changed?.Invoke());
        _ = RefreshQuietAsync(false);
    }

    static async Task RefreshQuietAsync(bool force)
    {
        try { await RefreshAsync(force); }
        catch (Exception e) { Log.Write("premium", "yoklanamadı: " + e.Message); }
    }

    /// <summary>
    /// Asks every source again; without force at most once in ten minutes. A source that can't be
    /// reached keeps the answer it gave earlier in this session.
    /// </summary>
    public static async Task RefreshAsync(bool force = false)
    {
        await gate.WaitAsync();
        try
        {
            if (!force && checkedAt != 0 && Time.NowMs - checkedAt < TimeSpan.FromMinutes(10).TotalMilliseconds) return;
            checkedAt = Time.NowMs;
            account = await FromAccountAsync();
            store = AppPackage.IsPackaged && await FromStoreAsync();
            Log.Write("premium", Active ? "açık" : "kapalı");
        }
        finally { gate.Release(); }
        Ui.Post(() => Changed?.Invoke());
    }

    static async Task<bool> FromAccountAsync()
    {
        if (!Account.SignedIn) return false;
        // The plan rides in the ID token, so a new plan shows only in a freshly issued one.
        if (await Account.IdTokenAsync(fresh: true) == null) return account;
        var plan = Account.Claim("premium") is JsonValue p && p.TryGetValue<string>(out var s) && (!Account.LocalAuth || TrustLocalAuth) ? s : "none";
        var until = Ms("premiumUntil");
        var on = plan != "none" && (until == null || until > Time.NowMs);
        bool Flag(string name) => Account.Claim(name)?.GetValueKind() == JsonValueKind.True;
        SettingsStore.Update(x =>
        {
            x.AccountPremium = on;
            x.AccountPremiumSource = plan;
            x.AccountPremiumCheckedAt = Time.NowMs;
            x.AccountPremiumUntil = until;
            x.AccountPremiumTrial = Flag("premiumTrial");
            x.AccountPremiumCancel = Flag("premiumCancel");
            x.AccountPremiumSince = Ms("premiumSince") ?? 0;
            x.AccountSupporter = Flag("supporter");
        });
        return on;
    }

    static long? Ms(string claim) => Account.Claim(claim) is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;

    /// <summary>Paketli sürümde Store'daki Premium eklentisi (abonelik ya da kalıcı).</summary>
    static async Task<bool> FromStoreAsync()
    {
        try
        {
            var license = await StoreContext.GetDefault().GetAppLicenseAsync();
            return license.AddOnLicenses.Values.Any(l => l.IsActive);
        }
        catch (Exception e)
        {
            Log.Write("premium", "Store lisansı okunamadı: " + e.Message);
            return store;
        }
    }

    /// <summary>Abonelik durumu ve kullanılabilen yapay zekâ sağlayıcıları (arayüz için).</summary>
    public static object Snapshot()
    {
        var s = SettingsStore.Current;
        return new
        {
            Active,
            Source = account ? s.AccountPremiumSource : store ? "store" : SteamApi.PremiumOwned ? "steam" : null,
            Until = account ? s.AccountPremiumUntil : null,
            Trial = account && s.AccountPremiumTrial,
            Cancel = account && s.AccountPremiumCancel,
            Since = account ? s.AccountPremiumSince : 0,
            Supporter = s.AccountSupporter,
            SignedIn = Account.SignedIn,
            Steam = SteamApi.Build,
            Packaged = AppPackage.IsPackaged,
            Provider,
            Providers = Active ? AiCatalog.Providers : ["ollama"],
        };
    }
}
