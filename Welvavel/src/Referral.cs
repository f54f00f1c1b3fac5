/*
 * Talks to a remote account script over JSON POST to fetch the user's invite code and reward
 * counts, redeem someone else's code, and report once where the user heard of the app. Every
 * request goes through PostAsync, which turns network, timeout and parse failures into an
 * InvalidOperationException carrying a localized message. Server error codes become localized text
 * through Error. InfoAsync and RedeemAsync need a signed-in ID token, and RedeemAsync ends by
 * refreshing Premium and calling InfoAsync. SourceAsync needs no sign-in and is guarded by a saved
 * settings flag.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Welvavel;

/// <summary>
/// Davet kodu hesabı ve kazanım kaynağı. Hesap işleri sunucudaki küçük bir Apps Script'te.
/// </summary>
static class Referral
{
    /// <summary>
    /// Davet bağlantısının başı. Odalar sürümünde bağlantı odalar sayfasına,
    /// diğerinde ana sayfaya gider.
    /// </summary>
    public static string LinkBase => Flavor.Rooms
        ? "https://invite.example/rooms?ref="
        : "https://invite.example/?ref=";
    /// <summary>WELVAVEL_SCRIPT_URL points the account script at another address (a local stand-in).</summary>
    static readonly string Script = Environment.GetEnvironmentVariable("WELVAVEL_SCRIPT_URL") is { Length: > 0 } u ? u : "https://script.google.com/macros/s/SCRIPT_DEPLOYMENT_ID/exec";
    /// <summary>
    /// One shared client serves all calls; hitting the 40-second timeout raises
    /// TaskCanceledException, which PostAsync catches.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(40) };

    // Sunucunun kabul ettiği kazanım kaynakları.
    static readonly string[] Sources = ["tiktok", "instagram", "youtube", "reddit", "x",
        "facebook", "producthunt", "hackernews", "store", "google", "friend", "other"];

    /// <summary>
    /// Serializes the body as UTF-8 JSON and parses the reply text as JSON, so a non-JSON reply
    /// surfaces as JsonException.
    /// </summary>
    static async Task<JsonElement> PostAsync(object body)
    {
        try
        {
            using var res = await http.PostAsync(Script,
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // Clone is needed because the JsonDocument is disposed when this block exits, and an
            // uncloned element would point into freed memory.
            return doc.RootElement.Clone();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The raw exception text goes only to the log; callers see the localized sentence, and
            // exception types not listed here propagate unchanged.
            Log.Write("davet", "sunucuya ulaşılamadı: " + e.Message);
            throw new InvalidOperationException(L.T(
                "Sunucuya ulaşılamadı; biraz sonra yeniden dene.",
                "Couldn't reach the server; try again in a moment."));
        }
    }

    /// <summary>
    /// Any code not listed, including an unexpected or missing one, falls through to the generic
    /// server message.
    /// </summary>
    static string Error(string code) => code switch
    {
        "code" => L.T("Bu davet kodunu bulamadım. Harflerini kontrol eder misin?",
            "I couldn't find that invite code. Could you check the letters?"),
        "self" => L.T("Kendi davet kodunu kullanamazsın; kodu bir arkadaşına gönder.",
            "You can't use your own invite code; send it to a friend."),
        "used" => L.T("Bu hesapta zaten bir davet kodu kullanıldı.",
            "An invite code has already been used on this account."),
        "full" => L.T("Bu davet kodu doldu: bir kodla en fazla 3 kişi katılabilir.",
            "This invite code is full: up to 3 people can join with one code."),
        "old" => L.T("Davet kodu yalnızca yeni açılan hesaplarda (ilk 14 gün) kullanılabilir.",
            "Invite codes only work on new accounts (within the first 14 days)."),
        "verify" => L.T("Önce e-posta adresini doğrula (gönderdiğimiz bağlantıyla), sonra yeniden dene.",
            "Verify your email address first (with the link we sent you), then try again."),
        "machine" => L.T("Bu bilgisayarda başka bir Welvavel hesabıyla zaten davet kullanıldı.",
            "An invite has already been used with another Welvavel account on this PC."),
        "mailbox" => L.T("Bu e-posta kutusuyla (farklı bir yazımıyla da olsa) daha önce bir davet kodu kullanıldı.",
            "An invite code has already been used with this mailbox (even if written differently)."),
        "disposable" => L.T("Geçici e-posta adresleriyle davet kodu kullanılamıyor. Kalıcı bir adresle açılmış bir hesapla dene.",
            "Invite codes can't be used with disposable email addresses. Try with an account that uses a permanent address."),
        "auth" => L.T("Hesabına ulaşılamadı; çıkış yapıp yeniden giriş yapmayı dene.",
            "Couldn't reach your account; try signing out and in again."),
        _ => L.T("Sunucuya ulaşılamadı; biraz sonra yeniden dene.",
            "Couldn't reach the server; try again in a moment."),
    };

    /// <summary>
    /// A null token becomes the localized "auth" message, so callers need only handle
    /// InvalidOperationException.
    /// </summary>
    static async Task<string> TokenAsync()
        => await Account.IdTokenAsync() ?? throw new InvalidOperationException(Error("auth"));

    /// <summary>Kodum + kazanç. Hesap yoksa ok = false.</summary>
    public static async Task<object?> InfoAsync()
    {
        // Signed-out users get ok = false without any network request.
        if (!Account.SignedIn) return new { ok = false };
        var t = await TokenAsync();
        var doc = await PostAsync(new { action = "refInfo", idToken = t, machine = BugReport.MachineId() });
        if (!Json.Bool(doc, "ok"))
        {
            Log.Write("davet", "bilgi alınamadı: " + Json.Str(doc, "error"));
            // Failures are thrown rather than returned, so the caller only ever receives an object
            // with ok = true.
            throw new InvalidOperationException(Error(Json.Str(doc, "error")));
        }
        var code = Json.Str(doc, "code");
        // The link is LinkBase followed by the code, so it follows the current flavor.
        return new { ok = true, code, link = LinkBase + code, joined = Json.Num(doc, "joined"),
            earned = Json.Num(doc, "earned"), max = Json.Num(doc, "max"), used = Json.Str(doc, "used"),
            canRedeem = Json.Bool(doc, "canRedeem") };
    }

    /// <summary>Bir davet kodunu kullan; başarılıysa Premium tazelenir ve güncel bilgi döner.</summary>
    public static async Task<object?> RedeemAsync(string code)
    {
        // Upper-cases the input and then keeps only letters and digits, so " ab-12 c" becomes
        // "AB12C".
        code = new string(code.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Input with no letters or digits is rejected here, before any token is fetched or request
        // sent.
        if (code.Length == 0) throw new InvalidOperationException(L.T("Önce davet kodunu yaz.", "Type the invite code first."));
        var t = await TokenAsync();
        var doc = await PostAsync(new { action = "refRedeem", idToken = t, code, machine = BugReport.MachineId() });
        if (!Json.Bool(doc, "ok"))
        {
            Log.Write("davet", "kod kullanılamadı: " + Json.Str(doc, "error"));
            throw new InvalidOperationException(Error(Json.Str(doc, "error")));
        }
        Log.Write("davet", "kod kullanıldı");
        // The refresh is forced so Premium reflects the new reward immediately; the InfoAsync call
        // afterwards makes a second request with a fresh token.
        await Premium.RefreshAsync(force: true);
        return await InfoAsync();
    }

    /// <summary>Hoş geldin sihirbazında bir kez: bizi nereden buldu? Bayrak gönderimden
    /// önce yazılır; gönderim yalnızca bir kez denenir.</summary>
    public static async Task SourceAsync(string v)
    {
        // Unknown values and an already-sent source return silently.
        if (!Sources.Contains(v) || SettingsStore.Current.SourceSent) return;
        // The flag is saved before sending, so a failed or interrupted send is never retried.
        SettingsStore.Update(s => s.SourceSent = true);
        try
        {
            // This request carries no ID token, only the chosen source, the UI language code and
            // the machine id.
            var doc = await PostAsync(new
            {
                action = "source",
                secret = "SOURCE_SECRET",
                v,
                note = L.Code,
                machine = BugReport.MachineId(),
            });
            // A server-side rejection is only logged; transport failures arrive as
            // InvalidOperationException and are swallowed below.
            if (!Json.Bool(doc, "ok")) Log.Write("davet", "kaynak gönderilemedi: " + Json.Str(doc, "error"));
        }
        catch (InvalidOperationException) { /* ulaşılamadı; kaynak isteğe bağlı, dert değil */ }
    }
}
