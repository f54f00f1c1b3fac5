// Stand-in for the Google and Microsoft OAuth sign-in services (authorize page and token endpoint) that
// MailOAuth calls; WELVAVEL_OAUTH_URL points both providers' addresses here with their own paths. A sign-in
// service, not rebuilt: the authorize step asks nothing and signs in the login_hint address as a local test
// account, redirecting back with a code; the token endpoint redeems the code (checking the PKCE verifier and
// the redirect address) and refreshes, issuing opaque access tokens and an unsigned id_token with the address.
// Microsoft's endpoint rotates the refresh token on every refresh, as Microsoft does; Google's keeps it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Welvavel.Stubs;

public sealed partial class CloudServer
{
    sealed class Grant(string email, string clientId, string redirect, string challenge)
    {
        public string Email => email;
        public string ClientId => clientId;
        public string Redirect => redirect;
        public string Challenge => challenge;
    }

    readonly Dictionary<string, Grant> codes = [];
    readonly Dictionary<string, Grant> oauthRefresh = [];

    static bool IsAuthorize(string path) => path is "o/oauth2/v2/auth" or "common/oauth2/v2.0/authorize";
    static bool IsToken(string path) => path is "token" or "common/oauth2/v2.0/token";

    // The consent page: straight back to the client's loopback address with a code, or with an error.
    Reply Authorize(ILookup<string, string> q)
    {
        string Get(string k) => q[k].FirstOrDefault() ?? "";
        var redirect = Get("redirect_uri");
        if (!Uri.TryCreate(redirect, UriKind.Absolute, out var back) || !back.IsLoopback)
            return Error(400, "invalid_request", "redirect_uri must be a loopback address");
        string answer;
        if (Get("response_type") != "code" || Get("code_challenge_method") != "S256" || Get("code_challenge").Length == 0)
            answer = "error=invalid_request";
        else if (!Get("login_hint").Contains("@"))
            answer = "error=access_denied&error_description=" + Uri.EscapeDataString("no test account chosen (login_hint)");
        else
        {
            var code = "c-" + B64u(Guid.NewGuid().ToByteArray());
            codes[code] = new Grant(Get("login_hint"), Get("client_id"), redirect, Get("code_challenge"));
            answer = "code=" + code;
        }
        return new(302, null) { Location = redirect + (redirect.Contains("?") ? "&" : "?") + answer + "&state=" + Uri.EscapeDataString(Get("state")) };
    }

    Reply OAuthToken(string path, Dictionary<string, string> form)
    {
        string Get(string k) => form.TryGetValue(k, out var v) ? v : "";
        static Reply Fail(string code, string what) => new(400, new JsonObject { ["error"] = code, ["error_description"] = what });
        Grant? grant;
        var rotate = path.StartsWith("common/");
        switch (Get("grant_type"))
        {
            case "authorization_code":
                if (!codes.TryGetValue(Get("code"), out grant)) return Fail("invalid_grant", "unknown or used code");
                codes.Remove(Get("code"));
                if (grant.ClientId != Get("client_id")) return Fail("invalid_client", "client_id differs");
                if (grant.Redirect != Get("redirect_uri")) return Fail("invalid_grant", "redirect_uri differs");
                if (B64u(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(Get("code_verifier")))) != grant.Challenge)
                    return Fail("invalid_grant", "PKCE verification failed");
                rotate = true;
                break;
            case "refresh_token":
                if (!oauthRefresh.TryGetValue(Get("refresh_token"), out grant)) return Fail("invalid_grant", "unknown refresh token");
                if (grant.ClientId != Get("client_id")) return Fail("invalid_client", "client_id differs");
                break;
            default:
                return Fail("unsupported_grant_type", Get("grant_type"));
        }
        var reply = new JsonObject
        {
            ["access_token"] = "a-" + B64u(Guid.NewGuid().ToByteArray()), ["token_type"] = "Bearer", ["expires_in"] = 3600,
            ["id_token"] = IdToken(grant),
        };
        if (rotate)
        {
            if (Get("grant_type") == "refresh_token") oauthRefresh.Remove(Get("refresh_token"));
            var refresh = "o-" + B64u(Guid.NewGuid().ToByteArray());
            oauthRefresh[refresh] = grant;
            reply["refresh_token"] = refresh;
        }
        return new(200, reply);
    }

    static string IdToken(Grant g)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new JsonObject
        {
            ["iss"] = "local", ["aud"] = g.ClientId, ["sub"] = B64u(Encoding.UTF8.GetBytes(g.Email.ToLowerInvariant())),
            ["email"] = g.Email, ["preferred_username"] = g.Email, ["name"] = g.Email.Split('@')[0], ["iat"] = now, ["exp"] = now + 3600,
        };
        return B64u(Encoding.UTF8.GetBytes("""{"alg":"none"}""")) + "." + B64u(Encoding.UTF8.GetBytes(claims.ToJsonString())) + ".";
    }
}
