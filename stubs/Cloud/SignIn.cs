// Stand-in for Firebase Authentication (securetoken / identitytoolkit REST): a sign-in service, not rebuilt.
// It signs in local test users by email (no password check, no mail verification) and issues ID tokens
// (HS256 JWTs signed with this server's own key) that the Firestore replacement checks. The account
// backend's entitlement rides in the token as the "premium" claim and is always "none": only a test's own
// SetPlan call (internal, visible to Welvavel.Tests alone) gives a user another plan.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Welvavel.Stubs;

public sealed partial class CloudServer
{
    internal sealed class User
    {
        public string Uid = "", Email = "", Name = "", Refresh = "";
        public string Plan = "none";
        public long? Until;
    }

    readonly Dictionary<string, User> users = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, User> refreshTokens = [];
    readonly byte[] key = Guid.NewGuid().ToByteArray();
    static readonly TimeSpan TokenLife = TimeSpan.FromHours(1);

    /// <summary>Yerel bir deneme kullanıcısıyla giriş; aynı e-posta hep aynı kullanıcıdır.</summary>
    internal User SignIn(string email)
    {
        lock (gate)
        {
            if (!users.TryGetValue(email, out var u))
            {
                var uid = B64u(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(email.ToLowerInvariant()))).Substring(0, 28);
                u = users[email] = new User { Uid = uid, Email = email, Name = email.Split('@')[0], Refresh = NewRefresh() };
                refreshTokens[u.Refresh] = u;
            }
            return u;
        }
    }

    /// <summary>Yalnızca testler: kullanıcının hesap arka ucundaki planını değiştirir.</summary>
    internal void SetPlan(string uid, string plan, long? until = null)
    {
        lock (gate)
            foreach (var u in users.Values.Where(u => u.Uid == uid)) { u.Plan = plan; u.Until = until; }
    }

    string NewRefresh() => "r-" + B64u(Guid.NewGuid().ToByteArray()) + B64u(Guid.NewGuid().ToByteArray());

    Reply SignInReply(JsonObject? req)
    {
        var email = req?["email"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(email) || !email!.Contains("@")) return Error(400, "INVALID_ARGUMENT", "INVALID_EMAIL");
        // SignIn kilidi yeniden alır; Monitor aynı iş parçacığında yeniden girişe izin verir.
        var u = SignIn(email);
        return new(200, new JsonObject
        {
            ["localId"] = u.Uid, ["email"] = u.Email, ["displayName"] = u.Name, ["registered"] = true,
            ["idToken"] = Token(u), ["refreshToken"] = u.Refresh, ["expiresIn"] = ((int)TokenLife.TotalSeconds).ToString(),
        });
    }

    Reply Refresh(Dictionary<string, string> form)
    {
        if (!form.TryGetValue("grant_type", out var grant) || grant != "refresh_token") return Error(400, "INVALID_ARGUMENT", "INVALID_GRANT_TYPE");
        if (!refreshTokens.TryGetValue(form.TryGetValue("refresh_token", out var r) ? r : "", out var u)) return Error(400, "INVALID_ARGUMENT", "INVALID_REFRESH_TOKEN");
        return new(200, new JsonObject
        {
            ["id_token"] = Token(u), ["refresh_token"] = u.Refresh, ["user_id"] = u.Uid, ["project_id"] = "local",
            ["token_type"] = "Bearer", ["expires_in"] = ((int)TokenLife.TotalSeconds).ToString(),
        });
    }

    string Token(User u)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = new JsonObject
        {
            ["iss"] = Url, ["aud"] = "local", ["sub"] = u.Uid, ["user_id"] = u.Uid, ["email"] = u.Email,
            ["email_verified"] = true, ["name"] = u.Name, ["iat"] = now, ["exp"] = now + (long)TokenLife.TotalSeconds,
            ["firebase"] = new JsonObject { ["sign_in_provider"] = "password" },
            ["premium"] = u.Plan,
        };
        if (u.Until is { } until) payload["premiumUntil"] = until;
        var head = B64u(Encoding.UTF8.GetBytes("""{"alg":"HS256","typ":"JWT"}"""));
        var body = B64u(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return head + "." + body + "." + B64u(new HMACSHA256(key).ComputeHash(Encoding.ASCII.GetBytes(head + "." + body)));
    }

    /// <summary>Bu sunucunun verdiği, süresi geçmemiş bir belirteçse kullanıcı kimliği; değilse null.</summary>
    string? Verify(string? bearer)
    {
        if (bearer is null || !bearer.StartsWith("Bearer ")) return null;
        var parts = bearer.Substring("Bearer ".Length).Split('.');
        if (parts.Length != 3 || parts[2] != B64u(new HMACSHA256(key).ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])))) return null;
        var p = JsonNode.Parse(Encoding.UTF8.GetString(FromB64u(parts[1])))!;
        return p["exp"]!.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? p["user_id"]!.GetValue<string>() : null;
    }

    static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] FromB64u(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
