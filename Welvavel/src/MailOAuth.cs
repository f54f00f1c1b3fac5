namespace Welvavel;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MailKit.Security;

/// <summary>
/// "Google'la giriş yap" / "Microsoft'la giriş yap" — no password, no app password. The sign-in opens the
/// system browser on the provider's consent page and comes back through the RFC 8252 localhost loopback
/// (PKCE, S256). The client id (and, for Google, its secret) comes from the Mail settings tab; without it
/// the button is disabled.
///
/// The refresh token is the long-lived credential; it is what gets encrypted into the account record
/// (DPAPI, Secret.Protect) — code and PKCE verifier live only in memory. Access tokens are memoised
/// per account until shortly before their expiry.
/// </summary>
internal static class MailOAuth
{
    // Built-in OAuth apps; empty in the source tree.
    private const string BuiltInGoogleId = "";
    private const string BuiltInGoogleSecret = "";
    private const string BuiltInMicrosoftId = "";

    private sealed record Provider(
        string Title, string AuthUrl, string TokenUrl,
        string ClientId, string? ClientSecret, string Scope, string Host);

    private static Provider? For(string kind) => kind switch
    {
        "google"    => SettingsStore.Current is { MailGoogleClientId: { Length: > 0 } id } a
            ? new Provider("Google",
                At("https://accounts.google.com/o/oauth2/v2/auth"),
                At("https://oauth2.googleapis.com/token"),
                id,
                Secret.Unprotect(a.MailGoogleClientSecret) ?? "",
                "openid email profile https://mail.google.com/",
                "127.0.0.1")
            : null,
        "microsoft" => SettingsStore.Current is { MailMicrosoftClientId: { Length: > 0 } id }
            ? new Provider("Microsoft",
                At("https://login.microsoftonline.com/common/oauth2/v2.0/authorize"),
                At("https://login.microsoftonline.com/common/oauth2/v2.0/token"),
                id, null,
                "offline_access openid email profile https://outlook.office.com/IMAP.AccessAsUser.All https://outlook.office.com/SMTP.Send",
                "localhost")
            : null,
        _ => null,
    };

    // WELVAVEL_OAUTH_URL (e.g. a local sign-in stand-in) replaces the scheme and host of each
    // provider's address; the path stays.
    private static string At(string url) =>
        Environment.GetEnvironmentVariable("WELVAVEL_OAUTH_URL") is { Length: > 0 } local
            ? local.TrimEnd('/') + new Uri(url).PathAndQuery : url;

    /// Whether a one-click sign-in is available for this provider right now (the button is disabled otherwise).
    public static bool Ready(string kind) => For(kind) is not null;

    private static int busy;

    private static readonly Dictionary<string, (string Token, DateTime Expires)> access = new();

    /// <summary>
    /// Opens the browser at the provider's consent step and waits for the connection to come back. Returns the
    /// signed-in address, the display name and the refresh credential. <paramref name="hint"/> (the address
    /// being configured) pre-fills the sign-in.
    /// </summary>
    public static async Task<(string Address, string? Name, string RefreshToken)> LoginAsync(
        string kind, string hint, CancellationToken ct)
    {
        if (For(kind) is not { } provider)
            throw new InvalidOperationException(kind == "google"
                ? L.T("Google ile giriş henüz ayarlanmadı.", "Sign in with Google isn't set up yet.")
                : L.T("Microsoft ile giriş henüz ayarlanmadı.", "Sign in with Microsoft isn't set up yet."));
        // One sign-in at a time: only one loopback listener exists.
        if (Interlocked.Exchange(ref busy, 1) == 1)
            throw new InvalidOperationException(L.T("Giriş zaten sürüyor; tarayıcıda açılan sayfayı tamamla.",
                                                    "A sign-in is already in progress; finish it on the page that opened in your browser."));
        try
        {
            using var server = new Loopback();   // RFC 8252 §4.2: an OS-chosen number, never a listed one
            var redirect = $"http://{provider.Host}:{server.Port}/";
            var verifier = B64(RandomNumberGenerator.GetBytes(32));   // PKCE S256 (RFC 7636) — the client
            // The challenge hashes the ASCII text of the verifier, not the raw random bytes. The
            // token endpoint recomputes it from the code_verifier sent later, so both sides must
            // use this same string.
            var challenge = B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));  // proves itself at redemption
            var state = B64(RandomNumberGenerator.GetBytes(16));
            LoginWindow.OpenInBrowser(provider.AuthUrl +
                $"?client_id={Uri.EscapeDataString(provider.ClientId)}&redirect_uri={Uri.EscapeDataString(redirect)}&response_type=code" +
                $"&scope={Uri.EscapeDataString(provider.Scope)}&code_challenge={challenge}&code_challenge_method=S256&state={state}" +
                (kind == "google" ? "&access_type=offline&prompt=consent" : "&prompt=select_account") +
                // Pre-fill the one address this row wants; ignored when empty.
                (string.IsNullOrWhiteSpace(hint) ? "" : "&login_hint=" + Uri.EscapeDataString(hint.Trim())));

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source lets the 5-minute timeout be told apart from the caller's
            // cancellation in the filter below. Only the timeout becomes the friendly message. The
            // caller's cancel propagates as-is.
            wait.CancelAfter(TimeSpan.FromMinutes(5));   // nobody comes back
            Dictionary<string, string> query;
            try { query = await server.WaitAsync(ok => Page(ok, provider.Title), state, wait.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new InvalidOperationException(L.T(provider.Title + "'dan 5 dakika içinde yanıt gelmedi. Tekrar dene.",
                                                        "No response from " + provider.Title + " within 5 minutes. Try again."));
            }

            var code = query.GetValueOrDefault("code");
            var oauthError = query.GetValueOrDefault("error")
                             ?? (query.GetValueOrDefault("state") != state ? "state" : null);   // RFC 6749 §10.12
            if (oauthError is not null)
            {
                // Switched on the error code, never on its prose.
                var denied = oauthError is "access_denied" or "consent_required";
                throw new InvalidOperationException(denied
                    ? L.T(provider.Title + "'da izin verilmedi.", "Access wasn't allowed on " + provider.Title + ".")
                    : L.T(provider.Title + " girişi tamamlanamadı", provider.Title + " sign-in didn't complete") +
                      " (" + oauthError + " " + query.GetValueOrDefault("error_description") + ").");
            }

            var exchange = new Dictionary<string, string>
            {
                ["code"] = code, ["client_id"] = provider.ClientId, ["redirect_uri"] = redirect,
                ["grant_type"] = "authorization_code", ["code_verifier"] = verifier,
            };
            if (provider.ClientSecret is { Length: > 0 }) exchange["client_secret"] = provider.ClientSecret;
            // Microsoft's v2 endpoint takes the scope again at redemption. Google's request omits
            // it.
            if (kind == "microsoft") exchange["scope"] = provider.Scope;

            var tokens = await TokenRequest(provider, exchange, ct);
            if (Json.Str(tokens, "refresh_token").Length == 0)
                throw new InvalidOperationException(L.T(provider.Title + " yenileme anahtarı vermedi. Tekrar dene.",
                                                        provider.Title + " didn't return a refresh token. Try again."));

            // The address comes from the id_token's `email` claim, else `preferred_username`.
            var claims = Claims(Json.Str(tokens, "id_token"));
            // Google usually sends email. Microsoft accounts may only carry preferred_username.
            // The '@' check below rejects an identifier that is not an address.
            var address = Json.Str(claims, "email") is { Length: > 0 } email ? email : Json.Str(claims, "preferred_username");
            if (!address.Contains('@'))
                throw new InvalidOperationException(L.T(provider.Title + " hesabın mail adresini vermedi.",
                                                        provider.Title + " didn't return your account's email address."));
            var name = Json.Str(claims, "name");

            lock (access)
                access[address.ToLowerInvariant()] = (Json.Str(tokens, "access_token"),
                    DateTime.UtcNow.AddSeconds(Json.Num(tokens, "expires_in") - 90L));  // 90 s refresh budget
            return (address, name, Json.Str(tokens, "refresh_token"));
        }
        finally
        {
            // Cleared in finally so a failed, cancelled or timed-out sign-in never blocks the next
            // one.
            Volatile.Write(ref busy, 0);
        }
    }

    /// <summary>
    /// Signs in with Google using the given OAuth client and returns the raw id_token.
    /// </summary>
    public static async Task<string> GoogleIdTokenAsync(string clientId, string? secret, CancellationToken ct)
    {
        // Shares the same busy flag as LoginAsync, since both open a loopback listener and browser
        // sign-in.
        if (Interlocked.Exchange(ref busy, 1) == 1)
            throw new InvalidOperationException(L.T("Giriş zaten sürüyor; tarayıcıda açılan sayfayı tamamla.",
                                                    "A sign-in is already in progress; finish it on the page that opened in your browser."));
        try
        {
            var provider = new Provider("Google",
                At("https://accounts.google.com/o/oauth2/v2/auth"),
                At("https://oauth2.googleapis.com/token"),
                clientId, secret, "openid email profile", "127.0.0.1");
            using var server = new Loopback();
            var redirect = $"http://{provider.Host}:{server.Port}/";
            var verifier = B64(RandomNumberGenerator.GetBytes(32));
            var challenge = B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            var state = B64(RandomNumberGenerator.GetBytes(16));
            LoginWindow.OpenInBrowser(provider.AuthUrl +
                $"?client_id={Uri.EscapeDataString(provider.ClientId)}&redirect_uri={Uri.EscapeDataString(redirect)}&response_type=code" +
                $"&scope={Uri.EscapeDataString(provider.Scope)}&code_challenge={challenge}&code_challenge_method=S256&state={state}&prompt=select_account");
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(TimeSpan.FromMinutes(5));
            Dictionary<string, string> query;
            try { query = await server.WaitAsync(ok => Page(ok, "Google"), state, wait.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new InvalidOperationException(L.T("Google'dan 5 dakika içinde yanıt gelmedi. Tekrar dene.",
                                                        "No response from Google within 5 minutes. Try again."));
            }

            var oauthError = query.GetValueOrDefault("error")
                             ?? (query.GetValueOrDefault("state") != state ? "state" : null);
            if (oauthError is not null)
                throw new InvalidOperationException(oauthError == "access_denied"
                    ? L.T("Google'da izin verilmedi.", "Access wasn't allowed on Google.")
                    : L.T("Google girişi tamamlanamadı", "Google sign-in didn't complete") + " (" + oauthError + ").");

            var tokens = await TokenRequest(provider, new Dictionary<string, string>
            {
                ["code"] = query.GetValueOrDefault("code", ""), ["client_id"] = provider.ClientId,
                ["client_secret"] = secret!, ["redirect_uri"] = redirect, ["grant_type"] = "authorization_code",
                ["code_verifier"] = verifier,
            }, ct);
            var idToken = Json.Str(tokens, "id_token");
            if (idToken.Length == 0)
                throw new InvalidOperationException(L.T("Google kimlik bilgisi vermedi. Tekrar dene.",
                                                        "Google didn't return your identity. Try again."));
            return idToken;
        }
        finally
        {
            Volatile.Write(ref busy, 0);
        }
    }

    /// <summary>
    /// A usable access token for the account, refreshing it when its memo has run out. A rotated refresh
    /// token is persisted into the account. Throws AuthenticationException when the grant is gone, so the
    /// transport surfaces the reconnect prompt.
    /// </summary>
    public static async Task<string> AccessTokenAsync(MailAccount a, CancellationToken ct)
    {
        // Same lower-cased key that LoginAsync fills, so a token from sign-in is reused here until
        // it expires.
        var key = a.Address.ToLowerInvariant();
        // The lock covers only the lookup. Two callers that both miss will each refresh, and the
        // later write wins.
        lock (access)
            if (access.TryGetValue(key, out var memo) && DateTime.UtcNow < memo.Expires)
                return memo.Token;

        var provider = For(a.Kind)
            ?? throw new AuthenticationException(L.T(a.Kind + " girişi ayarlı değil.", a.Kind + " sign-in isn't set up."));
        var form = new Dictionary<string, string>
        {
            ["refresh_token"] = Secret.Unprotect(a.Secret)
                ?? throw new AuthenticationException(L.T("Giriş anahtarı okunamadı.", "Couldn't read the sign-in token.")),
            ["client_id"] = provider.ClientId,
            // Google's redemption needs the client's secret when it has one; Microsoft's registration is a
            // public client, accepting the id alone.
            ["grant_type"] = "refresh_token",
        };
        if (provider.ClientSecret is { Length: > 0 }) form["client_secret"] = provider.ClientSecret;
        if (a.Kind == "microsoft") form["scope"] = provider.Scope;
        var tokens = await TokenRequest(provider, form, ct);

        // Some providers rotate the refresh token. The new one is stored encrypted on the account
        // found by Id; if that account was removed meanwhile, nothing is written.
        if (Json.Str(tokens, "refresh_token") is { Length: > 0 } rotated)
            SettingsStore.Update(s =>
            {
                if (s.MailAccounts.FirstOrDefault(x => x.Id == a.Id) is { } match)
                    match.Secret = Secret.Protect(rotated);
            });

        var token = Json.Str(tokens, "access_token");
        lock (access)
            access[key] = (token, DateTime.UtcNow.AddSeconds(Json.Num(tokens, "expires_in") - 90L));  // 90 s refresh budget
        return token;
    }

    public static void Forget(string address)
    {
        lock (access) access.Remove(address.ToLowerInvariant());
    }

    // ——— Token endpoint ———

    private static async Task<JsonElement> TokenRequest(Provider provider, Dictionary<string, string> form, CancellationToken ct)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each token request is capped at 30 s on top of the caller's token.
        budget.CancelAfter(TimeSpan.FromSeconds(30));
        using var res = await AiCatalog.Http.PostAsync(provider.TokenUrl, new FormUrlEncodedContent(form), budget.Token);
        var body = await res.Content.ReadAsStringAsync(budget.Token);
        // The endpoints answer with JSON normally, but an intermediary error page (gateway timeout,
        // captive portal) is HTML — that parses to nothing instead of leaking a parser message.
        JsonElement doc;
        // Clone keeps the element valid after the JsonDocument is dropped. Any parse failure
        // yields default, which Json.Str reads as missing fields.
        try { doc = JsonDocument.Parse(body).RootElement.Clone(); }
        catch { doc = default; }
        // On success the parsed body is returned even when it is default, and the callers then see
        // empty fields.
        if (res.IsSuccessStatusCode) return doc;

        var code = Json.Str(doc, "error");
        Log.Write("mail", $"{provider.Title} anahtar hatası: {code} {Json.Str(doc, "error_description")}");
        // A revoked grant is recoverable: the user signs in again.
        if (code == "invalid_grant")
            throw new AuthenticationException(L.T(provider.Title + " girişinin süresi dolmuş ya da kaldırılmış. Ayarlar → Mail'den yeniden giriş yap.",
                                                  "Your " + provider.Title + " sign-in expired or was removed. Sign in again from Settings → Mail."));
        throw new InvalidOperationException(code == "invalid_client"
            ? L.T(provider.Title + " giriş istemcisi hatalı.", "The " + provider.Title + " sign-in client is invalid.")
            : L.T(provider.Title + " anahtar hatası: " + code, provider.Title + " token error: " + code));
    }

    // The id_token's payload claims; an unreadable token gives an empty element.
    private static JsonElement Claims(string idToken)
    {
        try
        {
            // The payload is the second dot-separated part. Base64url uses '-' and '_', so they
            // are mapped back to '+' and '/' before the standard decoder sees them. A token with
            // no dot throws here and falls through to the empty element.
            var payload = idToken.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops: a 22-character payload gets 2 '=' added
            // (22 % 4 = 2, (4 - 2) % 4 = 2), and a length already divisible by 4 gets none because
            // of the outer % 4.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            return JsonDocument.Parse(Convert.FromBase64String(payload)).RootElement.Clone();
        }
        catch { return default; }
    }

    // ——— Loopback listener (RFC 8252 §7.3) ———

    private sealed class Loopback : IDisposable
    {
        private readonly TcpListener v4;
        // The authorization server redirects to whichever loopback entry the browser resolves first,
        // so the listener binds both families at the same port.
        private readonly TcpListener? v6;

        public Loopback()
        {
            v4 = new TcpListener(IPAddress.Loopback, 0);
            v4.Start();
            // Port 0 asks the OS for a free port. The port is read back only after Start, once it
            // is actually bound.
            Port = ((IPEndPoint)v4.LocalEndpoint).Port;
            // The IPv6 listener must reuse the port the IPv4 one got, because a single redirect
            // URI carries one port. If that port is taken on ::1, IPv4 serves alone.
            try { v6 = new TcpListener(IPAddress.IPv6Loopback, Port); v6.Start(); }
            catch { v6 = null; }   // IPv6 unavailable (family disabled) — v4 alone still serves
        }

        public int Port { get; }

        /// <summary>
        /// Walks connections until one carrying the provider's redirect (the `code`/`error` + `state`)
        /// arrives; other connections to the localhost port (browser pre-connects, favicon fetches) are sent
        /// a 404 and ignored.
        /// </summary>
        public async Task<Dictionary<string, string>> WaitAsync(Func<bool, string> page, string state, CancellationToken ct)
        {
            // OfType drops the null v6, leaving only the listeners that actually started.
            var listeners = new[] { v4, v6 }.OfType<TcpListener>().ToList();
            // One pending accept per listener, keyed by its task, so WhenAny can tell which family
            // answered and re-arm only that one.
            var pending = listeners.ToDictionary(l => l.AcceptTcpClientAsync(ct).AsTask(), l => l);
            while (true)   // throws OperationCanceledException, unwinding from the WhenAny wait
            {
                var finished = await Task.WhenAny(pending.Keys);
                var listener = pending[finished];
                pending.Remove(finished);
                using var client = await finished;
                // Re-arms before the request is handled, so a favicon fetch or pre-connect on one
                // family never leaves that family without a pending accept.
                pending[listener.AcceptTcpClientAsync(ct).AsTask()] = listener;  // keep the other accept alive
                try
                {
                    var stream = client.GetStream();
                    using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Each connection gets its own 10 s budget, and the outer ct still cancels
                    // everything.
                    read.CancelAfter(TimeSpan.FromSeconds(10));   // a pre-connect that never sends a line can't hold the listener
                    var buffer = new byte[8192];
                    // A single read is taken as the request. Only the first line is parsed, and a
                    // request line longer than 8192 bytes is cut off.
                    var n = await stream.ReadAsync(buffer, read.Token);
                    var firstLine = Encoding.ASCII.GetString(buffer, 0, n).Split("\r\n")[0];
                    var target = firstLine.Split(' ').ElementAtOrDefault(1) ?? "";
                    var query = Query(target);
                    var carries = query.ContainsKey("code") || query.ContainsKey("error");
                    // Only a request carrying the provider's answer gets the page; anything else gets a 404.
                    var body = Encoding.UTF8.GetBytes(carries
                        ? page(query.ContainsKey("code") && query.GetValueOrDefault("state") == state)
                        : "");
                    var head = Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {(carries ? "200 OK" : "404 Not Found")}\r\n" +
                        $"Content-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head, read.Token);
                    await stream.WriteAsync(body, read.Token);
                    // Returns on the first answer that carries code or error, whatever its state.
                    // Validation is left to the caller so the browser is answered first.
                    if (carries) return query;
                }
                catch (Exception ex) when ((ex is IOException or SocketException or OperationCanceledException) && !ct.IsCancellationRequested)
                {
                    // A pre-connect, a client that hung up, or the 10 s line timeout — keep listening.
                }
            }
        }

        private static Dictionary<string, string> Query(string target)
        {
            var query = new Dictionary<string, string>();
            var at = target.IndexOf('?');
            if (at < 0) return query;
            foreach (var pair in target[(at + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                // '+' is turned into a space before percent-decoding, as form encoding requires. A
                // key with no '=' maps to an empty string. A repeated key keeps its last value.
                query[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            return query;
        }

        public void Dispose()
        {
            // Each Stop is guarded separately, so a failure on one family never stops the other
            // from being released.
            try { v4.Stop(); } catch { }
            try { v6?.Stop(); } catch { }
        }
    }

    // window.close() only works on script-opened windows; the user's browser opened this tab, so the page
    // ends with a line telling them to close it.
    private static string Page(bool ok, string title) =>
        $$"""
        <!doctype html><meta charset="utf-8"><title>Welvavel</title>
        <body style="margin:0;height:100vh;display:grid;place-items:center;background:#0e0a18;color:#f3efff;font-family:Inter,Segoe UI,system-ui,sans-serif">
        <div style="text-align:center"><div style="width:72px;height:72px;margin:0 auto 18px;border-radius:50%;background:radial-gradient(circle at 35% 30%,#fff,#d9ccff 55%,#8f6bd8);box-shadow:0 10px 40px rgba(123,44,255,.45)"></div>
        <div style="font-size:21px;font-weight:600">{{(ok ? L.T(title + " hesabın Welvavel'e bağlandı", "Your " + title + " account is connected to Welvavel") : L.T("Giriş tamamlanamadı", "Sign-in didn't complete"))}}</div>
        <div style="margin-top:8px;color:rgba(226,216,255,.62)">{{L.T("Bu sekmeyi kapatabilirsin.", "You can close this tab.")}}</div></div>
        """;

    /// <summary>
    /// Base64url without padding, as PKCE and the state value expect. 32 random bytes give a
    /// 43-character verifier, which is inside RFC 7636's 43–128 range. 16 bytes give a 22-character
    /// state.
    /// </summary>
    private static string B64(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
