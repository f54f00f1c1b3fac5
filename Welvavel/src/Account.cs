using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welvavel;

/// <summary>
/// Welvavel hesabı (Firebase oturumu). Girişten sonra hesap kimliği ve yenileme belirteci ayarlarda
/// durur; kimlik belirteci yalnızca bellekte tutulur ve süresi dolmadan yenilenir. Hesap belgesi
/// Firestore'da users/{uid} altındadır (Odalar anahtarı gibi küçük alanlar).
/// </summary>
static class Account
{
    const string ApiKey = "YOUR_FIREBASE_API_KEY";
    static string Users => CloudSync.Project + "/users/";
    static string Firestore => CloudSync.Api;
    /// <summary>
    /// WELVAVEL_AUTH_URL points both sign-in hosts (securetoken, identitytoolkit) at another address,
    /// e.g. a local stand-in.
    /// </summary>
    static string Auth(string host) => Environment.GetEnvironmentVariable("WELVAVEL_AUTH_URL") is { Length: > 0 } a ? a : $"https://{host}/";

    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>Tek seferde tek yenileme: aynı anda gelen istekler aynı belirteci bekler.</summary>
    static readonly SemaphoreSlim gate = new(1, 1);
    static string? idToken;
    static long expiresAt;
    static JsonObject? claims;

    /// <summary>Giriş, çıkış ya da hesap bilgisi (doğrulama) değişince; arayüz iş parçacığında.</summary>
    public static event Action? Changed;

    public static bool SignedIn => !string.IsNullOrEmpty(SettingsStore.Current.AccountId) && !string.IsNullOrEmpty(SettingsStore.Current.AccountRefresh);

    /// <summary>
    /// An account may use the cloud once its email is verified; Google and Microsoft sign-ins arrive
    /// verified.
    /// </summary>
    public static bool Ready => SignedIn && SettingsStore.Current.AccountVerified;

    public static object State()
    {
        var s = SettingsStore.Current;
        return new { SignedIn, Ready, Id = s.AccountId, Email = s.AccountEmail, Name = s.AccountName, Provider = s.AccountProvider, Verified = s.AccountVerified };
    }

    /// <summary>Son kimlik belirtecindeki bir alan (ör. hesabın Premium planı); belirteç yoksa null.</summary>
    internal static JsonNode? Claim(string name) => claims?[name];

    /// <summary>Oturum belirteci gerçek giriş hizmetinden değil, WELVAVEL_AUTH_URL'nin gösterdiği adresten geliyor.</summary>
    internal static bool LocalAuth => Environment.GetEnvironmentVariable("WELVAVEL_AUTH_URL") is { Length: > 0 };

    /// <summary>
    /// A valid ID token, refreshed about a minute before it expires, or at once when fresh is set
    /// (claims set by the backend show only in a new token). Null when signed out or unreachable; a
    /// refresh token the service rejects signs the account out.
    /// </summary>
    public static async Task<string?> IdTokenAsync(bool fresh = false)
    {
        if (!SignedIn) return null;
        bool changed = false;
        await gate.WaitAsync();
        try
        {
            if (!fresh && idToken != null && Time.NowMs < expiresAt) return idToken;
            var refresh = SettingsStore.Current.AccountRefresh!;
            using var res = await http.PostAsync(Auth("securetoken.googleapis.com") + "v1/token?key=" + ApiKey,
                new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh }));
            var body = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                Log.Write("hesap", $"oturum tazelenemedi ({(int)res.StatusCode}): {body[..Math.Min(200, body.Length)]}");
                if (body.Contains("INVALID_REFRESH_TOKEN") || body.Contains("TOKEN_EXPIRED") || body.Contains("USER_DISABLED") || body.Contains("USER_NOT_FOUND"))
                {
                    Log.Write("hesap", "oturum geçersiz: çıkış yapıldı");
                    idToken = null; claims = null;
                    SettingsStore.Update(s => { s.AccountId = null; s.AccountRefresh = null; s.AccountVerified = false; s.AccountPremium = false; });
                    changed = true;
                }
                return null;
            }
            var doc = JsonNode.Parse(body)!;
            idToken = doc["id_token"]!.GetValue<string>();
            expiresAt = Time.NowMs + (long.TryParse(doc["expires_in"]?.GetValue<string>(), out var sec) ? sec : 3600) * 1000 - 60000;
            claims = Payload(idToken);
            var verified = claims?["email_verified"]?.GetValueKind() == JsonValueKind.True;
            var next = doc["refresh_token"]?.GetValue<string>() ?? refresh;
            if (verified != SettingsStore.Current.AccountVerified || next != refresh)
            {
                changed = verified != SettingsStore.Current.AccountVerified;
                SettingsStore.Update(s => { s.AccountVerified = verified; s.AccountRefresh = next; });
            }
            return idToken;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Write("hesap", "oturum tazelenemedi: " + e.Message);
            return null;
        }
        finally
        {
            gate.Release();
            if (changed) Ui.Post(() => Changed?.Invoke());
        }
    }

    static JsonObject? Payload(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length < 2) return null;
        var b = parts[1].Replace('-', '+').Replace('_', '/');
        try { return JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b + new string('=', (4 - b.Length % 4) % 4)))) as JsonObject; }
        catch { return null; }
    }

    /// <summary>
    /// The account document; a new account with no document yet gives an empty one. Null when signed
    /// out or on any failure.
    /// </summary>
    public static async Task<JsonObject?> ReadUserAsync()
    {
        var uid = SettingsStore.Current.AccountId;
        if (await IdTokenAsync() is not { } token) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Firestore + Users + uid);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await http.SendAsync(req);
            if (res.StatusCode == HttpStatusCode.NotFound) return new JsonObject { ["fields"] = new JsonObject() };
            var body = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode) { Log.Write("hesap", $"hesap belgesi okunamadı ({(int)res.StatusCode})"); return null; }
            return JsonNode.Parse(body) as JsonObject;
        }
        catch (Exception e) { Log.Write("hesap", "hesap belgesi okunamadı: " + e.Message); return null; }
    }

    /// <summary>Belgedeki bir metin alanı; yoksa ya da metin değilse null.</summary>
    public static string? Text(JsonObject doc, string field) =>
        doc["fields"]?[field]?["stringValue"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>Yalnızca verilen alanları yazar (ötekiler olduğu gibi kalır); başarılıysa true.</summary>
    public static async Task<bool> WriteUserAsync(JsonObject values)
    {
        var uid = SettingsStore.Current.AccountId;
        if (values.Count == 0 || await IdTokenAsync() is not { } token) return false;
        var fields = new JsonObject();
        foreach (var p in values)
            fields[p.Key] = p.Value?.GetValueKind() switch
            {
                JsonValueKind.String => new JsonObject { ["stringValue"] = p.Value.GetValue<string>() },
                JsonValueKind.True or JsonValueKind.False => new JsonObject { ["booleanValue"] = p.Value.GetValue<bool>() },
                JsonValueKind.Number => new JsonObject { ["integerValue"] = p.Value.ToJsonString() },
                _ => new JsonObject { ["nullValue"] = null },
            };
        var mask = string.Join("&", values.Select(p => "updateMask.fieldPaths=" + Uri.EscapeDataString(p.Key)));
        try
        {
            using var req = new HttpRequestMessage(new HttpMethod("PATCH"), Firestore + Users + uid + "?" + mask)
            {
                Content = new StringContent(new JsonObject { ["fields"] = fields }.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await http.SendAsync(req);
            if (res.IsSuccessStatusCode) return true;
            Log.Write("hesap", $"hesap belgesi yazılamadı ({(int)res.StatusCode})");
        }
        catch (Exception e) { Log.Write("hesap", "hesap belgesi yazılamadı: " + e.Message); }
        return false;
    }
}
