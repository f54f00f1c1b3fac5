// Stand-in for the Apps Script deployments (the bug-report intake and the invite-code account script): a
// plain stand-in. Bug reports and ideas are kept in Reports; invite codes are answered from this server's own
// records (a code is derived from the user id). It grants nothing: the entitlement stays "none" (SignIn.cs).
using System.Text.Json.Nodes;

namespace Welvavel.Stubs;

public sealed partial class CloudServer
{
    /// <summary>Kabul edilen hata bildirimleri ve öneriler, geldikleri sırayla.</summary>
    internal readonly List<JsonObject> Reports = [];
    readonly Dictionary<string, string> redeemed = [];   // uid → kullandığı kod
    readonly HashSet<string> sources = [];

    static JsonObject Ok() => new() { ["ok"] = true };
    static JsonObject Fail(string code) => new() { ["ok"] = false, ["error"] = code };

    Reply Script(string path, JsonObject? req)
    {
        if (req is null) return new(200, Fail("body"));
        // Bildirim betiği: anahtar, tür ve metin gelir; günlük varsa base64 zip.
        if (req["key"] != null && req["kind"] != null)
        {
            if (string.IsNullOrWhiteSpace(req["text"]?.GetValue<string>())) return new(200, Fail("text"));
            if (req["content"]?.GetValue<string>() is { } zip) Convert.FromBase64String(zip);
            Reports.Add((JsonObject)req.DeepClone());
            return new(200, Ok());
        }
        var action = req["action"]?.GetValue<string>();
        if (action == "source")
        {
            sources.Add(req["machine"]?.GetValue<string>() ?? "");
            return new(200, Ok());
        }
        if (Verify("Bearer " + req["idToken"]?.GetValue<string>()) is not { } uid) return new(200, Fail("auth"));
        var mine = CodeOf(uid);
        switch (action)
        {
            case "refInfo":
                var joined = redeemed.Count(kv => kv.Value == mine);
                return new(200, new JsonObject
                {
                    ["ok"] = true, ["code"] = mine, ["joined"] = joined, ["earned"] = 0, ["max"] = 3,
                    ["used"] = redeemed.TryGetValue(uid, out var used) ? used : "", ["canRedeem"] = !redeemed.ContainsKey(uid),
                });
            case "refRedeem":
                var code = req["code"]?.GetValue<string>() ?? "";
                if (code == mine) return new(200, Fail("self"));
                if (redeemed.ContainsKey(uid)) return new(200, Fail("used"));
                if (!users.Values.Any(u => CodeOf(u.Uid) == code)) return new(200, Fail("code"));
                if (redeemed.Count(kv => kv.Value == code) >= 3) return new(200, Fail("full"));
                redeemed[uid] = code;
                return new(200, Ok());
        }
        return new(200, Fail("action"));
    }

    static string CodeOf(string uid) => new string(uid.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray()).Substring(0, 8);
}
