using System.Text.Json.Nodes;
using Welvavel.Stubs;

namespace Welvavel.Tests;

/// <summary>
/// Bir bilgisayar: kendi AppDomain'i (Paths, SettingsStore, Account, CloudSync durağandır) ve kendi
/// veri klasörü, bulut adresleri test sunucusuna (CloudServer) yöneltilmiş.
/// </summary>
public sealed class CloudDevice : MarshalByRefObject
{
    static readonly object envGate = new();
    /// <summary>Bu testlerin bulutu: tek sunucu, adresleri bütün etki alanlarında aynı.</summary>
    internal static readonly CloudServer Server = new();

    /// <summary>Sunucuda giriş yapmış bir kullanıcıyla yeni bir bilgisayar açar.</summary>
    internal static CloudDevice Open(string email, string? settings = null)
    {
        var server = Server;
        var dir = Path.Combine(Path.GetTempPath(), "welvavel-cloud-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var u = server.SignIn(email);
        var s = JsonNode.Parse(settings ?? "{}")!.AsObject();
        s["accountId"] = u.Uid; s["accountEmail"] = u.Email; s["accountProvider"] = "password";
        s["accountRefresh"] = u.Refresh; s["accountVerified"] = true;
        File.WriteAllText(Path.Combine(dir, "settings.json"), s.ToJsonString());
        var setup = new AppDomainSetup
        {
            ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
        };
        var domain = AppDomain.CreateDomain("device-" + email + "-" + dir[^6..], null, setup);
        var d = (CloudDevice)domain.CreateInstanceAndUnwrap(typeof(CloudDevice).Assembly.FullName!, typeof(CloudDevice).FullName!);
        _ = Paths.Data; // bu etki alanının veri klasörü önce sabitlenir
        lock (envGate) d.Init(dir, server.Url);
        return d;
    }

    public string Dir { get; private set; } = "";

    public void Init(string dir, string url)
    {
        var was = Environment.GetEnvironmentVariable("WELVAVEL_DATA_DIR");
        Environment.SetEnvironmentVariable("WELVAVEL_DATA_DIR", dir);
        Environment.SetEnvironmentVariable("WELVAVEL_FIRESTORE_URL", url + "v1/");
        Environment.SetEnvironmentVariable("WELVAVEL_AUTH_URL", url);
        try { Dir = Paths.Data; _ = Account.SignedIn; }
        finally { Environment.SetEnvironmentVariable("WELVAVEL_DATA_DIR", was); }
        SettingsStore.Load();
        Premium.TrustLocalAuth = true;   // bu testlerin sunucusu: planını yalnızca testin kendisi koyar
    }

    public void Write(string file, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Paths.Of(file))!); File.WriteAllText(Paths.Of(file), text); }
    public string? Read(string file) => File.Exists(Paths.Of(file)) ? File.ReadAllText(Paths.Of(file)) : null;
    /// <summary>Arkada yazılan bir dosyayı (en çok 5 sn) bekler; yazılırken açılamıyorsa yeniden dener.</summary>
    public string? ReadSoon(string file)
    {
        for (int i = 0; i < 50; i++, Thread.Sleep(100))
            try { if (Read(file) is { } text) return text; } catch (IOException) { }
        return null;
    }
    public void Settings(string json) { File.WriteAllText(Paths.Of("settings.json"), json); SettingsStore.Load(); }
    public string Setting(string name) => JsonNode.Parse(File.ReadAllText(Paths.Of("settings.json")))![name]?.ToString() ?? "null";

    // --- Hesap ve Premium ---
    public bool SignedIn => Account.SignedIn;
    public string? Token() => Account.IdTokenAsync(fresh: true).GetAwaiter().GetResult();
    public void TrustLocalAuth(bool on) => Premium.TrustLocalAuth = on;
    public bool PremiumAfterRefresh() { Premium.RefreshAsync(true).GetAwaiter().GetResult(); return Premium.Active; }
    public string Provider => Premium.Provider;
    public string Personality => Premium.Personality;
    public string AiOrFallback(string p) => Premium.AiOrFallback(p);
    public string Prompt(string provider) => Persona.Prompt(provider);

    // --- Bulut yedeği ---
    public string? CloudError => CloudSync.LastError;
    public void BackUp() => CloudSync.NowAsync().GetAwaiter().GetResult();
    public void Startup() => CloudSync.Startup();

    // --- Pano ---
    public void ClipPut(string kind, string text, byte[]? data)
    {
        var parts = new List<byte[]>();
        if (data != null) for (int i = 0; i < data.Length; i += 900_000) parts.Add(data.Skip(i).Take(900_000).ToArray());
        CloudSync.ClipPutAsync(new JsonObject { ["dev"] = CloudSync.MyDevice, ["t"] = Time.NowMs, ["kind"] = kind, ["text"] = text, ["parts"] = parts.Count }, parts).GetAwaiter().GetResult();
    }
    public string? ClipHead() => CloudSync.ClipGetAsync().GetAwaiter().GetResult()?.ToJsonString();
    public byte[] ClipParts(int n) => CloudSync.ClipPartsAsync(n).GetAwaiter().GetResult();

    // --- Hata bildirimi ---
    public bool Report(string text) => BugReport.SendAsync(text, "", log: false).GetAwaiter().GetResult();
    public void FlushReports() => BugReport.FlushAsync().GetAwaiter().GetResult();
    public int Outbox => Directory.Exists(Paths.Of("bildirimler")) ? Directory.GetFiles(Paths.Of("bildirimler"), "*.json").Length : 0;
    public void Env(string name, string? value) => Environment.SetEnvironmentVariable(name, value);

    // --- Odalar kimliği ---
    public string RoomKeyId() => RoomAccount.Get()["id"]!.GetValue<string>();
    public void RoomSync() => RoomAccount.SyncAsync().GetAwaiter().GetResult();
    public bool WriteAccount(string field, string value) => Account.WriteUserAsync(new() { [field] = value }).GetAwaiter().GetResult();
    public string? RoomKeyInAccount()
    {
        var doc = Account.ReadUserAsync().GetAwaiter().GetResult();
        return doc is null ? null : Account.Text(doc, "roomKey");
    }

    public override object? InitializeLifetimeService() => null;
}
