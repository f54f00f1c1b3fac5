using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welvavel;

/// <summary>
/// Odalarda bu hesabı temsil eden imza anahtarı (P-256). Anahtar bu PC'de şifreli bir
/// dosyada tutulur; giriş yapılmışsa açık hâli hesap belgesine yazılır, bulutta zaten
/// geçerli bir anahtar varsa o alınır.
/// </summary>
static class RoomAccount
{
    static string FilePath => Path.Combine(RoomStore.Dir, "account.json");
    /// <summary>
    /// Serializes reads and writes of the key file between Get and SyncAsync, which run on
    /// different threads.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>Kimlik değiştiğinde (arayüz iş parçacığında) tetiklenir.</summary>
    public static event Action? Changed;

    /// <summary>Açık kimlik; dosyada yoksa yeni bir tane üretilip yazılır.</summary>
    public static JsonObject Get()
    {
        lock (Gate)
        {
            var current = Read();
            if (current is null)
            {
                // When signed out the uid is empty, which means the key is not bound to any
                // account. SyncAsync binds it later.
                current = Make(Account.SignedIn ? SettingsStore.Current.AccountId ?? "" : "");
                Write(current);
            }
            // Callers only ever receive the public part, never d.
            return Public(current);
        }
    }

    /// <summary>Gizli parça hariç açık hâli: id + pk + jwk.</summary>
    static JsonObject Public(JsonObject k) =>
        new() { ["id"] = k["id"]?.GetValue<string>(), ["pk"] = k["pk"]?.GetValue<string>(), ["jwk"] = k["jwk"]?.DeepClone() };

    /// <summary>Dosya yoksa, şifre çözülemiyorsa ya da içerik geçersizse null.</summary>
    static JsonObject? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // A file that can't be decrypted or parsed counts as no key, so Get will replace it
            // with a new one.
            var plain = Secret.Unprotect(File.ReadAllText(FilePath).Trim());
            return plain is not null && JsonNode.Parse(plain) is JsonObject o && Valid(o) ? o : null;
        }
        catch (Exception e)
        {
            Log.Write("odalar", "hesap kimliği okunamadı: " + e.Message);
            return null;
        }
    }

    static void Write(JsonObject k)
    {
        try
        {
            Directory.CreateDirectory(RoomStore.Dir);
            // Writing to a temp file and then moving it over the real one leaves the old file
            // intact if the write fails partway.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, Secret.Protect(k.ToJsonString()));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e)
        {
            // Failures are only logged. The caller keeps its in-memory key, so a later Read may
            // find nothing and generate a different key.
            Log.Write("odalar", "hesap kimliği yazılamadı: " + e.Message);
        }
    }

    /// <summary>id ve pk metin mi, jwk'da d, x ve y var mı?</summary>
    static bool Valid(JsonObject o) => o["id"]?.GetValueKind() == JsonValueKind.String
        && o["pk"]?.GetValueKind() == JsonValueKind.String
        && o["jwk"] is JsonObject j && j["d"] is not null && j["x"] is not null && j["y"] is not null;

    /// <summary>
    /// Produces base64url without padding, which is the encoding JWK fields use.
    /// </summary>
    static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Yeni bir P-256 anahtarı üretir; id, açık anahtarın (SPKI) SHA-256'sının
    /// ilk 16 baytının B64URL hâlidir.</summary>
    static JsonObject Make(string uid)
    {
        // The id is made from the first 16 of the 32 hash bytes, which gives a 22-character
        // base64url string.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var p = ec.ExportParameters(true);
        var spki = ec.ExportSubjectPublicKeyInfo();
        return new()
        {
            ["id"] = B64u(SHA256.HashData(spki)[..16]),
            ["pk"] = Convert.ToBase64String(spki),
            ["jwk"] = new JsonObject
            {
                ["kty"] = "EC", ["crv"] = "P-256",
                ["x"] = B64u(p.Q.X!), ["y"] = B64u(p.Q.Y!), ["d"] = B64u(p.D!),
                ["ext"] = true, ["key_ops"] = new JsonArray("sign"),
            },
            ["uid"] = uid,
        };
    }

    /// <summary>Giriş değiştiğinde ve açılışta: bulutta geçerli bir anahtar varsa onu kullan,
    /// yoksa yerel anahtarı (gerekirse yeni üretip) hesap belgesine yaz.</summary>
    public static async Task SyncAsync()
    {
        if (!Account.SignedIn) return;
        var uid = SettingsStore.Current.AccountId ?? "";
        var doc = await Account.ReadUserAsync();
        // If the account changed while the document was loading, the document belongs to a
        // different user, so this run stops.
        if (doc is null || uid != SettingsStore.Current.AccountId) return;
        var changed = false;
        JsonObject? k;
        lock (Gate)
        {
            k = Read();

            JsonObject? cloud = null;
            try
            {
                if (Account.Text(doc, "roomKey") is { Length: > 0 } c && JsonNode.Parse(c) is JsonObject x && Valid(x)) cloud = x;
            }
            catch { }

            if (cloud is not null)
            {
                // Keys are compared by id only, because the id is derived from the public key.
                if (k is null || k["id"]?.GetValue<string>() != cloud["id"]?.GetValue<string>())
                {
                    // Bulutta başka bir anahtar var: onu bu PC'ye al.
                    cloud["uid"] = uid;
                    Write(cloud);
                    changed = true;
                    Log.Write("odalar", "hesap kimliği hesaptan alındı");
                }
                else
                {
                    // Aynı anahtar: yalnızca bağlı hesabı güncelle.
                    if (k["uid"]?.GetValue<string>() != uid) { k["uid"] = uid; Write(k); }
                }
                // Clearing k means nothing is uploaded when the cloud already holds the key in
                // use.
                k = null;
            }
            else if (k is null || (k["uid"]?.GetValue<string>() is { Length: > 0 } bound && bound != uid))
            {
                // Anahtar yok ya da başka bir hesaba bağlı: bu hesap için yenisini üret.
                k = Make(uid);
                Write(k);
                changed = true;
            }
            else if ((k["uid"]?.GetValue<string>() ?? "") != uid)
            {
                // Henüz bir hesaba bağlı değil: bu hesaba bağla.
                k["uid"] = uid; Write(k);
            }
        }
        // This runs outside the lock and uploads only the public part. It runs whenever the cloud
        // had no valid key.
        if (k is not null && await Account.WriteUserAsync(new() { ["roomKey"] = Public(k).ToJsonString() })) { Log.Write("odalar", "hesap kimliği hesaba yazıldı"); }
        // Changed fires only when the local key was replaced, and it is posted to the UI thread.
        if (changed) Ui.Post(() => Changed?.Invoke());
    }

    /// <summary>Giriş değiştiğinde ve açılıştan 12 saniye sonra hesap kimliğini eşitle.</summary>
    public static void Start()
    {
        // Exceptions are caught inside the task so that a sync failure is logged instead of being
        // left unobserved.
        Account.Changed += () => _ = Task.Run(async () => { try { await SyncAsync(); } catch (Exception e) { Log.Write("odalar", "hesap kimliği eşitlenemedi: " + e.Message); } });
        _ = Task.Run(async () =>
        {
            // The first sync is delayed by 12 seconds after Start.
            await Task.Delay(TimeSpan.FromSeconds(12));
            try { await SyncAsync(); } catch (Exception e) { Log.Write("odalar", "hesap kimliği eşitlenemedi: " + e.Message); }
        });
    }
}
